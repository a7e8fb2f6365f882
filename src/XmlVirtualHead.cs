using System.Collections.Generic;

namespace WPS_DLL
{
    /// <summary>
    /// One virtual head as it is stored in XML.
    /// </summary>
    public class XmlVirtualHead
    {
        /// <summary>numNozzle, nozzleStep, overlapNzl, location, crOffset</summary>
        public string items = "";
        /// <summary>Effect keys used pass by pass, cycled; "" for none.</summary>
        public string xmlEffectIndexTable = "";
        /// <summary>Rows "KEY,effectName,crOffset,pfOffset" of this head only.</summary>
        public List<string> xmlEffectDataTable = new List<string>();
    }
}
