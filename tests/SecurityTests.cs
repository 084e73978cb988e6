using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Bravibex.Classes;
using Bravibex.Security;
using Xunit;

namespace Bravibex.Tests
{
    public class SecurityTests
    {
        [Fact]
        public void Aes256RoundTripsBytesStringsAndFiles()
        {
            byte[] data = Encoding.UTF8.GetBytes("device secret");
            byte[] encrypted = AES256.EncryptBytes(data, "pw");
            Assert.NotEqual(data, encrypted);
            Assert.Equal(data, AES256.DecryptBytes(encrypted, "pw"));

            Assert.Equal("hello", AES256.DecryptString(AES256.EncryptString("hello", "pw"), "pw"));

            string plain = Path.GetTempFileName(), cipher = Path.GetTempFileName(), back = Path.GetTempFileName();
            File.WriteAllText(plain, "file content");
            AES256.EncryptFile(plain, cipher, "pw");
            AES256.DecryptFile(cipher, back, "pw");
            Assert.Equal("file content", File.ReadAllText(back));
        }

        [Fact]
        public void Aes256FailsInsteadOfGivingZeros()
        {
            byte[] encrypted = AES256.EncryptBytes(Encoding.UTF8.GetBytes("device secret"), "pw");
            Assert.ThrowsAny<CryptographicException>(() => AES256.DecryptBytes(encrypted.Take(encrypted.Length - 1).ToArray(), "pw"));
            Assert.ThrowsAny<CryptographicException>(() => AES256.DecryptString(System.Convert.ToBase64String(encrypted), "wrong"));
            Assert.ThrowsAny<System.ArgumentException>(() => AES256.EncryptBytes(new byte[] { 1, 2 }, "pw", new byte[4], 1000));
        }

        [Fact]
        public void HashValidatesOnlyTheRightPassword()
        {
            byte[] hash = AES256.GenerateHash("secret");
            Assert.True(AES256.ValidateHash(hash, "secret"));
            Assert.False(AES256.ValidateHash(hash, "wrong"));
        }

        [Fact]
        public void Crc16SetThenCheckFailsAfterOneByteChanges()
        {
            byte[] framed = CRC16.Set(new byte[] { 1, 2, 3, 4, 5 });
            Assert.Equal(7, framed.Length);
            Assert.True(CRC16.Check(framed));
            framed[2] ^= 0x10;
            Assert.False(CRC16.Check(framed));
        }

        [Fact]
        public void Crc32ReflectedAndInvertedGivesTheStandardCheckValue()
        {
            CRC32 crc = new CRC32(0xFFFFFFFF)
            {
                InputBitOrdering = BitOrdering.LSB_FIRST,
                OutputEndianess = Endianess.BIG_ENDIAN,
                OutputBitOrdering = BitOrdering.LSB_FIRST,
                OutputInverted = true
            };
            byte[] data = Encoding.ASCII.GetBytes("123456789");
            crc.Calculate(data, 0, data.Length);
            Assert.Equal(0xCBF43926u, crc.Checksum);
        }

        [Fact]
        public void Crc32RejectsDataThatIsNoMultipleOfTheInputSize()
        {
            CRC32 crc = new CRC32(0) { InputSize = 4 };
            Assert.ThrowsAny<System.Exception>(() => crc.Calculate(new byte[6], 0, 6));
        }

        [Fact]
        public void FirmwareFileInfoNeedsTypeAndData()
        {
            FirmwareFileInfo valid = new FirmwareFileInfo(FirmwareFileType.Firmware, 1, 2, 3, false, new byte[] { 1, 2 });
            Assert.True(valid.IsValid);
            Assert.Equal("1.2.3", valid.Version);
            Assert.Equal(2u, valid.Size);
            Assert.False(new FirmwareFileInfo(FirmwareFileType.None, 1, 2, 3, false, new byte[] { 1 }).IsValid);
            Assert.False(new FirmwareFileInfo(FirmwareFileType.Firmware, 1, 2, 3, false, null).IsValid);
        }
    }
}
