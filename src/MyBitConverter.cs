using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace WPS_DLL
{
    /// <summary>
    /// Byte-order helpers. Each Reverse overload maps a value to its mirror byte order, so applying
    /// it twice gives back the original value.
    /// </summary>
    public static class MyBitConverter
    {
        /// <summary>
        /// Every Byte field shares storage with ULong, and Byte0 sits at the lowest address of
        /// ULong.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct UInt64Union
        {
            [FieldOffset(0)]
            public byte Byte0;
            [FieldOffset(1)]
            public byte Byte1;
            [FieldOffset(2)]
            public byte Byte2;
            [FieldOffset(3)]
            public byte Byte3;

            [FieldOffset(4)]
            public byte Byte4;
            [FieldOffset(5)]
            public byte Byte5;
            [FieldOffset(6)]
            public byte Byte6;
            [FieldOffset(7)]
            public byte Byte7;

            [FieldOffset(0)]
            public UInt64 ULong;

            /// <summary>
            /// Reads src[0..7] as a big-endian value. src must hold at least 8 bytes, or indexing
            /// throws.
            /// </summary>
            public UInt64Union(ReadOnlySpan<byte> src)
            {
                // Zeroes the whole overlay before the individual bytes are written over it.
                ULong = 0;
                // The first source byte goes to the highest address, so on a little-endian host it
                // becomes the most significant byte of ULong.
                Byte7 = src[0];
                Byte6 = src[1];
                Byte5 = src[2];
                Byte4 = src[3];
                Byte3 = src[4];
                Byte2 = src[5];
                Byte1 = src[6];
                Byte0 = src[7];
            }
        }


        private const byte Mask0 = 0xFF;
        private const UInt16 Mask1 = 0xFF00;
        private const UInt32 Mask2 = 0xFF0000;
        private const UInt32 Mask3 = 0xFF000000;
        private const UInt64 Mask4 = 0xFF00000000;
        private const UInt64 Mask5 = 0xFF0000000000;
        private const UInt64 Mask6 = 0xFF000000000000;
        private const UInt64 Mask7 = 0xFF00000000000000;

        public static Char Reverse(Char value)
        {
            // Char is 16 bits wide, so the UInt16 swap applies unchanged.
            return (Char)Reverse((UInt16)value);
        }

        /// <summary>
        /// Converts the specified 16-bit signed integer, from big endian byte order to little endian byte order, or vice versa.
        /// </summary>
        /// <param name="value">Int16: The number to convert.</param>
        /// <returns> Int16: A 16-bit signed integer with the specified value but opposite endianness of the <paramref name="value"/>.</returns>
        public static Int16 Reverse(Int16 value)
        {
            // The casts keep the bit pattern, so the sign bit simply moves with its byte. For
            // example, 0x00FF becomes 0xFF00, which is negative.
            return (Int16)Reverse((UInt16)value);
        }
        /// <summary>
        /// Converts the specified 32-bit signed integer, from big endian byte order to little endian byte order, or vice versa.
        /// </summary>
        /// <param name="value">Int32: The number to convert.</param>
        /// <returns> Int32: A 32-bit signed integer with the specified value but opposite endianness of the <paramref name="value"/>.</returns>
        public static Int32 Reverse(Int32 value)
        {
            return (Int32)Reverse((UInt32)value);
        }
        /// <summary>
        /// Converts the specified 64-bit signed integer, from big endian byte order to little endian byte order, or vice versa.
        /// </summary>
        /// <param name="value">Int64: The number to convert.</param>
        /// <returns> Int64: A 64-bit signed integer with the specified value but opposite endianness of the <paramref name="value"/>.</returns>
        public static Int64 Reverse(Int64 value)
        {
            return (Int64)Reverse((UInt64)value);
        }
        /// <summary>
        /// Converts the specified 16-bit unsiginedinteger, from big endian byte order to little endian byte order, or vice versa.
        /// </summary>
        /// <param name="value">UInt16: The number to convert.</param>
        /// <returns> UInt16: A 16-bit unsigned integer with the specified value but opposite endianness of the <paramref name="value"/>.</returns>
        public static UInt16 Reverse(UInt16 value)
        {
            // Example: 0x1234 gives sb1 = 0x3400 and sb2 = 0x0012, so the result is 0x3412.
            UInt16 sb1 = (UInt16)((value & Mask0) << 8);
            UInt16 sb2 = (UInt16)((value >> 8) & Mask0);
            return (UInt16)(sb1 | sb2);
        }
        /// <summary>
        /// Converts the specified 32-bit unsiginedinteger, from big endian byte order to little endian byte order, or vice versa.
        /// </summary>
        /// <param name="value">UInt32: The number to convert.</param>
        /// <returns> UInt32: A 32-bit unsigned integer with the specified value but opposite endianness of the <paramref name="value"/>.</returns>
        public static UInt32 Reverse(UInt32 value)
        {

            // Each byte is masked and then shifted to its mirror slot. For example, 0x11223344
            // becomes 0x44332211.
            UInt32 sb1 = (value & Mask0) << 24;
            UInt32 sb2 = (value & Mask1) << 8;
            UInt32 sb3 = (value & Mask2) >> 8;
            UInt32 sb4 = (value & Mask3) >> 24;
            return sb1 | sb2 | sb3 | sb4;
        }
        /// <summary>
        /// Converts the specified 64-bit unsiginedinteger, from big endian byte order to little endian byte order, or vice versa.
        /// </summary>
        /// <param name="value">UInt64: The number to convert.</param>
        /// <returns> UInt64: A 64-bit unsigned integer with the specified value but opposite endianness of the <paramref name="value"/>.</returns>
        public static UInt64 Reverse(UInt64 value)
        {            
            // Mask0 is a byte and is widened here, so masking keeps only the low 8 bits before the
            // 56-bit shift.
            UInt64 sb1 = (value & Mask0) << 56;
            UInt64 sb2 = (value & Mask1) << 40;
            UInt64 sb3 = (value & Mask2) << 24;
            UInt64 sb4 = (value & Mask3) << 8;
            UInt64 sb5 = (value & Mask4) >> 8;
            UInt64 sb6 = (value & Mask5) >> 24;
            UInt64 sb7 = (value & Mask6) >> 40;
            UInt64 sb8 = (value & Mask7) >> 56;
            return sb1 | sb2 | sb3 | sb4 | sb5 | sb6 | sb7 | sb8;
        }

        /// <summary>
        /// src must hold at least 8 bytes from index. Slice throws if index is past the end.
        /// </summary>
        public static UInt64 GetBigEndianUInt64(ReadOnlySpan<byte> src, int index)
        {
            var u = new UInt64Union(src.Slice(index));
            return u.ULong;
        }
        /// <summary>
        /// Gives the same result as GetBigEndianUInt64, but reads the raw 8 bytes through a pointer
        /// and swaps them with masks.
        /// </summary>
        public unsafe static UInt64 GetBigEndianUInt64_2(ReadOnlySpan<byte> src, int index)
        {
            // Pins the span so the pointer stays valid while the 8 bytes are read.
            fixed (byte* p = &src.Slice(index).GetPinnableReference())
            {
                // Loads the bytes in host order. The masks below then mirror them exactly as
                // Reverse(UInt64) does.
                UInt64 value = *(UInt64*)p;

                UInt64 byte7 = value;
                UInt64 byte6 = value;
                UInt64 byte5 = value;
                UInt64 byte4 = value;
                UInt64 byte3 = value;
                UInt64 byte2 = value;
                UInt64 byte1 = value;
                UInt64 byte0 = value;

                byte7 = (byte7 & Mask0) << (7 * 8);
                byte6 = (byte6 & Mask1) << (5 * 8);
                byte5 = (byte5 & Mask2) << (3 * 8);
                byte4 = (byte4 & Mask3) << (1 * 8);
                byte3 = (byte3 & Mask4) >> (1 * 8);
                byte2 = (byte2 & Mask5) >> (3 * 8);
                byte1 = (byte1 & Mask6) >> (5 * 8);
                byte0 = (byte0 & Mask7) >> (7 * 8);

                return byte7 | byte6 | byte5 | byte4 | byte3 | byte2 | byte1 | byte0;
            }
        }

        /// <summary>
        /// Writes value as 8 big-endian bytes into dest[index..index+7], so dest needs room for all
        /// 8.
        /// </summary>
        public static void SetBigEndianUInt64ToByteArray(UInt64 value, Span<byte> dest, int index)
        {
            // Runs from the last slot down, so the least significant byte lands at index+7. For
            // example, 0x0102030405060708 is written as 01 02 03 04 05 06 07 08.
            for (int i = 7; i >= 0; i--)
            {
                dest[index + i] = (byte)(value & 0xFF);
                value >>= 8;
            }
        }
    }
}
