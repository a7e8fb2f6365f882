using System.Drawing;

namespace WPS_DLL
{
    /// <summary>
    /// A monospaced bitmap font 9 pixels high: glyphs of 5 x 9 pixels in cells of 6 x 10.
    /// Only the digits have glyphs.
    /// </summary>
    public static class MonospacedBitmapFont_9
    {
        private const int GlyphWidth = 5;
        private const int CellWidth = 6;
        private const int CellHeight = 10;
        internal const int GlyphHeight = 9;

        /// <summary>Rows from the top, bit 4 the leftmost pixel.</summary>
        private static readonly byte[,] digits = new byte[10, GlyphHeight]
        {
            { 0x0E, 0x11, 0x11, 0x13, 0x15, 0x19, 0x11, 0x11, 0x0E }, // 0
            { 0x04, 0x0C, 0x14, 0x04, 0x04, 0x04, 0x04, 0x04, 0x1F }, // 1
            { 0x0E, 0x11, 0x01, 0x01, 0x02, 0x04, 0x08, 0x10, 0x1F }, // 2
            { 0x0E, 0x11, 0x01, 0x01, 0x06, 0x01, 0x01, 0x11, 0x0E }, // 3
            { 0x02, 0x06, 0x0A, 0x12, 0x12, 0x1F, 0x02, 0x02, 0x02 }, // 4
            { 0x1F, 0x10, 0x10, 0x1E, 0x01, 0x01, 0x01, 0x11, 0x0E }, // 5
            { 0x0E, 0x11, 0x10, 0x10, 0x1E, 0x11, 0x11, 0x11, 0x0E }, // 6
            { 0x1F, 0x01, 0x01, 0x02, 0x02, 0x04, 0x04, 0x08, 0x08 }, // 7
            { 0x0E, 0x11, 0x11, 0x11, 0x0E, 0x11, 0x11, 0x11, 0x0E }, // 8
            { 0x0E, 0x11, 0x11, 0x11, 0x0F, 0x01, 0x01, 0x11, 0x0E }, // 9
        };

        /// <summary>
        /// The size a text of this many lines and characters per line takes.
        /// </summary>
        public static Size GetDrawArea(int lines, int chars)
        {
            return new Size(chars * CellWidth, lines * CellHeight);
        }

        /// <summary>
        /// Draws the digits of text in black with their top left at (x, y); what falls outside the
        /// image is left out.
        /// </summary>
        internal static void Draw(Bitmap image, int x, int y, string text)
        {
            foreach (char c in text)
            {
                if (c >= '0' && c <= '9')
                    for (int row = 0; row < GlyphHeight; row++)
                        for (int col = 0; col < GlyphWidth; col++)
                            if ((digits[c - '0', row] & (0x10 >> col)) != 0
                                && x + col >= 0 && x + col < image.Width && y + row >= 0 && y + row < image.Height)
                                image.SetPixel(x + col, y + row, Color.Black);
                x += CellWidth;
            }
        }
    }
}
