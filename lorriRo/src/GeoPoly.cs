using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static lorriRo.Utilities;

namespace lorriRo
{
	public class GeoPoly : IBinSerializable
	{
		// This class has an MBR, which is a GeoRectangle that fully encloses it, and an array of points (Coordinate) which are the outline points.
		public GeoRectangle GeoMbr;
		public Coordinate[] Coords;

		public static bool IsDebugging = false;
		public static System.Action<List<List<Coordinate>>, Coordinate> DebugDrawMethod;

        public override string ToString()
        {
			return "Poly[" + Coords.Length + ", " + GeoMbr.GetSize() + "]";
        }

		public GeoPoly ToGeoPoly()
        {
			return this;
        }

		/// <summary>
		/// The default polygon is four null coordinates, so Coords is never null and the MBR can
		/// still be built.
		/// </summary>
		public GeoPoly()
        {
			Coordinate nullCoord = Coordinate.Null;
			Coords = new[] { nullCoord, nullCoord, nullCoord, nullCoord };

			GeoMbr = new GeoRectangle(Coords);
        }

		public GeoPoly(List<Coordinate> coordinates)
        {
			Coordinate1 minLat = Coordinate1.MaxValue;
			Coordinate1 minLong = Coordinate1.MaxValue;
			Coordinate1 maxLat = Coordinate1.MinValue;
			Coordinate1 maxLong = Coordinate1.MinValue;

			for (int i= coordinates.Count - 1; i >= 0; i--)
            {
				var point = coordinates[i];
				if (point.Latitude.BaseUnits < minLat.BaseUnits)
					minLat = point.Latitude;
				if (point.Latitude.BaseUnits > maxLat.BaseUnits)
					maxLat = point.Latitude;
				// Longitudes are shifted to a positive range before comparing them, so a polygon
				// that spans the antimeridian gets a narrow box rather than one that wraps around
				// the globe.
				point.Longitude.ShiftToPositiveAngle();
				if (point.Longitude.BaseUnits < minLong.BaseUnits)
					minLong = point.Longitude;
				if (point.Longitude.BaseUnits > maxLong.BaseUnits)
					maxLong = point.Longitude;
			}

			minLong.ShiftBackToNormalized();
			maxLong.ShiftBackToNormalized();

			GeoMbr = new GeoRectangle(new Coordinate(minLat, minLong), new Coordinate(maxLat, maxLong));

			GeoMbr._EnsureSmallestBoundingRegion();

			Coords = coordinates.ToArray();
		}

		public GeoPoly Clone()
        {
			return new GeoPoly(new List<Coordinate> (this.Coords));
        }

		public bool ContainsGeoPoint(Coordinate testPoint)
		{
			return ContainsGeoPoint(testPoint, GeoMbr, Coords);
		}

		// We split out the actual routine as a static method so it can be used from ET-E to test comparisons directly to native code.
		public static bool ContainsGeoPoint(Coordinate testPoint, GeoRectangle geoMBR, Coordinate[] geoPoints)
		{
			// With a null MBR the box pre-check is skipped and every point gets the ray test.
			if (geoMBR.IsNull || geoMBR.ContainsCoord(testPoint))
			{
				int intersections = 0;

				Coordinate xtrapPoint = testPoint;

				// Projecting out to outside region by the latitude span of the MBR.
				int testDif = geoMBR.MaxCoordinate.Latitude.BaseUnits - geoMBR.MinCoordinate.Latitude.BaseUnits;
				if (testPoint.Latitude.BaseUnits < 0) testDif = -testDif;
				xtrapPoint.Latitude.BaseUnits -= testDif;

				for (int j = geoPoints.Count() - 1, i = 0; i <= j; i++)
				{
					var p1 = geoPoints[i];
					Coordinate p2;
					if (i == geoPoints.Count() - 1) p2 = geoPoints[0];
					else p2 = geoPoints[i + 1];

					if (Geo.HasIntersection(testPoint, xtrapPoint, p1, p2)) intersections++;
				}

				// An odd count of crossings means inside.
				return (intersections % 2 == 1);
			}

			return false;
		}

		public static bool ContainsCoordinate(Coordinate p, GeoRectangle region, Coordinate[] points)
		{
			int nIntersections = 0;
			// The ray here ends at Coordinate.Null, so the result depends on whatever position
			// that value holds.
			Coordinate extrapolatedPoint = Coordinate.Null;
			if (region.IsNull || region.ContainsCoord(p))
			{
				for (int i = 0; i < points.Length; i++)
				{
					var p1 = points[i];
					Coordinate p2;

					if (i == points.Count() - 1) p2 = points[0];
					else p2 = points[i + 1];

					if (Geo.HasIntersection(p, extrapolatedPoint, p1, p2))
						nIntersections++;
				}
				return (nIntersections % 2 == 1);
			}
			return false;
		}

		// This method can return a valid point on the final segment, which may be beyond the passed lineEnd, so over-projecting before calling, with "projectedEnd" should be done
		// when checking pen validity. Not doing it here because we use this to shorten pens that exit outside of the sector, but don't necessarily intersect the
		// sector polygon.
		public static Coordinate GeoIntersection(Coordinate[] geoPoints, GeoRectangle geoMBR, Coordinate lineStart, Coordinate lineEnd)
		{
			Coordinate intersection = Coordinate.Null;


			for (int j = geoPoints.Count() - 1, i = 0; i <= j; i++)
			{
				var g1 = geoPoints[i];
				Coordinate g2;
				if (i == geoPoints.Count() - 1) g2 = geoPoints[0];
				else g2 = geoPoints[i + 1];

				intersection = Geo.FindIntersection(g1, g2, lineStart, lineEnd);

				if (intersection.IsValid) return intersection;
			}

			if (ContainsGeoPoint(lineStart, geoMBR, geoPoints)) return lineStart;
			if (ContainsGeoPoint(lineEnd, geoMBR, geoPoints)) return lineEnd;

			return Coordinate.Null;
		}

		public bool TotallyContains(GeoPoly geoPoly)
		{
			// No edge crossings plus one vertex inside means the whole polygon is inside. An empty
			// polygon never counts as contained.
			if (geoPoly.Coords.Length > 0)
				if (this.IntersectsWith(geoPoly) == false)
					if (this.ContainsGeoPoint(geoPoly.Coords[0]))
						return true;

			return false;
		}

		public bool IntersectsWith(GeoPoly geoPoly)
		{
			if (this.GeoMbr.Intersects(geoPoly.GeoMbr))
			{
				Coordinate thisA;
				Coordinate thisB;
				Coordinate otherA;
				Coordinate otherB;

				int i = 0;
				int j = 0;
				var thisPointArray = this.Coords;
				var otherPointArray = geoPoly.Coords;

				for (i = 0; i != thisPointArray.Length; i++)
				{
					thisA = thisPointArray[i];
					if (i < thisPointArray.Length - 1)
						thisB = thisPointArray[i + 1];
					else
						thisB = thisPointArray[0];

					for (j = 0; j != otherPointArray.Length; j++)
					{
						otherA = otherPointArray[j];
						if (j < otherPointArray.Length - 1)
							otherB = otherPointArray[j + 1];
						else
							otherB = otherPointArray[0];

						if (FindIntersection(thisA, thisB, otherA, otherB) != Coordinate.Null)
							return true;
					}
				}
				return false;
			}
			return false;
		}

		public bool IntersectsWith(GeoRectangle geoMbr2)
		{
			Coordinate[] mbrPoint = new Coordinate[4];
			bool boundaryTouchesMBR = false;

			if (this.GeoMbr.Intersects(geoMbr2))
			{
				geoMbr2.GetCorners(ref mbrPoint);

				for (int j = this.Coords.Count() - 1, i = 0; i <= j; i++)
				{
					var p1 = this.Coords[i];
					Coordinate p2;
					if (i == this.Coords.Count() - 1) p2 = this.Coords[0];
					else p2 = this.Coords[i + 1];

					if (Geo.HasIntersection(p1, p2, mbrPoint[0], mbrPoint[1]))
					{
						boundaryTouchesMBR = true;
						break;
					}

					if (Geo.HasIntersection(p1, p2, mbrPoint[1], mbrPoint[2]))
					{
						boundaryTouchesMBR = true;
						break;
					}

					if (Geo.HasIntersection(p1, p2, mbrPoint[2], mbrPoint[3]))
					{
						boundaryTouchesMBR = true;
						break;
					}

					if (Geo.HasIntersection(p1, p2, mbrPoint[3], mbrPoint[0]))
					{
						boundaryTouchesMBR = true;
						break;
					}

				}
				// With no edge crossings, the shapes overlap only if one holds the other, so one
				// point from each side is tested.
				if (boundaryTouchesMBR == false)
				{
					boundaryTouchesMBR = geoMbr2.ContainsCoord(this.Coords[0]);
				}

				if (boundaryTouchesMBR == false)
				{
					boundaryTouchesMBR = this.ContainsGeoPoint(mbrPoint[0]);
				}
			}
			return boundaryTouchesMBR;
		}

		public bool IntersectsWith(Coordinate lineStart, Coordinate lineEnd)
		{
			return IntersectsWith(this.Coords.ToArray(), GeoMbr, lineStart, lineEnd);
		}

		// Make it easy to call with multiple arbitrary points to store for comparison.
		public static bool IntersectsWith(Coordinate[] coords, GeoRectangle geoMBR, Coordinate lineStart, Coordinate lineEnd)
		{
			if (ContainsGeoPoint(lineStart, geoMBR, coords))
				return true;

			if (ContainsGeoPoint(lineEnd, geoMBR, coords))
				return true;

			for (int j = coords.Length - 1, i = 0; i <= j; i++)
			{
				var p1 = coords[i];
				Coordinate p2;
				if (i == coords.Length - 1) p2 = coords[0];
				else p2 = coords[i + 1];

				if (Geo.HasIntersection(p1, p2, lineStart, lineEnd))
					return true;
			}
			return false;
		}

		public static double NauticalMilesFromLocation(GeoPoly geoPoly, Coordinate loc)
		{
			Distance minSpacing = Distance.MaxValue;
			Coordinate bestVertex = Coordinate.Null;
			foreach (Coordinate vertex in geoPoly.Coords)
			{
				Distance dist = Geo.FindDistance(vertex, loc, false);
				// The search for the nearest vertex uses the cheaper distance (false), and only
				// the winning vertex is measured again with the true flag. Edges are not
				// considered, only vertices.
				if ((dist._QuarterFeet < minSpacing._QuarterFeet))
				{
					bestVertex = vertex;
					minSpacing = dist;
				}
			}

			minSpacing = Geo.FindDistance(bestVertex, loc, true);
			return minSpacing.InNauticalMiles;
		}

		public static Distance DistanceFromRoute(Coordinate[] geoPoints, Coordinate pointA, Coordinate pointB)
		{
			Distance minDistance = Distance.MaxValue;

			foreach (Coordinate vertex in geoPoints)
			{
				// This is the smallest cross-track distance from any vertex to the line through
				// pointA and pointB. A vertex beyond either end still counts at its perpendicular
				// distance.
				Distance dist = Geo.CrossTrackError(pointA, pointB, vertex).Abs();
				if (dist < minDistance) minDistance = dist;
			}

			return minDistance;
		}



		public void BinSerialize(BinaryWriter writer)
		{

			if (Coords == null)
			{
				// A count of -1 stands for null coords. Loading a count of zero or less leaves
				// Coords and GeoMbr unchanged.
				writer.Write(-1);
				return;
			}

			writer.Write(Coords.Length);

			foreach (var p in Coords)
			{
				BinSerializer.AddObject(p, writer);
			}
		}

		public void BinDeserialize(BinaryReader reader)
		{
			int cnt = reader.ReadInt32();

			if (cnt > 0)
			{
				Coords = new Coordinate[cnt];
				// A single Coordinate is reused for every item, which relies on Coordinate being a
				// value type so that each array slot receives its own copy.
				Coordinate c = new Coordinate();

				for (int i = 0; i < cnt; i++)
				{
					c.BinDeserialize(reader);
					Coords[i] = c;
				}
				GeoMbr = new GeoRectangle(Coords);
			}
		}

		public class Vertex
		{
			public Coordinate GPoint;
			public bool IsShared;
			public bool WasConsumed = false;

			public Vertex(Coordinate point, bool isShared)
			{
				this.GPoint = point;
				IsShared = isShared;
			}

			public override string ToString()
			{
				return (IsShared ? "***Vtx[" : "Vtx[") + this.GPoint.ToString() + "]";
			}
		}

		/// <summary>
		/// Combines the two polys together synchronizing the two into a new shape
		/// </summary>
		/// <param name="target">Base Polygon</param>
		/// <param name="polyToAdd">Polygon to combine with target</param>
		/// <returns>Combined polygon or null</returns>
		public static GeoPoly Combine(GeoPoly target, GeoPoly polyToAdd)
		{
			List<Vertex> target2 = ToVertList(target);
			List<Vertex> poly2ToAdd = ToVertList(polyToAdd);

			var combinedPoly = CombineAtIntersections(target2, poly2ToAdd);

			// Sharing vertices is the fallback only when no edges cross. If edges cross but none
			// of the target's vertices lies outside, CombineAtIntersections returns an empty list
			// rather than null, and Combine then returns null.
			if (combinedPoly == null)
				combinedPoly = CombineAtSharedPoints(target2, poly2ToAdd);
			
			if (combinedPoly != null && combinedPoly.Count > 0)
			{
				return ToGeoPoly(combinedPoly);
			}
			return null;
		}

		public static void SavePoly(List<Vertex> poly, String filename)
		{
			var writeMe = "";
			foreach (Vertex vertex in poly)
			{
				writeMe += vertex.GPoint.Latitude.ToString() + "," + vertex.GPoint.Longitude.ToString() + "\r\n";
			}
			using (StreamWriter fs = new StreamWriter(filename))
			{
				fs.Write(writeMe);
			}
		}

		/// <summary>
		/// Splits the two polys at their intersections and merges the resulting pieces that share at least two points.
		/// </summary>
		/// <param name="geoPoly1"></param>
		/// <param name="geoPoly2"></param>
		/// <returns></returns>
		public static List<GeoPoly> GetIntersectingPolys(GeoPoly geoPoly1, GeoPoly geoPoly2)
		{
			List<Vertex> poly1 = ToVertList(geoPoly1);
			List<Vertex> poly2 = ToVertList(geoPoly2);

			List<List<Vertex>> pp = new List<List<Vertex>>();
			bool intersects = geoPoly1.IntersectsWith(geoPoly2);

			var foundPolies = ToGeoPolyList(JoinAtIntersections(poly1, poly2));

			// Pieces that share at least two vertices are merged with Combine, and later pieces
			// are scanned from the end so RemoveAt does not shift indexes still to be checked.
			// When Combine returns null, the two pieces are left separate.
			if (foundPolies.Count > 1)
			{
				for (int polyIndex = 0; polyIndex < foundPolies.Count; polyIndex++)
				{
					GeoPoly comboPoly = foundPolies[polyIndex];

					for (int polyRmIndex = foundPolies.Count - 1; polyRmIndex > polyIndex; polyRmIndex--)
					{
						GeoPoly rmPoly = foundPolies[polyRmIndex];
						int pointsTouching = 0;
						
						foreach (Coordinate compoCoord in comboPoly.Coords)
						{
							foreach (Coordinate rmCoord in rmPoly.Coords)
							{
								if (compoCoord == rmCoord) pointsTouching++;
							}
						}
						if (pointsTouching >= 2)
						{
							GeoPoly merged = Combine(comboPoly, rmPoly);
							if (merged == null) continue;

							foundPolies.RemoveAt(polyRmIndex);

							comboPoly = merged;

							foundPolies[polyIndex] = comboPoly;

							var debugLine = new List<List<Coordinate>>(foundPolies.Count);

							foreach (GeoPoly geo in foundPolies)
							{
								var geoPolyCoordList = new List<Coordinate>(geo.Coords);
								debugLine.Add(geoPolyCoordList);
							}

							DebugDrawMethod?.Invoke(debugLine, comboPoly.Coords[0]);
						}
					}
				}
			}

			return foundPolies;
		}

		public static List<GeoPoly> Subtract(GeoPoly target, GeoPoly polyToSubtract)
		{
			List<Vertex> target1 = ToVertList(target);
			List<Vertex> poly2ToRm = ToVertList(polyToSubtract);

			var foundPolies = ToGeoPolyList(SubtractAtIntersections(target1, poly2ToRm));

			return foundPolies;
		}

		private static List<Vertex> ToVertList(GeoPoly poly)
		{
			List<Vertex> convert = new List<Vertex>(poly.Coords.Length);
			foreach (var coord in poly.Coords)
			{
				convert.Add(new Vertex(coord, false));
			}

			return convert;
		}

		private static List<GeoPoly> ToGeoPolyList(List<List<Vertex>> polies)
		{
			List<GeoPoly> outPolies = new List<GeoPoly>(polies.Count);
			foreach (List<Vertex> poly in polies)
			{
				outPolies.Add(ToGeoPoly(poly));
			}

			return outPolies;
		}

		/// <summary>
		/// Returns a GeoPoly created from a list of Vertexes.
		/// </summary>
		/// <param name="poly"></param>
		/// <returns></returns>
		private static GeoPoly ToGeoPoly(List<Vertex> poly)
		{
			if (poly == null) return null;

			List<Coordinate> coordPoints = new List<Coordinate>();
			foreach (var vertex in poly)
			{
				coordPoints.Add(vertex.GPoint);
			}
			return new GeoPoly(coordPoints);
		}

		private static void DebugDraw(List<List<Vertex>> polySet, Vertex focalPoint)
		{
			if (IsDebugging && DebugDrawMethod != null)
			{
				var convertedList = new List<List<Coordinate>>(polySet.Count);
				foreach (List<Vertex> vertexSet in polySet)
				{
					List<Coordinate> convertedSubset = new List<Coordinate>(vertexSet.Count);
					foreach (Vertex vertex in vertexSet)
					{
						convertedSubset.Add(vertex.GPoint);
					}

					convertedList.Add(convertedSubset);
				}

				var focalPointCoord = focalPoint != null ? focalPoint.GPoint : Coordinate.Null;
				DebugDrawMethod(convertedList, focalPointCoord);
			}
		}

		/// <summary>
		/// Finds both intersections
		/// </summary>
		/// <param name="poly1"></param>
		/// <param name="poly2"></param>
		/// <returns></returns>
		private static List<List<Vertex>> JoinAtIntersections(List<Vertex> poly1, List<Vertex> poly2)
		{
			var intersectees = new List<List<Vertex>>();
			Vertex cPoint = null;
			List<Vertex> cPoly = null;

			Vertex firstIntersection;
			if (CreateIntersections(poly1, poly2, out firstIntersection) > 0)
			{
				Vertex entranceV = null;
				Vertex exitV = null;

				// The walk starts at a poly1 vertex that lies outside poly2. If every vertex is
				// inside, the result is an empty list even though crossings were found.
				int firstExternalIndex = FindExternalPoint(poly1, poly2, 0);

				if (firstExternalIndex < 0) return intersectees;

				Vertex startV = poly1[firstExternalIndex];

				cPoint = startV;

				// The first shared vertex marks the entrance and the second marks the exit, and
				// the walk follows poly2 between them. A third shared vertex closes the current
				// piece and sends the walk back to poly1 just after the exit. Vertices are
				// collected only while an entrance is open.
				do
				{
					if (IsDebugging && intersectees.Count > 0) DebugDraw(intersectees, cPoint);

					if (entranceV != null)
					{
						if (cPoly == null)
						{
							cPoly = new List<Vertex>();
							intersectees.Add(cPoly);
						}
						cPoly.Add(cPoint);
					}

					if (exitV != null)
						cPoint = NextVertex(poly2, cPoint);
					else
						cPoint = NextVertex(poly1, cPoint);

					if (cPoint.IsShared)
					{
						if (entranceV == null)
							entranceV = cPoint;
						else if (exitV == null)
							exitV = cPoint;
						else
						{
							cPoly.Add(cPoint);
							cPoint = NextVertex(poly1, exitV);
							entranceV = null;
							exitV = null;
							cPoly = null;
						}
					}
				}
				while (cPoint != startV);
			}

			return intersectees;
		}

		/// <summary>
		/// Subtracts the cutout poly from the base poly and returns the resulting poly.
		/// </summary>
		/// <param name="basePoly"></param>
		/// <param name="cutout"></param>
		/// <returns></returns>
		private static List<List<Vertex>> SubtractAtIntersections(List<Vertex> basePoly, List<Vertex> cutout)
		{
			List<List<Vertex>> results = new List<List<Vertex>>(4);
			if (basePoly.Count > 0)
			{
				Vertex firstIntersection;

				Vertex cPoint = null;
				bool cutoutMode = false;
				int extIndex = -1;

				int intersections = CreateIntersections(basePoly, cutout, out firstIntersection);
				var attempts = 0;
				while (intersections > 0)
				{
					attempts++;
					extIndex = FindExternalPoint(basePoly, cutout, attempts - 1);
					if (extIndex < 0) break;
					List<Vertex> temp = new List<Vertex>();
					results.Add(temp);

					cPoint = basePoly[extIndex];
					temp.Add(cPoint);
					while (true)
					{
						if (IsDebugging)
						{
							DebugDraw(results, cPoint);
						}

						// In cutout mode the walk goes backwards around the cutout, so the removed
						// region is traced in the opposite direction to the base. Every shared
						// vertex switches direction and uses up one crossing.
						if (cutoutMode)
						{
							cPoint = PreviousVertex(cutout, temp[temp.Count - 1]);
							if (cPoint == null) break;
						}
						else
							cPoint = NextVertex(basePoly, temp[temp.Count - 1]);

						if (cPoint == temp[0]) break;

						temp.Add(cPoint);

						if (cPoint.IsShared)
						{
							intersections--;
							cutoutMode = !cutoutMode;
						}
					}

					if (IsDebugging)
					{
						DebugDraw(results, cPoint);
					}

					// A result with two or fewer vertices is not a polygon and is dropped. A kept
					// piece marks all its vertices as consumed, so FindExternalPoint will not
					// start another piece from them.
					if (temp.Count <= 2)
						results.RemoveAt(results.Count - 1);
					else
					{
						// MP3-2806: Some donuts weren't being removed if they descended more than once to an uninvolved coordinate inside of the base poly
						// We'll mark all involved coordinates, resulting in a fully separated donut eliminating the shape.
						foreach (var involved in temp)
						{
							involved.WasConsumed = true;
						}
					}
				}

				// If no piece was produced, the base polygon is returned unchanged.
				if (results.Count == 0)
					results.Add(basePoly);
			}

			return results;
		}

		/// <summary>
		/// Returns the index of a point in a basePoly that is outside of a shared poly.
		/// With a skipCount of zero, the first external, unconsumed vertex is returned; a higher skipCount skips that many runs
		/// of external vertexes before returning. Returns -1 if no such point exists.
		/// </summary>
		/// <param name="basePoly"></param>
		/// <param name="poly2"></param>
		/// <returns></returns>
		private static int FindExternalPoint(List<Vertex> basePoly, List<Vertex> poly2, int skipCount)
		{
			int i = 0;

			bool lastUnconsumed = false;
			do
			{
				Vertex v = basePoly[i];
				if (!IsInside(poly2, v))
				{
					lastUnconsumed = true;
					if (skipCount <= 0 && !v.WasConsumed) return i;
				}
				else
				{
					if (skipCount > 0)
						if (lastUnconsumed)
							skipCount--;
					lastUnconsumed = false;
				}
				i = (i + 1) % basePoly.Count;
			}
			while (i != 0);
			return -1;
		}

		/// <summary>
		/// Combines the two polys when they share points or one holds the other; null when they are otherwise disjoint
		/// </summary>
		/// <param name="poly1"></param>
		/// <param name="poly2"></param>
		/// <returns></returns>
		private static List<Vertex> CombineAtSharedPoints(List<Vertex> poly1, List<Vertex> poly2)
		{
			List<Vertex> combined = new List<Vertex>();

			var lastMatch = false;
			var anyMatch = false;

			// Copies poly1 in order. At each vertex that matches a poly2 vertex, it appends the
			// poly2 vertices that follow the match, up to the next match in poly2.
			foreach (Vertex t in poly1)
			{
				combined.Add(t);

				lastMatch = false;
				foreach (var v2 in poly2)
				{
					if (lastMatch) combined.Add(v2);
					if (t.GPoint == v2.GPoint)
					{
						lastMatch = !lastMatch;
						anyMatch = true;
					}
				}
			}

			// With no shared point, one poly holds the other, or the two cannot be combined.
			if (!anyMatch && poly2.Count > 0 && !IsInside(poly1, poly2[0]))
				return poly1.Count > 0 && IsInside(poly2, poly1[0]) ? poly2 : null;

			if (combined.Count > 1)
			{
				// this closes the loop
				if (combined[0].GPoint == combined[combined.Count - 1].GPoint)
				{
					combined.RemoveAt(combined.Count - 1);
				}
			}

			return combined;
		}

		/// <summary>
		/// Combines the two polys when they have intersections with one another
		/// </summary>
		/// <param name="poly1"></param>
		/// <param name="poly2"></param>
		/// <returns></returns>
		private static List<Vertex> CombineAtIntersections(List<Vertex> poly1, List<Vertex> poly2)
		{
			// setup local vars
			Vertex cPoint = null;
			bool switchLists = false;
			Vertex firstIntersection;
			List<Vertex> combined = new List<Vertex>();

			if (CreateIntersections(poly1, poly2, out firstIntersection) > 0)
			{
				int firstExternalIndex = FindExternalPoint(poly1, poly2, 0);

				if (firstExternalIndex < 0) return combined;

				cPoint = poly1[firstExternalIndex];

				combined.Add(cPoint);

				while (true)
				{
					if (switchLists)
					{
						cPoint = NextVertex(poly2, combined[combined.Count - 1]);
					}
					else
						cPoint = NextVertex(poly1, combined[combined.Count - 1]);

					if (cPoint == combined[0]) break;

					combined.Add(cPoint);

					if (cPoint.IsShared)
					{
						switchLists = !switchLists;
					}
				}

				return combined;
			}


			return null;
		}

		/// <summary>
		/// Finds startV by reference. The search has no bound, so startV must be in poly, or the
		/// index runs off the end and throws.
		/// </summary>
		private static Vertex NextVertex(List<Vertex> poly, Vertex startV)
		{
			int idx = 0;
			while (poly[idx] != startV) idx++;

			idx++;
			if (idx < poly.Count)
				return poly[idx];

			return poly[0];
		}

		/// <summary>
		/// Unlike NextVertex, this returns null when startV is not in poly. The subtract walk
		/// relies on that null to stop.
		/// </summary>
		private static Vertex PreviousVertex(List<Vertex> poly, Vertex startV)
		{
			int i = 0;
			while (i < poly.Count)
			{
				if (poly[i] == startV) break;
				i++;
			}

			if (i >= poly.Count)
				return null;

			i--;
			if (i > -1)
				return poly[i];

			return poly[poly.Count - 1];
		}

		private static bool IsInside(List<Vertex> poly, Vertex v)
		{
			int nInt = 0;
			// Uses a ray out to a point at 1000 degrees, which cannot be a real coordinate, so the
			// far end is always outside the polygon. An odd number of crossings means inside.
			Vertex extrapolatedPoint = new Vertex(Coordinate.FromDegrees(1000, 1000, true), false);
			Vertex vp1;
			Vertex vp2;
			int i = 0;

			vp1 = null;
			vp2 = null;

			for (i = 0; i != poly.Count; i++)
			{
				vp1 = poly[i];
				if (i < poly.Count - 1)
					vp2 = poly[i + 1];
				else
					vp2 = poly[0];

				if (FindIntersection(v, extrapolatedPoint, vp1, vp2) != null)
					nInt++;
			}

			if ((nInt & 1) == 1)
				return true;

			return false;
		}

		/// <summary>
		/// Inserts a shared Vertex into both lists at every place where an edge of poly1 crosses an
		/// edge of poly2, and returns how many crossings were kept. Both lists are changed in
		/// place, so callers walk them afterwards by Vertex reference.
		/// </summary>
		private static int CreateIntersections(List<Vertex> poly1, List<Vertex> poly2, out Vertex firstIntersection)
		{
			Vertex v1 = null;
			Vertex v2 = null;
			Vertex vp1 = null;
			Vertex vp2 = null;
			Vertex node = null;
			double dist = 0.0;

			var nodesWanted = new SortedList<double, Vertex>();
			int i = 0;
			int j = 0;
			int nodes = 0;
			firstIntersection = null;
			var hedges = new List<Vertex>();

			for (i = 0; i != poly1.Count; i++)
			{
				v1 = poly1[i];
				if (i < poly1.Count - 1)
					v2 = poly1[i + 1];
				else
					v2 = poly1[0];

				hedges.Clear();

				nodesWanted.Clear();

				// test for shared edge or previously found
				// shared edges create intersections at their ends
				if (!(v1.IsShared || v2.IsShared))
				{
					// loop all of poly2 to find edges that intersect the target edge
					for (j = 0; j != poly2.Count; j++)
					{
						vp1 = poly2[j];
						if (j < poly2.Count - 1)
							vp2 = poly2[j + 1];
						else
							vp2 = poly2[0];

						node = FindIntersection(v1, v2, vp1, vp2);
						if (node != null)
						{
							hedges.Add(node);

							// When three or more consecutive poly2 edges cross the same poly1
							// edge, every node in the run except the last is unflagged and taken
							// back out of the count. Those nodes stay in poly2 as plain vertices,
							// and they are still added to nodesWanted.
							if (hedges.Count >= 3)
							{
								while (hedges.Count > 1)
								{
									Vertex copyNode = hedges[0];
									hedges.RemoveAt(0);
									copyNode.IsShared = false;
									nodes--;
								}
							}

							nodes++;
							node.IsShared = true;

							// The node goes in right after vp1 and j skips over it. The next pass
							// then starts from the node, and the second half of the split poly2
							// edge is not tested against this same poly1 edge.
							poly2.Insert(j + 1, node);
							j++;

							dist = CalcDistance(v1, node);

							//  sorts the intersections in the correct order
							//  allows us to calc inside and outside points
							//  avoids having to backtrack later to set intersection order
							nodesWanted.Add(dist, node);
						}
						else
						{
							hedges.Clear();
						}
					}

					if (nodesWanted.Count > 0)
					{
						firstIntersection = nodesWanted.First().Value;
						foreach (var sortedNode in nodesWanted.Values)
						{
							node = sortedNode;
							// i moves past every node it inserts, so the outer loop carries on
							// from the far end of the split edge. Because those pieces end in
							// shared vertices, they are skipped anyway.
							i++;
							poly1.Insert(i, node);
						}
					}
				}
			}
			return nodes;
		}

		/// <summary>
		/// Calculate the distance between the points
		/// </summary>
		/// <param name="v1"></param>
		/// <param name="v2"></param>
		/// <returns></returns>
		private static double CalcDistance(Vertex v1, Vertex v2)
		{
			return Math.Sqrt(Math.Pow(v1.GPoint.Longitude.Radians - v2.GPoint.Longitude.Radians, 2) + Math.Pow(v1.GPoint.Latitude.Radians - v2.GPoint.Latitude.Radians, 2));
		}

		/// <summary>
		/// Finds the intersection between the v1 and v2 vectors and the vp1 and vp2 vectors
		/// </summary>
		/// <param name="v1"></param>
		/// <param name="v2"></param>
		/// <param name="vp1"></param>
		/// <param name="vp2"></param>
		/// <returns></returns>
		internal static Coordinate FindIntersection(Coordinate v1, Coordinate v2, Coordinate vp1, Coordinate vp2)
		{
			double x1, y1, x2, y2, x3, y3, x4, y4 = 0;
			x1 = v1.Longitude.Radians;
			y1 = v1.Latitude.Radians;
			x2 = v2.Longitude.Radians;
			y2 = v2.Latitude.Radians;
			x3 = vp1.Longitude.Radians;
			y3 = vp1.Latitude.Radians;
			x4 = vp2.Longitude.Radians;
			y4 = vp2.Latitude.Radians;

			double denominator = ((y4 - y3) * (x2 - x1)) - ((x4 - x3) * (y2 - y1));

			if (denominator != 0)
			{
				double ua = (((x4 - x3) * (y1 - y3)) - ((y4 - y3) * (x1 - x3))) / denominator;
				double ub = (((x2 - x1) * (y1 - y3)) - ((y2 - y1) * (x1 - x3))) / denominator;

				if ((ua > 0) & (ua < 1) & (ub > 0) & (ub < 1))
				{
					double x = x1 + (ua * (x2 - x1));
					return Coordinate.FromRadians(y1 + (ua * (y2 - y1)), x);

				}
				return Coordinate.Null;

			}
			return Coordinate.Null;
		}

		/// <summary>
		/// Finds the intersection between the v1 and v2 vectors and the vp1 and vp2 vectors
		/// </summary>
		/// <param name="v1"></param>
		/// <param name="v2"></param>
		/// <param name="vp1"></param>
		/// <param name="vp2"></param>
		/// <returns></returns>
		private static Vertex FindIntersection(Vertex v1, Vertex v2, Vertex vp1, Vertex vp2)
		{
			// Same segment test as the Coordinate overload, but the hit comes back as a new Vertex
			// already flagged IsShared, and a miss is null rather than Coordinate.Null. The bounds
			// are strict, so a crossing exactly at an endpoint of either segment is not reported.
			double x1, y1, x2, y2, x3, y3, x4, y4 = 0;
			x1 = v1.GPoint.Longitude.Radians;
			y1 = v1.GPoint.Latitude.Radians;
			x2 = v2.GPoint.Longitude.Radians;
			y2 = v2.GPoint.Latitude.Radians;
			x3 = vp1.GPoint.Longitude.Radians;
			y3 = vp1.GPoint.Latitude.Radians;
			x4 = vp2.GPoint.Longitude.Radians;
			y4 = vp2.GPoint.Latitude.Radians;

			double denominator = ((y4 - y3) * (x2 - x1)) - ((x4 - x3) * (y2 - y1));

			if (denominator != 0)
			{
				double ua = (((x4 - x3) * (y1 - y3)) - ((y4 - y3) * (x1 - x3))) / denominator;
				double ub = (((x2 - x1) * (y1 - y3)) - ((y2 - y1) * (x1 - x3))) / denominator;

				if ((ua > 0) & (ua < 1) & (ub > 0) & (ub < 1))
				{
					double x = x1 + (ua * (x2 - x1));
					return new Vertex(Coordinate.FromRadians(y1 + (ua * (y2 - y1)), x), true);
				}
				return null;

			}
			return null;
		}
	}
}
