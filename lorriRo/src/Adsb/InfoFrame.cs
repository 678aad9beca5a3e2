namespace lorriRo.Adsb
{
	/// <summary>
	/// Reads the headers of the information frames a FIS-B uplink carries, and holds the framing
	/// bytes of the receiver link.
	/// An information frame starts with 2 header bytes: a 9-bit length, 3 reserved bits and a 4-bit
	/// frame type. A text/graphical frame then holds an APDU whose header is 4 bytes long when it
	/// carries only hours and minutes: flags, an 11-bit product ID, a 2-bit time option, then the
	/// 5-bit hours and 6-bit minutes the product was prepared at. The product payload starts at
	/// byte 6 of the frame.
	/// </summary>
	public static class InfoFrame
	{
		/// <summary>Starts and ends every frame on the receiver link ('~').</summary>
		public const byte MessageDelimiter = 0x7E;
		/// <summary>Precedes a body byte that equals MessageDelimiter or EscapeCharacter.</summary>
		public const byte EscapeCharacter = 0x7D;
		/// <summary>An escaped byte is sent XORed with this.</summary>
		public const byte EscapeXOR = 0x20;

		public static FrameType GetFrameType(byte[] frame)
		{
			return (FrameType)(frame[1] & 0x0F);
		}

		/// <summary>
		/// The FIS-B product ID of the APDU in the frame; ProductId._ERROR when the frame is too short
		/// to hold an APDU header.
		/// </summary>
		public static ProductId GetProductId(byte[] frame)
		{
			if (frame == null || frame.Length < 6)
				return ProductId._ERROR;

			int id = ((frame[2] & 0x1F) << 6) | (frame[3] >> 2);
			switch (id)
			{
				case 8: return ProductId.NOTAM;
				case 11: return ProductId.AIRMET;
				case 12: return ProductId.SIGMET;
				case 13: return ProductId.SUA;
				case 63: return ProductId.Nexrad;
				case 64: return ProductId.NexradConus;
				case 103: return ProductId.Lightning;
				case 413: return ProductId.Dlac;
				default: return (ProductId)id;
			}
		}

		/// <summary>
		/// The UTC hour and minute the product was prepared at. Only the hours-and-minutes time
		/// option is read; the others (with seconds, or with month and day) shift the fields.
		/// </summary>
		public static void GetUtcTime(byte[] frame, out int hour, out int minute)
		{
			int timeOption = ((frame[3] & 0x01) << 1) | (frame[4] >> 7);
			switch (timeOption)
			{
				case 2:
				case 3:
					// Month and day come first.
					hour = (frame[5] & 0x3E) >> 1;
					minute = ((frame[5] & 0x01) << 5) | (frame[6] >> 3);
					break;
				default:
					hour = (frame[4] & 0x7C) >> 2;
					minute = ((frame[4] & 0x03) << 4) | (frame[5] >> 4);
					break;
			}
		}
	}
}
