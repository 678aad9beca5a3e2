/*
 * Models weather advisory areas (AIRMET and SIGMET polygons with an altitude band, a time window,
 * movement and raw report text), writes them to and reads them from a checksummed binary file, and
 * serves them to map layers. LoadMets fills the shared static AllMets list under a lock and sets
 * IsMetShapeListDirty. Suas then rebuilds its GeoShapes list from AllMets on the next MetCount
 * read or Search call, pruning expired shapes and applying the class and low-altitude filters.
 * Changing ClassesShown marks the lists dirty and resets the layers' cached query rectangles. The
 * static members at the end choose whether the ADS-B source or Suas.Instance is exposed as
 * ActiveSuas.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace lorriRo
    {
    using static lorriRo.AviationMap;
    using lorriRo.Data;
    using static lorriRo.Map;
    using lorriRo.MapLayers;

    public class MET
        {
        /// <summary>
        /// Flag values, so the bits can be combined into masks such as ClassesShown and tested with
        /// a bitwise AND.
        /// </summary>
        [Flags]
        public enum ClassTypes : byte
            {
            /// <summary>
            /// Zero value, so no bit test against it ever succeeds.
            /// </summary>
            _None = 0x00,
            Turbulence = 0x01, // LLWS
            IFR = 0x02, // Reduced Visibility or Ceilings
            Ice = 0x04,
            Lightning = 0x08,
            SIGMET = 0x10,
            /// <summary>
            /// Union of the five single bits above: 0x01|0x02|0x04|0x08|0x10 = 0x1F.
            /// </summary>
            ALL = 0x1F
            }

// ================================================================

        public class MetShape : GeoShape, IMetShape, IComparable<MetShape>, GeoShape.IAirspace, IEquivalence
            {
            /// <summary>
            /// _AddClassShapes matches this with == against one flag at a time, so a shape holding
            /// combined bits is not listed there, while GetAirmetClassCount tests it bitwise.
            /// </summary>
            public ClassTypes MetClass
                {
                get;
                set;
                }

            /// <summary>
            /// Chooses the "SIGMET: " or "AIRMET: " prefix of Name and is written by Serialize.
            /// </summary>
            public bool IsSIGMET;

            private ushort _id;
            /// <summary>
            /// Always derived from IsSIGMET and Condition; the setter discards its value. For
            /// example, IsSIGMET false and Condition "ICE" give "AIRMET: ICE".
            /// </summary>
            public override string Name
                {
                get
                    {
                    return (this.IsSIGMET ? "SIGMET: " : "AIRMET: ") + this.Condition;
                    }
                set
                    {
                    }
                }

            /// <summary>
            /// The Matches count is at least 1 after construction, because the constructor adds the
            /// shape to its own list.
            /// </summary>
            public override string ToString()
                {
                return "MET[" + this.Matches.Count + "] : " + this.Name + " - " + this.GetPointCount();
                }

            public override string IdName
                {
                get;
                set;
                }

            /// <summary>
            /// IdName is rebuilt only in this setter, so it reflects Condition as it was when ID
            /// was last assigned; changing Condition later leaves IdName unchanged.
            /// </summary>
            public ushort ID
                {
                get
                    {
                    return this._id;
                    }
                set
                    {
                    this._id = value;
                    this.IdName = this.Condition + "#" + this._id;
                    }
                }

            public string Condition
                {
                get;
                set;
                }

            /// <summary>
            /// ASCII report text; GetDisplayText decodes it, and GetByteSize and Serialize include
            /// its length.
            /// </summary>
            public byte[] RawText;
            /// <summary>
            /// Seeded with the shape itself by the constructor.
            /// </summary>
            public List<MetShape> Matches;

            /// <summary>
            /// Compared by CodedValue against Time.CoarseUtcNow in IsOutlook and ActiveStatus;
            /// CompareTo orders shapes by StartTime.
            /// </summary>
            public CoarseDate StartTime;
            public CoarseDate EndTime;

            /// <summary>
            /// Reported to IAirspace as feet MSL; AltitudeRange treats an invalid or non-positive
            /// value as Surface for the minimum or Unlimited for the maximum.
            /// </summary>
            public Altitude MinMSL;
            public Altitude MaxMSL;

            /// <summary>
            /// Movement is only serialized and deserialized in this code.
            /// </summary>
            public Angle MoveDirection;
            public Speed MoveSpeed;

            public bool IsMoreSevere
                {
                get;
                set;
                }

            /// <summary>
            /// True while the current coarse UTC time is still before StartTime, the same test
            /// ActiveStatus uses for "Outlook".
            /// </summary>
            public bool IsOutlook
                {
                get
                    {
                    return Time.CoarseUtcNow.CodedValue < this.StartTime.CodedValue;
                    }
                }

            // For IAirspace...
            Altitude IAirspace.LowAltitude { get { return this.MinMSL; } }
            /// <summary>
            /// Both altitude types are fixed to feet MSL, and the IAirspace setters ignore their
            /// values.
            /// </summary>
            Airspace.AltitudeType IAirspace.LowAltitudeType { get { return Airspace.AltitudeType.SpecifiedInFeetMSL; } }

            Altitude IAirspace.HighAltitude { get { return this.MaxMSL; } set { } }
            Airspace.AltitudeType IAirspace.HighAltitudeType { get { return Airspace.AltitudeType.SpecifiedInFeetMSL; } set { } }

            /// <summary>
            /// Tags the shape with Type.MET and makes it its own first match.
            /// </summary>
            public MetShape() : base (Type.MET)
                {
                this.Matches = new List<MetShape>();
                this.Matches.Add(this);
                }

            /// <summary>
            /// Estimate of 8 bytes per point plus 52 fixed bytes plus the raw text. For example, 5
            /// points and 100 text bytes give 40 + 52 + 100 = 192.
            /// </summary>
            public int GetByteSize()
                {
                return (2 * 4 * this.GetPointCount()) + 4 + 24 + 24 + this.RawText.Length;
                }

            /// <summary>
            /// Decodes the bytes as ASCII; bytes above 0x7F come out as '?'.
            /// </summary>
            public string GetDisplayText()
                {
                return Encoding.ASCII.GetString(this.RawText, 0, this.RawText.Length);
                }

            /// <summary>
            /// Two shapes match when Condition is equal and the first part has the same points in
            /// the same order, compared from last to first. Times, altitudes, class and any further
            /// parts are not compared.
            /// </summary>
            public bool IsMatch(MetShape met)
                {
                if (met.Condition != this.Condition)
                    {
                    return false;
                    }

                Coordinate[] pts = met._firstPart.Points;

                if (pts.Length != this._firstPart.Points.Length)
                    {
                    return false;
                    }

                for (int v = this._firstPart.Points.Length - 1; v >= 0; v--)
                    {
                    if (pts[v] != this._firstPart.Points[v])
                        {
                        return false;
                        }
                    }

                return true;
                }


            /// <summary>
            /// Empty when MaxMSL is invalid. Values under 10,000 ft use plain digits and larger
            /// values use thousands separators, so Min 3000 and Max 12000 give "3000' to 12,000'
            /// msl". A valid but non-positive maximum gives "... to Unlimited".
            /// </summary>
            public string AltitudeRange
                {
                get
                    {
                    string alt = "";

                    if (MaxMSL.IsValid)
                        {
                        string fmt = (this.MinMSL.Feet < 10000 ? "0" : "#,###");
                        string txt = this.MinMSL.IsValid && this.MinMSL.Feet > 0 ? this.MinMSL.Feet.ToString(fmt) + "'" : "Surface";

                        fmt = (this.MaxMSL.Feet < 10000 ? "0" : "#,###");

                        if (this.MaxMSL.IsValid && this.MaxMSL.Feet > 0)
                            alt = txt + " to " + this.MaxMSL.Feet.ToString(fmt) + "' msl";
                        else
                            alt = txt + " to Unlimited";
                        }

                    return alt;
                    }
                }

            /// <summary>
            /// The checks run in order, so "Unknown" is reached only when the current time is
            /// neither before StartTime nor before EndTime and both times are null. Any other case
            /// past EndTime is "Expired".
            /// </summary>
            public string ActiveStatus
                {
                get
                    {
                    CoarseDate cd = Time.CoarseUtcNow;
                    if (cd.CodedValue < this.StartTime.CodedValue)
                        {
                        return "Outlook";
                        }
                    else if (cd.CodedValue < this.EndTime.CodedValue)
                        {
                        return "Active";
                        }
                    else if (this.StartTime.IsNull && this.EndTime.IsNull)
                        {
                        return "Unknown";
                        }
                    else
                        {
                        return "Expired";
                        }
                    }
                }

            /// <summary>
            /// Used by _EnsureGeoShapesUpdated to prune AllMets and by _AddClassShapes to skip
            /// shapes.
            /// </summary>
            public bool IsExpired
                {
                get
                    {
                    return this.ActiveStatus == "Expired";
                    }
                }

            /// <summary>
            /// Empty when StartTime is null. The end is shown relative to the start, and the line
            /// break is used only when two lines are requested and the end text contains a space.
            /// </summary>
            public string DateRange(bool useTwoLines)
                {
                if (this.StartTime.IsNull)
                    {
                    return "";
                    }

                string endCustom = this.EndTime.GetRelativeDisplayString(this.StartTime);
                string divide = useTwoLines && endCustom.Contains(" ") ? "\n" : " ";

                return this.StartTime.ToString() + " to" + divide + endCustom;
                }

            /// <summary>
            /// Orders by StartTime alone, so shapes with equal start values compare as equal.
            /// </summary>
            int IComparable<MetShape>.CompareTo(MetShape other)
                {
                return this.StartTime.CodedValue.CompareTo(other.StartTime.CodedValue);
                }

            GeoRectangle IAirspace.Box
                {
                get
                    {
                    return this.Box;
                    }
                }

            string IAirspace.ComparableName
                {
                get
                    {
                    return this.Name;
                    }
                }

            /// <summary>
            /// False for anything that is not a MetShape, true for the same instance, and otherwise
            /// the result of IsMatch.
            /// </summary>
            bool IEquivalence.IsEquivalentTo(IEquivalence otherItem)
                {
                MetShape met = otherItem as MetShape;
                if (met == null)
                    {
                    return false;
                    }

                if ((object)met == this)
                    {
                    return true;
                    }

                return this.IsMatch(met);
                }

            /// <summary>
            /// Field order and widths must stay in step with Deserialize, which reads the speed,
            /// direction and two altitudes back as Int32 and the times as UInt32. Only the first
            /// part's points are written, after their Int32 count.
            /// </summary>
            public void Serialize(BinaryWriter writer)
                {
                writer.Write(this.ID);
                writer.Write(this.IsSIGMET);

                writer.Write((byte)this.MetClass);
                writer.Write(this.Condition);

                writer.Write(this.MoveSpeed.Knots);
                writer.Write(this.MoveDirection._BaseUnits);
                writer.Write(this.MaxMSL._Feet);
                writer.Write(this.MinMSL._Feet);

                writer.Write(this.StartTime.CodedValue);
                writer.Write(this.EndTime.CodedValue);

                writer.Write(this.RawText.Length);
                writer.Write(this.RawText);

                // Part
                writer.Write(this._firstPart.Points.Length);

                foreach (Coordinate c in this._firstPart.Points)
                    {
                    c.SerializeBaseUnits(writer);
                    }
                }

            /// <summary>
            /// Reads the layout written by Serialize and rebuilds a single Part from the stored
            /// points. ID is assigned before Condition is read, so IdName is built while Condition
            /// is still unset.
            /// </summary>
            public static MetShape Deserialize(BinaryReader reader)
                {
                MetShape s = new MetShape();

                s.ID = reader.ReadUInt16();
                s.IsSIGMET = reader.ReadBoolean();
                s.MetClass = (ClassTypes)reader.ReadByte();
                s.Condition = reader.ReadString();

                s.MoveSpeed = Speed.FromKnots(reader.ReadInt32());
                s.MoveDirection = Angle.FromBaseUnits(reader.ReadInt32());
                s.MaxMSL = Altitude.FromFeet(reader.ReadInt32());
                s.MinMSL = Altitude.FromFeet(reader.ReadInt32());

                s.StartTime.CodedValue = reader.ReadUInt32();
                s.EndTime.CodedValue = reader.ReadUInt32();

                int rawTextLength = reader.ReadInt32();
                s.RawText = reader.ReadBytes(rawTextLength);

                // Part
                int ptsLength = reader.ReadInt32();
                Part part = new Part();
                part.Points = new Coordinate[ptsLength];
                for (int p = 0; p < ptsLength; p++)
                    {
                    Coordinate c = Coordinate.FromDeserialization(reader);
                    part.Points[p] = c;
                    }

                s.CategoryID = 1;
                // AddPart runs before CalcMBR so that CalcMBR works on the added points.
                s.AddPart(part);
                s.CalcMBR();

                return s;

                }
            }

// ================================================================

        public interface IMetShape
            {
            /// <summary>
            /// Read-only view of the MetShape members used for class, severity and outlook state.
            /// </summary>
            ClassTypes MetClass
                {
                get;
                }

            string Condition
                {
                get;
                }

            bool IsMoreSevere
                {
                get;
                }

            bool IsOutlook
                {
                get;
                }
            }

// ================================================================

        public interface ISuas
            {
            /// <summary>
            /// Implemented by Suas and by the ADS-B source that SetSuaSource can select.
            /// </summary>
            bool IsAdsbSource
                {
                get;
                }

            int MetCount
                {
                get;
                }

            /// <summary>
            /// The argument is a mask, so several classes can be counted in one call.
            /// </summary>
            int GetAirmetClassCount(ClassTypes ac);

            List<IClickableLayer> ClickableLayer
                {
                get;
                }
            }

// ================================================================

        public class Suas : ISuas, ISpatialDatabase<GeoShape>, IDisposable
            {
            /// <summary>
            /// Default value of ActiveSuas.
            /// </summary>
            public static Suas Instance = new Suas();

            public static bool ShowOnMap = false;
            public static LineShapeSectorLayer METLayer;

            public static string DataFilePath;

            /// <summary>
            /// Stored without the forced SIGMET bit that the ClassesShown getter adds.
            /// </summary>
            private static ClassTypes s_ClassesShown = ClassTypes.ALL;

            /// <summary>
            /// Shared list that also serves as the lock object for LoadMets,
            /// _EnsureGeoShapesUpdated and GetAirmetClassCount.
            /// </summary>
            public static List<MetShape> AllMets = new List<MetShape>();

            public List<GeoShape> GeoShapes = new List<GeoShape>();

            /// <summary>
            /// Written after the checksum; LoadMets rejects a file whose value differs from this
            /// one.
            /// </summary>
            public static int FileFormat = 1001;
            /// <summary>
            /// Checksum of the last file read; when a file carries the same value, LoadMets returns
            /// true without reading it again.
            /// </summary>
            private static long s_LastCRC = 0;

            /// <summary>
            /// Set from the shape count of the last file that was fully read.
            /// </summary>
            public static bool IsZeroMets = false;

            public bool IsCorrupt { get { return false; } }

            public int DataSourceVersion { get { return 1; } }

            //================================================================
            public void NotifySearchAreaActive(GeoRectangle area)
                {
                }

            public bool IsAdsbSource { get { return false; } }
            //================================================================

            private int _metCount = 0;
            /// <summary>
            /// IsMetShapeListDirty is set by LoadMets and by the ClassesShown setter and cleared by
            /// _EnsureGeoShapesUpdated. Here IsAdsbMetShapeListDirty is only set, by ClassesShown.
            /// </summary>
            public static bool IsAdsbMetShapeListDirty = true;
            public static bool IsMetShapeListDirty = true;
            public static Action ReportsUpdated;

            public List<IClickableLayer> ClickableLayer
                {
                get
                    {
                    return Map.VectorLayer.METLayer;
                    }
                }

            /// <summary>
            /// Sets the file path as early as possible; Initialize tries again in case
            /// Constants.WeatherDir was still null at that point.
            /// </summary>
            static Suas()
                {
                _SetPath();
                }
            /// <summary>
            /// Sets the path only if it is still null and the weather directory is known, so a path
            /// assigned earlier is kept.
            /// </summary>
            private static void _SetPath()
                {
                if (DataFilePath == null && Constants.WeatherDir != null)
                    {
                    DataFilePath = Constants.WeatherDir + "METs.bin";
                    }
                }

            /// <summary>
            /// The path must be resolved before LoadMets, which returns false when the file does
            /// not exist.
            /// </summary>
            public static void Initialize()
                {
                _SetPath();
                LoadMets();
                }

            /// <summary>
            /// The getter always adds SIGMET, so SIGMET shapes stay shown whatever value is
            /// assigned. A changed value marks both lists dirty and replaces both layers' last
            /// query rectangles, so the layers query again.
            /// </summary>
            public static ClassTypes ClassesShown
                {
                get
                    {
                    return s_ClassesShown | ClassTypes.SIGMET;
                    }
                set
                    {
                    if (s_ClassesShown == value)
                        {
                        return;
                        }

                    s_ClassesShown = value;

                    IsMetShapeListDirty = true;
                    IsAdsbMetShapeListDirty = true;

                    // Clear the cached query areas of the MET layers...
                    MET.Suas.METLayer.LastQueryRectangle = new GeoRectangle();
                    lorriRo.Adsb.NOTAM.Suas.AdsbMETLayer.LastQueryRectangle = new GeoRectangle();
                    }
                }

        /// <summary>
        /// The header checksum starts at the shape count. Each shape adds its start and end codes,
        /// class byte, valid altitudes, part count and first-part coordinate base units, and that
        /// sum is multiplied by the shape's 1-based position. For example, two shapes summing 100
        /// and 200 give 2 + 100×1 + 200×2 = 502, so reordering the shapes changes the value.
        /// </summary>
        public static void SaveMets(string filepath, List<MetShape> mets)
        {
            long layerCount = mets.Count;
            int layerSub = 0;

            foreach (MetShape s in mets)
            {
                GeoShape.Part p = s._firstPart;
                layerSub++;
                long crc = 0;

                crc += (int)s.StartTime.CodedValue;
                crc += (int)s.EndTime.CodedValue;
                crc += (byte)s.MetClass;

                if (s.MinMSL.IsValid)
                {
                    crc += s.MinMSL.Feet;
                }
                if (s.MaxMSL.IsValid)
                {
                    crc += s.MaxMSL.Feet;
                }

                crc += s.PartCount;

                foreach (Coordinate c in p.Points)
                {
                    crc += c.Latitude.BaseUnits;
                    crc += c.Longitude.BaseUnits;
                }

                crc *= layerSub;

                layerCount += crc;
            }

            // FileMode.Create replaces any existing file; the finally block closes the writer and
            // stream even if a shape fails to serialize.
            FileStream fs = new FileStream(filepath, FileMode.Create);
            BinaryWriter writer = new BinaryWriter(fs);

            try
            {
                writer.Write(layerCount);
                writer.Write(FileFormat);

                writer.Write(mets.Count);
                foreach (MetShape s in mets)
                    {
                    s.Serialize(writer);
                    }
                }
            finally
            {
                writer.Close();
                fs.Close();
            }
        }
        /// <summary>
        /// Returns false when the file is missing or its format differs, and true when the checksum
        /// equals the last one read. It also returns true after a logged exception. The checksum is
        /// stored before the format check, so a rejected file with an unchanged checksum is not
        /// examined again.
        /// </summary>
        public static bool LoadMets()
        {
            if (!File.Exists(DataFilePath))
            {
                return false;
            }

            FileStream fs = new FileStream(DataFilePath, FileMode.Open);
            BinaryReader reader = new BinaryReader(fs);
            try
            {
                long crc = reader.ReadInt64();
                if (crc == s_LastCRC)
                {
                    return true;
                }

                s_LastCRC = crc;

                int fileVersion = reader.ReadInt32();
                if (fileVersion != FileFormat)
                {
                    // Bad format.
                    return false;
                }

                int count = reader.ReadInt32();
                IsZeroMets = (count == 0);

                // Shapes are collected in a local list and swapped in only after all have been
                // read, so a failure partway through leaves AllMets as it was.
                List<MetShape> mets = new List<MetShape>(count);
                for (int m = 0; m < count; m++)
                {
                    MetShape s = MetShape.Deserialize(reader);
                    mets.Add(s);
                }

                // Swapping under the lock keeps _EnsureGeoShapesUpdated and GetAirmetClassCount
                // from seeing a half-filled list.
                lock (AllMets)
                {
                    AllMets.Clear();
                    AllMets.AddRange(mets);
                    IsMetShapeListDirty = true;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, and the method still returns true.
                Log.Error("LoadMets() - failed with exception: {0}, {1}", DataFilePath, ex);
            }
            finally
            {
                reader.Close();
                fs.Close();
            }

            return true;
        }

            /// <summary>
            /// Reading this may rebuild GeoShapes first. The count includes shapes of classes that
            /// are hidden, as long as they pass the altitude filter.
            /// </summary>
            public int MetCount
                {
                get
                    {
                    this._EnsureGeoShapesUpdated();
                    return this._metCount;
                    }
                }

            public bool IsActive
                {
                get;
                set;
                }

            public Action<List<GeoShape>> Filter { get; set; }

            /// <summary>
            /// Mirrors IsActive.
            /// </summary>
            public bool IsEnabled
                {
                get
                    {
                    return this.IsActive;
                    }
                }

            /// <summary>
            /// Rebuilds only while the dirty flag is set, so a shape that expires afterward stays
            /// listed until the next rebuild. Expired shapes are removed from AllMets while a copy
            /// is iterated, because removing from the list being enumerated would throw. The copy
            /// still holds them, but _AddClassShapes skips them. The class order given here fixes
            /// the order of GeoShapes.
            /// </summary>
            private List<GeoShape> _EnsureGeoShapesUpdated()
                {
                if (IsMetShapeListDirty)
                    {
                    lock (AllMets)
                        {
                        IsMetShapeListDirty = false;

                        this.GeoShapes.Clear();

                        List<MetShape> mets = new List<MetShape>(AllMets);

                        foreach (MetShape s in mets)
                            {
                            if (s.IsExpired)
                                {
                                AllMets.Remove(s);
                                }
                            }

                        this._metCount = this._AddClassShapes(mets, CurrentState.Settings.SUA_LowAltThreshold,
                            ClassTypes.Turbulence, ClassTypes.IFR, ClassTypes.Ice, ClassTypes.Lightning, ClassTypes.SIGMET);
                        }
                    }

                return this.GeoShapes;
                }

            /// <summary>
            /// With no threshold (null or at most 0 ft) every unexpired shape of the class passes.
            /// Otherwise only shapes whose MinMSL is below it pass, so with 8000 ft a 5000 ft shape
            /// counts and a 10000 ft one does not. Shapes are counted whether or not their class is
            /// shown, but only shown classes are added.
            /// </summary>
            private int _AddClassShapes(List<MetShape> mets, Altitude maxAlt, params ClassTypes[] classes)
                {
                int classSets = 0;
                bool noAlt = (maxAlt.IsNull || maxAlt.Feet <= 0);

                foreach (ClassTypes c in classes)
                    {
                    bool isClassShown = (c & ClassesShown) != 0;

                    foreach (MetShape s in mets)
                        {
                        if (!s.IsExpired && s.MetClass == c)
                            {
                            if (noAlt || s.MinMSL < maxAlt)
                            {
                                classSets++;
                                if (isClassShown)
                                {
                                    this.GeoShapes.Add(s);
                                }
                            }
                            }
                        }
                    }

                return classSets;
                }

            /// <summary>
            /// Uses the same altitude rule as _AddClassShapes but tests the class bitwise and
            /// counts over AllMets as stored, without an expiry check.
            /// </summary>
            public int GetAirmetClassCount(ClassTypes ac)
                {
                Altitude alt = CurrentState.Settings.SUA_LowAltThreshold;
                bool noAlt = (alt.IsNull || alt.Feet <= 0);

                int c = 0;

                lock (AllMets)
                    {
                    foreach (MetShape s in AllMets)
                        {
                        if ((s.MetClass & ac) != 0)
                            {
                            if (noAlt || s.MinMSL < alt)
                                {
                                c++;
                                }
                            }
                        }
                    }

                return c;
                }

            /// <summary>
            /// Every Search overload ignores its query and hands back the whole filtered GeoShapes
            /// list, the same instance each time.
            /// </summary>
            public void Search(MathUtil.DistanceFromLineCalculator dfl, ref List<GeoShape> bpItemsFound)
                {
                bpItemsFound = this._EnsureGeoShapesUpdated();
                }

            public void Search(Coordinate point, ref List<GeoShape> itemsFound)
                {
                itemsFound = this._EnsureGeoShapesUpdated();
                }

            public void Search(Coordinate point, Coordinate searchDistance, ref List<GeoShape> itemsFound)
                {
                itemsFound = this._EnsureGeoShapesUpdated();
                }

            public void Search(GeoRectangle searchArea, ref List<GeoShape> items)
                {
                items = this._EnsureGeoShapesUpdated();
                }

            /// <summary>
            /// Clears and drops GeoShapes, after which the instance holds no shape list.
            /// </summary>
            public void Dispose()
                {
                this.GeoShapes.Clear();
                this.GeoShapes = null;
                }
            }




        /// <summary>
        /// True when the ADS-B source reports at least one MET.
        /// </summary>
        public static bool AreAdsbMetsAvailable
            {
            get
                {
                return lorriRo.Adsb.NOTAM.Suas.Instance.MetCount > 0;
                }
            }

        /// <summary>
        /// Reading MetCount may first rebuild Suas.Instance's filtered list.
        /// </summary>
        public static bool AreInternetMetsAvailable
            {
            get
                {
                return Suas.Instance.MetCount > 0;
                }
            }

        /// <summary>
        /// Starts as Suas.Instance and is changed only through SetSuaSource.
        /// </summary>
        public static ISuas ActiveSuas { get; private set; } = MET.Suas.Instance;
        public static bool PreferAdsbMets = true;

        /// <summary>
        /// Picks the ADS-B source only when it is preferred and reports METs; otherwise it falls
        /// back to Suas.Instance.
        /// </summary>
        public static void SetSuaSource()
            {
            if (MET.PreferAdsbMets && MET.AreAdsbMetsAvailable)
                {
                SetSuaSource(lorriRo.Adsb.NOTAM.Suas.Instance);
                }
            else
                {
                SetSuaSource(MET.Suas.Instance);
                }
            }

        /// <summary>
        /// Assigns the given source as is, with no checks.
        /// </summary>
        public static void SetSuaSource(ISuas source)
            {
            MET.ActiveSuas = source;
            }
        }
}
