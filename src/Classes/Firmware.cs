using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Bravibex.Classes
{
    /// <summary>
    /// A local firmware file. FileName stays empty when the file can't be read or holds no data.
    /// </summary>
    public class Firmware
    {
        public string FileName { get; private set; } = "";

        public Firmware(string path)
        {
            try
            {
                if (File.ReadAllBytes(path).Length > 0)
                {
                    FileName = Path.GetFileName(path);
                }
            }
            catch { }
        }

        public static List<Firmware> GetFirmwaresFromFolder(string folder, FirmwareExtension extension)
        {
            if (!Directory.Exists(folder))
            {
                return new List<Firmware>();
            }
            return Directory.GetFiles(folder, "*." + extension.ToString()).Select(x => new Firmware(x)).ToList();
        }

        /// <summary>
        /// All firmwares of the first list, then those of the second whose FileName the first
        /// lacks.
        /// </summary>
        public static List<Firmware> Combine(List<Firmware> first, List<Firmware> second)
        {
            List<Firmware> result = first.ToList();
            result.AddRange(second.Where(x => !first.Any(y => y.FileName == x.FileName)));
            return result;
        }
    }
}
