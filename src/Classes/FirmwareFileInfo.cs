/*
 * Immutable description of one firmware file: its type, a three-part version, an encryption flag
 * and the raw bytes, all set once through the constructor.
 */
using System;

namespace Bravibex.Classes
{
    public class FirmwareFileInfo
    {
        public FirmwareFileType FileType { get; private set; }
        /// <summary>
        /// Built from the three version bytes, e.g. 1, 2 and 3 give "1.2.3".
        /// </summary>
        public String Version { get { return String.Format("{0}.{1}.{2}", VersionMajor, VersionMinor, VersionRev); } }
        public Byte VersionMajor { get; private set; }
        public Byte VersionMinor { get; private set; }
        public Byte VersionRev { get; private set; }
        /// <summary>
        /// Zero when Data is null, otherwise the byte length of Data.
        /// </summary>
        public UInt32 Size
        {
            get
            {
                if (Data == null)
                {
                    return 0;
                }
                else
                {
                    return (UInt32)Data.Length;
                }
            }
        }
        public Boolean Encrypted { get; private set; }
        public Byte[] Data { get; private set; }

        /// <summary>
        /// Valid only with a file type other than None and non-null Data; the non-short-circuit |
        /// evaluates all three tests.
        /// </summary>
        public Boolean IsValid
        {
            get
            {
                if (this.FileType == FirmwareFileType.None | 
                    String.IsNullOrEmpty(this.Version) |        
                    this.Data == null)                                
                { 
                    return false; 
                }

                return true; 
            }
        }

        public FirmwareFileInfo(FirmwareFileType fileType,
            Byte versionMajor, Byte versionMinor, Byte versionRev,
            Boolean encrypted, Byte[] data)
        {
            this.FileType = fileType;
            this.VersionMajor = versionMajor;
            this.VersionMinor = versionMinor;
            this.VersionRev = versionRev;
            this.Encrypted = encrypted;
            this.Data = data;
        }
    }
}
