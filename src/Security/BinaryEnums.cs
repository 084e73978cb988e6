namespace Bravibex.Security
{
    /// <summary>
    /// Byte order of the data words; LITTLE_ENDIAN leaves the data as it is.
    /// </summary>
    public enum Endianess
    {
        LITTLE_ENDIAN,
        BIG_ENDIAN
    }

    /// <summary>
    /// Bit order inside each byte; MSB_FIRST leaves the data as it is.
    /// </summary>
    public enum BitOrdering
    {
        MSB_FIRST,
        LSB_FIRST
    }

    public enum Crc32Polynom : uint
    {
        CRC_32 = 0x04C11DB7
    }
}
