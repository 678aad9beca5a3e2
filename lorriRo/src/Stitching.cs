/*
 * Links vertices of two shapes at a shared point, recomputes a vertex's course, normal, lengths
 * and turn angle when it moves, and classifies a crossing as entry or exit from the angle between
 * one vertex's course and another vertex's normal. SetSharedPoint keeps the partner link two-way
 * and snaps this vertex onto the partner's location. OnModified then recalculates this vertex
 * before its predecessor, because the predecessor's NextAngle reads this vertex's fresh Normal.
 * Entry and exit flags are bits in SharedType, stored next to the single SharedPoint link. The
 * Stitching class holds static shape slots and helpers that map coordinates to bitmap pixels.
 */
using System;
using Coordinate1=lorriRo.Coordinate1;
using Distance=lorriRo.Distance;

namespace lorriRo;
public partial class RealPlan
{ //##################################################################################################################
	//#################################################################################################################
	// -------------------------------------------------
	public partial class Vertex
	{
		/// <summary>
		/// Pairs this vertex with sharedPoint in both directions and moves this vertex onto the
		/// partner's position. Passing null unlinks this vertex instead.
		/// </summary>
		public void SetSharedPoint(Vertex sharedPoint)
		{
			if (sharedPoint != null)
			{
				// If either side already has a partner, that old partner's back-link is dropped so
				// that no vertex is left pointing at a vertex that has moved on to another
				// partner.
				if (this.SharedPoint != null || sharedPoint.SharedPoint != null)
				{
					// t1 and t2 check whether the existing partner is still the vertex stored at
					// its index in its owner shape. In that case the collision is handed to
					// _SaveToImage under the given prefix.
					var t1 = this.SharedPoint != null && this.SharedPoint == this.SharedPoint.Owner.GetPoint(this.SharedPoint.Index);
					var t2 = sharedPoint.SharedPoint != null && sharedPoint.SharedPoint == sharedPoint.SharedPoint.Owner.GetPoint(sharedPoint.Index);
						
					if (t1 || t2)
					{
						Stitching._SaveToImage("BADCOLLISION"); 
					}
					// Only the old partners' SharedPoint is cleared here. Their SharedType flags
					// are left as they are.
					if (this.SharedPoint!=null)
					{
						this.SharedPoint.SharedPoint = null;
					}
					if (sharedPoint.SharedPoint != null)
					{
						sharedPoint.SharedPoint.SharedPoint = null;
					}
				}

				// Both links are set after the old ones are broken, so this pair ends up mutually
				// linked.
				this.SharedPoint = sharedPoint;
				sharedPoint.SharedPoint = this;
				// Location and LocationD are copied only when they differ, so re-linking vertices
				// that already coincide skips the recalculation in OnModified.
				if (Location != sharedPoint.Location)
				{
					Location = sharedPoint.Location;
					LocationD = sharedPoint.LocationD;
			
					// These are expensive operations.
					this.OnModified();
				}
			}
			else
			{
				this.ClearSharedPoint();
			}
		}
		/// <summary>
		/// Unlinks both sides. The recursive call runs only while the partner still points back
		/// here. Because this.SharedPoint is already null at that point, the partner's own
		/// recursive check fails, and the recursion stops after one level.
		/// </summary>
		public void ClearSharedPoint()
		{
			var wasShared = this.SharedPoint;
			SharedPoint = null;
			if (wasShared!=null && wasShared.SharedPoint == this)
			{
				wasShared.ClearSharedPoint();
			}
			// Clearing the link also clears any entry or exit flags.
			SharedType = IntersectionType._None;
		}
		public bool IsShared
		{
			get { return SharedPoint!=null; }
		}
		/// <summary>
		/// Setting true flags this vertex as an exit toward its current SharedPoint. If there is no
		/// SharedPoint, _SetEntryExit receives null and clears the bit instead.
		/// </summary>
		public bool IsExit
		{
			get { return (this.SharedType &IntersectionType.Exit) == IntersectionType.Exit;}
			set { this._SetEntryExit(value ? this.SharedPoint : null,IntersectionType.Exit);}
		}
		public bool IsEntry
		{
			get { return (this.SharedType &IntersectionType.Entry) == IntersectionType.Entry;}
			set { this._SetEntryExit(value ? this.SharedPoint : null,IntersectionType.Entry);}
		}
		public Vertex EntryPoint
		{
			get { return this._GetEntryExit(IntersectionType.Entry);}
			set { this._SetEntryExit(value,IntersectionType.Entry);}
		}
		public Vertex ExitPoint
		{
			get { return this._GetEntryExit(IntersectionType.Exit);}
			set { this._SetEntryExit(value,IntersectionType.Exit);}
		}
		/// <summary>
		/// Returns the partner only when the requested flag bit is set, so a shared vertex that is
		/// not marked as entry reports a null EntryPoint.
		/// </summary>
		private Vertex _GetEntryExit(IntersectionType iType)
		{
			if ((this.SharedType & iType) == 0) return null;
			return this.SharedPoint;
		}
		/// <summary>
		/// A null point clears just the iType bit and keeps SharedPoint. A non-null point adds the
		/// bit and replaces SharedPoint without setting the reverse link that SetSharedPoint sets.
		/// </summary>
		private void _SetEntryExit(Vertex point, IntersectionType iType)
		{
			if (point == null)
			{
				// The flags are combined as bytes, so only bits within the low eight survive this
				// mask.
				this.SharedType = (IntersectionType)((byte)this.SharedType & ~(byte)iType);
			}
			else
			{
				this.SharedType |= iType;
				this.SharedPoint = point;
			}


		}
		/// <summary>
		/// Returns the vertex to an unlinked, uninserted state and takes the current Location as
		/// its new OriginalCoordinate.
		/// </summary>
		public void ResetFields()
		{
			this.SharedType = IntersectionType._None;
			this.SharedPoint = null;
			this.InsertSequence = 0;
			this.OriginalCoordinate = Location;
			this._isParallelIntersection = false;
			this.WasMerged = false;
		}
		public bool WasModified
		{
			get
			{
				return WasMoved || WasInserted;
			}
		}
		/// <summary>
		/// InsertSequence is zero after ResetFields, so a cloned vertex counts as not inserted
		/// until a positive sequence is assigned.
		/// </summary>
		public bool WasInserted
		{ 
			get
			{
				return InsertSequence > 0;
			}
		}
		/// <summary>
		/// The setter copies the value to the partner. The partner's own setter then finds this
		/// vertex already equal and stops, so the mirroring does not loop.
		/// </summary>
		public bool IsParallelIntersection
		{
			get { return this._isParallelIntersection; }
			set
			{
				_isParallelIntersection = value;
				if (SharedPoint.IsParallelIntersection != value)
					SharedPoint.IsParallelIntersection = value;
			}
		}
		/// <summary>
		/// The order matters: Calculate refreshes this vertex's Course and Normal first, and
		/// Prev.Calculate(this) then builds its NextAngle from that new Normal.
		/// </summary>
		public void OnModified()
		{
			this.Calculate();                                 // This re-calculates the course for THIS point and the length.
			this.Prev.Calculate(this);                        // This re-calculates the Next angle of the previous point.
		}

		public void Calculate()
		{
			this.Calculate(this.Next);
		}

		/// <summary>
		/// MemberwiseClone makes a shallow copy. ResetFields then drops the copied link, flags and
		/// insert sequence so the clone belongs only to newOwner.
		/// </summary>
		public Vertex Clone(Shape newOwner)
		{
			var ret = this.MemberwiseClone() as Vertex;
			ret.Owner = newOwner;
			ret.ResetFields();
			return ret;
		}

		/// <summary>
		/// An exit angle must lie outside plus or minus this tolerance to count as an exit or an
		/// entry. Angles within it are neither.
		/// </summary>
		public static Coordinate1 ExitEntryTolerance = Coordinate1.FromMinutes(6);
		/// <summary>
		/// Derives the segment from this vertex to nextPoint: its bearing, its normal, its geodesic
		/// length, and its straight-line length in base units.
		/// </summary>
		public void Calculate(Vertex nextPoint) 
		{
			var next = nextPoint.Location;

			this.Owner.NextIndex(this.Index);
			this.Course = this.FindCourse(next);
			// The normal is the course minus 176947200, half of the 180-degree constant used
			// below.
			this.Normal = Coordinate1.FromBaseUnits(this.Course.BaseUnits - 176947200);
			Length = Utilities.Geo.FindDistance(this.Location, next);
			// LengthDeg is the planar distance in coordinate base units, the square root of the
			// squared delta, truncated to an int. Length uses the geodesic distance instead.
			long f2 = Location.FindDeltaSquared(next);
			LengthDeg = Coordinate1.FromBaseUnits(
				(int)Math.Sqrt(f2));

			this.NextAngle = Coordinate1.Zero;
			if (nextPoint!=null)
			{
				// NextAngle is the difference between this course and the next vertex's normal, so
				// it relies on nextPoint.Normal having already been calculated.
				this.NextAngle = Coordinate1.FromBaseUnits(this.Course.BaseUnits - nextPoint.Normal.BaseUnits);
			}
			

			// The cached _ldc is kept only while its line start and end still equal this vertex's
			// and the next vertex's LocationD. Any move discards it.
			if (_ldc != null)
			{
				if (!_ldc.LineStart.IsEqualTo(this.LocationD)
				    ||
				    !_ldc.LineEnd.IsEqualTo(nextPoint.LocationD)
					)
				{
					_ldc = null;
				}
			}
		}

		public Coordinate1 FindCourse(Coordinate nextCoord)
		{
			return FindCourse(this.Location, nextCoord);
		}

		/// <summary>
		/// Atan2 takes the longitude delta as its first argument and the latitude delta as its
		/// second, so the angle is measured from the latitude axis toward longitude. A purely
		/// northward step gives 0, and a purely eastward step gives pi/2 radians.
		/// </summary>
		public static Coordinate1 FindCourse(Coordinate prevCoord, Coordinate nextCoord)
		{
			var delta = nextCoord - prevCoord;

			return Coordinate1.FromRadians(
              Math.Atan2((double)delta.Longitude.BaseUnits, (double)delta.Latitude.BaseUnits));
		}

		/// <summary>
		/// Example: if the exit angle is 7 minutes, it exceeds the 6-minute tolerance, so isExit is
		/// true. At minus 7 minutes, isEntry is true. At 3 minutes, both flags are false.
		/// </summary>
		public void CalcExitEntry(Vertex p, out bool isExit, out bool isEntry)
		{
			var normal = CalcExitAngle(p);
			isExit =  (normal.BaseUnits > ExitEntryTolerance.BaseUnits);
			isEntry = (normal.BaseUnits < -ExitEntryTolerance.BaseUnits);
		}

		/// <summary>
		/// Compares this course with p's normal. The absolute difference is folded into the range
		/// up to the 180-degree constant, and the result is half that constant minus the folded
		/// difference. Equal course and normal give the maximum positive value, and opposite ones
		/// give the same magnitude negated.
		/// </summary>
		public Coordinate1 CalcExitAngle(Vertex p)
		{
			var theirCrs = p.Normal;
			// 707788800 is twice the 180-degree constant. Subtracting a larger difference from it
			// takes the shorter way round, so the folded delta never exceeds the 180-degree value.
			var delta= Math.Abs(this.Course.BaseUnits - theirCrs.BaseUnits);
			if(delta>353894400)		// Essentially 180 degrees
			{
				delta = 707788800 - delta;
			}
			
			return Coordinate1.FromBaseUnits(176947200 - delta);
		}

		/// <summary>
		/// Uses the same folding as CalcExitAngle, but compares the two courses directly. The
		/// result is true when the folded difference exceeds 334233600, a looser threshold than
		/// IsOppositeDirection180.
		/// </summary>
		public bool IsOppositeDirection170(Vertex p)
		{
			var theirCrs = p.Course;
			var delta= Math.Abs(this.Course.BaseUnits - theirCrs.BaseUnits);
			if(delta>353894400)		// Essentially 180 degrees
			{
				delta = 707788800 - delta;
			}
			if (delta > 334233600)
				return true;
			return false;
		}
		
		public bool IsOppositeDirection180(Vertex p)
		{
			var theirCrs = p.Course;
			var delta= Math.Abs(this.Course.BaseUnits - theirCrs.BaseUnits);
			if(delta>353894400)		// Essentially 180 degrees
			{
				delta = 707788800 - delta;
			}
			if (delta > 346030080)  // 176 degrees
				return true;
			return false;
		}
	}

	//##################################################################################################################
	public static partial class Stitching
	{ //##################################################################################################################
		//##################################################################################################################
		private static Bitmap s_DbgImage;
		/// <summary>
		/// BufferFt_Shft equals BufferFt shifted left by 10 bits, 400 times 1024, and LongLineFt
		/// holds the same value.
		/// </summary>
		public const int BufferFt = 400;
		public const int BufferFt_Shft = 409600;
		public const int LongLineFt = 409600;
		public static RealPlan.Shape S1;
		public static RealPlan.Shape S2;
		public static RealPlan.Shape Merged;
		public static RealPlan.Shape Final;
		public static Coordinate DebugFocus;
		public static int S1Index;
		public static int S2Index;

		private	static int s_SaveImageCount = 0;
		internal static string _SaveToImage(string prefix)
		{
			return null;
		}
		
		/// <summary>
		/// Forwards to the overload that takes the shape's coordinate list, passing s_DbgImage as
		/// the bitmap.
		/// </summary>
		private static void _DrawShape(Shape shape, bool showNormals, Graphics gpx, iPen pen, Bitmap b, Coordinate minCoord, int buffer, float ltPixelsPerBU, float lgPixelsPerBU)
		{
			_DrawShape(shape,shape.GetCoordinates(), true,gpx,pen,s_DbgImage,minCoord,buffer,ltPixelsPerBU,lgPixelsPerBU);
		}

		/// <summary>
		/// Without a brush, draws a circle outline of the given radius centred on the translated
		/// point. With a brush, fills a circle shrunk by 2 pixels. Example: radius 4 gives an
		/// outline 8 pixels across, or a fill 4 pixels across with radius 2.
		/// </summary>
		private static int _DrawPoint(Coordinate c, iPen pen, Graphics gpx, Bitmap b,Coordinate minCoord, int buffer, float ltPixelsPerBU, float lgPixelsPerBU,int radius = 4, iBrush solidBrush=null)
		{
			System.Drawing.Point p = _TranslateCoordToPoint(b,c,minCoord,buffer,ltPixelsPerBU,lgPixelsPerBU);
			int rad = radius;
			int diam = rad*2;
			if(solidBrush==null)
				gpx.DrawEllipse(pen,p.X-rad,p.Y-rad, diam, diam);
			else
			{
				rad -=  2;
				diam -= 4;
				gpx.FillEllipse(solidBrush, p.X-rad,p.Y-rad, diam, diam);
			}



			return 1;
		}

		/// <summary>
		/// Offsets the coordinate from minCoord, scales the offset by pixels per base unit, and
		/// adds the buffer margin. Longitude becomes x and latitude becomes y.
		/// </summary>
		private static System.Drawing.Point _TranslateCoordToPoint(Bitmap b,Coordinate c, Coordinate minCoord, int buffer, float ltPixelsPerBU, float lgPixelsPerBU)
		{
			//###############################################
			int	ltdelta = c.Latitude.BaseUnits - minCoord.Latitude.BaseUnits;
			int lgdelta = c.Longitude.BaseUnits - minCoord.Longitude.BaseUnits;
			// Example: a longitude offset of 1000 base units at 0.01 pixels per unit with a
			// 20-pixel buffer gives x equal to 30.
			int valx = buffer + (int)(lgdelta * lgPixelsPerBU); 
			int valy = buffer + (int)(ltdelta * ltPixelsPerBU);
			// The y value is flipped by subtracting it from the bitmap width, so larger latitudes
			// appear nearer the top.
			int valyInv = b.Width - valy;
			return new System.Drawing.Point(valx,valyInv);
			//###############################################
		}
	} //##################################################################################################################
	// -------------------------------------------------
}// -------------------------------------------------
// ##################################################################################################################
