using System;
using System.IO;

namespace lorriRo
{
	/// <summary>
	/// Obstruction - used by the ObstructionAlert and other systems.
	/// 
	/// Owned by the <seealso cref="Database"/> and maintained in its SectorTrees.
	/// 
	/// Serialized with a BinaryWriter, so they can be saved to and loaded from the database files.
	/// </summary>
	public partial struct Obstruction : IHasBoundingRegion, IHasByteSize, IDisposable, IIsDisposed
	{
		/// <summary>
		/// The struct is packed into five bytes plus the serialized location, so every bit field
		/// below must keep its width and position or saved database files will decode wrongly.
		/// </summary>
		public Coordinate	Location;

		/// <summary>
		/// Low 6 bits hold the index into ObstructionType.NameList; the top two bits are masked off
		/// on every read and write.
		/// </summary>
		private byte		_typeIndex;
		/// <summary>
		/// High nibble is the location error index and low nibble the altitude error index, each 0
		/// to 8 as produced by the importer.
		/// </summary>
		private byte        _errorIndices;
		/// <summary>
		/// Low nibble is the LightingTypeCode and high nibble the quantity, so quantities above 15
		/// cannot be stored.
		/// </summary>
		private byte		_lightingAndQuantity;

		/// <summary>
		/// Max MSL - Stored in a compact format that in 20 foot increments.  The minimum value is -1000ft,
		/// thus this can go up 39959, which is greater than any possibly obstruction height (Everest is just about 29k).
		/// </summary>
		public const int MSL_MinFeet = -1000;
		/// <summary>
		/// 2047 steps of 20 ft above -1000 ft gives 39940 ft, the highest value the 11-bit field
		/// can actually decode to.
		/// </summary>
		public const int MSL_MaxFeet = 39959;
		public const int MSL_Precision = 20;
        public static readonly Altitude MaxMSL = Altitude.FromFeet(MSL_MaxFeet);
        public static readonly Altitude MinMSL = Altitude.FromFeet(MSL_MinFeet);

        /// <summary>
        /// Bit 15 is the verified flag, bits 11 to 14 the marking code, and bits 0 to 10 the MSL in
        /// 20 ft steps above MSL_MinFeet.
        /// </summary>
        private ushort		_verified_marking_msl;

		/// <summary>
		/// AGL (Encoded) - Represents the height of the structure off the ground, not including terrain height.
		/// Usually matches up with its absolute height (MSL minus elevation at its base)
		/// </summary>
		private byte		_aglEncoded;

		// Encoding AGL (high or low scale modes):
		const int AGL_SmallIncrement		= 20;		// Multiplied by the 7-bit encodings
		/// <summary>
		/// With the high bit set, 127 steps of 125 ft reach 15875 ft, but the encoder clamps at
		/// 15750 ft (126 steps).
		/// </summary>
		const int AGL_LargeIncrement		= 125;		// Multiplied by the 7-bit encodings

        /// <summary>
        /// Altitude tolerances in feet, indexed by the <see cref="AltitudeErrorIndex"/>.  The last entry is the unknown error.
        /// </summary>
        public static int[] AltitudeTolerances = new int[] { 3, 10, 20, 50, 125, 250, 500, 1000, 1000 };

        /// <summary>
        /// Display names of the <see cref="AltitudeTolerances"/>.
        /// </summary>
        public static string[] AltitudeToleranceNames = new string[] { "3", "10", "20", "50", "125", "250", "500", "1000", "Error Unknown" };

        /// <summary>
        /// Location tolerances in feet, indexed by the <see cref="LocationErrorIndex"/>.  The last entry is the unknown error.
        /// </summary>
        public static int[] LocationTolerances = new int[] { 20, 50, 100, 250, 500, 1000, 3000, 6000, 6000 };

        /// <summary>
        /// Display names of the <see cref="LocationTolerances"/>.
        /// </summary>
        public static string[] LocationToleranceNames = new string[] { "20 ft", "50 ft", "100 ft", "250 ft", "500 ft", "1000 ft", "1/2 NM", "1 NM", "Error Unknown" };

		/// <summary>
		/// Any disposal code - pretty much a dummy function needed to satisfy IDisposable for our database trees.
		/// </summary>
		public void Dispose()
        {
		}

		/// <summary>
		/// Returns false - used by database trees.
		/// </summary>
		public bool IsDisposed { get { return false; } }

		/// <summary>
		/// Obstruction Type Code - Derived from the 6-bits in the _typeIndex member.  The ObstructionType gives you
		/// the name of the obstruction.
		/// </summary>
		/// <value>The type.</value>
		public ObstructionType Type { get { return new ObstructionType(_typeIndex & 0x3F); } }

		/// <summary>
        /// Represents the 4-bit index into our <see cref="AltitudeTolerances"/> array.
        /// This is the estimated accuracy of the reported MSL.
		/// </summary>
        /// <value>The index of the altitude error.</value>
        public int AltitudeErrorIndex { get { return (_errorIndices & 0x0F); } }

        /// <summary>
        /// Represents the 4-bit index into our <see cref="LocationTolerances"/> array.
        /// This is the estimated accuracy of the reported Position Coordinate.
        /// </summary>
        /// <value>The index of the position error.</value>
        public int LocationErrorIndex { get { return (_errorIndices >> 4); } }

        /// <summary>
        /// Returns true if this obstruction has any noted error in its AGL (or MSL) height.
        /// </summary>
        /// <value><c>true</c> if this instance has altitude error; otherwise, <c>false</c>.</value>
        public bool HasAltitudeError
		{
			get
			{
                // Index 2 is 20 ft, so only tolerances of 50 ft or more count as an altitude
                // error.
                return (AltitudeErrorIndex > 2);	// 2 = 20ft, meaning 20+ required to be noteworthy.
            }
		}

        /// <summary>
        /// Returns true if <see cref="AltitudeErrorIndex"/> is set to the last entry, which is treated a little
        /// differently by some algorithms.
        /// </summary>
        /// <value><c>true</c> if this instance has altitude error; otherwise, <c>false</c>.</value>
        public bool IsAltitudeErrorUknown { get { return (AltitudeErrorIndex == AltitudeTolerances.Length - 1); } }        

        /// <summary>
        /// Returns the conveter altitude error that represents the declared error index.
        /// </summary>
        public Altitude AltitudeError
		{
			get
			{
                // The importer forces out-of-range letters to index 8, so this lookup stays in
                // bounds for imported data.
                return Altitude.FromFeet(AltitudeTolerances[AltitudeErrorIndex]);
            }
		}

        /// <summary>
        /// Returns an encoded character representing the altitude tolerance error.
        /// For Example, 'A' = 3ft, B = 10ft, F = 250ft, G= 500ft, I = Unknown.
        /// </summary>
        public char AltitudeErrorCode
		{
			get
			{
                // Index 0 maps to 'A' and the unknown index 8 maps to 'I', mirroring how the
                // importer decodes the letter.
                return (char)('A' + AltitudeErrorIndex);
			}
		}

		/// <summary>
		/// Returns display string for the last char of the ObsAlt tolerance value.
		/// For example, Returns the string "3", "10", "20", .., "1000" or "Error Unknown".
		/// </summary>
		public string AltitudeErrorDesc
		{
			get
			{
                string[] values = AltitudeToleranceNames;
                int count = values.Length;
                // The unknown entry is shown bare, without the "+/- " prefix given to real
                // tolerances.
                if (AltitudeErrorIndex == count - 1) return values [AltitudeErrorIndex];
                return "+/- " + values [AltitudeErrorIndex];
            }
		}

		/// <summary>
		/// Returns true if the obstruction reports a significant error in location.
		/// </summary>
		public bool HasLocationError
		{
			get
			{
                // Index 4 is 500 ft, so only horizontal tolerances of 1000 ft or more count as a
                // location error.
                return LocationErrorIndex > 4;
			}
		}

		/// <summary>
		/// Returns the converted location error that represents the declared error index.
		/// </summary>
		public Distance LocationError
		{
			get
			{
                return Distance.FromFeet(LocationTolerances[LocationErrorIndex]);
			}
		}

		/// <summary>
		/// Returns an encoded character representing the position tolerance error.
		/// For Example, '1' = 20ft, 2 = 50ft, G = 500ft, H = 1000, I = Unknown.
		/// </summary>
		public char LocationErrorCode
		{
			get
			{
                const int distCodeMapOffset = '1';
                // Index 0 maps to '1', the inverse of the importer's digit decoding; the unknown
                // index 8 gives '9'.
                return (char)(distCodeMapOffset + LocationErrorIndex);
			}
		}

        /// <summary>
        /// Returns display string for the last char of the ObsLoc tolerance value
        /// For example, Returns the string "20 ft", "50 ft", "100 ft", .., "1/2 NM", "1 NM" or "Error Unknown".
        /// </summary>
        public string LocationErrorDesc
		{
			get
			{
                string[] values = LocationToleranceNames;
                int count = values.Length;

                // The unknown entry is shown bare, without the "+/- " prefix.
                if (LocationErrorIndex == count - 1)
                {
                    return values [LocationErrorIndex];
                }
                else return "+/- " + values [LocationErrorIndex];
            }
		}


		/// <summary>
		/// Returns true if the Obstructions are identical.  Does not include comparison of the unimportant components from the Dataset.
		/// </summary>
		/// <param name="obstr">Obstr.</param>
        public bool IsEqualTo(Obstruction obstr)
        {
            // Must be identical (all the fields that are important - ignore Dataset pointer).
            return (obstr.Location.Longitude.BaseUnits == Location.Longitude.BaseUnits &&
                obstr.Location.Latitude.BaseUnits == Location.Latitude.BaseUnits &&
                obstr._aglEncoded == _aglEncoded && obstr._typeIndex == _typeIndex);
        }

		/// <summary>
		/// Lighting Code - Enum with the basic encoding data about the lighting types, without and names (simple byte encoding)
		/// </summary>
		/// <value>The lighting code.</value>
		public LightingTypeCode LightingCode { get { return (LightingTypeCode)(byte)(_lightingAndQuantity & 0x0Fu); } }

		/// <summary>
		/// Lighting - Translates the 4-bit encoding into a struct that can provide a user friendly description.
		/// </summary>
		/// <value>The lighting code.</value>
		public LightingType Lighting { get { return new LightingType(LightingCode); } }

		/// <summary>
		/// Count (0 to 15 max)
		/// </summary>
		public int Quantity { get { return _lightingAndQuantity >> 4; } }

		/// <summary>
		/// MaxMSL - Altitude in MSL (computed)
		/// </summary>
		public Altitude MSL
		{
            get
			{
                // Must always be decreased by the error.
                Altitude result = Altitude.FromFeet(MSL_Max.Feet - AltitudeError.Feet);

                // The stored value already includes the error added at import, so subtracting it
                // gives back the reported height; with an unknown error it must not fall below
                // MSL_Min.
                if (IsAltitudeErrorUknown)
                {
                    var min = MSL_Min;
                    if (result < min) result = min;
                }

                return result;
			}
		}

        /// <summary>
        /// Min MSL - Altitude in MSL (computed)
        /// </summary>
        public Altitude MSL_Min
        {
            get
            {
                // Must always be decreased by the error.
                Altitude result = Altitude.FromFeet(MSL_Max.Feet - (2 * AltitudeError.Feet));

                if (IsAltitudeErrorUknown)
                {
                    // With an unknown error, the lower bound is raised to terrain elevation plus
                    // half the AGL, e.g. 1000 ft terrain and 400 ft AGL gives at least 1200 ft.
                    var terrainElev = lorriRo.Elevations.ElevationService.Instance.GetElevation(0, true, Location);
                    var agl = AGL;
                    var useAGL = Altitude.FromFeet(terrainElev.Feet + (agl.Feet >> 1));
                    if (result < useAGL) result = useAGL;
                }

                return result;
            }
        }

        /// <summary>
        /// MaxMSL - Altitude in MSL (rarely used directly)
        /// </summary>
        public Altitude MSL_Max
        {
            get
            {
                // Example: encoded 100 decodes to -1000 + 20*100 = 1000 ft.
                return Altitude.FromFeet(MSL_MinFeet + (MSL_Precision * (_verified_marking_msl&0x7FF)));
            }
        }

        /// <summary>
        /// MaxMSL - Altitude in MSL (rarely used directly)
        /// </summary>
        public int MSL_Max_Encoded
        {
            get
            {
                return (_verified_marking_msl&0x7FF);
            }
        }

        public static int ConvertElevationToMSLEncoded(int mslFt)
        {
            // Integer division truncates toward zero, so this rounds down, while the importer
            // rounds up when encoding.
            return ((mslFt - MSL_MinFeet) / MSL_Precision);
        }

        /// <summary>
        /// Marking Code - Enum with the basic encoding data about the marking types, without names.  No byte encoding.
        /// </summary>
        /// <value>The marking code.</value>
        public MarkingTypeCode MarkingCode { get { return (MarkingTypeCode)(byte)((_verified_marking_msl & 0x7800u) >> 11); } }

		/// <summary>
		/// Marking - Translates the 4-bit encoding into a struct that can provide a user friendly description.
		/// </summary>
		/// <value>The lighting code.</value>
		public MarkingType Marking { get { return new MarkingType(MarkingCode); } }

		/// <summary>
		/// Verified - True if the Obstruction has been verified by separate sources.
		/// </summary>
		public bool IsVerified { get { return (_verified_marking_msl & 0x8000) != 0; } }

		/// <summary>
		/// AGL - Altitude feet wrt mtn or other tall structure
		/// </summary>
		public Altitude AGL
        {
            get
            {
                // Bit 7 chooses 125 ft steps instead of 20 ft steps for the low 7 bits.
                bool isLargeIncrement = ((_aglEncoded & 0x80) != 0);
                int realAgl = (_aglEncoded & 0x7F);	// Portion not needed to trigger giant increments

                if (isLargeIncrement)
                {
                    // Large move - possibly beyond 2500 feet
                    return Altitude.FromFeet(realAgl * AGL_LargeIncrement);
                }

                return Altitude.FromFeet(realAgl * AGL_SmallIncrement);
            }
            
            set { _aglEncoded = _ConvertFeetToAGLByte(value.Feet); }
		}

        /// <summary>
        /// Returns the raw feet value represented by the AGL bits.
        /// </summary>
        public int AglFt
        {
            get
            {
                // Same decoding as AGL, returned as plain feet for fast comparisons and without
                // allocating an Altitude.
                int largeIncrement = ((_aglEncoded & 0x80) != 0) ? AGL_LargeIncrement : AGL_SmallIncrement;
                return (_aglEncoded & 0x7F) * largeIncrement;
            }
        }

        /// <summary>
        /// AGL_Min - Altitude feet wrt terrain - shortened based on estimated AGL error.  LIMITS APPLY.
        /// </summary>
        public Altitude AGL_Min
		{
			get
			{
				// Must always be decreased by the error.
				var agl = AGL;
				var error = AltitudeError;

				var halfValue = Altitude.FromFeet(agl.Feet >> 1);
				// The error is capped at half the AGL so the minimum never drops below half the
				// structure height, e.g. 40 ft AGL with a 125 ft error gives 20 ft.
				if (error.Feet > halfValue.Feet) error = halfValue;
					
				return (agl - error);
			}
		}

		/// <summary>
		/// AGL_Max - Altitude feet wrt terrain - (a derived value)
		/// </summary>
		public Altitude AGL_Max
		{
			get
			{
				var agl = AGL;
				var error = AltitudeError;

				var halfValue = Altitude.FromFeet(agl.Feet >> 1);
				// The same cap as AGL_Min is applied, so the range stays symmetric around AGL.
				if (error.Feet > halfValue.Feet) error = halfValue;

				return (agl + error);
			}
		}

		/// <summary>
		/// This is our 7-bit algorithm that maps for 0 to ~2500 feet or 0 to ~15,750 feet
		/// </summary>
		/// <returns>The feet to a/g byte.</returns>
		/// <param name="feet">Feet.</param>
		private static byte _ConvertFeetToAGLByte(int feet)
		{
			// Negative heights are stored as zero.
			if (feet < 0) feet = 0;   // Won't accept below zero

            // The threshold is checked before clamping, so small mode covers 0 to 2500 ft, at most
            // 125 steps of 20 ft.
            bool isLargeIncrement = (feet > 2500);	// Beyond 2500 feet the large increments are used

            if (feet > 15750)
            {
                Log.Critical("Obstruction.AGL - beyond supported range!: {0} > {1}", feet, 15750);
                feet = 15750;
            }

            byte cvtVal = (0);

            if (isLargeIncrement)
            {
                // Limited accuracy: convert 15,750 ft /125 = 126 max
                cvtVal = (byte)((feet + AGL_LargeIncrement - 1) / AGL_LargeIncrement);
            }
            else
            {
                // Rounds up, e.g. 370 ft becomes 19 steps (380 ft).
                cvtVal = (byte)((feet + AGL_SmallIncrement - 1) / AGL_SmallIncrement);
            }

            // Now add the high bit
            if (isLargeIncrement) cvtVal += 0x80;

            return cvtVal;
		}

		/// <summary>
		/// Called by the Importer to construct instances
		/// </summary>
		/// <param name="location">Location.</param>
		/// <param name="typeIndex">a 6-bit index to an name list</param>
		/// <param name="maxMsl_20ft_offset">Encoded MSL, in 20ft increments above -1000ft.</param>
		/// <param name="agl">In AGL Feet.</param>
		/// <param name="lighting">Lighting (enum)</param>
		/// <param name="marking">Marking (enum)</param>
		/// <param name="isVerified">If set to <c>true</c> is verified.</param>
		/// <param name="quantity">Quantity.</param>
		/// <param name="locationErrorIndex">Lookup into the Position Coordinate Tolerance entries (0-8).</param>
		/// <param name="altitudeErrorIndex">Lookup into the Altitude Tolerance errors (0-8).</param>
		public Obstruction(
			Coordinate location,
			byte typeIndex,
			ushort maxMsl_20ft_offset, // -1000ft through 39959ft, in 20ft increments
			Altitude agl, // AGL,			 
			LightingTypeCode lighting,
			MarkingTypeCode marking,
			bool isVerified,
			int quantity,
			int locationErrorIndex,
			int altitudeErrorIndex
		) {
			
            Location = location;
			// The mask keeps type indices 64 to 255 from spilling into the unused high bits; they
			// are stored modulo 64.
			_typeIndex = (byte)(typeIndex & 0x3F);	// Expecting a 6-bit index into a name list 
            _errorIndices = (byte)((locationErrorIndex & 0xF) << 4 | (altitudeErrorIndex & 0xF));
            // Quantity is masked to 4 bits; the lighting code is expected to be below 16 and is
            // not masked.
            _lightingAndQuantity = (byte)((byte)lighting + ((quantity & 0x0F)<<4));
            // maxMsl_20ft_offset is masked to 11 bits, so offsets above 2047 wrap rather than
            // saturate.
            _verified_marking_msl = (ushort)(((((byte)marking & 0x0F) << 11) + (isVerified ? 0x8000 : 0x0) + (maxMsl_20ft_offset & 0x7FF)));
            _aglEncoded = _ConvertFeetToAGLByte(agl.Feet);
		}
		
		/// <summary>
		/// ToString() shows the location, AGL, max MSL, lighting, marking and the verified indicator.
		/// </summary>
		/// <returns>The string.</returns>
		public override string ToString()
		{
			return "Obstruction[" + Location.ToString() + ", " + AGL.ToString() + "(AGL), "+ 
				MSL_Max.ToString() + "(MSL), " + LightingCode.ToString() + ", " + MarkingCode.ToString() +
				", " + IsVerified.ToString() + "]";
		}

		/// <summary>
		/// Serialize the specified obstruction to writer.
		/// </summary>
		/// <param name="writer">Writer.</param>
		public void Serialize(BinaryWriter writer)
		{
			// Field order here must match Deserialize exactly; it makes up the on-disk record
			// layout.
			writer.Write (_typeIndex);
			writer.Write (_errorIndices);
			writer.Write (_lightingAndQuantity);
			writer.Write (_verified_marking_msl);
			writer.Write (_aglEncoded);

			Location.SerializeBaseUnits (writer);
		}

		/// <summary>
		/// Deserialization the obstruction from the more compressed format.
		/// </summary>
		/// <returns>The deserialize.</returns>
		/// <param name="reader">Reader.</param>
		public static Obstruction Deserialize(BinaryReader reader)
		{
			// Reads in the same order that Serialize writes.
			var typeIdx = reader.ReadByte();
            var errorIndices = reader.ReadByte();
			var lightingCode = reader.ReadByte();
			var verified_marking_msl = reader.ReadUInt16 ();
			var aglEncoded = reader.ReadByte ();
			var loc = Coordinate.FromDeserialization (reader);

			// The packed fields are copied unchanged, so no range checks or clamping are applied
			// to stored data.
			return new Obstruction {

                _typeIndex = typeIdx,
                _errorIndices = errorIndices,
                _lightingAndQuantity = lightingCode,
                _verified_marking_msl = verified_marking_msl,
				_aglEncoded = aglEncoded,
				Location = loc
			};
		}

		/// <summary>
		/// Returns a rectangle that contains the Obstruction.
		/// </summary>
		/// <returns>The bounding region.</returns>
		GeoRectangle IHasBoundingRegion.GetBoundingRegion()
		{
			return new GeoRectangle (Location, Location);	// GeoRectangle constructs the proper size.
		}

		/// <summary>
		/// Returns the approximate memory size for this structure.
		/// </summary>
		/// <returns>The byte size.</returns>
		long IHasByteSize.GetByteSize()
		{
			// An approximate size used for memory accounting, not the serialized length.
			return 12;
		}
	}
}
