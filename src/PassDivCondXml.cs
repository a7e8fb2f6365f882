using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace WPS_DLL
{
    /// <summary>
    /// The older pass-division settings format: an XML array (root ArrayOfPassDivCondXml) of
    /// conditions, one per print quality, in its own file or as an entry of "model.ZIP".
    /// </summary>
    public class PassDivCondXml
    {
        public string pq = "";
        public int passCR = 1;
        public int passPF = 1;
        public bool expandPass;
        public bool twoMountCtrl;
        public int totalNozzle;
        public int ngNozzleTop;
        public int ngNozzleBottom;
        public int overLap;
        public int paperWidth;
        /// <summary>Comma lists of numbers.</summary>
        public string feedTable = "";
        public string crOffsetTable = "";
        public string headPfOffset = "";
        public string headCrOffset = "";
        public string headPm = "";
        public string optionPm = "";
        /// <summary>One comma list of effect keys per virtual head.</summary>
        public List<string> effectIndexTable = new List<string>();
        /// <summary>Rows "KEY,effectName,crOffset,pfOffset"</summary>
        public List<string> effectDataTable = new List<string>();

        public static PassDivCondXml[] LoadFromFile(string file)
        {
            using (var stream = File.OpenRead(file))
            {
                return (PassDivCondXml[])new XmlSerializer(typeof(PassDivCondXml[])).Deserialize(stream);
            }
        }

        public static PassDivCondXml[] LoadFromZipFile(string zip)
        {
            return XmlSaveInfo.ReadZipEntry<PassDivCondXml[]>(zip);
        }

        public PassDivCond toPassDivCond()
        {
            var cond = new PassDivCond
            {
                pq = pq,
                passCR = passCR,
                passPF = passPF,
                expandPass = expandPass,
                twoMountCtrl = twoMountCtrl,
                totalNozzle = totalNozzle,
                ngNozzleTop = ngNozzleTop,
                ngNozzleBottom = ngNozzleBottom,
                overLap = overLap,
                paperWidth = paperWidth,
                feedTable = ToInts(feedTable),
                crOffsetTable = ToInts(crOffsetTable),
                headPfOffset = ToInts(headPfOffset),
                headCrOffset = ToInts(headCrOffset),
                headPm = headPm,
                optionPm = optionPm,
            };
            // Up to eight virtual heads (two-mount control); heads not listed use no effect.
            for (int i = 0; i < cond.effectIndexTable2.Length; i++)
                cond.effectIndexTable2[i] = i < effectIndexTable.Count ? effectIndexTable[i].Split(',') : new string[0];
            cond.effectDataTable = effectDataTable.Select(row => new EffectImplementData(row)).ToList();
            return cond;
        }

        private static int[] ToInts(string list)
        {
            return list.Trim() == "" ? new int[0] : Array.ConvertAll(list.Split(','), int.Parse);
        }
    }
}
