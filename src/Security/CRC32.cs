/*
 * Computes a table-driven CRC-32 that works from the most significant bit first, with configurable
 * byte and bit reordering of input and output. Setting the polynomial rebuilds the 256-entry
 * lookup table, and the constructor does this, so Calculate always has a table. Calculate keeps
 * folding bytes into the same running checksum across calls until Reset restores the initial
 * value. Checksum then reorders, and optionally inverts, that running value for reading.
 */
using System;

namespace Bravibex.Security
{
    public class CRC32
    {
        private uint[] m_CrcTable;
        private uint m_Checksum;
        private uint m_InitialValue;
        private int m_InputSize = 1;
        private Crc32Polynom m_Polynom;

        public CRC32(uint InitialValue)
        {
            Polynom = Crc32Polynom.CRC_32;
            m_InitialValue = InitialValue;
            m_Checksum = InitialValue;
        }

        public void Reset()
        {
            m_Checksum = m_InitialValue;
        }

        public uint Calculate(byte[] Data, int StartIndex, int Length)
        {
            int i;

            // ProcessEndianess reverses whole InputSize groups, so a partial trailing group is
            // rejected here; e.g. Length 6 with InputSize 4 throws.
            if (Length % m_InputSize != 0)
            {
                throw new Exception(
                    "Input data length must be a multiple of " +
                    m_InputSize.ToString()
                    );
            }

            byte[] ProcessedData = BinaryConversion.ProcessEndianess(Data, StartIndex, Length, m_InputSize, InputEndianess);
            // ProcessBitOrder works in place, but on the copy made by ProcessEndianess, so the
            // caller's Data is left untouched.
            ProcessedData = BinaryConversion.ProcessBitOrder(ProcessedData, InputBitOrdering);

            for (i = 0; i < Length; i++)
            {
                // The top checksum byte XOR the next data byte picks the table entry, which is
                // XORed into the checksum shifted left by one byte.
                m_Checksum =
                    ((m_Checksum << 8) & 0xFFFFFF00) ^
                    m_CrcTable[(((m_Checksum >> 24) & 0xFF) ^ ProcessedData[i])];
            }
            return m_Checksum;
        }

        private void GenerateTable()
        {
            uint tableEntry;
            int i, j;

            m_CrcTable = new uint[256];

            for (i = 0; i < 256; i++)
            {
                // Each entry is the index placed in the top 8 bits and run through eight shift
                // steps, XORing in the polynomial whenever a 1 leaves bit 31.
                tableEntry = (uint)(i << 24);
                for (j = 0; j < 8; j++)
                {
                    if ((tableEntry & (uint)1 << 31) != 0)
                    {
                        tableEntry <<= 1;
                        tableEntry ^= (uint)m_Polynom;
                    }
                    else
                    {
                        tableEntry <<= 1;
                    }

                }
                m_CrcTable[i] = tableEntry;
            }
        }

        public uint Checksum
        {
            get
            {
                byte[] CSBytes = new byte[4];
                CSBytes[0] = (byte)(m_Checksum & 0xFF);
                CSBytes[1] = (byte)((m_Checksum >> 8) & 0xFF);
                CSBytes[2] = (byte)((m_Checksum >> 16) & 0xFF);
                CSBytes[3] = (byte)((m_Checksum >> 24) & 0xFF);

                // With a group size of 4, a big-endian setting swaps all four bytes, e.g.
                // 0x11223344 reads as 0x44332211.
                CSBytes = BinaryConversion.ProcessEndianess(CSBytes, 0, 4, 4, OutputEndianess);
                CSBytes = BinaryConversion.ProcessBitOrder(CSBytes, OutputBitOrdering);

                uint returnValue = (uint)(CSBytes[0] + (CSBytes[1] << 8) + (CSBytes[2] << 16) + (CSBytes[3] << 24));

                return (OutputInverted ? ~returnValue : returnValue);
            }
        }

        public int InputSize
        {
            get { return m_InputSize; }
            set
            {
                if ((value != 1) && (value != 2) && (value != 4))
                {
                    throw new Exception("Input size could be 1, 2, or 4");
                }

                m_InputSize = value;
            }
        }

        public Crc32Polynom Polynom
        {
            get { return m_Polynom; }
            set
            {
                m_Polynom = value;
                GenerateTable();
            }
        }

        public BitOrdering InputBitOrdering { get; set; }

        public BitOrdering OutputBitOrdering { get; set; }

        public Endianess InputEndianess { get; set; }

        public Endianess OutputEndianess { get; set; }

        public bool OutputInverted;
    }
}
