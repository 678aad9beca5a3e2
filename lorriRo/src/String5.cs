using System;
using System.IO;

namespace lorriRo
{
	/// <summary>
	/// An identifier of up to 5 characters (airport, fix, transition, cycle) packed into one uint,
	/// 6 bits a character, the first character in the highest bits, so that the encoded values of
	/// equal-length identifiers sort like the text. Characters are the 64 from ' ' to '_'
	/// (digits, upper case letters and punctuation); lower case is stored as upper case, others as
	/// '?'. A space packs to 0, so trailing spaces are dropped and 0 is the empty identifier.
	/// </summary>
	[Serializable]
	public struct String5 : IEquatable<String5>
	{
		public const int MaxLength = 5;
		private const int BitsPerChar = 6;
		private const int FirstCharShift = BitsPerChar * (MaxLength - 1);
		private const uint CharMask = (1 << BitsPerChar) - 1;

		/// <summary>The packed characters, as the data files write and read them (4 bytes).</summary>
		public uint EncodedValue;

		public String5(string value)
		{
			EncodedValue = Encode(value);
		}

		public String5(uint encodedValue)
		{
			EncodedValue = encodedValue;
		}

		public static readonly String5 Empty = new String5(0u);

		#region Accessors
		public string Value
		{
			get { return Decode(EncodedValue); }
		}

		public int Length
		{
			get
			{
				int length = MaxLength;
				uint value = EncodedValue;
				while (length > 0 && (value & CharMask) == 0)
				{
					value >>= BitsPerChar;
					length--;
				}
				return length;
			}
		}

		public bool IsEmpty
		{
			get { return EncodedValue == 0; }
		}

		/// <summary>The character at <paramref name="index"/> (0 to 4); a space past the end of a shorter identifier.</summary>
		public char this[int index]
		{
			get
			{
				if (index < 0 || index >= MaxLength)
					throw new IndexOutOfRangeException();
				return (char)(((EncodedValue >> (FirstCharShift - index * BitsPerChar)) & CharMask) + ' ');
			}
		}

		/// <summary>The identifier read as a whole number (a data version such as "2412"); 0 when it is not one.</summary>
		public int IntValue
		{
			get
			{
				int result;
				return int.TryParse(Value, out result) ? result : 0;
			}
		}
		#endregion

		#region Encoding
		private static uint _EncodeChar(char c)
		{
			if (c >= 'a' && c <= 'z')
				c = (char)(c - 'a' + 'A');
			if (c < ' ' || c > '_')
				c = '?';
			return (uint)(c - ' ');
		}

		public static uint Encode(string value)
		{
			if (string.IsNullOrEmpty(value))
				return 0;
			uint result = 0;
			int length = Math.Min(value.Length, MaxLength);
			for (int i = 0; i < length; i++)
				result |= _EncodeChar(value[i]) << (FirstCharShift - i * BitsPerChar);
			return result;
		}

		public static string Decode(uint encodedValue)
		{
			if (encodedValue == 0)
				return string.Empty;
			char[] chars = new char[MaxLength];
			for (int i = 0; i < MaxLength; i++)
				chars[i] = (char)(((encodedValue >> (FirstCharShift - i * BitsPerChar)) & CharMask) + ' ');
			return new string(chars).TrimEnd(' ');
		}
		#endregion

		#region Matching
		public bool Matches(string text)
		{
			if (text == null)
				return IsEmpty;
			if (text.Length > MaxLength)
				return false;
			return Encode(text) == EncodedValue;
		}

		/// <summary>Whole match against search text given as bytes (one byte a character).</summary>
		public bool Matches(byte[] text)
		{
			bool isExact;
			return PartiallyMatches(text, out isExact) && isExact;
		}

		/// <summary>True when the identifier starts with the search text; <paramref name="isExact"/> tells whether it is the whole identifier.</summary>
		public bool PartiallyMatches(byte[] text, out bool isExact)
		{
			isExact = false;
			if (text == null)
				return false;
			int length = Length;
			if (text.Length > length)
				return false;
			for (int i = 0; i < text.Length; i++)
			{
				uint code = (EncodedValue >> (FirstCharShift - i * BitsPerChar)) & CharMask;
				if (code != _EncodeChar((char)text[i]))
					return false;
			}
			isExact = text.Length == length;
			return true;
		}
		#endregion

		#region Serialization
		public void Serialize(BinaryWriter writer)
		{
			writer.Write(EncodedValue);
		}

		public void Deserialize(BinaryReader reader)
		{
			EncodedValue = reader.ReadUInt32();
		}
		#endregion

		#region Operators
		public static implicit operator string(String5 value)
		{
			return value.Value;
		}

		public static implicit operator String5(string value)
		{
			return new String5(value);
		}

		public static bool operator ==(String5 left, String5 right)
		{
			return left.EncodedValue == right.EncodedValue;
		}

		public static bool operator !=(String5 left, String5 right)
		{
			return left.EncodedValue != right.EncodedValue;
		}

		public static bool operator ==(String5 left, string right)
		{
			return left.Matches(right);
		}

		public static bool operator !=(String5 left, string right)
		{
			return !left.Matches(right);
		}

		public bool Equals(String5 other)
		{
			return EncodedValue == other.EncodedValue;
		}

		public override bool Equals(object obj)
		{
			return obj is String5 && ((String5)obj).EncodedValue == EncodedValue;
		}

		public override int GetHashCode()
		{
			return (int)EncodedValue;
		}

		public override string ToString()
		{
			return Value;
		}
		#endregion
	}
}
