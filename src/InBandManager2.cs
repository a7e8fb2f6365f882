using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace WPS_DLL
{
    /// <summary>
    /// Reads the job's raster from the input pipe and hands out the rows of one CR pass.
    /// The stream is the job file: the BEL-led PM block up to *FF0;, raster commands up to ESC*r0A
    /// (parsed by JobParameter), then per line ESC*b{n}V + n bytes for each plane but the last and
    /// ESC*b{n}W + n bytes for the last plane, ESC*b{n}Y for n blank lines, and ESC*rC, ESC E or
    /// the end of the stream to finish. Rows are uncompressed.
    /// </summary>
    public class InBandManager2
    {
        /// <summary>Per line the row of each plane; null for a blank line or plane.</summary>
        private List<byte[][]> lines = new List<byte[][]>();
        private int passCr;
        private List<KeyValuePair<int, int>> inPlaneShift;
        private int bitPerPix;
        private int width;
        private int rowBytes;
        private int planes;

        /// <summary>Bytes of one row of one CR pass, a whole number of 8-byte words.</summary>
        public int onePassSize { get; private set; }
        /// <summary>
        /// The top of the lines read: the job height, one past the number of its last line (lines
        /// count from 0). The conversion runs passes while the head's start line is below it.
        /// </summary>
        public int currentBandTop { get; private set; }

        /// <summary>
        /// Reads the whole raster, so that currentBandTop holds the job height from here on.
        /// </summary>
        /// <param name="inPlaneShift">per plane index: input plane from 1 and X shift in pixels</param>
        public InBandManager2(BinaryReader input, int reqTotalLine, int reqAdditionalLineStart, int reqAdditionalLineTop, int passCr, List<KeyValuePair<int, int>> inPlaneShift)
        {
            this.passCr = passCr;
            this.inPlaneShift = inPlaneShift;

            var header = new List<byte>();
            byte[] rasterStart = Encoding.ASCII.GetBytes("\x1b*r0A");
            int b;
            while ((b = input.BaseStream.ReadByte()) >= 0)
            {
                header.Add((byte)b);
                if (header.Count >= rasterStart.Length
                    && header.GetRange(header.Count - rasterStart.Length, rasterStart.Length).SequenceEqual(rasterStart))
                    break;
            }
            var job = new JobParameter(header.ToArray());
            bitPerPix = job.bitPerPix.GetValueOrDefault(1);
            width = job.orgFileImageSize.Width;
            planes = Math.Max(job.inColorMode.GetValueOrDefault(1), 1);
            rowBytes = (width * bitPerPix + 7) / 8;
            onePassSize = (int)(((long)job.BandByteWidth + passCr - 1) / passCr + 7) / 8 * 8;

            ReadRaster(input);
            currentBandTop = lines.Count;
        }

        private void ReadRaster(BinaryReader input)
        {
            Stream stream = input.BaseStream;
            var line = new byte[planes][];
            int plane = 0;
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b != 0x1b)
                    continue;
                int parameterized = stream.ReadByte();
                if (parameterized < 0 || parameterized == 'E')
                    break;
                if (parameterized != '*')
                    continue;
                int group = stream.ReadByte();
                var value = new StringBuilder();
                int command;
                while ((command = stream.ReadByte()) >= 0 && (command < 'A' || command > 'Z'))
                    value.Append((char)command);
                if (command < 0 || (group == 'r' && command == 'C'))
                    break;
                int n;
                if (group != 'b' || !int.TryParse(value.ToString(), out n))
                    continue;
                if (command == 'V' || command == 'W')
                {
                    byte[] data = input.ReadBytes(n);
                    if (plane < planes)
                    {
                        line[plane] = new byte[rowBytes];
                        Array.Copy(data, line[plane], Math.Min(data.Length, rowBytes));
                    }
                    plane++;
                    if (command == 'W')
                    {
                        lines.Add(line);
                        line = new byte[planes][];
                        plane = 0;
                    }
                }
                else if (command == 'Y')
                {
                    for (int i = 0; i < n; i++)
                        lines.Add(null);
                }
            }
        }

        /// <summary>
        /// Makes the lines from line on ready for GetRaster. The constructor has read every line
        /// of the job already, so there is nothing left to read; lines outside the job are blank.
        /// </summary>
        public void GetNewLines2(int line)
        {
        }

        /// <summary>
        /// The pixels x of a line with x % passCr == crIndex, packed from the most significant bit,
        /// in exactly onePassSize bytes. The plane and its X shift (to the right) come from
        /// inPlaneShift[planeIndex].
        /// </summary>
        public IMemoryOwner<byte> GetRaster(int planeIndex, int line, int crIndex)
        {
            var result = new byte[onePassSize];
            byte[] row = null;
            int shift = 0;
            if (line >= 0 && line < lines.Count && lines[line] != null && planeIndex >= 0 && planeIndex < inPlaneShift.Count)
            {
                int plane = inPlaneShift[planeIndex].Key - 1;
                shift = inPlaneShift[planeIndex].Value;
                if (plane >= 0 && plane < planes)
                    row = lines[line][plane];
            }
            if (row != null)
            {
                for (int k = 0, x = crIndex; (k + 1) * bitPerPix <= onePassSize * 8 && x < width; k++, x += passCr)
                {
                    int sx = x - shift;
                    if (sx < 0 || sx >= width)
                        continue;
                    for (int bit = 0; bit < bitPerPix; bit++)
                    {
                        int src = sx * bitPerPix + bit;
                        int dst = k * bitPerPix + bit;
                        if ((row[src >> 3] & (0x80 >> (src & 7))) != 0)
                            result[dst >> 3] |= (byte)(0x80 >> (dst & 7));
                    }
                }
            }
            return new RasterOwner(result);
        }

        /// <summary>
        /// Ends the reading and frees the lines; later rasters read as blank.
        /// </summary>
        public void endPickPrnData()
        {
            lines = new List<byte[][]>();
        }

        /// <summary>
        /// Holds a raster array of exactly onePassSize bytes; nothing goes back to a pool.
        /// </summary>
        private class RasterOwner : IMemoryOwner<byte>
        {
            public Memory<byte> Memory { get; private set; }

            public RasterOwner(byte[] data)
            {
                Memory = data;
            }

            public void Dispose()
            {
            }
        }
    }
}
