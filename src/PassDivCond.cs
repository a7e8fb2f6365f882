using System.Collections.Generic;

namespace WPS_DLL
{
    /// <summary>
    /// A pass-division condition of the older format, as PassRearrangementCondition and the
    /// nozzle check use it.
    /// </summary>
    public class PassDivCond
    {
        public string pq = "";
        public int passCR = 1;
        public int passPF = 1;
        /// <summary>Halves the CR pass count in the nozzle-check output header.</summary>
        public bool expandPass;
        /// <summary>Two heads mounted: doubles the CR passes and the virtual heads.</summary>
        public bool twoMountCtrl;
        public int totalNozzle;
        public int ngNozzleTop;
        public int ngNozzleBottom;
        public int overLap;
        public int paperWidth;
        public int[] feedTable = new int[0];
        public int[] crOffsetTable = new int[0];
        public int[] headPfOffset = new int[0];
        public int[] headCrOffset = new int[0];
        public string headPm = "";
        public string optionPm = "";
        /// <summary>The job's *EF value.</summary>
        public string efNum;
        /// <summary>Effect keys per virtual head, pass by pass.</summary>
        public string[][] effectIndexTable2 = new string[8][];
        public List<EffectImplementData> effectDataTable = new List<EffectImplementData>();
    }
}
