/*
 * Reshapes and tests polygon outlines for route planning, and shows the planner's progress dialog.
 * _FindCrossingLines takes one edge of the shared s_shape, finds the nearest place where a later
 * edge crosses it, splices in that crossing and deletes the loop it closes off. _SetGroupBounds
 * builds a hierarchy of per-group rectangles, and GetPoints(rect) uses them to narrow the vertices
 * that the edge-crossing and point-in-shape tests visit. The tests share LineDistanceCalc objects
 * cached on each Vertex, so a vertex's cached calculator must match its current edge. StatusForm
 * shows status and progress through a static ActiveInstance, and its Abort path sets
 * RealPlan.s_AbortNow.
 */
using System.Drawing;
using lorriRo.Controls;
using lorriRo.Forms;
using static lorriRo.Utilities.Geo;
using lorriRo.MapLayers;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using static lorriRo.RealPlan;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using static System.Collections.Specialized.BitVector32;
#pragma warning disable CA1416 // Validate platform compatibility
#pragma warning disable CA1034 // Nested types should not be visible
#pragma warning disable CA1806 // ignore int.TryParse() without consuming the return value
#pragma warning disable CA1056 // ignore string props (Uri?)
#pragma warning disable CA1861 // ignore new arrays in args lists
namespace lorriRo
{
	/// <summary>
	/// This is the way to plan a route taking into account real-world constraints (like collisions, a pilot's ability to descend, etc).
	/// <para /> This class supports being modified by multiple threads, and should remain so when there aren't any race conditions.  
	/// The goal is to use all available CPU power to produce a plan as fast as possible. It is done in an unsually safe manner.  
	/// Any changes to Shapes are always tested with snapshots (special read-only copies). Never use the used-for-real Shapes, unless 
	/// you want weird exceptions! Note: All Shapes (not RealPlan.Types.VerticalSlice) used in analysis are supposed to 
	/// get added to RealPlan._Shapes (or you doom them to changes that will never get seen).
	/// <para /> Vertex & Shape objects aren't freed until GC determines they aren't being referenced anywhere,
	/// but that does nothing to prevent the collections that the GC moves the Points to from becoming invalid.  <br />
	/// Also note that objects may not move, but collections of objects may move (reallocation needed when they grow or shrink).  
	/// GC can do this at any time using any thread, so use 'lock' when needed, & avoid enumerating lists directly (use snapshots).
	/// NOTE:	You should always enumerate <c>_Shapes.Values</c> rather than enumerating <c>_Shapes</c> ...regardless of how rare it is that it 
	/// would ever be changed. The reason is because cases like this have been known to occur. One day a shape was created but not 
	/// yet added to the collection, then an exception was thrown, so it never was added. On a release build the App stayed running,
	/// but eventually (at some point using random chance) a System.InvalidOperationException ('enumeration was modified') bug would happen.
	/// </summary>
	public partial class RealPlan
	{
		///<summary>A RealPlan.Shape could be a shape used in analysis only (like a 20ft vertical slice), or a shape on the main route (or a TFR).<br/>
		/// This class handles Geo's RualRectangle sub-area-bounds caches and Shared points.</summary> 
		public partial class Shape
		{
			/// <summary>
			/// Works on s_shape, not on this instance. The edge startIndex→nextIndex is tested
			/// against every following edge around the ring back to startIndex, and the crossing
			/// closest to startPt is kept. If there is one, it is inserted as a new vertex and the
			/// vertices on one side of it are removed, so the outline no longer crosses that edge.
			/// Returns true only when a crossing was spliced in, and s_fclCalls counts those
			/// splices.
			/// </summary>
			private bool _FindCrossingLines(int startIndex)
			{
				int nextIndex = _SetIndex(startIndex + 1);
				Vertex startPt = s_shape._Points[startIndex];
				Vertex nextPt = s_shape._Points[nextIndex];
				MathUtil.DistanceFromLineCalculator dflc = new(startPt.Location, nextPt.Location, Coordinate1.FromDegrees(1), false);
				Vertex pt1 = nextPt; 
				Vertex pt2 = null;
				bool isRightSideNeg = false;
				// Primes isRightSideNeg with the side of the line that nextPt lies on. Each later
				// call reports a crossing when a vertex lands on the other side from the one
				// before it.
				dflc.IsLineIntersection(pt1.Location, ref isRightSideNeg);
				int index = _SetIndex(nextIndex + 1);
				int intersectionPointIndex = -1;
				// Seeded with the start edge's own length squared, so a crossing is kept only if
				// it lies closer to startPt than nextPt does.
				long shortestDistSq = startPt.Location.FindDeltaSquared(nextPt.Location);
				bool startAsInside = false;
				Coordinate intersectionCoord = Coordinate.Null;
				bool isAllowed = true;
				while (index != startIndex)
				{
					pt2 = s_shape._Points[index];
					if (dflc.IsLineIntersection(pt2.Location, ref isRightSideNeg))
					{
						IntegerFloats.Scalar10 lerp = dflc.FindIntersectionWithLineSegment(pt1.Location, pt2.Location, out IntegerFloats.Scalar10 _);
						// Example: pt1 is 100 ft long, so the limit is 12288 / 100 = 122 units. On
						// the first tested segment, crossings at 902 units or more are then
						// ignored. For a zero-length pt1, 12288 keeps the guard from dividing by
						// zero.
						int shortEndpointLimit = pt1.Length.Feet == 0 ? 12288 : 12288 / pt1.Length.Feet;
						double unit = lerp._Units;
						// The lerp units run from 0 to 1024 across the pt1–pt2 segment. The
						// isAllowed part applies only on the first segment after the start edge.
						if (unit >= 0 && unit <= 1024 && !(isAllowed && unit >= (1024 - shortEndpointLimit)))
						{
							Coordinate coord = Coordinate.Lerp(pt1.Location, pt2.Location, lerp.Value);
							long distSq = coord.FindDeltaSquared(startPt.Location);
							if (distSq < shortestDistSq)
							{
								intersectionCoord = coord;
								shortestDistSq = distSq;
								intersectionPointIndex = index;
								// Records which way the ring crosses the start line at this
								// crossing. This choice later picks which side of the crossing is
								// cut away.
								startAsInside = dflc.IsRightSideNegative == isRightSideNeg;
							}
						}
					}
					isAllowed = false;
					// The walk ends only because _ModIndex wraps the index back around to
					// startIndex.
					_ModIndex(ref index, 1);
					pt1 = pt2;
				}
				if (intersectionCoord.IsValid)
				{
					s_shape.InsertCoord(intersectionPointIndex, intersectionCoord);
					// Inserting at intersectionPointIndex shifts every later index up by one, so
					// the saved indices are corrected to keep pointing at the same vertices.
					if (nextIndex > intersectionPointIndex) nextIndex++;
					if (startIndex > intersectionPointIndex) startIndex++;
					s_fclCalls++;
					// Removes the vertices after the new crossing point, wrapping around the ring,
					// up to and including the vertex at startIndex.
					if (startAsInside)
					{
						index = _SetIndex(intersectionPointIndex + 1);
						while (true)
						{
							// Stops before the outline would drop below three points, even if the
							// loop is not fully removed.
							if (s_shape.PointCount < 4)
								break;
							s_shape.RemovePoint(index);
							// Removing a vertex ahead of a saved index moves that index down by
							// one, so both saved indices are adjusted.
							if (index < intersectionPointIndex) intersectionPointIndex--;
							if (index == startIndex)
								break;
							if (index < startIndex) startIndex--;
							// After RemovePoint, the following vertex slides into the same slot.
							// Re-reading that slot, or wrapping to 0 past the end, visits it next.
							index = _SetIndex(index);
						}
						// Re-applies the crossing coordinate to the vertex left at
						// intersectionPointIndex after the removals.
						s_shape.SetCoord(intersectionPointIndex, intersectionCoord);
					}
					else
					{
						// The other orientation removes the vertices from nextIndex up to the
						// crossing, cutting out the loop between the start edge and the crossing.
						index = nextIndex;
						while (index != intersectionPointIndex)
						{
							if (s_shape.PointCount < 4)
								break;
							s_shape.RemovePoint(index);
							if (index < intersectionPointIndex) intersectionPointIndex--;
							if (index < startIndex) startIndex--;
							index = _SetIndex(index);
						}
						s_shape.SetCoord(intersectionPointIndex, intersectionCoord);
					}
					return true;
				}
				return false;
			}

			private struct CollisionPoint
			{
				public double Dist;
				public bool IsInside;
			}
			/// <summary>Could be None(middle of line) or Start or End of line</summary>
			private enum EndPointType : byte { None, Start, End }

			public struct IndexPair
			{
				public int Index;
				public int PrevIndex;
			}

			///<summary>For collision-only detection. Care should be given not to abuse the return option to save truly calculatable values.</summary> 
			public enum ShapeIntersectionResult { _None, HasIntersections, FirstContainsSecond, SecondContainsFirst, NoIntersections }

			/// <summary>
			/// Number of levels in the GroupBounds hierarchy, or 0 when the shape is small enough
			/// to need none.
			/// </summary>
			public int BoundsLevels
			{
				get { return GroupBounds == null ? 0 : GroupBounds.GetLength(0); }
			}

			/// <summary>
			/// Rebuilds Bounds and the per-level group rectangles from the current points. Level 0
			/// holds one rectangle per group of points, and each higher level covers groups of the
			/// level below. Arrays are reused when their lengths still match.
			/// </summary>
			private void _SetGroupBounds()
			{
				//Determine shortest group stack
				int levels = 0;
				// Written as (n + GroupSize_Minus1) >> 4, a ceiling division by 16. Example: 300
				// points gives 19, then 2, which is 2 levels: 19 groups on level 0 and 2 on level
				// 1.
				for (int n = PointCount; n > GroupSize; n = n + GroupSize_Minus1 >> 4)
					levels++;

				if (levels > 0)
				{
					// Keeps existing arrays when the level count or group count is unchanged, to
					// avoid reallocating on each rebuild.
					if (GroupBounds == null || GroupBounds.GetLength(0) != levels)
						GroupBounds = new GeoRectangle[levels][];

					List<GeoRectangle> tempPts = new(GroupSize);
					GeoRectangle newGR;
					int lastLevelArrayLen = PointCount;
					int iLevel = 0;
					while (lastLevelArrayLen > GroupSize)
					{
						int curLevelCount = lastLevelArrayLen + GroupSize_Minus1 >> 4;
						GeoRectangle[] curLevelGroups = GroupBounds[iLevel];
						if (curLevelGroups == null || curLevelGroups.Length != curLevelCount)
						{
							curLevelGroups = new GeoRectangle[curLevelCount];
							GroupBounds[iLevel] = curLevelGroups;
						}

						int iGroup = 0;
						int i = 0;
						if (iLevel == 0)
						{
							//calc Group of 16+-, including 1 more cross-edge point then the size of a group.
							List<Coordinate> ptsSubset = new(GroupSize);
							while (i < lastLevelArrayLen)
							{
								ptsSubset.Clear();
								// Each level-0 group also includes the point before it, wrapping
								// to the last point for group 0. Its rectangle then covers the
								// edge that enters the group.
								Vertex pt = i > 0 ? _Points[i - 1] : _Points[PointCount - 1];
								ptsSubset.Add(pt.Location);
								for (int j = 0; j < GroupSize; j++)
								{
									Coordinate coord = _Points[i++].Location;
									ptsSubset.Add(coord);
									if (i >= lastLevelArrayLen)
										break;
								}
								// Also includes the point after the group, wrapping to point 0, so
								// the rectangle covers the edge that leaves the group.
								Coordinate crossEdgeCoord = i < lastLevelArrayLen ? _Points[i].Location : _Points[0].Location;
								ptsSubset.Add(crossEdgeCoord);
								newGR = new GeoRectangle(ptsSubset, false);
								// Widened by WeldAmount so that points near but not on an edge
								// still fall inside the group's rectangle.
								newGR.Expand(WeldAmount);
								newGR.ShiftAreaToPositive();
								curLevelGroups[iGroup++] = newGR;
							}
						}
						else
						{
							GeoRectangle[] preLevelGroups = GroupBounds[iLevel - 1];
							// Each entry on a higher level consumes up to GroupSize entries of the
							// level below, matching curLevelCount.
							while (i < lastLevelArrayLen)
							{
								tempPts.Clear();
								for (int j = 0; j < GroupSize; j++)
								{
									newGR = preLevelGroups[i++];
									tempPts.Add(newGR);
									if (i >= lastLevelArrayLen)
										break;
								}

								newGR = new GeoRectangle(preLevelGroups);
								newGR.ShiftAreaToPositive();
								curLevelGroups[iGroup++] = newGR;
							}
						}
						lastLevelArrayLen = curLevelCount;
						iLevel++;
					}
					// The overall Bounds come from the top level's few rectangles, not from every
					// point.
					Bounds = new GeoRectangle(GroupBounds[levels - 1]);

				}
				else
				{
					// With GroupSize points or fewer there is no hierarchy, and Bounds are taken
					// straight from all coordinates.
					GroupBounds = null;
					Bounds = new GeoRectangle(GetCoordinates(), false);
				}
				// OriginalBounds is captured only once, on the first call, and later rebuilds
				// leave it unchanged.
				if (OriginalBounds.IsNull)
					OriginalBounds = Bounds;
			}


			/// <summary>
			/// Runs the cheapest test first: a bounds overlap check, then an edge-crossing or
			/// nearness search, then vertex containment each way. A null from either containment
			/// check counts as no intersection.
			/// </summary>
			public static ShapeIntersectionResult DetectCollisionsAndEncapsulation(Shape s1, Shape s2)
			{
				if (s1 == null || s2 == null || !s1.Bounds.Intersects(s2.Bounds))
					return ShapeIntersectionResult.NoIntersections;
				if (__DetectIntersections(s1, s2))
					return ShapeIntersectionResult.HasIntersections;
				// Tests whether s2's vertices lie inside s1. A true result means the first shape
				// contains the second.
				bool? result = IsFirstPointInside(s1, s2);
				if (!result.HasValue)
					return ShapeIntersectionResult.NoIntersections;
				if (result.Value)
					return ShapeIntersectionResult.FirstContainsSecond;
				result = IsFirstPointInside(s2, s1);
				if (!result.HasValue)
					return ShapeIntersectionResult.NoIntersections;
				if (result.Value)
					return ShapeIntersectionResult.SecondContainsFirst;
				return ShapeIntersectionResult.NoIntersections;
			}
			/// <summary>
			/// Tests the probe segment pt→ptOfs against the edge in ldc. It sets lerp to the
			/// crossing's fraction along the probe and endPoint when the crossing falls within 1e-7
			/// of the edge's start or end. It returns true for a crossing, false for none, and null
			/// when the polarity comes back Same. isInside is written only when the segments cross.
			/// </summary>
			private static bool? _IsLineIntersection(Vec2 pt, Vec2 ptOfs, LineDistanceCalc ldc, ref double lerp, ref bool isInside, out EndPointType endPoint)
			{
				var polarity = RealPlan.Polarity.Negative;
				endPoint = EndPointType.None;
				// Primes polarity with ptOfs's side so that the second call can detect a side
				// change at pt. A parallel report from either call also leads to the segment test.
				ldc.IsLineIntersection(ptOfs, ref polarity, out bool isParallelPt2);
				if (ldc.IsLineIntersection(pt, ref polarity, out bool isParallelPt1) | isParallelPt1 | isParallelPt2)
				{
					double normalizedtoLineSegPt1 = ldc.FindIntersectionWithLineSegment(pt, ptOfs, out lerp);
					// Both fractions must fall within [0, 1] with a 1e-7 tolerance, so the
					// crossing must lie on both segments.
					if (normalizedtoLineSegPt1 >= -0.0000001 && normalizedtoLineSegPt1 <= 1 + 0.0000001 && lerp >= -0.0000001 && lerp <= 1 + 0.0000001)
					{
						if (normalizedtoLineSegPt1 >= 0.9999999)
							endPoint = EndPointType.End;
						else if (normalizedtoLineSegPt1 <= 0.0000001)
							endPoint = EndPointType.Start;

						bool isSame = polarity == RealPlan.Polarity.Same;
						isInside = isSame || ldc.IsRightSideNegative == (polarity == RealPlan.Polarity.Negative);
						if (isSame)
							return null;
						return true;
					}
				}

				return false;
			}

			///<summary>Returns true for intersection OR when either end of the line is close to the other line.</summary> 
			private static bool _IsLineIntersectionOrClose(Vertex pt1, Vertex pt2, LineDistanceCalc ldc, ref double lerp)
			{
				// The same crossing test uses a looser 1e-5 tolerance and the double-precision
				// LocationD values. If there is no crossing, it checks whether either end of ldc's
				// line is close to the pt1–pt2 edge.
				var polarity = RealPlan.Polarity.Negative;
				ldc.IsLineIntersection(pt2.LocationD, ref polarity, out bool isParallelPt2);
				if (ldc.IsLineIntersection(pt1.LocationD, ref polarity, out bool isParallelPt1) | isParallelPt1 | isParallelPt2)
				{
					double normalizedtoLineSegPt1 = ldc.FindIntersectionWithLineSegment(pt1.LocationD, pt2.LocationD, out lerp);
					if (normalizedtoLineSegPt1 >= -0.000010 && normalizedtoLineSegPt1 <= 1 + 0.000010 && lerp >= -0.000010 && lerp <= 1 + 0.000010)
						return true;
				}
				// pt1.GetLDC returns pt1's cached calculator if one exists, so this depends on
				// that cache still describing the pt1→pt2 edge.
				LineDistanceCalc ldc2 = pt1.GetLDC(pt2);
				if (ldc2.IsCloseToLine(ldc.LineStart, out _) || ldc2.IsCloseToLine(ldc.LineEnd, out _))
					return true;

				return false;
			}

			/// <summary>
			/// Performs only the 1e-5 crossing test of _IsLineIntersectionOrClose, with no nearness
			/// fallback.
			/// </summary>
			private static bool __IsLineIntersectionOrClose(Vec2 v1, Vec2 v2, LineDistanceCalc ldc, ref double lerp)
			{
				var polarity = RealPlan.Polarity.Negative;
				ldc.IsLineIntersection(v2, ref polarity, out bool isParallelPt2);
				if (ldc.IsLineIntersection(v1, ref polarity, out bool isParallelPt1) | isParallelPt1 | isParallelPt2)
				{
					double normalizedtoLineSegPt1 = ldc.FindIntersectionWithLineSegment(v1, v2, out lerp);
					if (normalizedtoLineSegPt1 >= -0.000010 && normalizedtoLineSegPt1 <= 1 + 0.000010 && lerp >= -0.000010 && lerp <= 1 + 0.000010)
						return true;
				}
				return false;
			}

			///<summary>A simple shortcut to determine containment</summary> 
			public static bool IsShapeInsideShape(Shape sInner, Shape sOuter)
			{
				// Twice the outer shape's longitude span makes each probe run well past the outer
				// bounds.
				Coordinate1 longOffset = Coordinate1.FromBaseUnits(2 * (sOuter.Bounds.MaxCoordinate.Longitude.BaseUnits - sOuter.Bounds.MinCoordinate.Longitude.BaseUnits));
				Coordinate1 minus1 = Coordinate1.FromBaseUnits(-2048);
				foreach (Vertex vtx in sInner.Points)
				{
					Coordinate pt1 = vtx.Location;
					// The probe starts 2048 base units west of each vertex, so the vertex itself
					// lies inside the probe rather than at its end.
					pt1.Longitude.BaseUnits += minus1.BaseUnits;
					Vec2 v2 = Vec2.FromCoord(pt1);
					Coordinate pt2 = vtx.Location;
					pt2.Longitude.BaseUnits += longOffset.BaseUnits;
					Vec2 v1 = Vec2.FromCoord(pt2);
					GeoRectangle grect = GeoRectangle.FromPoints(pt1, pt2);
					// v2, the shifted start, is the probe origin and v1 its far end.
					bool? result = _IsPointInsideShape(v2, v1, grect, sOuter);
					// A null (undecidable) result does not count against containment. Only a
					// definite false stops the check. An inner shape with no points returns true.
					if (result.HasValue && !result.Value)
						return false;
				}
				return true;
			}


			public static bool IsPointInsideOrTooNearShape(Coordinate loc, Shape shape)
			{
				return IsPointInsideOrTooNearShape(loc, shape, out _);
			}
			/// <summary>
			/// isJustNear is true only when the point is outside the shape but within 70 ft of an
			/// edge. A point inside returns true with isJustNear false.
			/// </summary>
			public static bool IsPointInsideOrTooNearShape(Coordinate loc, Shape shape, out bool isJustNear)
			{
				isJustNear = false;
				if (!shape.Bounds.ContainsCoord(loc))
					return false;
				if (IsPointInsideShape_SkipBoundsCheck(loc, shape))
					return true;
				if (!IsPointTooNearShape(loc, shape))
					return false;
				isJustNear = true;
				return true;
			}

			///<summary>Point must be within 70 feet of a shape to be near.</summary> 
			public static bool IsPointTooNearShape(Coordinate loc, Shape shape)
			{
				if (!shape.Bounds.ContainsCoord(loc))
					return false;

				Vec2 pt = Vec2.FromCoord(loc);
				// A zero-size rectangle at loc limits GetPoints to the groups whose widened bounds
				// contain the point.
				var rect = new GeoRectangle(loc, loc);

				// parallelGuess is carried from one edge to the next as the ref polarity.
				RealPlan.Polarity parallelGuess = RealPlan.Polarity.Negative;
				foreach (Vertex n in shape.GetPoints(rect))
				{
					LineDistanceCalc ldc = n.GetLDC(n.Next);
					ldc.IsLineIntersection(pt, ref parallelGuess, out bool isParallel);
					// Only edges for which the call reports isParallel are measured. Of those,
					// only edges whose projection of the point falls within the segment (a 1e-7
					// tolerance) are checked against the 70 ft limit.
					if (isParallel)
					{
						double lerp = ldc.FindNormalizedDistanceFromStartLocation(pt);
						if (lerp >= -0.0000001 && lerp <= 1 + 0.0000001)
						{
							Coordinate closestCoord = ldc.FindClosestPoint(pt).ToCoord();
							Distance dist = closestCoord.FindDistance(loc);
							if (dist.Feet < 70)
								return true;
						}
					}
				}
				return false;
			}

			/// <summary>Checks bounds first.</summary> 
			public static bool IsPointInsideShape(Coordinate loc, Shape shape)
			{
				if (shape == null || !shape.Bounds.ContainsCoord(loc))
					return false;
				// Builds a probe from loc that runs twice the shape's longitude width east. A null
				// result counts as outside.
				Coordinate1 longOffset = Coordinate1.FromBaseUnits(2 * (shape.Bounds.MaxCoordinate.Longitude.BaseUnits - shape.Bounds.MinCoordinate.Longitude.BaseUnits));
				bool? result = _IsPointInsideShape(loc, longOffset, shape);
				return result.HasValue && result.Value;
			}

			public static bool IsPointInsideShape_SkipBoundsCheck(Coordinate loc, Shape shape)
			{
				Coordinate1 longOffset = Coordinate1.FromBaseUnits(2 * (shape.Bounds.MaxCoordinate.Longitude.BaseUnits - shape.Bounds.MinCoordinate.Longitude.BaseUnits));
				bool? result = _IsPointInsideShape(loc, longOffset, shape);
				return result.HasValue && result.Value;
			}
			/// <summary>
			/// Turns a coordinate into a diagonal probe segment. Example: an offset of 2000 base
			/// units puts the far end 2000 east and 1000 north of loc. The rectangle spanning the
			/// probe limits which vertices are examined.
			/// </summary>
			private static bool? _IsPointInsideShape(Coordinate loc, Coordinate1 lgOffset, Shape s)
			{
				Coordinate offLoc = loc;
				offLoc.Longitude.BaseUnits += lgOffset.BaseUnits;
				offLoc.Latitude.BaseUnits += lgOffset.BaseUnits >> 1;
				Vec2 pt = Vec2.FromCoord(loc);
				Vec2 ptOfs = Vec2.FromCoord(offLoc);
				GeoRectangle grect = GeoRectangle.FromPoints(loc, offLoc);
				return _IsPointInsideShape(pt, ptOfs, grect, s);
			}

			///<summary>This is the core containment(being inside) algorithm. Code was derived from a proven algorithm.  <br/>
			/// Always check Bounds containment before calling this if you haven't already.
			///</summary> 
			private static bool? _IsPointInsideShape(Vec2 pt, Vec2 ptOfs, GeoRectangle bounds, Shape s)
			{
				// Inside-ness is decided by the crossed edge nearest to pt (by longitude
				// difference along the probe), not by counting crossings. An edge that returns
				// null makes the whole result null.
				int expClosestPointCounter = 0;
				bool isInside = false;
				double lerpShortest = double.MaxValue;
				bool isLocInsideShapeAtShortest = false;
				double exp_lerp = 0;
				Vertex pt2 = null;
				foreach (Vertex vtx in s.GetPoints(bounds))
				{
					// Skips the edge that starts at the vertex already handled as the shared end
					// of the previous crossing. This takes effect only if that vertex comes later
					// in the enumeration.
					if (vtx == pt2)
						continue;
					LineDistanceCalc ldc = vtx.GetLDC(vtx.Next);
					bool? result = _IsLineIntersection(pt, ptOfs, ldc, ref exp_lerp, ref isInside, out EndPointType endPoint);
					if (!result.HasValue)
						return null;
					if (result.Value)
					{
						// Locates the crossing on the probe from the fraction returned by the edge
						// test.
						Vec2 closestPointOnShape = Vec2.Lerp(pt, ptOfs, exp_lerp);
						expClosestPointCounter++;
						double lgDistance = System.Math.Abs(closestPointOnShape.Lg - pt.Lg);
						// A crossing at a vertex touches two edges. The neighbouring edge is
						// tested too, and if it disagrees on inside-ness the crossing is ignored.
						// This stops a probe that grazes a vertex from deciding the result.
						if (endPoint != EndPointType.None)
						{
							//ignore this edge
							pt2 = vtx.Next;
							Vertex offPt = pt2;
							if (endPoint == EndPointType.Start)
							{
								pt2 = null;
								offPt = vtx.Prev;
							}
							bool isInsideEdge = isInside;
							// offPt.GetLDC() uses offPt's cached or next-edge calculator, which is
							// the edge after vtx for End and the edge before vtx for Start.
							_ = _IsLineIntersection(pt, ptOfs, offPt.GetLDC(), ref exp_lerp, ref isInsideEdge, out endPoint);
							if (isInside != isInsideEdge)
								continue;
						}
						if (lgDistance < lerpShortest)
						{
							lerpShortest = lgDistance;
							isLocInsideShapeAtShortest = isInside;
						}
					}
				}

				// With no crossing at all, the point is treated as outside.
				if (expClosestPointCounter > 0)
				{
					return isLocInsideShapeAtShortest;
				}
				return false;
			}

			///<summary>If any results are null or a conflict between the two shapes null is returned.</summary> 
			public static bool? IsFirstPointInside(Shape s1, Shape s2)
			{
				// The probe length comes from s1's width because s1 is the shape being tested for
				// containment.
				Coordinate1 longOffset = Coordinate1.FromBaseUnits(2 * (s1.Bounds.MaxCoordinate.Longitude.BaseUnits - s1.Bounds.MinCoordinate.Longitude.BaseUnits));
				bool? result = new bool? (false);
				foreach (Vertex vtx in s2.Points)
				{
					// A vertex outside s1's bounds gives a definite false, which is returned at
					// once.
					if (!s1.Bounds.ContainsCoord(vtx.Location))
						result = false;
					else
						result = _IsPointInsideShape(vtx.Location, longOffset, s1);

					// The first vertex with a definite answer decides. Null answers move on to the
					// next vertex.
					if (result.HasValue)
						return result;	// if true or false
				}
				// Returns false when s2 has no points, or the last null when every vertex was
				// undecidable.
				return result;
			}

			///<summary>Summary of algorithm: Iterate through count of smaller shape's points adding/subtracting from count 
			///(based on rules in page 14 of notes), then return true if count is non-zero. The IntersectionResult distinction 
			///is necessary for convergent points (apex's). The progression of both apex points at the same time needs to be noted.
			///</summary> 
			private static bool __DetectIntersections(Shape s1, Shape s2)
			{
				// Swapped so that the outer loop walks the shape with fewer points and each of its
				// edges queries the larger shape.
				if (s1.PointCount > s2.PointCount)
					(s2, s1) = (s1, s2);
				double lerp = 0;
				LineDistanceCalc ldc = null;
				foreach (Vertex vtx in s1.Points)
				{
					var nextVtx = vtx.Next;
					// With group levels, only s2 vertices near this edge's rectangle are fetched.
					// Otherwise an empty GeoRectangle is passed to GetPoints.
					GeoRectangle area = s2.BoundsLevels != 0 ? GeoRectangle.FromPoints(vtx.Location, nextVtx.Location) : new GeoRectangle();
					ldc = null;
					foreach (Vertex n in s2.GetPoints(area))
					{
						// The edge calculator is built only once a candidate vertex is found, and
						// it comes from vtx's cache.
						if (ldc == null)
							ldc = vtx.GetLDC(nextVtx);
						// Each fetched vertex stands for the s2 edge that ends at it, n.Prev→n.
						if (_IsLineIntersectionOrClose(n.Prev, n, ldc, ref lerp))
							return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// A progress dialog for a planning run. Static methods reach the open dialog through
		/// ActiveInstance and do nothing when there is none.
		/// </summary>
		internal class StatusForm : iForm
		{
			/// <summary>
			/// Set when the form is showing and cleared when it closes, so at most the last shown
			/// form is tracked.
			/// </summary>
			public static StatusForm ActiveInstance { get; private set; }
			private static string _lastStatus;

			public static void UpdateStatusText(string fmtTxt, params object[] args)
			{
				// If formatting throws, the raw format string is shown with a "(!)" prefix
				// instead.
				try { _UpdateStatusText(string.Format(fmtTxt, args)); }
				catch(Exception) { _UpdateStatusText("(!)"+fmtTxt); }
			}
			private static void _UpdateStatusText(string txt)
			{
				var inst = ActiveInstance;
				if(inst != null)
				{
					// Logs only when the text changes, while the textbox is updated and redrawn
					// every time.
					if(_lastStatus != txt)
					{
						_lastStatus = txt;
						Log.InfoFlush("<<<RealPlan-Status: {0}", txt);
					}
					inst._txtStatusMsg.Text = txt;
					inst.DrawnPanel.QuickDraw(inst._txtStatusMsg);
				}
			}

			public static void HideForm()
			{
				var inst = ActiveInstance;
				// Close is deferred to the platform's next tick instead of being called directly.
				if(inst != null) Platform.Instance.ExecuteOnNextTick(inst.Close);
			}
			public static void ShowForm()
			{
				// Creates a new form only when none is active. The instance is registered later,
				// in _OnShowing.
				if(ActiveInstance == null)
				{
					StatusForm sf = new(null);
					sf.Show();
				}
			}

			public StatusForm(IForm owner) : base(owner, false)
			{
				OnConstruct();
			}

			private iTextBox _txtStatusMsg;
			private iTextBox _txtTimeElapsed;
			private iTextBox _txtTimeLeft;
			private iProgressBar _progressBar;
			private string _lastTimeElapsed;

			/// <summary>
			/// Timer callback, every 500 ms. It refreshes the progress figures of the active
			/// RealPlan and redraws only the controls it changed.
			/// </summary>
			private void _UpdateProgressBar(object sender, EventArgs e)
			{
				RealPlan rp = RealPlan.ActiveInstance;
				if(rp != null)
				{
					if(rp._Progress != null)
					{
						rp._Progress.UpdateProgress();
						// CurrentProgress is a fraction, so 0.4567 displays as 46 percent.
						_progressBar.ProgressPercent = (int)Math.Round(100 * rp._Progress.CurrentProgress);
						if(rp._Progress.TimeElapsed.IsValid)
						{
							string s = rp._Progress.TimeElapsed.DisplayHHMMSS();
							_txtTimeElapsed.Text = s;
							// Logs elapsed time only when its HH:MM:SS text changes, so at most
							// about once per second.
							if(s != _lastTimeElapsed) { _lastTimeElapsed = s; Log.InfoFlush("<<<RealPlan-Time: {0}", s); }
						}
						if(rp._Progress.TimeRemaining.IsValid)
							_txtTimeLeft.Text = rp._Progress.TimeRemaining.DisplayHHMMSS();
						DrawnPanel.QuickDraw(_progressBar, _txtTimeElapsed, _txtTimeLeft);
					}
				}
			}
			private iButton _btnAbort;
			private void OnConstruct()
			{
				// Layout: a 480-wide dialog with a full-width status row, then two rows of label,
				// value box and right-hand control.
				TitlebarHeight -= 12;
				int height = TitlebarHeight + 130;
				int width = 480;
				ConfigureMoveableDialog(0, 0, width, height, "RealPlan Processing");
				IsFontScalingDisabled = true;
				int mgn1thru5, gapMegnLeft, progressBarLeft, progressBarWidth;
				mgn1thru5 = 5;
				gapMegnLeft = mgn1thru5 + 95;
				progressBarLeft = gapMegnLeft + 180;
				// With these margins, value boxes start at x=100 and are 170 wide, and the right
				// column starts at x=280 and is 480 − 280 − 5 = 195 wide.
				progressBarWidth = (width - progressBarLeft) - mgn1thru5;
				int rowHeight = 42, gap = 5;
				var rowRect = new Rectangle(mgn1thru5, _titleBar.Bottom + 2, width - 2 * mgn1thru5, rowHeight);
				_txtStatusMsg = AddControl(new iTextBox("(status...)", rowRect));
				#region Row 1
				rowRect.Y = rowRect.Bottom + gap;
				var valueRect = new Rectangle(gapMegnLeft, rowRect.Top, progressBarLeft - gapMegnLeft - 2 * mgn1thru5, rowHeight);
				var rightRect = new Rectangle(progressBarLeft, rowRect.Top, progressBarWidth, rowHeight);
				AddControl(new iLabel("Elapsed:", rowRect, 0, iFonts.Tahoma12, null, null));
				_txtTimeElapsed = AddControl(new iTextBox("---", valueRect));
				_progressBar = AddControl(new iProgressBar(rightRect, iFonts.Tahoma12Bold, backgroundBrush: iBrushes.Gray_Lighter2, textColor: iColors.Black, barBrush: iBrushes.Orange, startingPercent: 0, gradient: 0.5f));
				#endregion Row 1
				#region Row 2
				rowRect.Y = rowRect.Bottom +gap;
				valueRect.Y = rowRect.Y;
				rightRect.Y = rowRect.Y;
				AddControl(new iLabel("Remaining:",rowRect));
				_txtTimeLeft = AddControl(new iTextBox("???", valueRect));
				_btnAbort = AddControl((new iButton("Abort", rightRect)));
				_btnAbort.Highlighted = true;
				_btnAbort.Click += btnAbort_Click;
				#endregion Row 2
				// Shrinks the frame to end 6 pixels below the last row, replacing the provisional
				// height.
				SetFrame(Left, Top, Width, rowRect.Bottom + 6);
				_OnConstruct();
			}
			protected override bool _OnShowing()
			{
				bool result = base._OnShowing();
				if(result)
					ActiveInstance = this;
				return result;
			}

			protected override void _OnShown()
			{
				base._OnShown();
				// Centres the dialog horizontally and pins it to the top, 20 pixels down on iOS.
				Left = (Constants.Width-this.Width)/2; Top = Constants.IsIOS ? 20 : 0;
				// Turns on route altitude and elevation highlight display while the run is
				// visible. _OnClosed turns them off again.
				RouteLayer.ShowRouteAltitudes = true;
				ElevationHighlightsLayer.IsShowForced = true;
				AddTimer(true, 500, _UpdateProgressBar);
				Log.Info(">>>RealPlan - Status Form Shown.");
			}

			protected override void _OnClosing()
			{
				base._OnClosing();
				// A Cancel close restores the flight plan saved in RealPlan.OriginalRoute and
				// signals the abort.
				if(this.iDialogResult == iDialogResult.Cancel)
				{
					CurrentState.FlightPlan = RealPlan.OriginalRoute;
					_OnDone();
				}
			}
			protected override void _OnClosed()
			{
				// Cleared only if this form is still the registered one, so a newer form is not
				// unregistered.
				if(ActiveInstance == this)
					ActiveInstance = null;
				base._OnClosed();
				RouteLayer.ShowRouteAltitudes = false;
				ElevationHighlightsLayer.IsShowForced = false;
				Log.InfoFlush(">>>RealPlan-StatusForm-Closed");
			}

			private void btnAbort_Click(iControl ctrl, Point mousePos)
			{
				// Closing here does not go through the Cancel branch unless iDialogResult is
				// Cancel, so _OnDone is called directly as well.
				Close();
				_OnDone();
			}

			private void _OnDone()
			{
				// Sets the static abort flag, then blocks the calling thread for 400 ms.
				RealPlan.s_AbortNow = true;
				Utilities.ThreadSleep(400);
			}
		}

		public partial class Vertex
		{
			public uint ID;
			public Shape Owner;
			public int Index;
			public Coordinate Location;
			public Vec2 LocationD;
			public Coordinate OriginalCoordinate;
			public bool WasMerged;
			public bool IsHydro;
			public bool IsTerrain;
			public Coordinate1 Course;
			public Coordinate1 Normal;

			public int InsertSequence;
			bool _isParallelIntersection;

			public Vertex(Shape owner, int index, Coordinate coord)
			{
				// Example: owner ID 3 and index 42 gives 9,900,000 + 300,042 = 10,200,042.
				ID = (uint)(9_900_000 + ((owner.ID * 100_000 + index)));
				Owner = owner;
				Index = index; Location = coord; LocationD = Vec2.FromCoord(coord);
				// OriginalCoordinate keeps the construction-time location, which WasMoved and
				// ToString compare against. LocationD starts as a double-precision copy of coord.
				OriginalCoordinate = Location;
			}

			/// <summary>
			/// Debug text. Prefixes mark parallel intersections, zero length and hydro points, and
			/// flags mark concave, shared entry or exit, moved and inserted points.
			/// </summary>
			public override string ToString()
			{
				string prefix = IsParallelIntersection ? "||" : "";
				if (this.Length.Feet == 0)
					prefix = "<ZERO>" + prefix;
				string s2 = "";
				string flags = IsConcave ? "***" : "";
				if (IsShared)
				{
					s2 = ", Shared#" + SharedPoint.Index.ToString() + "=";
					if (IsEntry)
						flags += "O";
					if (IsExit)
						flags += "X";
					flags += ":";
				}
				if(Location!=OriginalCoordinate)
					flags += "<MOVED>";
				if(WasInserted)
					flags += "(+"+InsertSequence+"+)";
				if (IsHydro)
					flags = "<HYDRO>" + flags;
				return prefix + "Pt#" + Index + "[" + flags + Location + ", Dir:" + this.Course.Degrees.ToString("0") + ", N:" + this.Normal.Degrees.ToString("#") + ", Nxt:" + this.NextAngle.Degrees.ToString("0.0") + ", L:" + this.Length + s2 + "]-" + ID;
			}
			/// <summary>
			/// Neighbours come from the owning shape's index helpers, and a negative index yields
			/// null.
			/// </summary>
			public Vertex Next
			{
				get
				{
					int i = Owner.NextIndex(Index);
					return i < 0 ? null : Owner.Points[i];
				}
			}

			public Vertex Prev
			{
				get
				{
					int i = Owner.PrevIndex(Index);
					return i < 0 ? null : Owner.Points[i];
				}
			}

			/// <summary>
			/// Cached edge calculator. Once built, GetLDC returns it whatever vertex is passed, so
			/// after a point moves only GetLDC_Forced rebuilds it.
			/// </summary>
			LineDistanceCalc _ldc;
			public LineDistanceCalc GetLDC_Forced(Vertex nextVtx)
			{
				_ldc = new LineDistanceCalc(LocationD, nextVtx.LocationD);
				return _ldc;
			}
			public LineDistanceCalc GetLDC(Vertex nextVtx)
			{
				_ldc ??= new LineDistanceCalc(LocationD, nextVtx.LocationD);
				return _ldc;
			}
			public LineDistanceCalc GetLDC()
			{
				return _ldc ??= new LineDistanceCalc(LocationD, Next.LocationD);
			}

			public Coordinate1 NextAngle;
			/// <summary>
			/// Concave when NextAngle is above the positive threshold or below the stronger
			/// negative one. Between the weaker and stronger negative thresholds, it is concave
			/// only when Length is under 60000 ft.
			/// </summary>
			public bool IsConcave
			{
				get
				{
					if (NextAngle.BaseUnits >= 176947200)
						return true;
					if (NextAngle.BaseUnits <= -169082880)
						return true;
					if (NextAngle.BaseUnits <= -165150720)
					{
						if (Length.Feet < 60000) return true;
						return false;
					}
					return false;
				}
			}

			/// <summary>
			/// Head of a singly linked list of collision nodes chained through _Next, with at most
			/// one node per AltitudeIndex.
			/// </summary>
			private PathFinding.CollisionNode _collisionNode;

			PathFinding.CollisionNode CollisionNode
			{
				get { return _collisionNode; }
				set { _collisionNode = value; }
			}

			public void AddCollisionNode(PathFinding.CollisionNode cn)
			{
				// A node for this altitude already present wins, and the new node is dropped. The
				// lookup also moves that node to the front.
				if (GetCollisionNode(cn.AltitudeIndex) != null)
					return;
				// A node that is already linked is logged, then re-linked anyway and pushed on the
				// front.
				if (cn._Next != null)
					Log.Error("RRRBest - oh no!");
				cn._Next = _collisionNode;
				_collisionNode = cn;
			}

			public void RemoveAllCollisionNodes()
			{
				if (_collisionNode != null)
				{
					List<PathFinding.CollisionNode> rmLst = new();
					// Nodes are collected first, because clearing _Next during the yield-based
					// walk would cut the walk short.
					foreach(var tempNode in GetAllCollisionNodes())
					{
						rmLst.Add(tempNode);
						tempNode.SetPreviousNode(null, null);
					}
					foreach (PathFinding.CollisionNode x in rmLst)
						x._Next = null;
				}
				_collisionNode = null;
			}

			/// <summary>
			/// Unlinks the node if found and leaves its own _Next unchanged. A node not in the list
			/// is ignored.
			/// </summary>
			public void RemoveCollisionNode(PathFinding.CollisionNode removeNode)
			{
				PathFinding.CollisionNode lastNode = null;
				for(var node = CollisionNode;node != null;node = node._Next)
				{
					if(removeNode==node)
					{
						if(lastNode!=null)
						{
							lastNode._Next = node._Next;
							return;
						}
						CollisionNode = node._Next;
						return;
					}
					lastNode = node;
				}
			}

			public IEnumerable<PathFinding.CollisionNode> GetAllCollisionNodes()
			{
				var node = _collisionNode;
				while (node != null)
				{
					yield return node;
					node = node._Next;
				}
			}

			/// <summary>
			/// Move-to-front lookup: a found node is relinked at the head so repeated lookups for
			/// the same altitude stay quick.
			/// </summary>
			public PathFinding.CollisionNode GetCollisionNode(byte altIndex)
			{
				if (_collisionNode == null)
					return null;
				if (_collisionNode.AltitudeIndex == altIndex)
					return _collisionNode;
				PathFinding.CollisionNode node = _collisionNode._Next, lastNode = _collisionNode;
				while (node != null)
				{
					if (node.AltitudeIndex == altIndex)
					{
						lastNode._Next = node._Next;
						node._Next = _collisionNode;
						_collisionNode = node;
						return node;
					}
					lastNode = node;
					node = node._Next;
				}
				return null;
			}

			///<summary>True when the Location differs from the OriginalCoordinate.</summary> 
			public bool WasMoved
			{
				get { return Location!=OriginalCoordinate; }
			}


			public IntersectionType SharedType;

			public Vertex SharedPoint { get; set; }

			/// <summary>
			/// Length in feet is read by _FindCrossingLines for its endpoint guard and by
			/// IsConcave.
			/// </summary>
			public Distance Length;
			public Coordinate1 LengthDeg;
		}
	}	// End of RealPlan class
}
