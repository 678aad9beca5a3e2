using System.Text;

namespace lorriRo.Adsb
{
	/// <summary>
	/// Decodes the DLAC text of FIS-B generic text products: 6-bit characters, four packed into
	/// every three bytes. Code 0 (ETX) ends the text; code 28 (TAB) means "the next code is a
	/// count of spaces".
	/// </summary>
	public static class Dlac
	{
		private const int Etx = 0;
		private const int Tab = 28;

		private static readonly char[] s_Alphabet =
			("\x03" + "ABCDEFGHIJKLMNOPQRSTUVWXYZ" + "\x1A" + "\t" + "\x1E" + "\n" + "|" + " !\"#$%&'()*+,-./0123456789:;<=>?").ToCharArray();

		public static string Decode(byte[] data, int offset, int length)
		{
			var sb = new StringBuilder(length * 4 / 3 + 1);
			bool isTab = false;
			int end = offset + length;
			for (int i = offset; i < end; i += 3)
			{
				int b0 = data[i];
				int b1 = i + 1 < end ? data[i + 1] : 0;
				int b2 = i + 2 < end ? data[i + 2] : 0;
				int[] codes =
				{
					(b0 >> 2) & 0x3F,
					((b0 & 0x03) << 4) | (b1 >> 4),
					((b1 & 0x0F) << 2) | (b2 >> 6),
					b2 & 0x3F,
				};
				foreach (int code in codes)
				{
					if (isTab)
					{
						sb.Append(' ', code);
						isTab = false;
					}
					else if (code == Etx)
						return sb.ToString();
					else if (code == Tab)
						isTab = true;
					else
						sb.Append(s_Alphabet[code]);
				}
			}
			return sb.ToString();
		}
	}
}
