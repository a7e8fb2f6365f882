using System;
using System.Runtime.InteropServices;

namespace WPS_DLL
{
    public static class BitShuffle
    {
        /// <summary>
        /// dest = src AND mask over srcWords 8-byte words, the mask row of maskWords words repeated
        /// across the row.
        /// </summary>
        public static void ByteArrayAnd(Span<byte> src, int srcWords, Span<byte> mask, int maskWords, Span<byte> dest)
        {
            var s = MemoryMarshal.Cast<byte, ulong>(src.Slice(0, srcWords * 8));
            var m = MemoryMarshal.Cast<byte, ulong>(mask.Slice(0, maskWords * 8));
            var d = MemoryMarshal.Cast<byte, ulong>(dest.Slice(0, srcWords * 8));
            for (int i = 0; i < s.Length; i++)
                d[i] = s[i] & m[i % maskWords];
        }
    }
}
