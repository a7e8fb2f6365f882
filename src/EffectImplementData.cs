/*
 * Splits a settings row at its first comma into the key and the rest, which EffectInfo parses;
 * ToString joins them again.
 */
namespace WPS_DLL
{
    /// <summary>
    /// An effect under its key: "KEY,effectName,crOffset,pfOffset".
    /// </summary>
    public class EffectImplementData
    {
        public string key;
        public EffectInfo effect;

        public EffectImplementData(string row)
        {
            // A row without a comma gives -1, so Substring throws.
            int comma = row.IndexOf(',');
            key = row.Substring(0, comma);
            effect = new EffectInfo(row.Substring(comma + 1));
        }

        public override string ToString()
        {
            return key + "," + effect.ToString();
        }
    }
}
