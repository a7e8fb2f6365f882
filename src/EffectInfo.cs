/*
 * Holds one effect entry, a name and two integer offsets, read from and written back as the
 * comma-separated text "name,crOffset,pfOffset".
 */
using System;
using System.Linq;

namespace WPS_DLL
{
    public class EffectInfo
    {
        public string name;
        public Int32   crOffset;
        public Int32   pfOffset;

        public EffectInfo()
        {
            name = string.Empty;
            crOffset = 0;
            pfOffset = 0;
        }
        public EffectInfo(string effect)
        {
            // Fields after the third are ignored. Fewer than three fields makes the indexing
            // throw.
            string[] splitEff = effect.Split(',');
            name = splitEff[0];
            crOffset = Int32.Parse(splitEff[1]);
            pfOffset = Int32.Parse(splitEff[2]);
        }
        public override string ToString()
        {
            return String.Join(",",name,crOffset.ToString(),pfOffset.ToString());
        }
    }
}
