namespace lorriRo {
	/// <summary>
	/// Represents an non-cryptographic hash of a string.
	/// </summary>
	public struct NameHash {

		/// <summary>
		/// A value of zero marks a null hash with no name; see IsNull.
		/// </summary>
		public uint Value;

		/// <summary>
		/// Gets the name (string) version of the hash, stored in an internal string table.
		/// </summary>
		public string Name {
			get { return new String5(Value).Value; }
		}

		/// <summary>
		/// Gets the hash value as a hex-encoded string.
		/// </summary>
		public string HexValue {
			// Always eight uppercase hex digits, zero-padded, for example 0x1A becomes "0000001A".
			get { return Value.ToString("X8"); }
		}

		/// <summary>
		/// Gets whether this is a Null hash (no name).
		/// </summary>
		public bool IsNull {
			get { return Value == 0; }
		}

		/// <summary>
		/// Creates a hash from a raw hash value.
		/// </summary>
		public NameHash(uint val) {
			Value = val;
		}

		/// <summary>
		/// Creates a hash from a string.
		/// </summary>
		public NameHash(string name) {
			// The hash is the CRC of the string, so equal strings always give equal hashes.
			Value = iCRC.GetStringCRC(name).Value;
		}

		public override string ToString() {
			return "Hash[" + Value.ToString("X8") + "]";
		}
	}
}
