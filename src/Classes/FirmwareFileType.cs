namespace Bravibex.Classes
{
    /// <summary>
    /// None comes first, so it is the default value of a field of this type.
    /// </summary>
    public enum FirmwareFileType
    {
        None,
        Firmware
    }
}
