using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace WPS_DLL
{
    /// <summary>
    /// Images of the nozzle-check pattern: one row per nozzle. Each nozzle of a check plane prints
    /// a dash of width pixels in its own slot; the slots of step consecutive nozzles lie side by
    /// side, each holding colorMode dashes, one per plane, so a missing dash names one nozzle.
    /// </summary>
    public static class NozzleCheckPattern
    {
        /// <summary>The space left for a comment between plane pairs.</summary>
        public static Size commentSpace = MonospacedBitmapFont_9.GetDrawArea(2, 32);

        /// <param name="plane">0 for the base pattern every nozzle prints, 1.. for the check planes</param>
        public static Bitmap MakeImage(int totalNozzle, int colorMode, int plane, int step, int width)
        {
            var image = new Bitmap(step * Math.Max(colorMode, 1) * width, Math.Max(totalNozzle, 1));
            using (var graphics = Graphics.FromImage(image))
            {
                graphics.Clear(Color.White);
            }
            DrawOnePlane(ref image, 0, 0, totalNozzle, colorMode, plane, step, width);
            return image;
        }

        /// <summary>
        /// Draws the dashes of one plane, moved down by rowOffset rows and right by colOffset
        /// pixels. The base plane (0) is a dash at the start of every row.
        /// </summary>
        public static void DrawOnePlane(ref Bitmap image, int rowOffset, int colOffset, int totalNozzle, int colorMode, int plane, int step, int width)
        {
            int slots = Math.Max(colorMode, 1);
            for (int nozzle = 0; nozzle < totalNozzle; nozzle++)
            {
                int row = nozzle + rowOffset;
                int left = colOffset + (plane == 0 ? 0 : (nozzle % step * slots + (plane - 1) % slots) * width);
                if (row < 0 || row >= image.Height)
                    continue;
                for (int x = Math.Max(left, 0); x < Math.Min(left + width, image.Width); x++)
                    image.SetPixel(x, row, Color.Black);
            }
        }

        /// <summary>
        /// Writes each nozzle's number (from 1) in its dash's column of a plane-pair image, below
        /// the dash, or above it where there is no room below. kind 0 labels the first plane of
        /// the pair, kind 1 the second.
        /// </summary>
        public static void DrawNumber(ref Bitmap image, int x, int y, int totalNozzle, int step, int width, int kind = 0)
        {
            int height = MonospacedBitmapFont_9.GlyphHeight;
            for (int nozzle = 0; nozzle < totalNozzle; nozzle++)
            {
                int row = nozzle + 1 + height <= totalNozzle ? nozzle + 1 : Math.Max(nozzle - height, 0);
                MonospacedBitmapFont_9.Draw(image, x + (nozzle % step * 2 + kind) * width, y + row, (nozzle + 1).ToString());
            }
        }

        /// <summary>
        /// One array per image row, dark pixels as 1 bits from the most significant bit, padded
        /// to whole 8-byte words; with clear, the same rows all zero.
        /// </summary>
        public static List<byte[]> BitmapToArray(Bitmap image, bool clear = false)
        {
            int rowBytes = (image.Width + 63) / 64 * 8;
            var rows = new List<byte[]>();
            var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var pixels = new int[image.Width];
                for (int y = 0; y < image.Height; y++)
                {
                    var row = new byte[rowBytes];
                    if (!clear)
                    {
                        Marshal.Copy(data.Scan0 + y * data.Stride, pixels, 0, pixels.Length);
                        for (int x = 0; x < pixels.Length; x++)
                        {
                            Color c = Color.FromArgb(pixels[x]);
                            if (c.R + c.G + c.B < 384)
                                row[x >> 3] |= (byte)(0x80 >> (x & 7));
                        }
                    }
                    rows.Add(row);
                }
            }
            finally
            {
                image.UnlockBits(data);
            }
            return rows;
        }

        /// <summary>
        /// The size of the pattern that WpsDll prints in plane pairs: the width of its pair images
        /// and the lines it feeds for each pair (base, 9 check scans at the check interval and the
        /// comment space), with the head offset after the second pair.
        /// </summary>
        public static Size GetPattern2Size(PassDivCond cond, int colorMode, int step, int width)
        {
            int pairs = Math.Max((colorMode + 1) / 2, 0);
            int height = pairs * (cond.totalNozzle + 9 * WpsDll.nozzleCheckInterval + commentSpace.Height);
            if (pairs > 1 && cond.headPfOffset.Length != 0)
                height += cond.headPfOffset[0];
            return new Size(step * 2 * width, height);
        }
    }
}
