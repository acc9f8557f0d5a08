/*
 * Static helpers that convert between bytes, uppercase hex text, padded ASCII strings and
 * big-endian integers, plus the port enum whose member names PosCommunicator opens.
 */
namespace Nortalia.PosCommunicatorLib
{
	internal static class MyUtils
	{

		/// <summary>
		/// Maps a nibble from 0 to 15 to its ASCII hex digit: 0 to 9 give '0' to '9', and 10 to 15
		/// give 'A' to 'F'.
		/// </summary>
		private static byte bin_to_hex(byte n)
		{
			if (n < 10)
			{
				return (byte)(n + '0');
			}
			return (byte)(n - 10 + 'A');
		}

		/// <summary>
		/// The output is twice as long, with the high nibble first: byte 0x3C becomes '3','C'.
		/// </summary>
		public static byte[] BinToHex(byte[] bin)
		{
			byte[] hex = new byte[bin.Length * 2];

			for (int i = 0; i < bin.Length; i++)
			{
				byte ch = bin[i];

				hex[2 * i] = bin_to_hex((byte)(ch / 16));
				hex[2 * i + 1] = bin_to_hex((byte)(ch % 16));
			}

			return hex;
		}

		public static byte[] StringToByteArray(string s, int expectedLen, char paddingChar)
		{
			return StringToByteArray(s, expectedLen, paddingChar, true);
		}




		/// <summary>
		/// Padding only lengthens the string, so a longer string keeps just its first expectedLen
		/// characters on either side. Each char is cast to a byte, which keeps its low 8 bits.
		/// </summary>
		public static byte[] StringToByteArray(string s, int expectedLen, char paddingChar, bool padRight)
		{
			string padStr;
			if (padRight)
			{
				padStr = s.PadRight(expectedLen, paddingChar);
			}
			else
			{
				padStr = s.PadLeft(expectedLen, paddingChar);
			}
			byte[] ret = new byte[expectedLen];
			for (int i = 0; i < expectedLen; i++)
			{
				ret[i] = (byte)padStr[i];
			}

			return ret;
		}

		public static byte[] StringToByteArray(string s)
		{
			byte[] ret = new byte[s.Length];
			for (int i = 0; i < s.Length; i++)
			{
				ret[i] = (byte)s[i];
			}

			return ret;
		}

		/// <summary>
		/// Puts the most significant byte first: 258 gives 00 00 01 02.
		/// </summary>
		public static byte[] IntToByteArray(int number)
		{
			byte[] res = new byte[4];
			for (int i = 3; i >= 0; i--)
			{
				res[i] = (byte)(number % 256);
				number = number / 256;
			}

			return res;
		}

		/// <summary>
		/// Reads len bytes from index, most significant first, which reverses IntToByteArray.
		/// </summary>
		public static int ByteArrayToInt(byte[] buff, int index, int len)
		{
			int res = 0;

			for (int i = index; i < index + len; i++)
			{
				res = res * 256 + buff[i];
			}

			return res;
		}
	}

	/// <summary>
	/// PosCommunicator passes the member's name to SerialPort, so the names matter here and the
	/// numbers don't.
	/// </summary>
	public enum COMPort
	{
		COM1 = 0,
		COM2 = 1,
		COM3 = 2,
		COM4 = 3,
		COM5 = 4,
		COM6 = 5,
		COM7 = 6,
		COM8 = 7,
		COM9 = 8,
		COM10 = 9
	}

}
