/*
 * Loads and decodes the FBO and fuel price databases, and supplies the sector trees behind the
 * fuel price icons on the map. FboData and FuelPrice.Data each open their file lazily under a
 * double-checked lock, and FboData opens the fuel price file first. Prices live in one shared list
 * of 16-bit bundles: AddPriceToData appends, for each FBO at an airport, a lead bundle plus one
 * bundle per offered price, and a FuelPriceHeader keeps only the airport id and the offset where
 * _GetNextFBOPrice starts walking. FBO details form a chain of Info nodes per airport, written
 * back to back with a has-next flag, and each Info finds its prices by its position in that chain.
 * MapData keeps one set of six detail-level trees per aircraft fuel type option.
 */
using System;
using System.Collections.Generic;
using System.IO;
using lorriRo.Data;
using static lorriRo.NavDB;
using SkiaSharp;

namespace lorriRo {
  public partial class FBO {
    #region Fields
    /// <summary>
    /// Format version handed to the FBO DataFile when it is opened.
    /// </summary>
    public static int DataFileFormatVersion = 100003;
    /// <summary>
    /// Guards only the first creation of s_FboData.
    /// </summary>
    private static object s_DataLock = new object();

    /// <summary>
    /// Stays null until a read of FboData finds the database file, and stays null for as long as
    /// the file is absent.
    /// </summary>
    private static DataFile<Header, Info> s_FboData;

    /// <summary>
    /// Null until RefreshDatabaseTimeStamp succeeds. While it is null, DatabaseAge reports zero.
    /// </summary>
    public static DateTime? DatabaseTimeStampUtc;

    public readonly static string DatabaseFilepath = Constants.FboDir + "FBO.DB";
    #endregion

    #region Properties
    /// <summary>
    /// Uses double-checked locking: the outer test skips the lock once the file is loaded, and the
    /// inner test stops a second thread that also passed the outer test from opening the file
    /// again. Returns null when the file does not exist.
    /// </summary>
    public static DataFile<Header, Info> FboData {
      get {
        if (s_FboData == null && File.Exists(DatabaseFilepath)) {
          lock (s_DataLock) {
            if (s_FboData == null && File.Exists(DatabaseFilepath)) {
              // Touches FuelPrice.Data first, so the fuel price file is opened before the FBO
              // records whose Prices property reads from it.
              var _ = FuelPrice.Data; // make sure the FuelPrices are loaded...
              s_FboData = new DataFile<Header, Info>(DatabaseFilepath, new Header.Serializer(), new Info.FboCustomData(), DataFileFormatVersion);
              s_FboData.Uses4CharacterID = true;
              RefreshDatabaseTimeStamp();
            }
          }
        }
        return s_FboData;
      }
    }
    #endregion

    #region Methods
    /// <summary>
    /// Turns the file's local last-write time into UTC by adding the gap Time.UtcNow - Time.Now.
    /// For example, 10:00 local with a +5 h gap gives 15:00. On any exception it logs a warning and
    /// keeps the previous DatabaseTimeStampUtc.
    /// </summary>
    public static void RefreshDatabaseTimeStamp() {
      try {
        DateTime databaseTimeStampLocal = File.GetLastWriteTime(FBO.DatabaseFilepath);
        TimeSpan utcOffset = Time.UtcNow - Time.Now;
        databaseTimeStampLocal += utcOffset;
        DatabaseTimeStampUtc = databaseTimeStampLocal;
      }
      catch (Exception ex) {
        Log.Warn("Can't read File Info for Fuel.DB file: {0}, {1}", FBO.DatabaseFilepath, ex);
      }
    }
    #region DatabaseAge
    /// <summary>
    /// Time elapsed since DatabaseTimeStampUtc, measured against Time.UtcNow. It is a zero TimeSpan
    /// when no timestamp has been read, so an unknown age looks the same as a file just written.
    /// </summary>
    public static TimeSpan DatabaseAge {
      get {
        if (DatabaseTimeStampUtc.HasValue) {
          return Time.UtcNow - DatabaseTimeStampUtc.Value;
        }
        else {
          return default(TimeSpan);
        }
      }
    }
    #endregion
    #endregion

    #region Data File Structures
    /// <summary>Used to create and display sorted fuel price icons on the map</summary>
    public struct DisplayedPrice : IHasBoundingRegion, IHasByteSize, IComparable<FBO.DisplayedPrice>, IDisposable, IIsDisposed {
      #region Structures
      /// <summary>
      /// Sentinel whose airport id is 0. IsValid and IsNull test nothing but that id.
      /// </summary>
      public static DisplayedPrice Null = new FBO.DisplayedPrice() { _AirportID = 0 };
      #endregion

      #region Fields
      /// <summary>
      /// Airport id packed into four bytes. NavDB.StaticString converts it back to text.
      /// </summary>
      public uint _AirportID;
      /// <summary>
      /// Packs two values: bits 0–13 hold Price and bits 14–15 hold Ranking.
      /// </summary>
      private ushort _pricing;
      /// <summary>
      /// 0x3fff is 16383, the largest storable price. The same value serves as the mask for the
      /// price bits.
      /// </summary>
      public const int MaxPrice = 0x3fff;
      /// <summary>
      /// The complement of MaxPrice, used to keep the ranking bits while a new price is written.
      /// </summary>
      const int RankMask = ~MaxPrice;
      public Coordinate Location;
      #endregion

      #region Properties
      public bool IsValid {
        get { return _AirportID != 0; }
      }
      public bool IsNull {
        get { return _AirportID == 0; }
      }
      #region AirportID
      public string AirportID {
        get {
          return NavDB.StaticString.ConvertUint32ToString(_AirportID);
        }
      }
      #endregion
      #region Price
      /// <summary>
      /// The setter masks the value to 14 bits and leaves the ranking untouched. For example, 20000
      /// is stored as 20000 &amp; 16383 = 3616.
      /// </summary>
      public int Price {
        get { return _pricing & MaxPrice; }
        set { _pricing = (ushort)((value & MaxPrice) | (_pricing & RankMask)); }
      }
      #endregion
      #region Ranking
      /// <summary>
      /// Ranking is in the range 0–3. With ranking 2 and price 450, _pricing is (2 &lt;&lt; 14) |
      /// 450 = 33218. A larger ranking loses its high bits in the ushort cast: 5 &lt;&lt; 14 =
      /// 81920, which truncates to 16384 and reads back as ranking 1.
      /// </summary>
      public int Ranking {
        get { return _pricing >> 14; }
        set { _pricing = (ushort)((value << 14) | (_pricing & MaxPrice)); }
      }
      #endregion
      #endregion

      #region Methods
      public override string ToString() {
        return "Price[" + AirportID + ", " + Price.ToString() + "]";
      }
      /// <summary>
      /// Writes the 4-byte id, the 2-byte packed pricing, then the location. Deserialize below
      /// reads them back in exactly this order.
      /// </summary>
      public void Serialize(BinaryWriter writer) {
        uint id = this._AirportID;
        writer.Write(_AirportID);
        writer.Write(_pricing);
        this.Location.SerializeBaseUnits(writer);
      }
      public static DisplayedPrice Deserialize(BinaryReader reader) {
        DisplayedPrice displayedPrice = new DisplayedPrice();
        displayedPrice._AirportID = reader.ReadUInt32();
        displayedPrice._pricing = reader.ReadUInt16();
        displayedPrice.Location = Coordinate.FromDeserialization(reader);
        return displayedPrice;
      }
      #region IHasBoundingRegion
      /// <summary>
      /// The region is a zero-size rectangle at the icon's single point.
      /// </summary>
      GeoRectangle IHasBoundingRegion.GetBoundingRegion() {
        return new GeoRectangle(this.Location, this.Location);
      }
      #endregion
      #region IHasByteSize
      long IHasByteSize.GetByteSize() {
        return 8 + 8; // AirportID + Pricing + Location
      }
      #endregion
      #region IComparable
      /// <summary>
      /// Orders by Price alone. Ranking, airport and location are ignored, so equal prices compare
      /// as 0.
      /// </summary>
      public int CompareTo(FBO.DisplayedPrice other) {
        if (this.Price < other.Price) {
          return -1;
        }
        else if (this.Price > other.Price) {
          return 1;
        }
        else {
          return 0;
        }
      }
      #endregion
      #region IDisposable
      /// <summary>
      /// The struct holds nothing to release, so Dispose does nothing and IsDisposed is always
      /// false.
      /// </summary>
      public void Dispose() { }
      public bool IsDisposed {
        get { return false; }
      }
      #endregion
      #endregion
    }

    /// <summary>Fuel prices offered by a single FBO</summary>
    public struct FuelPrice {
      #region Fields
      /// <summary>
      /// Format version handed to the FuelPrices.DB DataFile.
      /// </summary>
      public static int DataFileFormatVersion = 100003;
      private static object s_DataLock = new object();
      private static DataFile<FuelPriceHeader, FuelPriceHeader> s_FuelPriceData;

      /// <summary>
      /// Set by PriceData.Deserialize to the date stored in the fuel price file. LastReportDate
      /// counts backwards from it.
      /// </summary>
      public static DateTime DatabaseTimeStamp;

      /// <summary>
      /// Number of days before DatabaseTimeStamp that these prices were reported, from 0 to 255.
      /// </summary>
      public byte AdditionalDaysOld;
      /// <summary>
      /// Filled when bundles are decoded. GetFuelTypes derives the same flags from the prices that
      /// are non-zero.
      /// </summary>
      public FuelType TypesAvailable;
      /// <summary>
      /// A zero price means the fuel is not offered. FormatPrice treats these values as hundredths,
      /// and the encoded bundles keep only 12 bits of each price.
      /// </summary>
      public ushort Full100LL,
      Self100LL,
      FullJETA,
      SelfJETA,
      FullJETAPRIST,
      SelfJETAPRIST,
      FullMOGAS,
      SelfMOGAS,
      Full8087,
      Self8087;
      #endregion

      #region Properties
      #region Data
      /// <summary>
      /// Uses the same lazy, double-checked pattern as FboData, but rebuilds the path on every
      /// call. Returns null while FuelPrices.DB is missing.
      /// </summary>
      public static DataFile<FuelPriceHeader, FuelPriceHeader> Data {
        get {
          var fpdbfilepath = Constants.FboDir + "FuelPrices.DB";
          if (s_FuelPriceData == null && File.Exists(fpdbfilepath)) {
            lock (s_DataLock) {
              if (s_FuelPriceData == null && File.Exists(fpdbfilepath)) {
                // PriceData is the custom-data serializer for this file. Its Deserialize fills the
                // shared bundle list and DatabaseTimeStamp.
                s_FuelPriceData = new DataFile<FuelPriceHeader, FuelPriceHeader>(fpdbfilepath, new FuelPriceHeader.Serializer(), new FuelPriceHeader.PriceData(), DataFileFormatVersion);
                s_FuelPriceData.Uses4CharacterID = true;
              }
            }
          }
          return s_FuelPriceData;
        }
      }
      #endregion
      #endregion

      #region Methods
      public override string ToString() {
        return "FP[" + TypesAvailable.ToString() + ", " + LastReportDate.ToString() + "]";
      }

      /// <summary>
      /// Splits the value with integer division and remainder into a whole part and a two-digit
      /// fraction. For example, 1234 gives "12.34" and 5 gives "0.05".
      /// </summary>
      public static string FormatPrice(int price) {
        var cents = price % 100;
        return ((price) / 100).ToString() + "." + cents.ToString("00");
      }
      /// <summary>
      /// Compares the age and all ten prices. TypesAvailable is not compared.
      /// </summary>
      public bool IsEqualTo(FuelPrice p) {
        return 
          AdditionalDaysOld == p.AdditionalDaysOld &&
          Full100LL == p.Full100LL &&
          Self100LL == p.Self100LL &&
          Full8087 == p.Full8087 &&
          Self8087 == p.Self8087 &&
          FullJETA == p.FullJETA &&
          SelfJETA == p.SelfJETA &&
          FullJETAPRIST == p.FullJETAPRIST &&
          SelfJETAPRIST == p.SelfJETAPRIST &&
          FullMOGAS == p.FullMOGAS &&
          SelfMOGAS == p.SelfMOGAS;
      }
      /// <summary>
      /// Builds the flags from the prices themselves rather than from TypesAvailable.
      /// AddPriceToData uses the result to count how many price bundles it writes.
      /// </summary>
      public FuelType GetFuelTypes() {
        FuelType fuelTypes = FuelType._None;
        _SetPriceFlag(ref fuelTypes, FuelType.Full100LL, this.Full100LL);
        _SetPriceFlag(ref fuelTypes, FuelType.Self100LL, this.Self100LL);
        _SetPriceFlag(ref fuelTypes, FuelType.FullJETA, this.FullJETA);
        _SetPriceFlag(ref fuelTypes, FuelType.SelfJETA, this.SelfJETA);
        _SetPriceFlag(ref fuelTypes, FuelType.FullJETAPRIST, this.FullJETAPRIST);
        _SetPriceFlag(ref fuelTypes, FuelType.SelfJETAPRIST, this.SelfJETAPRIST);
        _SetPriceFlag(ref fuelTypes, FuelType.FullMOGAS, this.FullMOGAS);
        _SetPriceFlag(ref fuelTypes, FuelType.SelfMOGAS, this.SelfMOGAS);
        _SetPriceFlag(ref fuelTypes, FuelType.Full8087, this.Full8087);
        _SetPriceFlag(ref fuelTypes, FuelType.Self8087, this.Self8087);
        return fuelTypes;
      }
      /// <summary>
      /// A zero price leaves the flag clear.
      /// </summary>
      private void _SetPriceFlag(ref FuelType flags, FuelType setFlag, ushort price) {
        if (price > 0) {
          flags |= setFlag;
        }
      }

      /// <summary>
      /// The getter subtracts AdditionalDaysOld days from the timestamp. The setter rounds the
      /// difference to whole days and clamps it to 0–255 so it fits the byte. A date 2.5 days
      /// before the timestamp rounds to even, giving 2. A date after the timestamp stores 0.
      /// </summary>
      public DateTime LastReportDate {
        get {
          return FuelPrice.DatabaseTimeStamp.AddDays(-this.AdditionalDaysOld);
        }
        set {
          TimeSpan ts = FuelPrice.DatabaseTimeStamp - value;
          int days = (int)Math.Round(ts.TotalDays);
          days = MathUtil.Clamp(days, 0, 255);
          AdditionalDaysOld = (byte)days;
        }
      }
      /// <summary>
      /// Subtracts LastReportDate from today's UTC calendar date at midnight and rounds to whole
      /// days. Because of this, the result also includes the days elapsed since DatabaseTimeStamp.
      /// </summary>
      public int DaysOld {
        get {
          var now = Time.UtcNow;
          var reportedDate = this.LastReportDate;
          var calendarDate = new DateTime(now.Year, now.Month, now.Day);
          var span = calendarDate - reportedDate;
          return (int)Math.Round(span.TotalDays);
        }
      }

      #endregion
    }

    /// <summary>Ordinal data header... with the ability to read/write the Fuel Price structure</summary>
    public struct FuelPriceHeader : IDataFileHeader<FuelPriceHeader, FuelPriceHeader>, IDataFileItem<FuelPriceHeader, FuelPriceHeader>, IHasBoundingRegion, IHasByteSize {
      #region Structures
      /// <summary>
      /// Custom data block of the fuel price file: a year, month and day as Int32 values, then a
      /// count and the bundle list.
      /// </summary>
      public class PriceData : IDataSerializer {
        ushort _serializationFormat = (ushort)1;
        public ushort SerializationFormat {
          get { return this._serializationFormat; }
          set { this._serializationFormat = value; }
        }
        /// <summary>
        /// Stamps the file with the current UTC date, not with the DatabaseTimeStamp that was read,
        /// so every write re-dates all AdditionalDaysOld values.
        /// </summary>
        public void Serialize(System.IO.BinaryWriter writer) {
          var now = Time.UtcNow;
          writer.Write(now.Year);
          writer.Write(now.Month);
          writer.Write(now.Day);
          writer.Write(s_PriceData.Count);
          foreach (var item in s_PriceData) {
            writer.Write(item);
          }
        }

        /// <summary>
        /// Replaces the shared list outright. Bundles added before this call are dropped, and every
        /// header offset then refers to the new list.
        /// </summary>
        public void Deserialize(System.IO.BinaryReader reader) {
          var year = reader.ReadInt32();
          var month = reader.ReadInt32();
          var day = reader.ReadInt32();
          FuelPrice.DatabaseTimeStamp = new DateTime(year, month, day);
          var count = reader.ReadInt32();
          s_PriceData = new List<ushort>(count);
          for (int i = 0; i < count; i++) {
            var p = reader.ReadUInt16();
            s_PriceData.Add(p);
          }
        }
      }
      public class Serializer : ISerializer<FuelPriceHeader> {
        ushort _serializationFormat = (ushort)1;
        public ushort SerializationFormat {
          get { return _serializationFormat; }
          set { _serializationFormat = value; }
        }
        public BinaryReader Reader { get; set; }

        public FuelPriceHeader Deserialize(BinaryReader reader) {
          return FuelPriceHeader.Deserialize(reader);
        }

        public void Serialize(FuelPriceHeader price, BinaryWriter writer) {
          price.Serialize(writer);
        }
      }
      #endregion

      #region Fields
      /// <summary>
      /// Shared store of 16-bit bundles that every header's DataOffset indexes into. Each FBO takes
      /// one lead bundle (days old in bits 0–7, price count in bits 8–11, FBO count minus one in
      /// bits 12–15), followed by one bundle per price (fuel bit index in bits 0–3, price in bits
      /// 4–15).
      /// </summary>
      internal static List<ushort> s_PriceData = new List<ushort>();

      public uint _airportID; //4 byte string
      /// <summary>Index of the first price bundle for this airport in the shared price data list</summary>
      public ushort DataOffset;
      #endregion

      #region Properties
      #region AirportID
      public string AirportID {
        get {
          return NavDB.StaticString.ConvertUint32ToString(this._airportID);
        }
      }
      #endregion
      #region IdLength
      public int IdLength {
        get { return 4; }
      }
      #endregion
      #endregion

      #region Methods
      public override string ToString() {
        return "Fuel[" + AirportID + ", " + DataOffset.ToString() + "]";
      }
      #region IDataFileHeader
      /// <summary>
      /// Exact match on the packed id, which is the only search these headers support.
      /// </summary>
      bool IDataFileHeader<FuelPriceHeader, FuelPriceHeader>.IsExactIdMatch(uint idCode) {
        return idCode == this._airportID;
      }
      /// <summary>
      /// Appends every FBO's price records for one airport in list order, so the position in prices
      /// becomes the FBOIndex used by GetPricesByIndex. For example, an FBO 3 days old with two
      /// prices at an airport with two FBOs gets a lead bundle of 3 | (2 &lt;&lt; 8) | (1 &lt;&lt;
      /// 12) = 4611.
      /// </summary>
      public static FuelPriceHeader AddPriceToData(uint airportID, List<FuelPrice> prices) {
        // The top nibble keeps only 4 bits, so FBO counts from 1 to 16 read back correctly.
        ushort firstPriceDataIndex = (ushort)(prices.Count - 1);
        var p = new FuelPriceHeader();
        p._airportID = airportID;
        // The offset is the list length before this airport's bundles are appended. It is cast to
        // ushort.
        p.DataOffset = (ushort)s_PriceData.Count;
        foreach (var price in prices) {
          // Counts the non-zero prices. This matches the number of bundles _SetPriceData appends
          // below, and decoding reads exactly that many.
          int priceCount = _GetPriceCount(price.GetFuelTypes());
          ushort bundle0 = price.AdditionalDaysOld;
          bundle0 |= (ushort)(priceCount << 8);
          bundle0 |= (ushort)((firstPriceDataIndex & 0xF) << 12);
          s_PriceData.Add(bundle0);
          _SetPriceData(FuelType.Full100LL, price.Full100LL);
          _SetPriceData(FuelType.Full8087, price.Full8087);
          _SetPriceData(FuelType.FullJETA, price.FullJETA);
          _SetPriceData(FuelType.FullJETAPRIST, price.FullJETAPRIST);
          _SetPriceData(FuelType.FullMOGAS, price.FullMOGAS);
          _SetPriceData(FuelType.Self100LL, price.Self100LL);
          _SetPriceData(FuelType.Self8087, price.Self8087);
          _SetPriceData(FuelType.SelfJETA, price.SelfJETA);
          _SetPriceData(FuelType.SelfJETAPRIST, price.SelfJETAPRIST);
          _SetPriceData(FuelType.SelfMOGAS, price.SelfMOGAS);
        }
        return p;
      }
      /// <summary>
      /// Skips zero prices. The loop turns the single-bit flag into its bit position: Self8087 =
      /// 512 gives 9. FullJETA (bit 2) at 550 becomes (550 &lt;&lt; 4) | 2 = 8802. Only 12 bits of
      /// the price survive the ushort cast, so prices above 4095 lose their high bits.
      /// </summary>
      private static void _SetPriceData(FuelType fuelType, ushort price) {
        if (price > 0) {
          int bitIndex = 0;
          for (int ft = (ushort)fuelType; ft > 1; ft >>= 1) {
            bitIndex++;
          }
          var bundle = (ushort)((bitIndex) | (price << 4));
          s_PriceData.Add(bundle);
        }
      }
      /// <summary>
      /// Counts the set bits by shifting until the value is zero.
      /// </summary>
      private static int _GetPriceCount(FuelType ft) {
        int priceCount = 0;
        for (ushort i = (ushort)ft; i > 0; i >>= 1) {
          if ((i & 0x1) == 1) {
            priceCount++;
          }
        }
        return priceCount;
      }
      /// <summary>
      /// Records vary in length and there is no index table, so this decodes fboIndex + 1 records
      /// from DataOffset and returns the last one. An fboIndex of 0 gives the first FBO.
      /// </summary>
      public FuelPrice GetPricesByIndex(int fboIndex) {
        int dataOffset = this.DataOffset;
        int count;
        FuelPrice p = new FuelPrice();
        for (int i = 0; i <= fboIndex; i++) {
          p = _GetNextFBOPrice(ref dataOffset, out count);
        }
        return p;
      }
      /// <summary>
      /// The first decode yields the airport's FBO count from the top nibble, and that count sizes
      /// the array.
      /// </summary>
      public FuelPrice[] GetAllPrices() {
        int dataOffset = this.DataOffset;
        int count;
        FuelPrice p = _GetNextFBOPrice(ref dataOffset, out count);
        var prices = new FuelPrice[count];
        prices[0] = p;
        for (int i = 1; i < count; i++) {
          p = _GetNextFBOPrice(ref dataOffset, out count);
          prices[i] = p;
        }
        return prices;
      }
      /// <summary>
      /// Reads one lead bundle and then fuelTypeCount price bundles, leaving dataOffset on the next
      /// FBO's lead bundle. Decoding 4611 gives 3 days old, 2 prices and 2 FBOs. Decoding 8802
      /// gives bit 2 (FullJETA) at 550.
      /// </summary>
      private FuelPrice _GetNextFBOPrice(ref int dataOffset, out int fboCount) {
        var fp = new FuelPrice();
        byte daysOld = 0;
        ushort fuelTypeCount = 0;
        fboCount = 0;
        ushort firstBundle = s_PriceData[dataOffset++];
        daysOld = (byte)(firstBundle & 0xFF);
        fuelTypeCount = (ushort)((firstBundle >> 8) & 0x0F);
        fboCount = (ushort)(((firstBundle >> 12) & 0x0F) + 1);
        FuelType fuelTypes = FuelType._None;
        for (int i = 0; i < fuelTypeCount; i++) {
          var bundle = s_PriceData[dataOffset++];
          var bits = bundle & 0xF;
          // Turns the stored bit index back into its single fuel flag.
          FuelType ft = (FuelType)(ushort)(1 << bits);
          fuelTypes |= ft;
          var price = (ushort)(bundle >> 4);
          _SetPrice(ft, price, ref fp);
        }
        fp.AdditionalDaysOld = daysOld;
        fp.TypesAvailable = fuelTypes;
        return fp;
      }
      /// <summary>
      /// Flags other than the ten single fuel types leave fp unchanged.
      /// </summary>
      private void _SetPrice(FuelType fuelType, ushort price, ref FuelPrice fp) {
        switch (fuelType) {

          case FuelType.Full100LL:
            fp.Full100LL = price;
            break;
          case FuelType.FullJETA:
            fp.FullJETA = price;
            break;
          case FuelType.FullJETAPRIST:
            fp.FullJETAPRIST = price;
            break;
          case FuelType.Self100LL:
            fp.Self100LL = price;
            break;
          case FuelType.SelfJETA:
            fp.SelfJETA = price;
            break;
          case FuelType.SelfJETAPRIST:
            fp.SelfJETAPRIST = price;
            break;
          case FuelType.Full8087:
            fp.Full8087 = price;
            break;
          case FuelType.FullMOGAS:
            fp.FullMOGAS = price;
            break;
          case FuelType.Self8087:
            fp.Self8087 = price;
            break;
          case FuelType.SelfMOGAS:
            fp.SelfMOGAS = price;
            break;
        }
      }
      /// <summary>
      /// Writes only the id and the offset. The bundles themselves travel in the PriceData block.
      /// </summary>
      public void Serialize(BinaryWriter writer) {
        writer.Write(this._airportID);
        writer.Write(this.DataOffset);
      }
      public static FuelPriceHeader Deserialize(BinaryReader reader) {
        FuelPriceHeader hdr = new FuelPriceHeader();
        hdr._airportID = reader.ReadUInt32();
        hdr.DataOffset = reader.ReadUInt16();
        return hdr;
      }
      /// <summary>
      /// The item carries nothing beyond the header, so an empty struct is returned.
      /// </summary>
      public FuelPriceHeader DeserializeItem(int dataVersion, BinaryReader reader) {
        return new FuelPriceHeader();
      }
      #endregion
      #region IDataFileHeader
      /// <summary>
      /// The position is fixed at 0 and assignments are ignored.
      /// </summary>
      int IDataFileHeader<FuelPriceHeader, FuelPriceHeader>.FilePosition {
        get {
          return 0;
        }
        set {
        }
      }
      Coordinate IDataFileHeader<FuelPriceHeader, FuelPriceHeader>.Location {
        get { return Coordinate.Null; }
      }
      #endregion
      #region IHasBoundingRegion
      GeoRectangle IHasBoundingRegion.GetBoundingRegion() {
        return GeoRectangle.Null;
      }
      #endregion
      #region IHasByteSize
      long IHasByteSize.GetByteSize() {
        return 8; // ID + DataOffset
      }
      #endregion
      #region IDataFileItem<FuelPriceHeader,FuelPriceHeader> Members
      /// <summary>
      /// The header and the item are the same struct, so the item returns itself.
      /// </summary>
      FuelPriceHeader IDataFileItem<FuelPriceHeader, FuelPriceHeader>.CreateHeader() {
        return this;
      }

      Coordinate IDataFileItem<FuelPriceHeader, FuelPriceHeader>.Location {
        get { return Coordinate.Null; }
      }

      /// <summary>
      /// Both text searches throw, so callers must use IsExactIdMatch.
      /// </summary>
      ResultMatchType IDataFileHeader<FuelPriceHeader, FuelPriceHeader>.IsTextMatch(byte[] searchText, bool idOnly) {
        throw new NotSupportedException("FuelPriceHeaders should only be searched via ExactIdMatch.");
      }

      ResultMatchType IDataFileItem<FuelPriceHeader, FuelPriceHeader>.IsTextMatch(byte[] searchText, bool idOnly, ResultMatchType hdrMatchResult) {
        throw new NotSupportedException("FuelPriceHeaders should only be searched via ExactIdMatch.");
      }
      #endregion
      #endregion
    }

    /// <summary>Header of an FBO record in the FBO datafile</summary>
    public struct Header : IDataFileHeader<Header, Info>, IHasBoundingRegion, IHasByteSize {
      #region Structures
      public class Serializer : ISerializer<Header> {
        ushort _serializationFormat = (ushort)1;
        public ushort SerializationFormat {
          get { return _serializationFormat; }
          set { _serializationFormat = value; }
        }
        public BinaryReader Reader { get; set; }

        public Header Deserialize(BinaryReader reader) {
          return Header.Deserialize(reader);
        }

        public void Serialize(Header fbo, BinaryWriter writer) {
          fbo.Serialize(writer);
        }
      }
      #endregion

      #region Fields
      /// <summary>
      /// Airport id packed into four bytes.
      /// </summary>
      public uint _airportID; //4 byte string
      #endregion

      #region Properties
      /// <summary>
      /// Stored next to the id in each header and written as an Int32.
      /// </summary>
      public int FilePosition { get; set; }
      #region AirportID
      public string AirportID {
        get {
          return NavDB.StaticString.ConvertUint32ToString(this._airportID);
        }
      }
      #endregion
      #region IdLength
      public int IdLength {
        get { return 4; }
      }
      #endregion
      #endregion

      #region Methods
      public override string ToString() {
        return "FBO[" + AirportID + ", " + FilePosition.ToString() + "]";
      }
      bool IDataFileHeader<Header, Info>.IsExactIdMatch(uint idCode) {
        return idCode == this._airportID;
      }
      /// <summary>
      /// Writes the 4-byte id, then the 4-byte position. Deserialize reads them in the same order.
      /// </summary>
      public void Serialize(BinaryWriter writer) {
        writer.Write(this._airportID);
        writer.Write(this.FilePosition);
      }
      public static Header Deserialize(BinaryReader reader) {
        Header hdr = new Header();
        hdr._airportID = reader.ReadUInt32();
        hdr.FilePosition = reader.ReadInt32();
        return hdr;
      }
      /// <summary>
      /// Converts the search bytes to the packed form and compares them with the id. idOnly is
      /// ignored, and the result is only Exact or None.
      /// </summary>
      public ResultMatchType IsTextMatch(byte[] searchText, bool idOnly) {
        if (NavDB.StaticString.ConvertBytes4ToUint32(searchText) == this._airportID) {
          return ResultMatchType.Exact;
        }
        return ResultMatchType.None;
      }
      #region IDataFileHeader
      /// <summary>
      /// Passes this header along so every decoded Info in the chain gets the airport ID.
      /// </summary>
      Info IDataFileHeader<Header, Info>.DeserializeItem(int dataVersion, BinaryReader reader) {
        return Info.Deserialize(reader, this);
      }
      ResultMatchType IDataFileHeader<Header, Info>.IsTextMatch(byte[] searchText, bool idOnly) {
        return IsTextMatch(searchText, idOnly);
      }
      Coordinate IDataFileHeader<Header, Info>.Location {
        get { return Coordinate.Null; }
      }
      #endregion
      #region IHasBoundingRegion
      GeoRectangle IHasBoundingRegion.GetBoundingRegion() {
        return GeoRectangle.Null;
      }
      #endregion
      #region IHasByteSize
      long IHasByteSize.GetByteSize() {
        return 8; // ID + FilePosition
      }
      #endregion
      #endregion
    }

    /// <summary>Details of the FBOs at one airport, chained by NextFBO</summary>
    public class Info : IDataFileItem<Header, Info> {
      #region Structures
      /// <summary>
      /// Custom data block of the FBO file: the table of fuel brand names.
      /// </summary>
      public class FboCustomData : IDataSerializer {
        ushort _serializationFormat = (ushort)1;
        public ushort SerializationFormat {
          get { return this._serializationFormat; }
          set { this._serializationFormat = value; }
        }
        public void Serialize(System.IO.BinaryWriter writer) {
          writer.Write(FuelBrands.Count);
          foreach (var brand in FuelBrands) {
            writer.Write(brand);
          }
        }

        /// <summary>
        /// Clears the shared table, then reads count length-prefixed strings, so FuelBrandID values
        /// index into this file's table.
        /// </summary>
        public void Deserialize(System.IO.BinaryReader reader) {
          var count = reader.ReadInt32();
          FuelBrands.Clear();
          while (FuelBrands.Count < count) {
            var brand = reader.ReadString();
            FuelBrands.Add(brand);
          }
        }
      }
      #endregion

      #region Fields
      /// <summary>
      /// Shared by all Info objects. Each FuelBrandID is an index into this list.
      /// </summary>
      public static List<string> FuelBrands = new List<string>();

      /// <summary>
      /// Position in the airport's chain, starting at 0. Prices uses it to pick the matching bundle
      /// record.
      /// </summary>
      public byte FBOIndex;
      /// <summary>
      /// Next FBO at the same airport. Null ends the chain.
      /// </summary>
      public Info NextFBO;
      /// <summary>
      /// Not serialized per FBO. Deserialize copies it from the header.
      /// </summary>
      public string AirportID;
      public string FBOCompanyName = "";
      public string FBOManager = "";
      public string FBOPhoneNumber = "";
      public string Unicom = "";
      public string Arinc = "";
      public byte FBORating50;
      public bool Catering;
      public bool Weather;
      public bool PublicPhone;
      public bool InternetAccess;
      public bool Broadband;
      public bool Hangars;
      public bool Tiedown;
      public bool PassengerTerminal;
      public bool Parking;
      public bool PilotLounge;
      public bool Restrooms;
      public bool CourtesyCar;
      public bool Repairs;
      public bool RentalCars;
      public bool CrewCars;
      public int _fboId;
      public byte FuelBrandID;
      /// <summary>
      /// Cache for Prices. It is null until the first read or assignment.
      /// </summary>
      private FuelPrice? _prices;
      #endregion

      #region Properties
      /// <summary>
      /// Scales FBORating50 by 0.2 and rounds: 45 gives 9, and 37 gives 7.4, which rounds to 7.
      /// </summary>
      public int Rating10 {
        get { return (int)Math.Round(FBORating50 * 0.2); }
      }
      /// <summary>
      /// The getter throws ArgumentOutOfRangeException if the table has no entry at FuelBrandID.
      /// The setter reuses an existing entry or appends a new one, and the index is cast to byte,
      /// so a brand at index 256 would be stored as 0.
      /// </summary>
      public string FuelBrand {
        get {
          return FuelBrands[FuelBrandID];
        }
        set {
          int index = FuelBrands.IndexOf(value);
          if (index < 0) {
            index = FuelBrands.Count;
            FuelBrands.Add(value);
          }
          FuelBrandID = (byte)index;
        }
      }
      /// <summary>
      /// Looked up once and then cached, so later changes to the fuel price data are not seen. When
      /// FuelPrices.DB is absent, the cache holds an empty FuelPrice with every price zero.
      /// </summary>
      public FuelPrice Prices {
        get {
          if (!_prices.HasValue) {
            if (FuelPrice.Data == null) {
              _prices = new FuelPrice();
            }
            else {
              FuelPriceHeader header = FuelPrice.Data.GetHeader(AirportID);
              _prices = header.GetPricesByIndex(FBOIndex);
            }
          }
          return _prices.Value;
        }
        set {
          _prices = value;
        }
      }
      /// <summary>
      /// Counts this node and the ones after it, so only the chain's first node yields the
      /// airport's total.
      /// </summary>
      public int FboCount {
        get {
          int count = 1;
          for (Info fbo = this; fbo.NextFBO != null; fbo = fbo.NextFBO) {
            count++;
          }
          return count;
        }
      }
      #endregion

      #region Methods
      public override string ToString() {
        return "FBO[" + AirportID + ", " + Prices.ToString() + ", " + FBOCompanyName + ", #" + FboCount.ToString() + "]";
      }
      /// <summary>
      /// PublicPhone, PassengerTerminal, Restrooms, Repairs and RentalCars do not count toward this
      /// result.
      /// </summary>
      public bool HasPilotServices() {
        return CrewCars || CourtesyCar || PilotLounge || Parking || Tiedown || Hangars || Broadband || InternetAccess || this.Weather || Catering;
      }
      /// <summary>
      /// Gives the new node its position counted from this node as 0. Appending to a chain of two
      /// nodes walks one hop, so the new node gets FBOIndex 2.
      /// </summary>
      public void AppendFBO(Info fbo) {
        fbo.FBOIndex = 1;
        Info last = this;
        for (; last.NextFBO != null; last = last.NextFBO) {
          fbo.FBOIndex++;
        }
        last.NextFBO = fbo;
      }
      /// <summary>
      /// Writes the whole chain from this node onward with no count. Each record's last flag tells
      /// the reader whether another follows.
      /// </summary>
      void IDataFileItem<Header, Info>.Serialize(BinaryWriter writer) {
        for (Info fbo = this; fbo != null; fbo = fbo.NextFBO) {
          fbo._SerializeSingleFBO(writer);
        }
      }
      private void _SerializeSingleFBO(BinaryWriter writer) {
        writer.Write(FBOCompanyName);
        writer.Write(FBOManager);
        writer.Write(FBOPhoneNumber);
        writer.Write(Unicom);
        writer.Write(Arinc);
        writer.Write(FBORating50);
        writer.Write(FuelBrandID);
        // The argument order is the on-disk bit order, which Deserialize must read back in the
        // same sequence. The final flag marks that more records follow.
        ushort flags = _packBools(Catering, this.Weather, PublicPhone, InternetAccess, Broadband, Hangars, Tiedown, PassengerTerminal, Parking, PilotLounge, Restrooms, CourtesyCar, Repairs, RentalCars, CrewCars, NextFBO != null);
        writer.Write(flags);
      }
      /// <summary>
      /// The first argument goes to bit 0. Sixteen arguments fill the ushort exactly.
      /// </summary>
      private ushort _packBools(params bool[] bools) {
        ushort flags = 0;
        ushort bit = 1;
        foreach (bool b in bools) {
          if (b) {
            flags |= bit;
          }
          bit <<= 1;
        }
        return flags;
      }
      /// <summary>
      /// Consumes the lowest bit and shifts it out, matching _packBools' order.
      /// </summary>
      private static bool _getNextBool(ref ushort flags) {
        bool result = (flags & 1) != 0;
        flags = (ushort)(flags >> 1);
        return result;
      }
      /// <summary>
      /// Reads records in _SerializeSingleFBO's field order until a record's has-next flag is
      /// clear, linking each record to the one before it.
      /// </summary>
      public static Info Deserialize(BinaryReader reader, Header hdr) {
        Info first = new Info();
        Info current = first;
        byte fboIndex = 0;
        while (true) {
          // Positions are numbered 0, 1, 2 in file order, the same numbering AppendFBO gives.
          current.FBOIndex = fboIndex++;
          current.AirportID = hdr.AirportID;
          current.FBOCompanyName = reader.ReadString();
          current.FBOManager = reader.ReadString();
          current.FBOPhoneNumber = reader.ReadString();
          current.Unicom = reader.ReadString();
          current.Arinc = reader.ReadString();
          current.FBORating50 = reader.ReadByte();
          current.FuelBrandID = reader.ReadByte();
          ushort flags = reader.ReadUInt16();
          current.Catering = _getNextBool(ref flags);
          current.Weather = _getNextBool(ref flags);
          current.PublicPhone = _getNextBool(ref flags);
          current.InternetAccess = _getNextBool(ref flags);
          current.Broadband = _getNextBool(ref flags);
          current.Hangars = _getNextBool(ref flags);
          current.Tiedown = _getNextBool(ref flags);
          current.PassengerTerminal = _getNextBool(ref flags);
          current.Parking = _getNextBool(ref flags);
          current.PilotLounge = _getNextBool(ref flags);
          current.Restrooms = _getNextBool(ref flags);
          current.CourtesyCar = _getNextBool(ref flags);
          current.Repairs = _getNextBool(ref flags);
          current.RentalCars = _getNextBool(ref flags);
          current.CrewCars = _getNextBool(ref flags);
          if (!_getNextBool(ref flags)) {
            break;
          }
          Info previous = current;
          current = new Info();
          previous.NextFBO = current;
        }
        return first;
      }
      #region IDataFileItem
      /// <summary>
      /// Only the id is filled in, and FilePosition stays 0.
      /// </summary>
      Header IDataFileItem<Header, Info>.CreateHeader() {
        Header hdr = new Header();
        hdr._airportID = NavDB.StaticString.ConvertString4ToUint32(AirportID);
        return hdr;
      }
      /// <summary>
      /// Always None, so text matches come from the header alone.
      /// </summary>
      ResultMatchType IDataFileItem<Header, Info>.IsTextMatch(byte[] searchText, bool idOnly, ResultMatchType hdrMatchResult) {
        return ResultMatchType.None;
      }
      Coordinate IDataFileItem<Header, Info>.Location {
        get { return Coordinate.Null; }
      }
      #endregion
      #endregion
    }

    /// <summary>Sector trees of displayed prices, one per detail level, for the current aircraft fuel type</summary>
    public class MapData : IDataSerializer {
      #region Structures
      /// <summary>
      /// Each value is also the index of its tree in DataSet.
      /// </summary>
      public enum DetailLevel : byte {
        Highest = 0,
        High = 1,
        Med = 2,
        Low = 3,
        Lower = 4,
        Lowest = 5,
      }
      public struct DetailEntry {
        public DetailLevel Level;
        public ushort Feet100PerPixel;
        public override string ToString() {
          return "DetailEntry[<" + Feet100PerPixel.ToString() + " = " + Level.ToString() + "]";
        }
      }
      public class DisplayedPriceSerializer : ISerializer<DisplayedPrice> {
        ushort _serializationFormat = (ushort)1;
        public ushort SerializationFormat {
          get { return _serializationFormat; }
          set { _serializationFormat = value; }
        }
        public BinaryReader Reader { get; set; }

        public DisplayedPrice Deserialize(BinaryReader reader) {
          return DisplayedPrice.Deserialize(reader);
        }

        public void Serialize(DisplayedPrice displayedPrice, BinaryWriter writer) {
          displayedPrice.Serialize(writer);
        }
      }
      #endregion

      #region Fields
      /// <summary>
      /// One MapData per fuel type option, created on first request and kept after that.
      /// </summary>
      private static Dictionary<AircraftProfile.FuelTypeOption, MapData> s_InstanceTable = new Dictionary<AircraftProfile.FuelTypeOption, MapData>();
      /// <summary>
      /// The instance for the fuel type last seen by Instance.
      /// </summary>
      private static MapData s_Instance;
      ushort _serializationFormat = (ushort)1;
      public readonly string Name = "FuelPrices";
      /// <summary>
      /// Six trees, loaded by Construct in DetailLevel order.
      /// </summary>
      public readonly List<SectorTree<DisplayedPrice>> DataSet = new List<SectorTree<DisplayedPrice>>(6);
      #endregion

      #region ctor
      /// <summary>
      /// The fuel type is set before Construct because the tree file names include FuelType.
      /// </summary>
      private MapData(AircraftProfile.FuelTypeOption fuelType, string targetPath) {
        _SetFuelType(fuelType);
        Construct(targetPath);
      }
      #endregion

      #region Properties
      public ushort SerializationFormat {
        get { return this._serializationFormat; }
        set { this._serializationFormat = value; }
      }
      /// <summary>
      /// Follows AircraftProfile.Current. When the fuel type changes, it reuses or creates the
      /// matching instance and touches both database properties so their files get opened.
      /// </summary>
      public static MapData Instance {
        get {
          AircraftProfile profile = AircraftProfile.Current;
          if (s_Instance == null || s_Instance.FuelTypeOption != profile.FuelType) {
            if (!s_InstanceTable.TryGetValue(profile.FuelType, out s_Instance)) {
              s_Instance = new MapData(profile.FuelType, Constants.FboDir);
              s_InstanceTable.Add(profile.FuelType, s_Instance);
            }
            _ = FuelPrice.Data;
            _ = FboData;
          }
          return s_Instance;
        }
      }
      public SectorTree<DisplayedPrice> HiRezData {
        get { return DataSet[0]; }
      }
      /// <summary>
      /// Set by OR-ing each tree's missing flag. Construct never resets it, so once true it stays
      /// true.
      /// </summary>
      public bool AreDatabaseFilesMissing { get; private set; }
      public string FuelType { get; private set; }
      public AircraftProfile.FuelTypeOption FuelTypeOption { get; private set; }
      #endregion

      #region Methods
      public SectorTree<DisplayedPrice> GetData(DetailLevel detailLevel) {
        return DataSet[(int)detailLevel];
      }
      /// <summary>
      /// Clears the list and loads the trees in enum order, so DataSet[(int)level] is the right
      /// tree for GetData and HiRezData.
      /// </summary>
      public void Construct(string targetPath) {
        DataSet.Clear();
        _AddSectorTreeFromFile(DetailLevel.Highest, targetPath);
        _AddSectorTreeFromFile(DetailLevel.High, targetPath);
        _AddSectorTreeFromFile(DetailLevel.Med, targetPath);
        _AddSectorTreeFromFile(DetailLevel.Low, targetPath);
        _AddSectorTreeFromFile(DetailLevel.Lower, targetPath);
        _AddSectorTreeFromFile(DetailLevel.Lowest, targetPath);
      }
      private void _SetFuelType(AircraftProfile.FuelTypeOption fuelTypeOption) {
        FuelTypeOption = fuelTypeOption;
        // Any option other than JetA maps to "100LL".
        this.FuelType = fuelTypeOption == AircraftProfile.FuelTypeOption.JetA ? "JetA" : "100LL";
      }
      private SectorTree<DisplayedPrice> _AddSectorTreeFromFile(DetailLevel detailLevel, string targetPath) {
        string treeName;
        string repoPath = _GetSTRPath(detailLevel, targetPath, out treeName);
        return _AddSectorTreeFromFile(treeName, repoPath);
      }
      private string _GetSTRPath(DetailLevel detailLevel, string targetPath, out string treeName) {
        // Produces names such as "FuelPrices_JetA_Highest", stored as a .STR file under
        // targetPath.
        treeName = Name + "_" + this.FuelType + "_" + detailLevel.ToString();
        return Utilities.Paths.PathCombine(targetPath, treeName + ".STR");
      }
      private SectorTree<DisplayedPrice> _AddSectorTreeFromFile(string treeName, string repoPath) {
        var tree = SectorTree<DisplayedPrice>.CreateFromFile(treeName, repoPath, new DisplayedPriceSerializer(), false, this);
        DataSet.Add(tree);
        AreDatabaseFilesMissing |= tree.IsRepositoryFileMissing;
        return tree;
      }
      public override string ToString() {
        return "DisplayedPriceDatabase";
      }
      /// <summary>
      /// For each tree it disables it, unloads its top sector, then disposes it, and finally
      /// empties the list.
      /// </summary>
      public void Dispose() {
        foreach (var tree in DataSet) {
          tree.Disable();
          tree.TopSector.Unload(true, null);
          tree.Dispose();
        }
        DataSet.Clear();
      }
      #region IDataSerializer
      /// <summary>
      /// MapData has no data block of its own, so both serializer methods are empty.
      /// </summary>
      void IDataSerializer.Serialize(BinaryWriter writer) {
      }
      void IDataSerializer.Deserialize(BinaryReader reader) {
      }
      #endregion
      #endregion
    }
    #endregion

    #region FuelType
    /// <summary>Specifies flags for all the fuel types and self-serve vs. full serve so that it can more efficiently serialize that information</summary>
    [Flags]
    public enum FuelType : ushort {
      #region Enums
      /// <summary>
      /// Each single fuel type uses one bit from 0 to 9, so its index fits the 4-bit field of a
      /// price bundle. Any covers bits 0–7 and leaves out the 8087 flags.
      /// </summary>
      _None = 0,
      Full100LL = 1 << 0,
      Self100LL = 1 << 1,
      FullJETA = 1 << 2,
      SelfJETA = 1 << 3,
      AnyJETA = FullJETA | SelfJETA,
      FullJETAPRIST = 1 << 4,
      SelfJETAPRIST = 1 << 5,
      AnyJETAPRIST = FullJETAPRIST | SelfJETAPRIST,
      FullMOGAS = 1 << 6,
      SelfMOGAS = 1 << 7,
      AnyMOGAS = FullMOGAS | SelfMOGAS,
      Full8087 = 1 << 8,
      Self8087 = 1 << 9,
      Any8087 = Full8087 | Self8087,
      Any = Full100LL | Self100LL | FullJETA | SelfJETA | FullJETAPRIST | SelfJETAPRIST | FullMOGAS | SelfMOGAS,
      #endregion
    }
    #endregion

    #region Images
    /// <summary>
    /// Star images for FBO ratings. They stay null until LoadIcons succeeds.
    /// </summary>
    public static AlphaBitmap StarIconFilled;
    public static AlphaBitmap StarIconHalf;
    public static AlphaBitmap StarIconBlank;
    #endregion

    #region LoadIcons
    /// <summary>
    /// Loads all three images only while StarIconFilled is null. On failure it logs an error and
    /// returns.
    /// </summary>
    public static void LoadIcons() {
      try {
        if (StarIconFilled == null) {
          string root = Constants.ImagesDir + "FboRatings/RatingStar";
          StarIconFilled = new AlphaBitmap(root + "Filled.png", root + "Filled_mask.png", false);
          StarIconHalf = new AlphaBitmap(root + "Half.png", root + "Half_mask.png", false);
          StarIconBlank = new AlphaBitmap(root + "Blank.png", root + "Blank_mask.png", false);
        }
      }
      catch (Exception ex) {
        Log.Error("FBO.LoadIcons() - failed: {0}", ex);
      }
    }
    #endregion
  }
}
