/*
 * Packs a unique ID, a month count and feature flags into an eight-character activation code, and
 * unpacks them again. Encode writes four base32 characters for the ID, one for months, one for
 * features and two check characters taken from the hash of those six, then Conceal shifts each
 * character along the code wheel by its position. Decode drops everything not on the wheel and
 * requires exactly eight characters. It undoes the shift with Reveal and recomputes the check from
 * the first six characters. Only when the check matches does it read the fields back with
 * FromBase32String.
 */
using System;
using System.Linq;
using System.Text;

namespace lorriRo.Licensing
{
	public class ActivationCode
	{
		/// <summary>
		/// The highest flag is 0x10, so every combination fits in the five bits that the single
		/// base32 character written by Encode can hold.
		/// </summary>
		[Flags]
		public enum FeaturesENUM
		{
			None = 0, 			// none
			NEWUSERONLY = 8, 	// apply only to new users
			DISPATCHMODE = 0x10,// Send launchst.dat file - dispatch mode

			VFR = 1, 			// VFR subscription
			IFR = 2, 			// IFR subscription
			MULTIPLATFORM =4,	// Multiplatform add on
		}

		public uint UniqueID;
		public byte Months;
		public FeaturesENUM Features;

		/// <summary>
		/// Each character carries 5 bits, taken from the least significant end, so only the low 20
		/// bits of uniqueID survive. Months above 31 are clamped because one character holds at
		/// most 31.
		/// </summary>
		public static string Encode(uint uniqueID, uint months, FeaturesENUM features)
		{
			string value = Encoder.ToBase32String(uniqueID, 4);
			if (months > 31)
			{
				value += Encoder.ToBase32String(31, 1);
			}
			else
			{
				value += Encoder.ToBase32String(months, 1);
			}
			value += Encoder.ToBase32String((uint)features, 1);

			int hashcode = value.GetHashCode();
			value += Encoder.ToBase32String((uint)hashcode, 2);

			return Encoder.Conceal(value);
		}

		public static ActivationCode Decode(string typedCode)
		{
			string raw = "";
			foreach (char ch in typedCode)
			{
				// Characters not on the wheel, such as separators and spaces, are dropped, so a
				// code typed with or without grouping decodes the same.
				if (Encoder.MainWheel.Contains(ch))
					raw += ch;
			}
			if (raw.Length == 8)
			{
				string code = Encoder.Reveal(raw);

				string hash0 = Encoder.ToBase32String((uint)code.Substring(0, 6).GetHashCode(), 2);
				string hash1 = code.Substring(6, 2);

				if (hash0 == hash1)
				{
					return new ActivationCode
					{
						UniqueID = Encoder.FromBase32String(code.Substring(0, 4)),
						Months = (byte)Encoder.FromBase32String(code.Substring(4, 1)),
						Features = (FeaturesENUM)Encoder.FromBase32String(code.Substring(5, 1))
					};
				}
				throw new Exception("Invalid code");
			}
			throw new Exception("Code should be 8 characters");
		}

		class Encoder
		{
			public const string Base32Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
			public const string MainWheel = "NPUV5KLQ9AH7BWX6G8JYZ2RSD34CEFTM";

			/// <summary>
			/// Sorting the wheel gives the plain order used to index characters. When the wheel
			/// holds exactly the Base32Alphabet characters, this order equals Base32Alphabet, so
			/// sorted indexes match base32 digit values.
			/// </summary>
			protected static char[] sortedAlphabet(string wheel)
			{
				char[] wheelChars = wheel.ToCharArray();
				Array.Sort(wheelChars);
				return wheelChars;
			}

			public static string Conceal(string value)
			{
				string alphabet = Encoder.MainWheel; //iFly code wheel (order can be changed but must contain all and only chars in Base32Alphabet)
				char[] sorted = sortedAlphabet(alphabet); //'alphabet' arranged in lexicographical order

				//Check for duplicates
				char[] distinctChars = System.Linq.Enumerable.Distinct(alphabet).ToArray();
				if (distinctChars.Length != alphabet.Length)
					throw new ArgumentException("Error: Wheel contains duplicate characters.");

			

				string result = "";
				for (int i = 0; i < value.Length; i++)
				{
					int offset = Array.IndexOf(sorted, value[i]);
					if (offset == -1)
					{
						throw new ArgumentException("Error: supplied character '" + value[i] + "' does not appear in code wheel.", value);
					}
					// The shift grows with position, so equal characters conceal differently. For
					// example, sorted index 30 at position 3 becomes wheel[(30+3)%32] = wheel[1].
					char ch = alphabet[(offset + i) % alphabet.Length];

					result += ch;
				}
				return result;
			}

			public static string Reveal(string input)
			{
				string alphabet = Encoder.MainWheel; //iFly code wheel (order can be changed but must contain all and only chars in Base32Alphabet)
				char[] sorted = sortedAlphabet(alphabet);
				
				string result = "";
				for (int i = 0; i < input.Length; i++)
				{
					// This inverts Conceal. Wheel index 1 at position 3 gives 1-3 = -2, which C# %
					// leaves negative, so the loop adds 32 to reach sorted index 30.
					int offset = alphabet.IndexOf(input[i]) - i;
					offset = offset % alphabet.Length;
					while (offset < 0)
					{
						offset += alphabet.Length;
					}
					result += sorted[offset];
				}
				return result;
			}

			/// <summary>
			///     Converts the value to a base32 string and keeps the first 'digits' characters.
			/// </summary>
			public static string ToBase32String(uint value, int digits)
			{
				return Encoder.ToBase32String(value).Substring(0, digits);
			}

			/// <summary>
			///     Converts the bytes of the value to a base32 string, 5 bits per character.
			/// </summary>
			public static string ToBase32String(uint value)
			{
				byte[] raw = BitConverter.GetBytes(value);

				var result = new StringBuilder();

				byte offset;
				int position = 5;
				// Emits 5-bit groups starting from the lowest bits of the first byte, so on
				// little-endian machines the first character is value & 31. A group that crosses
				// two bytes (position > 8) joins high bits of one byte with low bits of the next.
				// Four bytes yield 7 characters.
				for (int b = 0; b < raw.Length; /* b will be incremented within the loop */)
				{
					if (position > 8)
					{
						offset = (byte)(raw[b++] >> (position - 5));

						if (b != raw.Length)
							offset = (byte)(((byte)(raw[b] << (16 - position)) >> 3) | offset);

						position -= 3;
					}
					else if (position == 8)
					{
						offset = (byte)(raw[b++] >> 3);
						position -= 3;
					}
					else
					{
						offset = (byte)(((byte)(raw[b] << (8 - position)) >> 3));
						position += 5;
					}
					result.Append(Base32Alphabet[offset]);
				}
				return result.ToString();
			}

			public static uint FromBase32String(string str)
			{
				str += "2"; //we need somewhere for the algo to read from
				// The appended digit has index 0 and adds no bits. Total bits / 8 gives the byte
				// count, so 4 characters make 25 bits and 3 bytes holding 20 bits. Seven or more
				// input characters give more than the 4 bytes that the copy below accepts.
				int numBytes = (str.Length * 5) / 8;
				if (numBytes == 0)
					numBytes = 1;

				byte[] raw = new byte[numBytes];

				str = str.ToUpper();

				
				if (str.Length < 2) //1
				{
					raw[0] = (byte)(Base32Alphabet.IndexOf(str[0]));
				}
				else if (str.Length < 3) //2
				{
					raw[0] = (byte)(Base32Alphabet.IndexOf(str[0]) | (Base32Alphabet.IndexOf(str[1]) << 5));
				}
				else
				{
					int currentByte = Base32Alphabet.IndexOf(str[0]) | (Base32Alphabet.IndexOf(str[1]) << 5);
					int sourcePosition = 10;
					int offsetPosition = 2;
					for (int i = 0; i < raw.Length; i++)
					{
						raw[i] = (byte)(currentByte);
						currentByte >>= 8;
						sourcePosition -= 8;

						while (sourcePosition < 8 && offsetPosition < str.Length)
						{
							currentByte = currentByte | (Base32Alphabet.IndexOf(str[offsetPosition]) << sourcePosition);
							offsetPosition++;
							sourcePosition += 5;
						}
					}
				}
				byte[] best = new byte[4];
				raw.CopyTo(best, 0);

				return BitConverter.ToUInt32(best, 0);
			}
		}
		
		
	}
}
