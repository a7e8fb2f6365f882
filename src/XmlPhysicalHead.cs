namespace WPS_DLL
{
    /// <summary>
    /// One physical head as it is stored in XML.
    /// </summary>
    public class XmlPhysicalHead
    {
        /// <summary>resolution, numberOfChannel, lastChannelPosition[, baseNumNozzle[, reverseFeed]]</summary>
        public string commonSet = "";
        /// <summary>One value per channel in each of the following.</summary>
        public string numChannelNozzle = "";
        public string location = "";
        public string nozzleStep = "";
    }
}
