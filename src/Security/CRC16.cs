/*
 * Computes a 16-bit CRC nibble by nibble through two 16-entry tables, keeping the running value in
 * one shared two-byte register that Init resets before each pass. Set appends the value high byte
 * first. Check runs a buffer from Set back through the register, which then ends at zero.
 */
using System.Linq;

namespace Bravibex.Security
{
    public class CRC16
    {
		private static readonly byte[] lookupHi = { 0x00, 0x10, 0x20, 0x30, 0x40, 0x50, 0x60, 0x70, 0x81, 0x91, 0xA1, 0xB1, 0xC1, 0xD1, 0xE1, 0xF1 };

		private static readonly byte[] lookupLo = { 0x00, 0x21, 0x42, 0x63, 0x84, 0xA5, 0xC6, 0xE7, 0x08, 0x29, 0x4A, 0x6B, 0x8C, 0xAD, 0xCE, 0xEF };

		private static byte[] crc = { 0x00, 0x00 };

		private static void Init()
		{ // 0xFFFF
			crc[0] = 0xFF;
			crc[1] = 0xFF;
		}

		private static void UpdateNibble(byte b)
		{
			// With the register at 0xFFFF and nibble 0x0, the index is 0xF and the register shifts
			// to 0xFFF0 before the table bytes are XORed in.
			byte updatedNibble = (byte)((crc[1] >> 4) ^ b);
			crc[1] = (byte)((crc[1] << 4) | (crc[0] >> 4));
			crc[0] = (byte)(crc[0] << 4);

			crc[1] = (byte)(crc[1] ^ lookupHi[updatedNibble]);
			crc[0] = (byte)(crc[0] ^ lookupLo[updatedNibble]);
		}

		private static void Update(byte b)
		{
			UpdateNibble((byte)(b >> 4));
			UpdateNibble((byte)(b & 0x0F));
		}

		private static void BlockUpdate(byte[] buffer)
		{
			foreach (var b in buffer)
			{
				Update(b);
			}
		}

		public static bool Check(byte[] buffer)
		{
			Init();
			BlockUpdate(buffer);

			if (crc[0] == 0 && crc[1] == 0)
			{
				return true;
			}
			return false;
		}

		public static byte[] Set(byte[] buffer)
		{
			Init();
			BlockUpdate(buffer);

			// For an empty buffer the register keeps its start value, so Set returns just 0xFF,
			// 0xFF.
			var arrays = new[] { buffer, new byte[] { crc[1], crc[0] } };
			var result = new byte[arrays.Sum(x => x.Length)];
			int offset = 0;

			foreach (byte[] array in arrays)
			{
				System.Buffer.BlockCopy(array, 0, result, offset, array.Length);
				offset += array.Length;
			}

			return result;
		}
	}
}
