using System.Collections.Generic;

namespace WPS_DLL
{
    /// <summary>
    /// One pass rearrangement condition as it is stored in XML: comma strings and lists of comma
    /// strings that PassRearrangementCondition parses.
    /// </summary>
    public class XmlPassRearrangeCondition
    {
        /// <summary>pq, wl, passCr, passPf, physHeadIndex, numVirtualHead[, asNozzles]</summary>
        public string items = "";
        public string paperFeedTable = "";
        public string crOffsetTable = "";
        public string inNumPlanes = "";
        /// <summary>Rows "planes,value per virtual head..."</summary>
        public List<string> v2iTable = new List<string>();
        public List<string> v2pTable = new List<string>();
        public List<XmlVirtualHead> virtualHeads = new List<XmlVirtualHead>();
        /// <summary>One row per layer: the virtual head numbers (from 1) of that layer.</summary>
        public List<string> layerVhTable = new List<string>();
        /// <summary>Rows "KEY,effectName,crOffset,pfOffset"</summary>
        public List<string> defaultEffectDataTable = new List<string>();
        public string headerCommand = "";
        public string footerCommand = "";
        public List<string> printCountTable = new List<string>();
    }
}
