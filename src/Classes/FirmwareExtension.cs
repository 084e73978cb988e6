namespace Bravibex.Classes
{
    /// <summary>
    /// File extensions of firmware files, in lower case as they stand after the dot.
    /// </summary>
    public enum FirmwareExtension
    {
        bin
    }
}
