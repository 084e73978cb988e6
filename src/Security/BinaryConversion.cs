/*
 * Byte-level helpers that CRC32 uses to reorder data: one swaps byte order within fixed-size
 * groups of a copied range, the other mirrors the bits inside each byte.
 */
using System;

namespace Bravibex.Security
{
    public class BinaryConversion
    {
        /// <summary>
        /// Returns a new array of Length bytes; for big-endian each InputSize group is reversed,
        /// e.g. [1,2,3,4] with size 2 gives [2,1,4,3].
        /// </summary>
        public static byte[] ProcessEndianess(byte[] Data, int StartIndex, int Length, int InputSize, Endianess Endianess)
        {
            byte[] TempData;
            int i;

            TempData = new byte[Length];
            Array.Copy(Data, StartIndex, TempData, 0, Length);

            if (Endianess == Endianess.BIG_ENDIAN)
            {
                for (i = 0; i < Length; i += InputSize)
                {
                    Array.Reverse(TempData, i, InputSize);
                }
            }

            return TempData;
        }

        public static byte[] ProcessBitOrder(byte[] Data, BitOrdering Ordering)
        {
            int i;
            byte r;

            if (Ordering == BitOrdering.LSB_FIRST)
            {
                for (i = 0; i < Data.Length; i++)
                {
                    r = Data[i];
                    // Swaps adjacent bits, then bit pairs, then nibbles, mirroring the byte: 0x01
                    // becomes 0x02, then 0x08, then 0x80; the passed array is overwritten and
                    // returned.
                    r = (byte)(((r & 0x55) << 1) | ((r & 0xAA) >> 1));
                    r = (byte)(((r & 0x33) << 2) | ((r & 0xCC) >> 2));
                    r = (byte)(((r & 0x0F) << 4) | ((r & 0xF0) >> 4));
                    Data[i] = r;
                }
            }

            return Data;
        }
    }
}
