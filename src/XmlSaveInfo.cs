using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace WPS_DLL
{
    /// <summary>
    /// Settings of one model: the pass rearrangement conditions and the physical heads they refer
    /// to by index. Stored as plain XML (root element XmlSaveInfo) in "model.WPS", or as an entry of
    /// "model.ZIP".
    /// </summary>
    public class XmlSaveInfo
    {
        public List<XmlPassRearrangeCondition> passRearrangeConditions = new List<XmlPassRearrangeCondition>();
        public List<XmlPhysicalHead> physHeads = new List<XmlPhysicalHead>();

        /// <summary>
        /// Reads the plain XML file. A missing or malformed file throws.
        /// </summary>
        public void LoadInfo(string file)
        {
            using (var stream = File.OpenRead(file))
            {
                CopyFrom((XmlSaveInfo)new XmlSerializer(typeof(XmlSaveInfo)).Deserialize(stream));
            }
        }

        /// <summary>
        /// Reads the first XML entry of the archive whose root is XmlSaveInfo; throws when there is
        /// none.
        /// </summary>
        public void LoadFromZipFile(string zip)
        {
            CopyFrom(ReadZipEntry<XmlSaveInfo>(zip));
        }

        private void CopyFrom(XmlSaveInfo info)
        {
            passRearrangeConditions = info.passRearrangeConditions;
            physHeads = info.physHeads;
        }

        /// <summary>
        /// Deserializes the first archive entry that the serializer of T accepts. Effect files
        /// (.eff) are not XML and are passed over.
        /// </summary>
        internal static T ReadZipEntry<T>(string zip)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var archive = ZipFile.OpenRead(zip))
            {
                foreach (var entry in archive.Entries.Where(e => e.Name != "" && !e.Name.EndsWith(".eff", StringComparison.OrdinalIgnoreCase)))
                {
                    using (var reader = XmlReader.Create(entry.Open()))
                    {
                        if (serializer.CanDeserialize(reader))
                            return (T)serializer.Deserialize(reader);
                    }
                }
            }
            throw new InvalidDataException("No " + typeof(T).Name + " entry in " + zip);
        }
    }
}
