using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace WPS_DLL
{
    /// <summary>
    /// An effect mask: per nozzle of a virtual head, which pixels of a pass it may print.
    /// The .eff file holds one text line per nozzle (nozzle 1 first), one '1' (print) or '0' (mask)
    /// per pixel; the pattern repeats across the row. Empty lines are passed over.
    /// </summary>
    public class PrintEffect
    {
        /// <summary>One mask row per nozzle, a whole number of 8-byte words, for BitShuffle.</summary>
        public List<byte[]> maskData = new List<byte[]>();
        /// <summary>The pattern per nozzle, one flag per pixel, offsets applied.</summary>
        private List<bool[]> rows = new List<bool[]>();
        private int bitPerPix;

        /// <param name="effectFile">a loose .eff file, or "" for the all-pass mask of numNozzle rows</param>
        /// <param name="reserve1">not used</param>
        /// <param name="reserve2">not used</param>
        /// <param name="offset">X moves the pattern across in pixels, Y over the nozzles</param>
        public PrintEffect(string effectFile, int numNozzle, int reserve1, int reserve2, int bitPerPix, Point offset)
        {
            this.bitPerPix = Math.Max(bitPerPix, 1);
            if (effectFile == "")
            {
                for (int i = 0; i < numNozzle; i++)
                    rows.Add(new bool[] { true });
            }
            else if (File.Exists(effectFile))
            {
                Parse(File.ReadAllLines(effectFile), offset);
            }
            makeMaskData();
        }

        /// <summary>
        /// Reads "effectName_efParam.eff", else "effectName.eff", from baseFolder/printerName.ZIP.
        /// </summary>
        public PrintEffect(string baseFolder, string printerName, string effectName, int numNozzle, int reserve1, int reserve2, int bitPerPix, Point offset, string efParam)
        {
            this.bitPerPix = Math.Max(bitPerPix, 1);
            using (var archive = ZipFile.OpenRead(Path.Combine(baseFolder, printerName + ".ZIP")))
            {
                var entry = archive.Entries.FirstOrDefault(e => efParam != null && e.Name == effectName + "_" + efParam + ".eff")
                    ?? archive.Entries.FirstOrDefault(e => e.Name == effectName + ".eff");
                if (entry != null)
                {
                    var lines = new List<string>();
                    using (var reader = new StreamReader(entry.Open()))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                            lines.Add(line);
                    }
                    Parse(lines, offset);
                }
            }
            makeMaskData();
        }

        public PrintEffect(PrintEffect source)
        {
            bitPerPix = source.bitPerPix;
            rows = source.rows.Select(r => (bool[])r.Clone()).ToList();
            maskData = source.maskData.Select(m => (byte[])m.Clone()).ToList();
        }

        private void Parse(IEnumerable<string> lines, Point offset)
        {
            var text = lines.Select(l => l.Trim()).Where(l => l != "").ToList();
            if (text.Count == 0)
                return;
            int width = text.Max(l => l.Length);
            int height = text.Count;
            for (int j = 0; j < height; j++)
            {
                string src = text[(((j - offset.Y) % height) + height) % height];
                var row = new bool[width];
                for (int x = 0; x < width; x++)
                {
                    int sx = (((x - offset.X) % width) + width) % width;
                    row[x] = sx < src.Length && src[sx] == '1';
                }
                rows.Add(row);
            }
        }

        /// <summary>
        /// Clears the NG nozzle's row and hands each of its pixels to the substitutes in turn
        /// (nozzle numbers from 1), so every pixel is still printed once.
        /// </summary>
        public void correctNozzle(int nozzle, List<int> substitutes, int bitPerPix)
        {
            this.bitPerPix = Math.Max(bitPerPix, 1);
            if (nozzle < 1 || nozzle > rows.Count)
                return;
            var targets = substitutes.Where(n => n >= 1 && n <= rows.Count && n != nozzle).ToList();
            bool[] row = rows[nozzle - 1];
            int next = 0;
            for (int x = 0; x < row.Length; x++)
            {
                if (!row[x])
                    continue;
                row[x] = false;
                if (targets.Count > 0)
                    rows[targets[next++ % targets.Count] - 1][x] = true;
            }
        }

        /// <summary>
        /// Builds maskData from the pattern: every pixel takes bitPerPix bits, and a row holds
        /// whole repeats of the pattern in a whole number of 8-byte words.
        /// </summary>
        public void makeMaskData()
        {
            maskData = new List<byte[]>();
            foreach (bool[] row in rows)
            {
                int tileBits = row.Length * bitPerPix;
                int rowBits = tileBits;
                while (rowBits % 64 != 0)
                    rowBits += tileBits;
                var mask = new byte[rowBits / 8];
                for (int bit = 0; bit < rowBits; bit++)
                    if (row[(bit / bitPerPix) % row.Length])
                        mask[bit / 8] |= (byte)(0x80 >> (bit % 8));
                maskData.Add(mask);
            }
        }
    }
}
