/*
 * Elevation grids are stored as 16 by 16 sample sectors, each in one of four encodings: a single
 * constant value, 4-bit or 8-bit levels above a lowest elevation in fixed steps, or raw 16-bit
 * values. The building constructors read a block of a short[,] grid and write its encoded samples
 * into a byte array shared by many sectors. They advance a caller-held offset, so the sectors pack
 * back to back. Each struct keeps only its header (lowest, step, offset), so every reader needs
 * the same shared dataBytes to decode a single sample or a run into a pointer buffer. WriteArray
 * and ReadArray save and load only these count-prefixed headers, so the offsets are meaningful
 * only against the same data bytes.
 */
using System;
using static lorriRo.Utilities;

namespace lorriRo.Elevations
{
  /// <summary>
  /// Holds the four sector encodings, the sizing constants they share, and the check run while
  /// encoding. All sector geometry comes from SampleToSectorIndexBitShift: 16 by 16, or 256 samples
  /// per sector.
  /// </summary>
  public static class ElevationSector
  {
    /// <summary>
    /// Sector whose 256 samples share one elevation. It owns no bytes in dataBytes (ByteCount is
    /// 0), so its readers ignore the indices and the buffer.
    /// </summary>
    public struct Sector_0_Bits : ISector
    {
      /// <summary>
      /// Distinct for each struct: 0, 1, 2 and 3 in order of bit count.
      /// </summary>
      internal const int SectorTypeIndex = 0;
      public short ConstantElevation;

      public const int BitsPerElevation = 0;
      public BitCount Bits { get { return BitCount.Zero; } }

      public const int MaxElevationLevels = 1 << BitsPerElevation; // 1
      public const int ByteCount = (SectorSampleCount * BitsPerElevation) >> 3; // 0

      /// <summary>
      /// One short per sector, matching what WriteArray writes after the count.
      /// </summary>
      public const int SerializedByteCount = 2;

      public Sector_0_Bits(short highestElevation)
      { ConstantElevation = highestElevation; }

      public override string ToString() { return "Sector0(" + ConstantElevation + ")"; }

      /// <summary>
      /// Returns the stored value unchanged; only the row readers replace out-of-range values with
      /// 0.
      /// </summary>
      public short GetElevation(int ltLocalIndex, int lgLocalIndex, byte[] dataBytes) { return ConstantElevation; }

      /// <summary>
      /// The "P2000" variant is for use with RiskManager analysis only: There, any elevation greater than the WaterKludge gets a value of 0
      /// </summary>
      public unsafe void GetElevationRowP2000(int ltLocalIndex, int lgLocalIndex, int numRead, byte[] dataBytes, ref short* elevPtr)
      {
        // Clamped once because every sample is the same: 32001 or -1501 become 0, while 32000 and
        // -1500 pass through.
        short adjustedElev;
        if (ConstantElevation > WaterKludgeThreshold || ConstantElevation < MinElevation)
          adjustedElev = 0;
        else
          adjustedElev = ConstantElevation;

        for (var offset = 0; offset < numRead; offset++)
          elevPtr[offset] = adjustedElev;
        // Moving the caller's pointer past the run lets successive sector calls fill one
        // contiguous output row; every row reader below does the same.
        elevPtr += numRead;
      }

      public unsafe void GetElevationRow(int ltLocalIndex, int lgLocalIndex, int numRead, byte[] dataBytes, ref short* elevPtr, ref short minElev, ref short maxElev)
      {
        short elev;
        if (ConstantElevation > WaterKludgeThreshold || ConstantElevation < MinElevation)
          elev = 0;
        else
          elev = ConstantElevation;

        // Update min and max elevations
        if (elev > maxElev)
          maxElev = elev;
        // Min and max are updated once, before the fill, so they change even when numRead is zero.
        if (elev < minElev)
          minElev = elev;

        for (var offset = 0; offset < numRead; offset++)
          elevPtr[offset] = elev;
        elevPtr += numRead;
      }

      /// <summary>
      /// Layout is an Int32 count, then one Int16 per sector; the return is the number of bytes
      /// written, for example 4 + 3 * 2 = 10 for three sectors.
      /// </summary>
      public static int WriteArray(Sector_0_Bits[] sectorArray, System.IO.BinaryWriter writer)
      {
        writer.Write(sectorArray.Length);
        foreach (var sector in sectorArray)
          writer.Write(sector.ConstantElevation);

        return 4 + sectorArray.Length * 2;
      }

      public static Sector_0_Bits[] ReadArray(System.IO.BinaryReader reader)
      {
        var count = reader.ReadInt32();
        var array = new Sector_0_Bits[count];
        for (var i = 0; i < count; i++)
        {
          var highestElevation = reader.ReadInt16();
          var sector = new Sector_0_Bits(highestElevation);
          array[i] = sector;
        }
        return array;
      }
    }

    /// <summary>
    /// Stores each sample as a 4-bit level above LowestElevation in steps of ElevationResolution,
    /// two samples per byte: the even sample index goes in the high nibble, the odd one in the low
    /// nibble.
    /// </summary>
    public struct Sector_4_Bits : ISector
    {
      internal const int SectorTypeIndex = 1;
      public Altitude LowestElevation;
      /// <summary>
      /// Derived rather than stored: lowest plus 15 steps, computed by CalculateHighestElevation.
      /// </summary>
      public Altitude HighestElevation { get { return CalculateHighestElevation(LowestElevation, ElevationResolution, BitsPerElevation); } }
      /// <summary>
      /// The readers multiply _Units by a level and shift right by 6, so they treat one unit as
      /// 1/64 foot.
      /// </summary>
      public IntegerFloats.Scalar6 ElevationResolution;
      /// <summary>
      /// Start of this sector's 128 bytes inside the shared dataBytes; set only by the
      /// constructors.
      /// </summary>
      int _dataByteOffset;

      public const int BitsPerElevation = 4;
      public BitCount Bits { get { return BitCount.Four; } }

      public const int MaxElevationLevels = 1 << BitsPerElevation; // 16
      public const int ByteCount = (SectorSampleCount * BitsPerElevation) >> 3; // 128

      /// <summary>
      /// Float lowest, float resolution and Int32 offset, 4 bytes each.
      /// </summary>
      public const int SerializedByteCount = 12;

      public override string ToString() { return "Sector4(" + LowestElevation + " (+" + ElevationResolution + ") => " + HighestElevation + ")"; }

      /// <summary>
      /// Header-only constructor, also used by ReadArray; the float resolution is converted to
      /// Scalar6 here.
      /// </summary>
      public Sector_4_Bits(Altitude lowestElevation, float elevationResolution, int dataByteOffset)
      {
        LowestElevation = lowestElevation;
        ElevationResolution = new IntegerFloats.Scalar6 { Value = elevationResolution };
        _dataByteOffset = dataByteOffset;
      }

      /// <summary>
      /// Encodes the 16 by 16 block whose first sample is (ltIndexStart, lgIndexStart) in
      /// elevations. It writes into dataBytes at the incoming dataByteOffset and leaves that offset
      /// just past its 128 bytes, so the next sector built with the same variable lands directly
      /// after this one.
      /// </summary>
      public Sector_4_Bits(int ltIndexStart, int lgIndexStart, Altitude lowestElevation, Altitude highestElevation, float elevationResolution, short[,] elevations, byte[] dataBytes, ref int dataByteOffset)
        : this(lowestElevation, elevationResolution, dataByteOffset)
      {
        // this(...) has already captured the old offset into _dataByteOffset, so only the caller's
        // copy moves here.
        dataByteOffset += ByteCount;

        // Subtracted before Math.Ceiling so that a difference which is an exact multiple of the
        // step, but comes out a hair above it in float, is not pushed up a level.
        const float valueForRounding = .001f;
        for (var ltIndex = 0; ltIndex < SectorSampleDimension; ltIndex++)
          for (var lgIndex = 0; lgIndex < SectorSampleDimension; lgIndex++)
          {
            var ltIndexActual = ltIndexStart + ltIndex;
            var lgIndexActual = lgIndexStart + lgIndex;
            var sampleElevation = Altitude.FromFeet(elevations[ltIndexActual, lgIndexActual]);
            var makeUpElevation = sampleElevation - LowestElevation;

            // Ceiling keeps the decoded height at or above the sample. Example: lowest 100, step
            // 2.5, sample 110: 10 / 2.5 = 4, minus .001 gives 3.999, and the ceiling is 4. A
            // sample of 111 gives 4.4 - .001, ceiling 5, which decodes to 113.
            var requestedElevationLevel = (int)Math.Ceiling((makeUpElevation.Feet / elevationResolution) - valueForRounding);
            // A level of 16 or more throws here, before packing, where it would otherwise spill
            // into the neighbouring nibble.
            ValidateSectorElevationResult(LowestElevation, highestElevation, ElevationResolution, elevationLevel:requestedElevationLevel, maxElevationLevels:MaxElevationLevels, elevation:sampleElevation);

            // Row-major index from 0 to 255 within the sector: lt picks the row of 16, lg the
            // column.
            var sampleIndex = (ltIndex << SampleToSectorIndexBitShift) + lgIndex;
            var dataByteIndex = _dataByteOffset + (sampleIndex >> 1);
            // Example: sample 5 goes to byte offset + 2, low nibble; sample 4 goes to the high
            // nibble of the same byte.
            var isNibbleZero = ((sampleIndex & 1) == 0);

            var dataElevationByte = dataBytes[dataByteIndex];
            // Each write keeps the other nibble, because the paired sample is written in a
            // separate iteration.
            if (isNibbleZero)
              dataElevationByte = (byte)((dataElevationByte & 0xF) + (requestedElevationLevel << 4));
            else
              dataElevationByte = (byte)((dataElevationByte & 0xF0) + requestedElevationLevel);

            dataBytes[dataByteIndex] = dataElevationByte;
          }
      }

      public short GetElevation(int ltLocalIndex, int lgLocalIndex, byte[] dataBytes)
      {
        var sampleIndex = (ltLocalIndex << SampleToSectorIndexBitShift) + lgLocalIndex;

        var dataIndex = _dataByteOffset + (sampleIndex >> 1);
        var nibbleIsEven = ((sampleIndex & 1) == 0);
        var dataB = dataBytes[dataIndex];
        // The level is 0 to 15: the high nibble for even indices and the low nibble for odd ones,
        // matching the constructor's packing.
        var level = nibbleIsEven ? dataB >> 4 : dataB & 0xF;
        var heightPlus = (((ElevationResolution._Units * level) + 32) >> 6); // we add ".5" to do rounding instead of truncation, in a 'faster' way (?)
        // Example: lowest 100, resolution 2.5 (160 units), level 3: (480 + 32) >> 6 = 8, giving
        // 108 for a true 107.5.
        return (short)(LowestElevation._Feet + heightPlus);
      }

      /// <summary>
      /// The "P2000" variant is for use with RiskManager analysis only: There, any elevation greater than the WaterKludge gets a value of 0
      /// </summary>
      public unsafe void GetElevationRowP2000(int ltLocalIndex, int lgLocalIndex, int numRead, byte[] dataBytes, ref short* elevPtr)
      {
        int lowestElevFeet;
        // Only the base is compared with WaterKludgeThreshold; a base above it becomes 0 and the
        // levels are still added on top.
        if (LowestElevation._Feet > WaterKludgeThreshold)
        {
          lowestElevFeet = 0;
        }
        else
          lowestElevFeet = LowestElevation._Feet;

        var sampleIndex = (ltLocalIndex << SampleToSectorIndexBitShift) + lgLocalIndex;

        var dataIndex = _dataByteOffset + (sampleIndex >> 1);
        var nibbleIsEven = ((sampleIndex & 1) == 0);
        var dataB = dataBytes[dataIndex];
        var level = nibbleIsEven ? dataB >> 4 : dataB & 0xF;
        // Walks numRead consecutive sample indices, which along one lt row are successive lg
        // columns. The exit test comes before the advance, so no byte past the last needed sample
        // is read.
        for (var offset = 0; ;)
        {
          var heightPlus = ((ElevationResolution._Units * level) + 32) >> 6;

          var elev = (short)(lowestElevFeet + heightPlus);
          // Decoded values below MinElevation are written as 0.
          if (elev < MinElevation)
            elev = 0;
          elevPtr[offset] = elev;
          ++offset;
          if (offset >= numRead)
            break;

          sampleIndex++;
          // After a high nibble, the next sample is the low nibble of the same byte; after a low
          // nibble, it is the high nibble of the next byte.
          if (nibbleIsEven)
          {
            nibbleIsEven = false;
            level = dataB & 0xF;
          }
          else
          {
            dataIndex++;
            nibbleIsEven = true;
            dataB = dataBytes[dataIndex];
            level = dataB >> 4;
          }
        }
        elevPtr += numRead;
      }

      /// <summary>
      /// Same decoding and nibble walk as GetElevationRowP2000. It also folds each written value
      /// into minElev and maxElev, which the caller owns and can carry across several sector calls.
      /// </summary>
      public unsafe void GetElevationRow(int ltLocalIndex, int lgLocalIndex, int numRead, byte[] dataBytes, ref short* elevPtr, ref short minElev, ref short maxElev)
      {
        int lowestElevFeet;
        if (LowestElevation._Feet > WaterKludgeThreshold)
        {
          lowestElevFeet = 0;
        }
        else
          lowestElevFeet = LowestElevation._Feet;

        var sampleIndex = (ltLocalIndex << SampleToSectorIndexBitShift) + lgLocalIndex;

        var dataIndex = _dataByteOffset + (sampleIndex >> 1);
        var nibbleIsEven = ((sampleIndex & 1) == 0);
        var dataB = dataBytes[dataIndex];
        // SectorSampleIndexMask is 15, the same mask as the 0xF in the P2000 variant.
        var level = nibbleIsEven ? dataB >> 4 : dataB & SectorSampleIndexMask;
        for (var offset = 0; ;)
        {
          var heightPlus = ((ElevationResolution._Units * level) + 32) >> 6;

          var elev = (short)(lowestElevFeet + heightPlus);
          if (elev < MinElevation)
            elev = 0;
          elevPtr[offset] = elev;

          // Update min and max elevations
          if (elev > maxElev)
            maxElev = elev;
          if (elev < minElev)
            minElev = elev;

          ++offset;
          if (offset >= numRead)
            break;

          sampleIndex++;
          if (nibbleIsEven)
          {
            nibbleIsEven = false;
            level = dataB & SectorSampleIndexMask;
          }
          else
          {
            dataIndex++;
            nibbleIsEven = true;
            dataB = dataBytes[dataIndex];
            level = dataB >> 4;
          }
        }
        elevPtr += numRead;
      }

      /// <summary>
      /// Writes the count, then 12 bytes per sector. LowestElevation goes out as a float of its
      /// short feet value.
      /// </summary>
      public static int WriteArray(Sector_4_Bits[] sectorArray, System.IO.BinaryWriter writer)
      {
        writer.Write(sectorArray.Length);

        foreach (var sector in sectorArray)
        {
          writer.Write((float)sector.LowestElevation.FeetShort);
          writer.Write((float)sector.ElevationResolution.Value);
          writer.Write(sector._dataByteOffset);
        }

        return 4 + sectorArray.Length * SerializedByteCount;
      }

      public static Sector_4_Bits[] ReadArray(System.IO.BinaryReader reader)
      {
        var count = reader.ReadInt32();
        var array = new Sector_4_Bits[count];
        for (var i = 0; i < count; i++)
        {
          // Lowest is read as a float and cast to int, which truncates any fraction.
          var lowestElevation = Altitude.FromFeet((int)reader.ReadSingle());
          var elevationResolution = reader.ReadSingle();
          var dataByteOffset = reader.ReadInt32();

          var sector = new Sector_4_Bits(lowestElevation, elevationResolution, dataByteOffset);
          array[i] = sector;
        }
        return array;
      }
    }

    /// <summary>
    /// One byte per sample, holding a level from 0 to 255 above LowestElevation, so ByteCount is
    /// 256 and the sample index is also the byte index.
    /// </summary>
    public struct Sector_8_Bits : ISector
    {
      internal const int SectorTypeIndex = 2;
      public Altitude LowestElevation;
      /// <summary>
      /// Lowest plus 255 steps; with a 2.5-foot step that is 255 * 160 &gt;&gt; 6 = 637 feet above
      /// lowest.
      /// </summary>
      public Altitude HighestElevation { get { return CalculateHighestElevation(LowestElevation, ElevationResolution, BitsPerElevation); } }
      public IntegerFloats.Scalar6 ElevationResolution;
      int _dataByteOffset;

      public const int BitsPerElevation = 8;
      public BitCount Bits { get { return BitCount.Eight; } }

      public const int MaxElevationLevels = 1 << BitsPerElevation; // 256
      public const int ByteCount = (SectorSampleCount * BitsPerElevation) >> 3; // 256

      public const int SerializedByteCount = 12;

      public override string ToString() { return "Sector8(" + LowestElevation + " (+" + ElevationResolution + ") => " + HighestElevation + " feet)"; }

      public Sector_8_Bits(Altitude lowestElevation, float elevationResolution, int dataByteOffset)
      {
        LowestElevation = lowestElevation;
        ElevationResolution = new IntegerFloats.Scalar6 { Value = elevationResolution };
        _dataByteOffset = dataByteOffset;
      }

      /// <summary>
      /// Same flow as the 4-bit builder: the header takes the old offset, the caller's offset
      /// advances by 256, and each level is validated before it is stored.
      /// </summary>
      public Sector_8_Bits(int ltIndexStart, int lgIndexStart, Altitude lowestElevation, Altitude highestElevation, float elevationResolution, short[,] elevations, byte[] dataBytes, ref int dataByteOffset)
        : this(lowestElevation, elevationResolution, dataByteOffset)
      {
        dataByteOffset += ByteCount;

        const float valueForRounding = .001f;
        for (var ltIndex = 0; ltIndex < SectorSampleDimension; ltIndex++)
          for (var lgIndex = 0; lgIndex < SectorSampleDimension; lgIndex++)
          {
            var ltIndexActual = ltIndexStart + ltIndex;
            var lgIndexActual = lgIndexStart + lgIndex;
            var sampleElevation = Altitude.FromFeet(elevations[ltIndexActual, lgIndexActual]);
            var makeUpElevation = sampleElevation - LowestElevation;

            var requestedElevationLevel = (int)Math.Ceiling((makeUpElevation.Feet / elevationResolution) - valueForRounding);
            // A level of 256 or more throws here, so the byte cast below never receives a level
            // above 255.
            ValidateSectorElevationResult(LowestElevation, highestElevation, ElevationResolution, elevationLevel:requestedElevationLevel, maxElevationLevels:MaxElevationLevels, elevation:sampleElevation);
            

            var sampleIndex = (ltIndex << SampleToSectorIndexBitShift) + lgIndex;
            var dataByteIndex = _dataByteOffset + sampleIndex;

            dataBytes[dataByteIndex] = (byte)requestedElevationLevel;
          }
      }

      public short GetElevation(int ltLocalIndex, int lgLocalIndex, byte[] dataBytes)
      {
        var sampleIndex = (ltLocalIndex << SampleToSectorIndexBitShift) + lgLocalIndex;

        var dataIndex = _dataByteOffset + sampleIndex;
        var level = dataBytes[dataIndex];
        var heightPlus = (((ElevationResolution._Units * level) + 32) >> 6); // we add ".5" to do rounding instead of truncation, in a 'faster' way (?)
        return (short)(LowestElevation.Feet + heightPlus);
      }

      /// <summary>
      /// The "P2000" variant is for use with RiskManager analysis only: There, any elevation greater than the WaterKludge gets a value of 0
      /// </summary>
      public unsafe void GetElevationRowP2000(int ltLocalIndex, int lgLocalIndex, int numRead, byte[] dataBytes, ref short* elevPtr)
      {
        int lowestElevFeet;
        if (LowestElevation._Feet > WaterKludgeThreshold)
        {
          lowestElevFeet = 0;
        }
        else
          lowestElevFeet = LowestElevation._Feet;

        var sampleIndex = (ltLocalIndex << SampleToSectorIndexBitShift) + lgLocalIndex;

        var dataIndex = _dataByteOffset + sampleIndex;
        // Bytes are read one by one from the sample's position, one per output value.
        for (var offset = 0; offset < numRead; ++offset)
        {
          var level = dataBytes[dataIndex];
          var heightPlus = (((ElevationResolution._Units * level) + 32) >> 6);

          var elev = (short)(lowestElevFeet + heightPlus);
          if (elev < MinElevation)
            elev = 0;
          elevPtr[offset] = elev;
          ++dataIndex;
        }
        elevPtr += numRead;
      }

      public unsafe void GetElevationRow(int ltLocalIndex, int lgLocalIndex, int numRead, byte[] dataBytes, ref short* elevPtr, ref short minElev, ref short maxElev)
      {
        int lowestElevFeet;
        if (LowestElevation._Feet > WaterKludgeThreshold)
        {
          lowestElevFeet = 0;
        }
        else
          lowestElevFeet = LowestElevation._Feet;

        var sampleIndex = (ltLocalIndex << SampleToSectorIndexBitShift) + lgLocalIndex;

        var dataIndex = _dataByteOffset + sampleIndex;
        for (var offset = 0; offset < numRead; ++offset)
        {
          var level = dataBytes[dataIndex];
          var heightPlus = (((ElevationResolution._Units * level) + 32) >> 6);

          var elev = (short)(lowestElevFeet + heightPlus);
          if (elev < MinElevation)
            elev = 0;
          elevPtr[offset] = elev;
          
          // Update min and max elevations
          if (elev > maxElev)
            maxElev = elev;
          if (elev < minElev)
            minElev = elev;

          ++dataIndex;
        }
        elevPtr += numRead;
      }

      public static int WriteArray(Sector_8_Bits[] sectorArray, System.IO.BinaryWriter writer)
      {
        writer.Write(sectorArray.Length);

        foreach (var sector in sectorArray)
        {
          // Same 12-byte layout as the 4-bit array, but the lowest is written from Feet rather
          // than FeetShort.
          writer.Write((float)sector.LowestElevation.Feet);
          writer.Write((float)sector.ElevationResolution.Value);
          writer.Write(sector._dataByteOffset);
        }

        return 4 + sectorArray.Length * SerializedByteCount;
      }

      public static Sector_8_Bits[] ReadArray(System.IO.BinaryReader reader)
      {
        var count = reader.ReadInt32();
        var array = new Sector_8_Bits[count];
        for (var i = 0; i < count; i++)
        {
          var lowestElevation = Altitude.FromFeet((int)reader.ReadSingle());
          var elevationResolution = reader.ReadSingle();
          var dataByteOffset = reader.ReadInt32();

          var sector = new Sector_8_Bits(lowestElevation, elevationResolution, dataByteOffset);
          array[i] = sector;
        }
        return array;
      }
    }

    /// <summary>
    /// Stores each sample's raw elevation as two big-endian bytes. No levels or resolution are
    /// involved, so HighestElevation is kept as a field instead of being derived.
    /// </summary>
    public struct Sector_16_Bits : ISector
    {
      internal const int SectorTypeIndex = 3;
      public Altitude LowestElevation;
      public Altitude HighestElevation;
      int _dataByteOffset;

      public const int BitsPerElevation = 16;// sizeof(short) * 8;
      public BitCount Bits { get { return BitCount.Sixteen; } }

      public const int MaxElevationLevels = 1 << BitsPerElevation; // 65,536
      public const int ByteCount = (SectorSampleCount * BitsPerElevation) >> 3; // 512

      /// <summary>
      /// Two Int16 values and one Int32.
      /// </summary>
      public const int SerializedByteCount = 8;

      public override string ToString() { return "Sector16(" + LowestElevation + " => " + HighestElevation + " feet)"; }

      public Sector_16_Bits(Altitude lowestElevation, Altitude highestElevation, int dataByteOffset)
      {
        LowestElevation = lowestElevation;
        HighestElevation = highestElevation;
        _dataByteOffset = dataByteOffset;
      }

      /// <summary>
      /// Copies the 16 by 16 block as is into 512 bytes at the caller's offset, then advances that
      /// offset past them. No validation runs because nothing is quantised.
      /// </summary>
      public Sector_16_Bits(int ltIndexStart, int lgIndexStart, Altitude lowestElevation, Altitude highestElevation, short[,] elevations, byte[] dataBytes, ref int dataByteOffset)
        : this(lowestElevation, highestElevation, dataByteOffset)
      {
        dataByteOffset += ByteCount;

        for (var ltIndex = 0; ltIndex < SectorSampleDimension; ltIndex++)
          for (var lgIndex = 0; lgIndex < SectorSampleDimension; lgIndex++)
          {
            var ltIndexActual = ltIndexStart + ltIndex;
            var lgIndexActual = lgIndexStart + lgIndex;
            var elevation = elevations[ltIndexActual, lgIndexActual];

            // This is a byte offset, not a sample index: (lt * 16 + lg) * 2. Example: lt 1, lg 3
            // gives 32 + 6 = 38.
            var sampleIndex = (ltIndex << (SampleToSectorIndexBitShift + 1)) + (lgIndex << 1);
            var dataByteIndex = _dataByteOffset + sampleIndex;
            // High byte first; -1 is stored as 0xFF, 0xFF.
            dataBytes[dataByteIndex] = (byte)((elevation >> 8) & 0xFF);
            dataBytes[dataByteIndex + 1] = (byte)(elevation & 0xFF);
          }
      }

      public short GetElevation(int ltLocalIndex, int lgLocalIndex, byte[] dataBytes)
      {
        var sampleIndex = (ltLocalIndex << (SampleToSectorIndexBitShift + 1)) + (lgLocalIndex << 1);

        var dataIndex = _dataByteOffset + sampleIndex;
        // The int sum of the two bytes is cast to short, so 0xFF, 0xFF reads back as -1.
        return (short)((dataBytes[dataIndex] << 8) + (dataBytes[dataIndex + 1]));
      }

      /// <summary>
      /// The "P2000" variant is for use with RiskManager analysis only: There, any elevation greater than the WaterKludge gets a value of 0
      /// </summary>
      public unsafe void GetElevationRowP2000(int ltLocalIndex, int lgLocalIndex, int numRead, byte[] dataBytes, ref short* elevPtr)
      {
        var sampleIndex = (ltLocalIndex << (SampleToSectorIndexBitShift + 1)) + (lgLocalIndex << 1);
        var dataIndex = _dataByteOffset + sampleIndex;

        for (var offset = 0; offset < numRead; ++offset)
        {
          // The cast to short restores negative elevations, as in GetElevation.
          var elevation = (short)((dataBytes[dataIndex] << 8) + (dataBytes[dataIndex + 1]));
          // Raw values above WaterKludgeThreshold or below MinElevation become 0; for example,
          // 32767 and -2000 both give 0.
          if (elevation > WaterKludgeThreshold || elevation < MinElevation)
            elevPtr[offset] = 0;
          else
            elevPtr[offset] = (short)elevation;
          dataIndex += 2;
        }
        elevPtr += numRead;
      }

      public unsafe void GetElevationRow(int ltLocalIndex, int lgLocalIndex, int numRead, byte[] dataBytes, ref short* elevPtr, ref short minElev, ref short maxElev)
      {
        var sampleIndex = (ltLocalIndex << (SampleToSectorIndexBitShift + 1)) + (lgLocalIndex << 1);
        var dataIndex = _dataByteOffset + sampleIndex;

        for (var offset = 0; offset < numRead; ++offset)
        {
          var elevation = (short)((dataBytes[dataIndex] << 8) + (dataBytes[dataIndex + 1]));
          short elev;
          if (elevation > WaterKludgeThreshold || elevation < MinElevation)
            elev = 0;
          else
            elev = elevation;
          elevPtr[offset] = elev;

          // Update min and max elevations
          if (elev > maxElev)
            maxElev = elev;
          if (elev < minElev)
            minElev = elev;

          dataIndex += 2;
        }
        elevPtr += numRead;
      }

      /// <summary>
      /// The count, then 8 bytes per sector: lowest and highest as Int16, and the offset as Int32.
      /// </summary>
      public static int WriteArray(Sector_16_Bits[] sectorArray, System.IO.BinaryWriter writer)
      {
        writer.Write(sectorArray.Length);

        foreach (var sector in sectorArray)
        {
          writer.Write(sector.LowestElevation.FeetShort);
          writer.Write(sector.HighestElevation.FeetShort);
          writer.Write(sector._dataByteOffset);
        }

        return 4 + sectorArray.Length * SerializedByteCount;
      }

      public static Sector_16_Bits[] ReadArray(System.IO.BinaryReader reader)
      {
        var count = reader.ReadInt32();
        var array = new Sector_16_Bits[count];
        for (var i = 0; i < count; i++)
        {
          var lowestElevation = Altitude.FromFeet(reader.ReadInt16());
          var highestElevation = Altitude.FromFeet(reader.ReadInt16());
          var dataByteOffset = reader.ReadInt32();

          var sector = new Sector_16_Bits(lowestElevation, highestElevation, dataByteOffset);
          array[i] = sector;
        }
        return array;
      }
    }

    /// <summary>
    /// Top of the level range: (2^bits - 1) steps, truncated by the shift. Example: 4 bits, 160
    /// units (2.5 ft), lowest 100: 15 * 160 = 2400, &gt;&gt; 6 = 37, giving 137.
    /// </summary>
    static Altitude CalculateHighestElevation(Altitude lowestElevation, IntegerFloats.Scalar6 elevationIncrement, int bitResolution)
    {
      var addValue = (((1 << bitResolution) - 1) * elevationIncrement._Units) >> 6;  // default to 15/16, just to be sure
      return Altitude.FromFeet(lowestElevation.Feet + addValue);
    }

    /// <summary>
    /// Per-sample and per-run readers shared by all four sector types. Callers must pass the same
    /// dataBytes the sector was built into, because the non-constant structs hold only an offset
    /// into it.
    /// </summary>
    public interface ISector
    {
      short GetElevation(int ltLocalIndex, int lgLocalIndex, byte[] dataBytes);
      unsafe void GetElevationRowP2000(int ltLocalIndex, int lgLocalIndex, int numRead, byte[] dataBytes, ref short* elevPtr);
      unsafe void GetElevationRow(int ltLocalIndex, int lgLocalIndex, int numRead, byte[] dataBytes, ref short* elevPtr, ref short minElev, ref short maxElev);
    }

    #region Enums and Constants

    /// <summary>
    /// Each member's value is its number of bits per sample, and every value fits in a byte.
    /// </summary>
    public enum BitCount : byte {Zero = 0, Four = Sector_4_Bits.BitsPerElevation, Eight = Sector_8_Bits.BitsPerElevation, Sixteen = Sector_16_Bits.BitsPerElevation}

    public const int WaterKludgeValue = 0;
    public const int WaterKludgeValue2000 = 0;
    /// <summary>
    /// The row readers write 0 for values above this; the 4- and 8-bit ones test only the lowest
    /// elevation.
    /// </summary>
    public const int WaterKludgeThreshold = 32000;
    public const int MinElevation = -1500; // we've seen as low as -979 

    public const int ElevationOffsetUshort = 0;
    const float ElevationRoundingOffset = .5f; // add .5 feet to round to the nearest foot

    /// <summary>
    /// Gives 16 samples per side, 256 per sector, and a mask of 15.
    /// </summary>
    public const int SampleToSectorIndexBitShift = 4; // ie, multiply or divide by 16
    public const int SectorSampleDimension = 1 << SampleToSectorIndexBitShift;
    public const int SectorSampleIndexMask = SectorSampleDimension - 1;
    public const int SectorSampleCount = SectorSampleDimension * SectorSampleDimension;

    #endregion // Enums and Constants

    #region Validation

    /// <summary>
    /// Decodes a chosen level again in float, as lowest + step * level + .5 truncated to int. It
    /// throws unless the result is no more than errorPlus below the sample, no more than
    /// ElevationMap.RequiredElevationResolution plus errorPlus above it, and the level is below
    /// maxElevationLevels.
    /// </summary>
    static void ValidateSectorElevationResult(Altitude lowestElevation, Altitude highestElevation, IntegerFloats.Scalar6 elevationResolution, int elevationLevel, int maxElevationLevels, Altitude elevation)
    {
      var resultElevationFeet = elevationResolution.Value * elevationLevel;
      var resultElevation = Altitude.FromFeet((int)(ElevationRoundingOffset + lowestElevation.Feet + resultElevationFeet));
      // The tolerance grows with the level count: 1 foot for 16 levels (16 >> 6 is 0) and 5 feet
      // for 256.
      var errorPlus = Altitude.FromFeet(1 + (maxElevationLevels >> 6));
      var highElevPlus = elevation + ElevationMap.RequiredElevationResolution + errorPlus;
      var lowElevMinus = elevation - errorPlus;
      // Example: lowest 100, step 2.5, level 4 for a 110-foot sample gives 110.5, which is cast to
      // 110 and lies inside [109, 110 + RequiredElevationResolution + 1].
      if (resultElevation < lowElevMinus)
        throw new Exception(string.Format("ElevationSector processing produced erroneous result - Below Ground!: {0} < {1} feet", resultElevation, elevation));
      if (resultElevation > highElevPlus)
        throw new Exception(string.Format("ElevationSector processing produced erroneous result - Too High!: {0} > {1} feet", resultElevation, highElevPlus));
      // This check runs after the height checks, so an oversized level may be reported by one of
      // them instead.
      if (elevationLevel >= maxElevationLevels)
        throw new Exception(string.Format("ElevationSector processing produced erroneous result - ElevationLevel Too High!: {0} > {1} level", elevationLevel, maxElevationLevels));
    }

    #endregion // Validation
  }
}
