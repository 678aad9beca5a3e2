/*
 * Reads ESRI shapefile geometry and its .dbf attribute table into GeoShape objects, each made of
 * one or more point parts. It also converts shapes to and from a compact binary form stored in a
 * spatial database. LoadFromShape reads the .dbf table first, then calls Initialize once per
 * attribute record to parse the next .shp record, attaching records and dropping unwanted columns.
 * Database wraps a SectorTree whose GeoShapeSerializer creates shapes through a constructor
 * delegate and calls Serialize or Deserialize with a format number. Hydro uses format 2 to carry
 * compressed triangulation bytes through the OnDeserialize and OnDeserialized hooks. Box and Size
 * are not stored but are recomputed by CalcMBR after each read.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualBasic;
using static lorriRo.Vision3D.FilledShape3D;

#endregion

namespace lorriRo
{
	/// <summary>
	/// Holds a shape's parts, its bounding box and diagonal size, an optional .dbf record and a
	/// category byte. ShapeType is fixed at construction, and subclasses extend serialization and
	/// size estimates through protected hooks.
	/// </summary>
	public class GeoShape : IHasByteSize, IHasBoundingRegion, IDisposable, IIsDisposed
	{
		// --- class Database ---
        public class Database
        {
            /// <summary>
            /// Filled by the first constructor from a sector-tree file, or by the second with a
            /// database supplied by the caller.
            /// </summary>
            public Data.ISpatialDatabase<GeoShape> TreeData;
            public Data.ISpatialDatabase<GeoShape> UpdatedData;

            /// <summary>
            /// Picks the binary format from the constructor delegate. A delegate equal to
            /// Hydro.ConstructorMethod yields 2, so Hydro records carry their extra compressed
            /// payload. Any other constructor, including GeoShape.ConstructorMethod, yields 1.
            /// </summary>
            public static ushort GetCurrentSerializationFormat(Func<GeoShape> constructor)
            {
                return (constructor == (Func<GeoShape>)Hydro.ConstructorMethod) ? (ushort)2 : (ushort)1;
            }

            string _name;
            public string Name { get { return _name; } private set { _name = value; } }

            bool _usesNames;
            public bool UsesNames { get { return _usesNames; } private set { _usesNames = value; } }

            /// <summary>
            /// The serializer built here fixes the format, constructor and name flag for every
            /// record the tree reads or writes. A file must therefore be opened with the same
            /// usesNames and constructor it was written with, or records will be read with the
            /// wrong layout.
            /// </summary>
            public Database(string name, string repoFilepath, bool usesNames, bool useMemoryStream, Func<GeoShape> constructor)
            {
                _name = name;
                UsesNames = usesNames;
                TreeData = Data.SectorTree<GeoShape>.CreateFromFile(name, repoFilepath,
                    new GeoShapeSerializer(GetCurrentSerializationFormat(constructor), constructor, usesNames), useMemoryStream);
            }

            /// <summary>
            /// Wraps a database built elsewhere, so serialization settings come with that database;
            /// UsesNames on this instance is simply false.
            /// </summary>
            public Database(string name, Data.ISpatialDatabase<GeoShape> data)
            {
                _name = name;
                UsesNames = false;
                TreeData = data;
            }

            public override string ToString()
            {
                return string.Format("GeoShape.Database '{0}'({1})", Name, TreeData.ToString());
            }

            public void Deserialize(BinaryReader reader) { }

            public void Serialize(BinaryWriter writer) { }

            // --- class GeoShapeSerializer ---
            public class GeoShapeSerializer : Data.ISerializer<GeoShape>
            {
                ushort _serializationFormat;
                public ushort SerializationFormat { get { return _serializationFormat; } set { _serializationFormat = value; } }

                Func<GeoShape> _constructor;
                public Func<GeoShape> Constructor { get { return _constructor; } private set { _constructor = value; } }

                BinaryReader _reader;
                public BinaryReader Reader { get { return _reader; } set { _reader = value; } }

                bool _usesNames;
                public bool UsesNames { get { return _usesNames; } private set { _usesNames = value; } }

                public GeoShapeSerializer(ushort serializationFormat, Func<GeoShape> constructor, bool usesNames)
                {
                    SerializationFormat = serializationFormat;
                    Constructor = constructor;
                    UsesNames = usesNames;
                }

                /// <summary>
                /// Creating the shape through the delegate lets a subclass such as Hydro run its
                /// own OnDeserialize and OnDeserialized hooks inside shape.Deserialize.
                /// </summary>
                public GeoShape Deserialize(BinaryReader reader)
                {
                    var shape = Constructor();
                    shape.Deserialize(SerializationFormat, reader, UsesNames);
                    return shape;
                }

                /// <summary>
                /// A null shape writes no bytes at all, so no placeholder record is produced for
                /// it.
                /// </summary>
                public void Serialize(GeoShape shape, BinaryWriter writer)
                {
                    if (shape != null)
                    {
                        shape.Serialize(SerializationFormat, writer, UsesNames);
                    }
                }
            }

            // used to keep track of records that appear to be duplicates...
            private static List<string> DupReports = new List<string>(100);
        }
        // --- end of class Database ---

        public byte CategoryID = 0;
        public GeoShape.DBF.DBFRecord Record = null; // null if not loaded-from/backed-by .dbf file

		public GeoRectangle Box;
        public Coordinate1 Size = Coordinate1.Zero; // == Box.GetDiagonalLength()
        /// <summary>
        /// The first part lives in its own field and later parts in _moreParts. That list is
        /// created only on the second AddPart, so single-part shapes allocate no list.
        /// </summary>
        internal Part _firstPart;
        public List<Part> _moreParts;

		/// <summary>
		/// Set only by the constructor. It is compared by ordinal value, so None and Normal both
		/// count as normal in ToString and IsNormal.
		/// </summary>
		public readonly Type ShapeType;

		public virtual string Name { get; set; }
		/// <summary>
		/// Reads as Name; assignments are ignored here unless a subclass overrides the property.
		/// </summary>
		public virtual string IdName { get { return Name; } set { } }

        /// <summary>
        /// Flattens the points of all parts in part order. A part whose Points array is null makes
        /// the enumeration throw, because the array is iterated directly.
        /// </summary>
        public IEnumerable<Coordinate> GetAllPoints()
        {
            foreach (var part in Parts)
            {
                foreach (var p in part.Points)
                {
                    yield return p;
                }
            }
        }

        #region IDisposable implementation
        /// <summary>
        /// Releases each part's rendering resources and drops the part references. IsDisposed
        /// becomes true even when there were no parts, and a second call finds nothing left to
        /// release.
        /// </summary>
        public void Dispose()
        {
            if (_firstPart != null)
            {
                foreach (var p in Parts)
                {
                    p.Dispose();
                }
                _firstPart = null;
                _moreParts = null;
            }
            IsDisposed = true;
        }

        public bool IsDisposed { get; private set; }
        #endregion IDisposable implementation

        /// <summary>
        /// Default factory passed as the constructor delegate for plain shapes; Hydro hides it with
        /// its own.
        /// </summary>
        public static GeoShape ConstructorMethod()
        {
            return new GeoShape(Type.Normal);
        }

        /// <summary>
        /// Protected, so instances come from ConstructorMethod or from a subclass constructor.
        /// </summary>
        protected GeoShape(Type shapeType) { ShapeType = shapeType; }

        public override string ToString()
		{
			string xName = (String.IsNullOrEmpty(Name) ? "" : "Name=" + Name + ", ");
			// A shape with three parts holding 12 points prints Cnt=3/12. The type is added to the
			// text only for types above Normal.
			int cntParts = 1 + (_moreParts == null ? 0 : _moreParts.Count);
			if (ShapeType <= Type.Normal)
			{
				return $"Shape[{xName}Cnt={cntParts.ToString()}/{GetPointCount().ToString()}, Box={Box.ToString()}, Sz={Size.ToString()}]";
			}
			else
			{
				return $"Shape[{xName}Type={ShapeType.ToString()}, Cnt={cntParts.ToString()}/{GetPointCount().ToString()}, Box={Box.ToString()}, Sz={Size.ToString()}]";
			}
		}

		/// <summary>
		/// Sums the lengths of each part's Points array, skipping parts whose array is null.
		/// </summary>
		public int GetPointCount()
		{
			if (Parts == null) return 0;
			int points = 0;
			foreach (var d in Parts)
			{
				if (d.Points != null) points += d.Points.Length;
			}
			return points;
		}

        /// <summary>
        /// Yields nothing when no first part exists; otherwise yields the first part, then the
        /// extra parts in insertion order.
        /// </summary>
        public IEnumerable<Part> Parts
        {
            get
            {
                if (_firstPart != null)
                {
                    yield return _firstPart;
                    if (_moreParts != null) foreach (var p in _moreParts) yield return p;
                }
            }
        }

        /// <summary>
        /// Gives the same count as enumerating Parts, without walking them.
        /// </summary>
        public int PartCount
        {
            get
            {
                if (_firstPart == null) return 0;
                else if (_moreParts == null) return 1;
                else return _moreParts.Count + 1;
            }
        }

        /// <summary>
        /// Index 0 maps to the first part and index n to _moreParts[n - 1]. An index beyond
        /// PartCount throws, as does any nonzero index when only one part exists.
        /// </summary>
        public Part GetPart(int index)
        {
            if (index == 0) return _firstPart;
            else return _moreParts[index - 1];
        }

        /// <summary>
        /// The first call fills the single-part slot; later calls append, creating the list with
        /// room for four.
        /// </summary>
        public void AddPart(Part p)
        {
            if (_firstPart == null)
            {
                _firstPart = p; return;
            }
            if (_moreParts == null) _moreParts = new List<Part>(4);
            _moreParts.Add(p);
        }

        /// <summary>
        /// Keeps the list object, so later AddPart calls reuse it.
        /// </summary>
        public void ClearParts() { _firstPart = null; if (_moreParts != null) _moreParts.Clear(); }

        // --- class Part ---
        public class Part : IHasByteSize
        {
            /// <summary>
            /// Optional 3D content owned by the part; Dispose hands it back through Recycle.
            /// </summary>
            public IRecyclableContent Path3D = null;
            public SkiaSharp.SKPath SKPath = null;
            public ushort SKPathFrame = 0;
            public Coordinate[] Points;
            public static double HighestPrecisionError = 0.0d;

            /// <summary>
            /// Each resource is released once and its field cleared, so a second call finds nothing
            /// to release.
            /// </summary>
            public void Dispose()
            {
                if (Path3D != null) {
                    Path3D.Recycle();
                    Path3D = null;
                }
                if (SKPath != null) {
                    SKPath.Dispose();
                    SKPath = null;
                }
            }

            /// <summary>
            /// Estimate passed to ByteSize.CalculateSize: 12, plus 8 bytes per point, plus 12. A
            /// part with 100 points gives 824.
            /// </summary>
            long IHasByteSize.GetByteSize()
            {
                return ByteSize.CalculateSize(this, 12 + (Points == null ? 0 : Points.Length * 8) + 12);
            }

            public override string ToString()
            {
                return "Part[" + Points.Length.ToString() + "]";
            }

            /// <summary>
            /// Writes a ushort point count followed by each point in base units; a null Points
            /// array is written as count 0.
            /// </summary>
            public void Serialize(BinaryWriter writer)
            {
                var cntPoints = Points != null ? Points.Length : 0;
                writer.Write((ushort)cntPoints);
                if (cntPoints > 0)
                {
                    foreach (var p in Points)
                    {
                        p.SerializeBaseUnits(writer);
                    }
                }
            }

            /// <summary>
            /// Reads the layout that Serialize writes. A zero count leaves Points null, which
            /// GeoShape.Deserialize uses to drop the part.
            /// </summary>
            public static Part Deserialize(GeoShape owner, BinaryReader reader)
            {
                var c = new Part();
                var cntPoints = reader.ReadUInt16();
                c.Points = (cntPoints > 0 ? new Coordinate[cntPoints] : null);
                if (cntPoints > 0)
                {
                    for (ushort j = 0; j < cntPoints; j++)
                    {
                        var point = Coordinate.FromDeserialization(reader);
                        c.Points[j] = point;
                    }
                }
                return c;
            }
        }
        // --- end of class Part ---

        public Part Part1 { get { return _firstPart; } }

        /// <summary>
        /// The second part overall, or null when the shape has at most one part.
        /// </summary>
        public Part Part2
        {
            get {
                if (_moreParts != null && _moreParts.Count > 0) {
                    return _moreParts[0];
                } else return null;
            }
        }

        public bool IsNormal { get { return ShapeType <= Type.Normal; } }

        /// <summary>
        /// Exposes Box as the shape's bounding region.
        /// </summary>
        GeoRectangle IHasBoundingRegion.GetBoundingRegion() { return this.Box; }

        /// <summary>
        /// Recomputes Box and Size from every point's base-unit latitude and longitude, taking the
        /// minimum and maximum of each and skipping parts with null Points. For points (10,20) and
        /// (30,5) in base units, the box runs from (10,5) to (30,20). If no point is found, the
        /// extremes keep their start values: Int32.MaxValue as minimum and Int32.MinValue as
        /// maximum.
        /// </summary>
        public void CalcMBR()
		{
			if (Parts == null) { Box = new GeoRectangle(); Size = default(Coordinate1); return; }

			Int32 latMax = Int32.MinValue;
			Int32 latMin = Int32.MaxValue;
			Int32 longMax = Int32.MinValue;
			Int32 longMin = Int32.MaxValue;

            foreach (var part in Parts)
            {
                if (part.Points == null) continue;
                foreach (var p in part.Points)
                {
                    var latLong = p;
                    latMin = Math.Min(latMin, latLong.Latitude.BaseUnits);
                    latMax = Math.Max(latMax, latLong.Latitude.BaseUnits);

                    longMin = Math.Min(longMin, latLong.Longitude.BaseUnits);
                    longMax = Math.Max(longMax, latLong.Longitude.BaseUnits);
                }
            }

			var minCoord = new Coordinate(Coordinate1.FromBaseUnits(latMin), Coordinate1.FromBaseUnits(longMin));
			var maxCoord = new Coordinate(Coordinate1.FromBaseUnits(latMax), Coordinate1.FromBaseUnits(longMax));

            Box = new GeoRectangle(minCoord, maxCoord);
            Size = Box.GetDiagonalLength();
		}  // end of GeoShape::CalcMBR()

        static public bool EnableCompressionOnSave = true;

        /// <summary>
        /// Before the offsets are read, checks that the stream still holds partnum 4-byte offsets
        /// plus verticeslist 16-byte points (two doubles each). The products are computed as long,
        /// so large counts cannot overflow. For 2 parts and 10 points it needs 168 bytes.
        /// Non-seekable streams skip the check.
        /// </summary>
        private static void CheckPartLayout(BinaryReader br, int partnum, int verticeslist)
        {
            if (br.BaseStream.CanSeek)
            {
                long remaining = br.BaseStream.Length - br.BaseStream.Position;
                if ((long)partnum * 4 + (long)verticeslist * 16 > remaining)
                {
                    throw new InvalidDataException("Part layout exceeds shape record data");
                }
            }
        }

        /// <summary>
        /// Reads one part's starting point index and rejects values outside 0 to verticeslist, so
        /// each part's range stays within the point list.
        /// </summary>
        private static int ReadPartOffset(BinaryReader br, int verticeslist)
        {
            int offset = br.ReadInt32();
            if (offset < 0 || offset > verticeslist)
            {
                throw new InvalidDataException("Invalid part offset: " + offset.ToString());
            }
            return offset;
        }

		/// <summary>
		/// Parses one .shp record at the reader's position. It returns true after reading a
		/// matching polyline or polygon, or a null shape. On any other type code it returns false
		/// with the stream moved back. For a matching type it does not parse, it throws.
		/// </summary>
		public bool Initialize(BinaryReader br, FileType shapeType)
		{
			// read header info
			int fileCode = 0;
			int i = 0, j = 0;

			var partnum = 0;
			var partArray = new ArrayList();
			GeoShape.Part newPart = null;
			int firstpoint = 0;
			int lastpoint = 0;
			int numpoints = 0;

			Coordinate1 X1 = Coordinate1.Zero;
			Coordinate1 Y1 = Coordinate1.Zero;
			double XMax = 0.0, XMin = 0.0, YMin = 0.0;

			// Skips the record header's two ints (record number and content length) to reach the
			// shape type.
			br.ReadInt32();
			br.ReadInt32();

			fileCode = br.ReadInt32();
			if (fileCode == (int)shapeType) 
			{
				if (shapeType == FileType.typePolyLine || shapeType == FileType.typePolygon)  // bbox is not defined for points
				{
					// read MBR for this geometry item
					XMin = br.ReadDouble();
					YMin = br.ReadDouble();
					XMax = br.ReadDouble();
					double maxY = br.ReadDouble();
					// The Y bound is passed before the X bound, the same order the point loop uses
					// when building each Coordinate.
					var min = Coordinate.FromDegrees(YMin, XMin);
					var max = Coordinate.FromDegrees(maxY, XMax);
					Box = new GeoRectangle(new[] { min, max });
					Size = Box.GetDiagonalLength();

					// Next come the part count and total point count. Both must be positive,
					// otherwise the shape keeps only its box and no parts.
					partnum = br.ReadInt32();
					int verticeslist = 0;
					verticeslist = br.ReadInt32();
					if (partnum > 0 && verticeslist > 0)
					{
						//add an initial index and a final index to get total number of vertices in last array      
						CheckPartLayout(br, partnum, verticeslist);
						for (i = 1; i <= partnum; i++)
						{
							partArray.Add(ReadPartOffset(br, verticeslist));
						}
						// The total point count is appended as a final offset, so part i spans
						// offset i up to offset i+1 minus one. With offsets 0 and 4 and 10 points,
						// part 0 gets points 0-3 and part 1 gets points 4-9.
						partArray.Add(verticeslist);
						for (i = 0; i <= partnum - 1; i++)
						{
							//Create New geo Shape part
							newPart = new GeoShape.Part();
							this.AddPart(newPart);

							X1 = Coordinate1.Zero;
							Y1 = Coordinate1.Zero;

							firstpoint = Convert.ToInt32(partArray[i]);
							lastpoint = Convert.ToInt32(partArray[i + 1]) - 1;
							// The array is sized from the difference between consecutive offsets,
							// so offsets must ascend for the size to be positive.
							newPart.Points = new Coordinate[lastpoint - firstpoint + 1];

							numpoints = 0;
							for (j = firstpoint; j <= lastpoint; j++)
							{
								// Each point is stored as X then Y. The first double becomes the
								// second Coordinate argument and the second double the first,
								// matching the bounding-box order.
								Y1 = Coordinate1.FromDegrees(br.ReadDouble());
								X1 = Coordinate1.FromDegrees(br.ReadDouble());
								newPart.Points[numpoints] = new Coordinate(X1, Y1);
								numpoints++;
							}
						}
					}
				}
				else
				{
					// A matching type other than polyline or polygon, including points, ends the
					// record with this exception.
					throw new Exception("Shape type not implemented");
				}
            }
            else if (fileCode == 0) // NULL shape - legal form
			{
				Size = Coordinate1.Zero;
				Box = GeoRectangle.Null;
			}
			else // invalid shape data!!!!
			{
				// Steps back over the type code, so the stream sits where the unrecognized value
				// began before failure is reported.
				br.BaseStream.Seek(-4, SeekOrigin.Current);
				return false; // not a polygon - Read "typePolygon" part of Big Endian
			}
			return true;
		}  // end of GeoShape::Initialize(BinaryReader,int)


        /// <summary>
        /// Parses the same record layout as Initialize, but gathers points in an ArrayList and
        /// copies them out per part. An unknown type code throws here instead of returning false.
        /// </summary>
        public void oldNew(BinaryReader br, FileType shapeType)
        {
            // read header info
            int fileCode = 0;
            int i = 0, j = 0;

            var partnum = 0;
            var partArray = new ArrayList();
            Part newPart = null;
            int firstpoint = 0;
            int lastpoint = 0;

            Coordinate1 X1 = Coordinate1.Zero;
            Coordinate1 Y1 = Coordinate1.Zero;

            br.ReadInt32();
            br.ReadInt32();

            fileCode = br.ReadInt32();
            if (fileCode == (int)shapeType)
            {
                if (shapeType == FileType.typePolyLine || shapeType == FileType.typePolygon)  // bbox is not defined for points
                {
                    // read MBR for this geometry item
                    Y1 = Coordinate1.FromDegrees(br.ReadDouble());
                    X1 = Coordinate1.FromDegrees(br.ReadDouble());
                    var min = new Coordinate(X1, Y1);
                    Y1 = Coordinate1.FromDegrees(br.ReadDouble());
                    X1 = Coordinate1.FromDegrees(br.ReadDouble());
                    var max = new Coordinate(X1, Y1);
                    Box = new GeoRectangle(new[]{min, max});
                    Size = Box.GetDiagonalLength();

                    partnum = br.ReadInt32();
                    int verticeslist = 0;
                    verticeslist = br.ReadInt32();
                    if (partnum > 0 && verticeslist > 0)
                    {
                        //add an initial index and a final index to get total number of vertices in last array      
                        CheckPartLayout(br, partnum, verticeslist);
                        for (i = 1; i <= partnum; i++)
                        {
                            partArray.Add(ReadPartOffset(br, verticeslist));
                        }
                        partArray.Add(verticeslist);
                        for (i = 0; i <= partnum - 1; i++)
                        {
                            //Create New geo Shape part
                            newPart = new GeoShape.Part();
                            this.AddPart(newPart);

                            var pointsList = new ArrayList();

                            firstpoint = Convert.ToInt32(partArray[i]);
                            lastpoint = Convert.ToInt32(partArray[i + 1]) - 1;

                            for (j = firstpoint; j <= lastpoint; j++)
                            {
                                Y1 = Coordinate1.FromDegrees(br.ReadDouble());
                                X1 = Coordinate1.FromDegrees(br.ReadDouble());
                                pointsList.Add(new Coordinate(X1, Y1));
                            }
                            newPart.Points = (Coordinate[])pointsList.ToArray(typeof(Coordinate));
                        }
                    }
                }
                else
                {
                    throw new Exception("Shape type not implemented");
                }
            }
            else
            {
                if (fileCode == 0) // NULL shape - legal form
                {
                    Size = Coordinate1.Zero;
                    Box = GeoRectangle.Null;
                }
                else // invalid shape data!!!!
                {
                    br.BaseStream.Seek(-4, SeekOrigin.Current);
                    throw new Exception("Invalid shape");
                }
            }
        }

        /// <summary>
        /// Writes the layout that Deserialize reads back, in this order: category byte; the name as
        /// a length-prefixed string when usesNames is set (null written as empty); any subclass
        /// payload from OnSerialize; a ushort part count; then each part. Box and Size are not
        /// written, because Deserialize rebuilds them.
        /// </summary>
        public void Serialize(ushort serializationFormat, BinaryWriter writer, bool usesNames)
        {
            writer.Write(this.CategoryID);
            if (usesNames)
            {
                writer.Write(this.Name ?? "");
            }
            // The subclass payload must come before the parts, because OnDeserialize reads it at
            // that position.
            OnSerialize(serializationFormat, writer);
            var cntParts = (Parts == null ? 0 : PartCount);
            writer.Write((ushort)cntParts);
            if (cntParts > 0)
            {
                foreach (var pt in Parts)
                {
                    pt.Serialize(writer);
                }
            }
        }

        /// <summary>
        /// Hook for subclasses; the base class writes nothing.
        /// </summary>
        protected virtual void OnSerialize(ushort serializationFormat, BinaryWriter writer) { }

        /// <summary>
        /// Must be called with the same format and usesNames as the writer. Parts without points
        /// are dropped, so a shape saved with an empty part reads back with fewer parts.
        /// </summary>
        public void Deserialize(ushort serializationFormat, BinaryReader reader, bool usesNames)
        {
            CategoryID = reader.ReadByte();
            if (usesNames)
            {
                Name = reader.ReadString();
                if (String.IsNullOrEmpty(Name)) Name = "";
            }

            // The subclass payload is read before the parts but applied only after them, since
            // applying it can need each part's point count.
            var content = OnDeserialize(serializationFormat, reader);
            var cntParts = reader.ReadUInt16();
            for (var c = 0; c < cntParts; c++)
            {
                var pt = Part.Deserialize(this, reader);
                if (pt.Points != null && pt.Points.Length > 0) AddPart(pt);
            }
            OnDeserialized(serializationFormat, reader, content);
            // Box and Size are derived from the loaded points because they are not part of the
            // stored record.
            CalcMBR();
        }

        protected virtual object OnDeserialize(ushort serializationFormat, BinaryReader reader) { return null; }

        protected virtual void OnDeserialized(ushort serializationFormat, BinaryReader reader, object content) { }

        /// <summary>
        /// Extra bytes a subclass adds to the size estimate; the base class adds none.
        /// </summary>
        protected virtual int _AdditionalByteSize() { return 0; }
        /// <summary>
        /// Sums a fixed 33 bytes, the name, the attached .dbf record if any, the parts and the
        /// subclass extra, then passes the total to ByteSize.CalculateSize.
        /// </summary>
        long IHasByteSize.GetByteSize()
        {
            return ByteSize.CalculateSize(this, 
                2 + 31 +
                ByteSize.OfString(Name) +
                (this.Record != null ? ((IHasByteSize)this.Record).GetByteSize() : 0) +
                ByteSize.OfListOwned(Parts, false) +
                _AdditionalByteSize());
        }

		#region class DBF

		/// <summary>
		/// Reads dBase-style .dbf attribute tables, keeping every value as trimmed text in field
		/// order.
		/// </summary>
		public class DBF
		{
			// --- class DBFField ---
			public class DBFField : Utilities.IBinSerializable
			{
				public string FieldName;
				public DBFFieldType FieldType;
				public int FieldLength;
				public int DecimalPlaces;

				public override string ToString()
				{
					return "Field[" + FieldName + ", " +
						FieldType.ToString() + ", " + FieldLength.ToString() + ", "
						+ DecimalPlaces.ToString() + "]";
				}
                #region Utilities.IBinSerializable
                /// <summary>
                /// Reads the members in the same order BinSerialize writes them; the field type
                /// travels as its int enum value.
                /// </summary>
                public void BinDeserialize(BinaryReader reader)
                {
                    FieldName = reader.ReadString();
                    FieldType = (DBFFieldType)reader.ReadInt32();
                    FieldLength = reader.ReadInt32();
                    DecimalPlaces = reader.ReadInt32();
                }

                public void BinSerialize(BinaryWriter writer)
                {
                    writer.Write(this.FieldName);
                    writer.Write((int)this.FieldType);
                    writer.Write(this.FieldLength);
                    writer.Write(this.DecimalPlaces);
                }
                #endregion Utilities.IBinSerializable
            };
			// --- end class DBFField ---

			// --- class DBFRecord ---
			public class DBFRecord : IHasByteSize
			{
				public List<string> Values;
                /// <summary>
                /// Estimate: 16 bytes base, plus 8 and each value's string size when Values exists.
                /// A record without a Values list counts 16.
                /// </summary>
                long IHasByteSize.GetByteSize()
                {
                    long size = 4 * 4;
                    if (Values != null)
                    {
                        size += 8;
                        foreach (var value in Values)
                        {
                            size += (long)ByteSize.OfString(value);
                        }
                    }
                    return size;
                }
            };
			// --- end class DBFRecord

			// --- class DBFFile
			public class DBFFile
			{
				public byte HeaderFileType;
				/*	
				File Code
				First Byte's value:
				3 - dBase III without memo file
				131 - dBase III with memo file
				139 - dBase IV with memo file
				245 - FoxPro with memo file
				67 - Visual Objects 1.x with memo file
				99 - Visual Objects 1.x with SQL table and memo file
				*/

				//Header Bytes 3 to 5 - Date of last Update (YY MM DD)
				public int HeaderNumberOfRecords;
				/// <summary>
				/// ReadFile seeks to this length plus one, then adds one record length per earlier
				/// record.
				/// </summary>
				public short HeaderNumberOfBytesInHeader;
				/// <summary>
				/// Length of one record; ReadFile steps by this value from record to record.
				/// </summary>
				public short HeaderNumberOfBytesInRecord;

				//Record layout: (field descriptor array)
				public List<DBFField> Fields;
				/// <summary>
				/// Filled in file order, one entry per record count in the header.
				/// </summary>
				public List<DBFRecord> Records;
			};
			// --- end of class DBFFile

			// --- class DBFFileHeader
			public class DBFFileHeader
			{
				public byte FileType;
				/*
				File Code
				First Byte's value:
				3 - dBase III without memo file
				131 - dBase III with memo file
				139 - dBase IV with memo file
				245 - FoxPro with memo file
				67 - Visual Objects 1.x with memo file
				99 - Visual Objects 1.x with SQL table and memo file
				*/
				public byte LastUpdateYear;
				public byte LastUpdateMonth;
				public byte LastUpdateDay;
				//end of Header structure
				//Bytes 8 and 9 - Number of bytes in header
				//Bytes 10 and 11 - Number of bytes in record
				//Bytes 28 and 29 - Reserved Bytes
				//Bytes 12 to 31 - Reserved bytes

				public int NumberOfRecords;
				public short NumberOfBytesInHeader;
				public short NumberOfBytesInRecord;
			};
			// --- end of class DBFFileHeader

			public enum DBFFieldType
			{
				Character,
				YYYYMMDD,
				FloatingPoint,
				General,
				Logical,
				Memo,
				Numeric,
				Picture
			}

			/// <summary>
			/// Reads the header, the 32-byte field descriptors and every record into memory as
			/// strings. The file is opened read-only and closed before returning.
			/// </summary>
			public static DBFFile ReadFile(string fileName)
			{
				var dbfFile = new DBFFile();
				// Open the .dbf file as a binary stream ..."

				FileStream fs = null;
				BinaryReader br = null;
				fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
				br = new BinaryReader(fs);

				// Read the file header first 32 bytes of a .dbf

				// Have to read these one at a time because of the requirement for an explicit endianness
				// Read a byte at a time
				dbfFile.HeaderFileType = br.ReadByte(); // reads just one byte
				// Skips the three date bytes to reach the record count at offset 4, which is
				// followed by the header and record lengths at offsets 8 and 10.
				fs.Seek(4, SeekOrigin.Begin);
				dbfFile.HeaderNumberOfRecords = br.ReadInt32(); // reads just one itemsize 4-byte chunk
				dbfFile.HeaderNumberOfBytesInHeader = br.ReadInt16();
				dbfFile.HeaderNumberOfBytesInRecord = br.ReadInt16();

				//Read the header fields     ------------'

				int offset = 0;
				DBFField rfield = null;
				dbfFile.Fields = new List<DBFField>();
				// Field descriptors follow the 32-byte header in 32-byte slots. The loop stops
				// when a slot begins with a carriage return, which ends the descriptor list.
				while (true)
				{
					offset = offset + 1;
					fs.Seek((long)(offset * 32), SeekOrigin.Begin);
					if (br.PeekChar() == '\r')
					{
						break;
					}
					rfield = new DBFField();
					dbfFile.Fields.Add(rfield);
					rfield.FieldName = ConvertToString(br.ReadChars(11));
					// NUL padding in the 11-byte name becomes spaces and is then trimmed away.
					rfield.FieldName = rfield.FieldName.Replace(Strings.Chr(0), Strings.Chr(32)).Trim();
					char xt = '\0';
					xt = br.ReadChar();
					// O, P and any unlisted letter leave FieldType at its default value,
					// Character.
					switch (xt)
					{
					case 'C':
						rfield.FieldType = DBFFieldType.Character;
						break;
					case 'D':
						rfield.FieldType = DBFFieldType.YYYYMMDD;
						break;
					case 'F':
						rfield.FieldType = DBFFieldType.FloatingPoint;
						break;
					case 'G':
						rfield.FieldType = DBFFieldType.General;
						break;
					case 'L':
						rfield.FieldType = DBFFieldType.Logical;
						break;
					case 'N':
						rfield.FieldType = DBFFieldType.Numeric;
						break;
                    case 'O':
                        break;
                    case 'P':
                        break;
                    }
					/*We are assumed to be a wise enough programmer to always understand the type
					 *of field we are trying to Read.*/

					br.ReadInt32(); //Field Data Address
					// Length and decimal count are single unsigned bytes, so a field holds at most
					// 255 characters.
					rfield.FieldLength = Convert.ToInt32(br.ReadByte());
					rfield.DecimalPlaces = Convert.ToInt32(br.ReadByte());
				}

				//There's an extra byte that precedes the records
				//And the header has all the Field definitions
				fs.Seek((long)(2), SeekOrigin.Current);

				//' Read the DB records now        ---------'
				DBFRecord rowBytes = null;
				string rowContent = null;
				dbfFile.Records = new List<DBFRecord>();
				// Capacity is clamped between zero and the file length, so a negative or inflated
				// header count cannot reserve more slots than the file has bytes. A header
				// claiming a million records in a 5000-byte file reserves 5000.
				dbfFile.Records.Capacity = (int)Math.Max(0L, Math.Min((long)dbfFile.HeaderNumberOfRecords, fs.Length));
				for (int recNum=1; recNum <= dbfFile.HeaderNumberOfRecords; recNum++)
				{
					// Each record starts at the header length plus one, plus one record length per
					// earlier record. With a 97-byte header and 40-byte records, record 3 starts
					// at 97 + 1 + 80 = 178. The record is added before its fields are read and
					// failures are swallowed, so a failed read leaves a record holding only the
					// values read so far.
					try
					{
						//Move the pointer to the head of the record in the binary stream
						fs.Seek((long)(dbfFile.HeaderNumberOfBytesInHeader +
							1 + ((recNum - 1) * dbfFile.HeaderNumberOfBytesInRecord)),
							SeekOrigin.Begin);
						rowBytes = new DBFRecord();
						dbfFile.Records.Add(rowBytes);
						rowBytes.Values = new List<string>();
						foreach (DBFField ffield in dbfFile.Fields)
						{
							rfield = ffield;
							//Convert the char array into a string and trim off the whitespace
							rowContent = ConvertToString(br.ReadChars(rfield.FieldLength));
							rowContent = rowContent.Trim();
							rowBytes.Values.Add(rowContent);
						}
					}
					catch (Exception)
					{}
				}

				br.Close();
				fs.Close();

				return dbfFile;
			}


			/// <summary>
			/// Copies the characters into a string one by one; NUL characters are kept.
			/// </summary>
			private static string ConvertToString(char[] p)
			{
				var textword = new System.Text.StringBuilder(p.Length);
				for (int ind = 0; ind <= p.Length - 1; ind++)
				{
					textword.Append(p[ind]);
				}
				return textword.ToString();
			}
		};
		#endregion

        public class ShapeList : List<GeoShape>, IHasByteSize
        {
            public ShapeList() { }
            public ShapeList(int capacity) : base(capacity) { }

            /// <summary>
            /// Estimate: 12 bytes for the list, plus each shape's own estimate, or 4 for each null
            /// slot.
            /// </summary>
            long IHasByteSize.GetByteSize()
            {
                long size = 12;
                foreach (var shape in this)
                {
                    if (shape != null)
                    {
                        size += ((IHasByteSize)shape).GetByteSize();
                    }
                    else
                    {
                        size += 4;
                    }
                }
                return size;
            }
        }

        public class ShapeData
        {
            public List<GeoShape.DBF.DBFField> DbfFields = null;
            public FileType ShapeType = FileType.typeNullShape;
            public ShapeList Shapes = null;
            
            public int LabelRecordIndex = -1; // if the shape being loaded (specifically a TFR) has a label referenced by a DBF

            public override string ToString()
            {
                return "Shapes[" + (Shapes == null ? 0 : Shapes.Count).ToString() + ", " + ShapeType.ToString() + "]";
            }

            /// <summary>
            /// </summary>
            /// <param name="shapeFile"></param>
            /// <param name="keepDBF">If FALSE, no .dbf-file is considered or loaded; discarding all .dbf-contents.</param>
            /// <param name="dBFieldsToKeep"></param>
            /// <returns></returns>
            public static ShapeData LoadFromShape(string shapeFile, bool keepDBF, List<string> dBFieldsToKeep, Func<GeoShape> constructor)
            {
                // Loads a .shp file and its sibling .dbf file. One shape record is read per .dbf
                // record, so the table's record count sets how many shapes are attempted. An error
                // in one record is logged and skipped; any other failure is logged and the partly
                // filled ShapeData is still returned.
                GeoShape.DBF.DBFFile dbfFile = null;
                var dbf = new GeoShape.DBF();

                FileStream fs = null;
                BinaryReader br = null;
                GeoShape shape = null;
                int typenum;

                string dbfFilename = null;
                var data = new ShapeData();

                try
                {
                    // Replaces the last three characters with dbf, so roads.shp becomes roads.dbf.
                    dbfFilename = shapeFile.Substring(0, shapeFile.Length - 3) + "dbf";
                    if (Utilities.Paths.FileExists(dbfFilename))
                    {
                        dbfFile = GeoShape.DBF.ReadFile(dbfFilename);
                        // When keepDBF is false the table is still read, but only to drive the
                        // record loop below.
                        if (keepDBF) data.DbfFields = dbfFile.Fields;
                    }

                    fs = new FileStream(shapeFile, FileMode.Open, FileAccess.Read);
                    br = new BinaryReader(fs);
                    //Read File Code at byte 32
                    fs.Seek(32, SeekOrigin.Begin);

                    // The file-level shape type is the int at byte 32 of the main header; only the
                    // point, polyline and polygon codes are accepted.
                    typenum = br.ReadInt32(); // reads just one itemsize 4-byte chunk
                    switch (typenum)
                    {
                        case (int)FileType.typePoint:
                            data.ShapeType = FileType.typePoint;
                            break;
                        case (int)FileType.typePolyLine:
                            data.ShapeType = FileType.typePolyLine;
                            break;
                        case (int)FileType.typePolygon:
                            data.ShapeType = FileType.typePolygon;
                            break;
                        default:
                            throw new Exception("Invalid shape type: " + typenum.ToString());
                    }
                    fs.Seek(100, SeekOrigin.Begin); //This is BYTE 100 which is WORD 50

                    data.Shapes = new ShapeList();
                    data.Shapes.Capacity = dbfFile.Records.Count;
                    foreach (var r in dbfFile.Records)
                    {
                        try
                        {
                            shape = constructor();
                            // A false result means an unrecognized type code. The exception thrown
                            // here is caught by the catch below, so it is logged and the loop
                            // continues with the next record.
                            if (!shape.Initialize(br, data.ShapeType))
                            {
                                throw new Exception($"Encountered invalid GeoShape in file, aborting after #{data.Shapes.Count} shapes: {shapeFile}");
                            }

                            if (keepDBF) shape.Record = r;

                            data.Shapes.Add(shape);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("GeoShape.Data.LoadFromShape() - encountered exception: {0}, {1}", shapeFile, ex);
                        }
                    }
                    br.Close();

                    // remove any attribute data we're not going to keep around
                    if (keepDBF && dBFieldsToKeep != null)
                    {
                        // Collects the positions of fields whose upper-cased name is absent from
                        // dBFieldsToKeep, so that list must hold upper-case names.
                        var removeDBFIndices = new List<int>();
                        int fieldNum = 0;
                        foreach (GeoShape.DBF.DBFField field in data.DbfFields)
                        {
                            if (!dBFieldsToKeep.Contains(field.FieldName.ToUpper()))
                            {
                                removeDBFIndices.Add(fieldNum);
                            }
                            fieldNum++;
                        }
                        // Removing from the highest index down keeps lower positions valid.
                        // Removing positions 1 then 3 in ascending order would first shift the
                        // field at 3 to position 2.
                        removeDBFIndices.Reverse();
                        foreach (var removedField in removeDBFIndices)
                        {
                            data.DbfFields.RemoveAt(removedField);
                            foreach (var shp in data.Shapes)
                            {
                                // Each shape's record loses the matching column, so its values
                                // stay aligned with DbfFields.
                                shp.Record.Values.RemoveAt(removedField);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("GeoShape.Data.LoadFromShape() - failed with exception: {0}, {1}", shapeFile, ex);
                }
                return data;
            }  // end LoadFromShape()
        }  // end of class ShapeData

        #region enum FileType
        /// <summary>
        /// Numeric codes found in the shape type field of .shp files; the loader accepts only
        /// Point, PolyLine and Polygon.
        /// </summary>
        public enum FileType
        {
            typeNullShape = 0,
            typePoint = 1,
            typePolyLine = 3,
            typePolygon = 5,
            typeMultiPoint = 8,
            typePointZ = 11,
            typePolyLineZ = 13,
            typePolygonZ = 15,
            typeMultiPointZ = 18,
            typePointM = 23,
            typePolyLineM = 23,
            typePolygonM = 25,
            typeMultiPointM = 28,
            typeMultiPatch = 31
        }
        #endregion

        /// <summary>
        ///  Interface represents the most basic things about an Airspace - 
        ///  the actual name (e.g, "KSEA"), low and high alitudes,
        ///  and its internal name ("ARTCC-KSEA") for crossing and visibility
        ///  referencing.
        /// </summary>
        public interface IAirspace : IEquivalence
        {
            string Name { get; }
            Airspace.AltitudeType LowAltitudeType { get; }
            Altitude LowAltitude { get; }
            Airspace.AltitudeType HighAltitudeType { get; set; }
            Altitude HighAltitude { get; set; }
            string ComparableName { get; }
            void CalcMBR();
            GeoRectangle Box { get; }
        };

        /// <summary>
        /// Content that a part hands back through Recycle when it is disposed.
        /// </summary>
        public interface IRecyclableContent
        {
            void Recycle();
        }

        /// <summary>
        /// A 'Hydro' (H2O) implementation of GeoShape.
        /// </summary> 
        public class Hydro : GeoShape, IHasByteSize
        {
            /// <summary>
            /// Running total of compressed bytes read by all Hydro deserializations, including each
            /// 2-byte length prefix.
            /// </summary>
            public static int HydroBytesRead = 0;
            /// <summary>
            /// Returns Hydro's factory as a delegate, which GetCurrentSerializationFormat
            /// recognizes to select format 2.
            /// </summary>
            public static System.Func<GeoShape> GetConstructorMethod()
            {
                return ConstructorMethod;
            }

            public static new GeoShape ConstructorMethod()
            {
                return new Hydro();
            }

            /// <summary>
            /// Fixes ShapeType to Hydro, so ToString includes the type and IsNormal is false.
            /// </summary>
            public Hydro() : base(GeoShape.Type.Hydro) { }

            /// <summary>
            /// Adds 16 bytes plus the compressed byte length when the first part carries compressed
            /// triangulation data.
            /// </summary>
            protected override int _AdditionalByteSize()
            {
                // Part1 is null when the shape has no parts, so such a shape adds nothing.
                var compressed = Part1?.Path3D as CompressedTriangulationData;
                if (compressed != null)
                {
                    return 16 /*Vertices/Normals/TriPos*/ + compressed.Data.Length;
                }
                else
                {
                    return 0;
                }            
            }

            /// <summary>
            /// Format 2 and above reads a ushort length and that many compressed bytes ahead of the
            /// parts; format 1 and below reads nothing. A length of 300 adds 302 to HydroBytesRead.
            /// </summary>
            protected override object OnDeserialize(ushort serializationFormat, BinaryReader reader)
            {
                if (serializationFormat <= 1) return null;
                else
                {
                    int cntCompressedBytes = reader.ReadUInt16();
                    var compressedBytes = reader.ReadBytes(cntCompressedBytes);
                    HydroBytesRead += 2 + compressedBytes.Length;
                    return compressedBytes;
                }
            }
            /// <summary>
            /// Bytes read divided by 1024, rounded down; 5000 bytes gives 4.
            /// </summary>
            public static int HydroKBytesRead { get { return HydroBytesRead >> 10; } }
            /// <summary>
            /// Parts consume the single compressed buffer in order. Each call receives the part's
            /// point count and advances position past that part's share, so parts must come in the
            /// same order as when the buffer was built.
            /// </summary>
            protected override void OnDeserialized(ushort serializationFormat, BinaryReader reader, object content)
            {
                if (serializationFormat <= 1) return;
                var bytes = content as byte[];
                var position = 0;
                foreach (var p in Parts)
                {
                    var part3D = CompressedTriangulationData.Deserialize(p.Points.Length, bytes, ref position);
                    p.Path3D = part3D;
                }
            }
        }

        public enum TerminalType : byte
        {
            Normal = 0,
            SharedStartPoint = 1,
            SharedEndPoint = 2
        }

        /// <summary>
        /// Order matters: values at or below Normal count as normal shapes.
        /// </summary>
        public enum Type : byte
        {
            None = 0,
            Normal = 1,
            Airspace = 2,
            TFR = 3,
            Sua = 4,
            AdsbMET = 5,
            MET = 6,
            Hydro = 7
        }
    }  // end of class GeoShape
}
