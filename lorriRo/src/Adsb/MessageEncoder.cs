/*
 * Frames a byte message for transmission. Encode computes a CRC-16 over the payload and appends it
 * low byte first. Any payload or CRC byte equal to the delimiter or escape character is written as
 * the escape character followed by that byte XORed with EscapeXOR, and the result is wrapped in
 * delimiters. GetEncodedLengthOfMessage sizes the buffer using the same escaping test, so the two
 * must change together. The second encoder writes payload and CRC raw, with no escaping.
 */
namespace lorriRo.Adsb;

public static class MessageEncoder
{
	/// <summary>
	/// Counts one byte for each plain byte and two for each escaped one. Example: a 3-byte payload
	/// with one delimiter byte and CRC bytes that need no escaping gives 2 + 1 + 1 + (1 + 2 + 1) =
	/// 8.
	/// </summary>
	private static int GetEncodedLengthOfMessage(byte[] messageBytes, byte crc_lsb, byte crc_msb)
	{
		int originalLength = messageBytes.Length;
		int length = 2; //start delimter '~' and end delimiter '~'
		length += (crc_lsb == InfoFrame.MessageDelimiter || crc_lsb == InfoFrame.EscapeCharacter) ? 2 : 1;
		length += (crc_msb == InfoFrame.MessageDelimiter || crc_msb == InfoFrame.EscapeCharacter) ? 2 : 1;
		for(int i = 0; i < originalLength; i++)
		{
			byte b = messageBytes[i];
			if(b == InfoFrame.MessageDelimiter || b == InfoFrame.EscapeCharacter)
			{
				length += 2;
			}
			else
			{
				length++;
			}
		}
		return length;
	}

	//http://ww1.microchip.com/downloads/en/AppNotes/00248a.pdf
	public static byte[] Encode(byte[] messageBytes)
	{
		// The CRC covers only the unescaped payload. The delimiters and escape bytes are not part
		// of it.
		var crc = Crc16.Compute(messageBytes);
		byte crc_lsb = (byte)(crc & 0xff);
		byte crc_msb = (byte)(crc >> 8);

		int length = GetEncodedLengthOfMessage(messageBytes, crc_lsb, crc_msb);

		int origLength = messageBytes.Length;
		byte[] buffer = new byte[length];
		int bufferIndex = 0;

		buffer[bufferIndex] = InfoFrame.MessageDelimiter;
		++bufferIndex;

		for(int i = 0; i < origLength; i++)
		{
			byte ch = messageBytes[i];
			if(ch == InfoFrame.MessageDelimiter ||
				 ch == InfoFrame.EscapeCharacter)
			{
				buffer[bufferIndex] = InfoFrame.EscapeCharacter;
				bufferIndex++;

				buffer[bufferIndex] = (byte)(ch ^ InfoFrame.EscapeXOR);
				bufferIndex++;
			}
			else
			{
				buffer[bufferIndex] = ch;
				++bufferIndex;
			}
		}

		// CRC bytes follow the same escaping rule as the payload. In both branches bufferIndex
		// ends on the last byte written, and the shared increment after each branch moves past it.
		if(crc_lsb == InfoFrame.MessageDelimiter || crc_lsb == InfoFrame.EscapeCharacter)
		{
			buffer[bufferIndex] = InfoFrame.EscapeCharacter;
			++bufferIndex;
			buffer[bufferIndex] = (byte)(crc_lsb ^ InfoFrame.EscapeXOR);
		}
		else
		{
			buffer[bufferIndex] = crc_lsb;
		}
		++bufferIndex;
		if(crc_msb == InfoFrame.MessageDelimiter || crc_msb == InfoFrame.EscapeCharacter)
		{
			buffer[bufferIndex] = InfoFrame.EscapeCharacter;
			++bufferIndex;
			buffer[bufferIndex] = (byte)(crc_msb ^ InfoFrame.EscapeXOR);
		}
		else
		{
			buffer[bufferIndex] = crc_msb;
		}
		++bufferIndex;
		// The final delimiter lands on index length - 1 only while the length count matches the
		// escaping done above.
		buffer[bufferIndex] = InfoFrame.MessageDelimiter;
		return buffer;
	}



	//The Skyguard sends an ACK even though there was an error in the CRC
	//as long as the format of the message is correct.
	public static byte[] EncodeButNoInternalEscapesCauseOfSkyguardBug(byte[] messageBytes)
	{
		var crc = Crc16.Compute(messageBytes);
		byte crc_lsb = (byte)(crc & 0xff);
		byte crc_msb = (byte)(crc >> 8);
		// The length is the payload plus two delimiters plus two CRC bytes. A payload or CRC byte
		// equal to the delimiter therefore appears unescaped in the output.
		int length = messageBytes.Length + 4;

		int origLength = messageBytes.Length;
		byte[] buffer = new byte[length];
		int bufferIndex = 0;

		buffer[bufferIndex] = InfoFrame.MessageDelimiter;
		++bufferIndex;

		for(int i = 0; i < origLength; i++)
		{
			byte ch = messageBytes[i];
			buffer[bufferIndex] = ch;
			++bufferIndex;
		}

		buffer[bufferIndex] = crc_lsb;
		++bufferIndex;
		buffer[bufferIndex] = crc_msb;
		++bufferIndex;
		buffer[bufferIndex] = InfoFrame.MessageDelimiter;
		return buffer;
	}
}
