/*
 * Builds terrain, airspace and obstruction profiles along a sampled route, either a straight
 * projection ahead of the aircraft or the active flight plan. A static list holds one
 * low-resolution instance of each kind, found with GetExisting. Update checks dirtiness and calls
 * the subclass OnUpdate, which prepares its sample provider, seeds MinElevation and MaxElevation,
 * and calls _Update. _Update walks the provider's samples to fill per-sample terrain maxima, then
 * resets and reruns the airspace and obstruction queries over the route lines. Positions along the
 * route are normalized so 1024 units span the whole profile, and query results are changed under
 * lock objects that rendering also uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using static lorriRo.Utilities;
using lorriRo.Data;



namespace lorriRo
    {
	public abstract class RouteData : IDisposable
	{
        /// <summary>
        /// Number of samples the current projection places behind the aircraft; it becomes
        /// PaddingSampleCount and BackwardPaddingSampleCount.
        /// </summary>
        public static int DefaultPaddingSampleCount = 20;
		/// <summary>
		/// Subtracted from the aircraft altitude to form the current projection's WarningThreshold.
		/// </summary>
		public static Altitude AltitudeBufferWarn   = Altitude.FromFeet(500);
		/// <summary>
		/// Subtracted from the aircraft altitude for InformThreshold, and from a starting altitude
		/// to form the first sample's SafeElevation in both providers.
		/// </summary>
		public static Altitude AltitudeBufferInform = Altitude.FromFeet(1000);

		/// <summary>
		/// Sample count of both shared instances; it lies inside the constructor's 16 to 1024
		/// clamp, so it is kept as is.
		/// </summary>
		public const int LowResolutionSampleCount = 200;

		public static int DefaultMinutesPerFuelStop = 30;



		#region RouteData implementations/types



		/// <summary>
		/// Supplies the stream of subsamples that ElevationData folds into SampleCount samples,
		/// SubSampleInterval subsamples per sample, so SubSampleCount is SampleCount times
		/// SubSampleInterval.
		/// </summary>
		public interface IRouteSamplesProvider
		{
			IEnumerable<RouteSample> GetSamples(Waypoint endWP);
			bool                     IsDirty               { get; }
			Coordinate               StartLocation         { get; }
			RouteSample              CurrentSample         { get; }
			int                      SampleCount           { get; }
			int                      SubSampleInterval     { get; }
			int                      SubSampleCount        { get; }
			Altitude                 StartingAltitude      { get; }
			Distance                 SubSampleSpacing      { get; }
		}


		public enum RouteType
		{
			CurrentProjection,
			FlightPlan,
		}



		/// <summary>
		/// One instance per RouteType, created by the static constructor; GetExisting only searches
		/// this list and nothing here adds to it afterwards.
		/// </summary>
		static List<RouteData> s_DataSets = new List<RouteData>();

		static RouteData()
		{
			s_DataSets.Add( new RouteData_CurrentProjection(LowResolutionSampleCount) );
			s_DataSets.Add( new RouteData_FlightPlan       (LowResolutionSampleCount) );
		}

		public readonly RouteType Type;
		public readonly int       SampleCount;
		public readonly ElevationData Elevations;
		public readonly AirspaceQuery    Airspaces;
		public readonly ObstructionQuery Obstructions;
		public Altitude MaxElevation; // Note: MaxElevation is volatile in RouteData_CurrentProjection, so it can't be cache here
		public Altitude MinElevation; // Note: MinElevation is volatile in RouteData_CurrentProjection, so it can't be cache here

		public abstract IRouteSamplesProvider RoutePoints { get; }

		public abstract void GetElevationThresholds(int sampleNumber, out Altitude criticalElevation, out Altitude warningElevation);

		/// <summary>
		/// A sample count of zero makes the lookup match on type alone.
		/// </summary>
		public static RouteData GetExisting(RouteType type)
		{
			return GetExisting(type, sampleCount: 0);
		}

		/// <summary>
		/// Returns the first instance of the requested type whose SampleCount matches, or any of
		/// that type when sampleCount is zero; logs and returns null when none matches.
		/// </summary>
		public static RouteData GetExisting(RouteType type, int sampleCount)
		{
			foreach (var data in s_DataSets)
			{
				if (data.Type != type) continue;

				if (sampleCount == 0 || sampleCount == data.SampleCount)
					 return data;
			}

			Log.Error("RouteData.GetExisting() - failed to find existing data set!: {0}, {1}", type, sampleCount);
			return null;
		}

		Distance _distanceCovered;

		/// <summary>
		/// Setting this recomputes SampleSpacing over SampleCount - 1 gaps between samples, e.g. 25
		/// NM over 200 samples gives 25/199 NM, about 0.126 NM each; the constructor's minimum of
		/// 16 samples keeps the divisor positive.
		/// </summary>
		public Distance DistanceCovered
		{
			get { return _distanceCovered; }
			set
			{
				_distanceCovered = value;
				SampleSpacing = Distance.FromFeet(_distanceCovered.FeetDouble / (SampleCount - 1));
			}
		}
		public Distance SampleSpacing { get; private set; }

		public readonly bool AreThresholdsVariable;

		/// <summary>
		/// SampleCount must be clamped before ElevationData is built, because ElevationData sizes
		/// its MaxElevations array from it.
		/// </summary>
		protected RouteData(RouteType type, int sampleCount)
		{
			Type        = type;
			SampleCount = MathUtil.Clamp(sampleCount, 16, 1024);

			// Only the flight plan has per-sample thresholds; ElevationData reads this to decide
			// whether thresholds follow each sample's safe elevation.
			AreThresholdsVariable = (type == RouteType.FlightPlan);

			Elevations = new ElevationData(this, true);
			Airspaces  = new AirspaceQuery();
			Obstructions = new ObstructionQuery();
		}

		/// <summary>
		/// Only forwards to OnDisposed; the flight plan override unhooks its route event.
		/// </summary>
		public void Dispose()
		{
			OnDisposed();
		}

		protected virtual void OnDisposed() {}

		/// <summary>
		/// Starts true, is set by DetermineIsDirty or by route events, and is cleared after
		/// OnUpdate returns without throwing, whatever its result.
		/// </summary>
		public bool IsDirty     = true;
		Time _lastUpdateTime = Time.MinimumValue;

		/// <summary>
		/// Runs Update only when maxUpdateInterval has passed since the last completed update;
		/// _lastUpdateTime starts at Time.MinimumValue and only moves forward when an update
		/// completes.
		/// </summary>
		public void EnsureUpdatedRecently(Time maxUpdateInterval)
		{
			if (Time.ApplicationTime - _lastUpdateTime >= maxUpdateInterval)
				Update();
		}

		public bool Update()
		{
			return Update(forced: false);
		}

		/// <summary>
		/// A forced update skips DetermineIsDirty and the dirty check; exceptions are logged
		/// through the limited logger and reported as false, leaving IsDirty and _lastUpdateTime
		/// unchanged so a later call retries.
		/// </summary>
		public bool Update(bool forced)
		{
			try
			{
				if (forced == false)
				{
					DetermineIsDirty();
					if (IsDirty == false)
						return true;
				}

				var result = OnUpdate();

				IsDirty = false;
				_lastUpdateTime = Time.ApplicationTime;

				return result;
			}
			catch (Exception e)
			{
				Log.ErrorLimited("RouteData.Update() - failed with exception: {0}", e);
				return false;
			}
		}

		/// <summary>
		/// The base version changes nothing, so IsDirty stays as the event handlers left it; the
		/// current projection overrides it to mark every update dirty.
		/// </summary>
		protected virtual void DetermineIsDirty() {}
		protected abstract bool OnUpdate();

		/// <summary>
		/// Shared update path: elevations come first because UpdateMaxElevations returns the end
		/// location for the queries, and both queries must be reset first because each Query call
		/// appends to the results.
		/// </summary>
		protected bool _Update(IRouteSamplesProvider routePoints, short[] safeElevations, WaypointList route)
		{
			// The flight plan passes its route so sampling stops at the last waypoint; the
			// projection passes null, giving a null endWP.
			var endWP = (route == null) ? null : route.LastWaypoint;
			var currentLocation = Elevations.UpdateMaxElevations(routePoints, safeElevations, route, endWP);

			// These only widen the extents, so each subclass seeds MinElevation and MaxElevation
			// before calling here.
			if (Elevations.MinElevation < MinElevation) MinElevation = Elevations.MinElevation;
			if (Elevations.MaxElevation > MaxElevation) MaxElevation = Elevations.MaxElevation;

			

			Airspaces   .ResetQuery();
			Obstructions.ResetQuery();

			// Each subclass decides how the span is split into lines; the projection queries one
			// line, the flight plan one per route line.
			_QueryForObstructionsAndAirspaces(routePoints.StartLocation, currentLocation);

			// Moves the per-layer results into List, so List is only complete after every line has
			// been queried.
			Airspaces.OnFullQueryCompleted();

			// special exception for TFR Stadium entries that came from the DB without
			// a definition, so we are applying the resulting default "guess" now
			// (yea, it is kind of messy right here)
			foreach (var airspace in Airspaces.List)
			{
				// Only the stadium TFR layer gets this default, and only when its high altitude
				// type is None.
				if (airspace.LayerType != Map.VectorLayer.Type.TFRStadium) continue;

				var tfr = (airspace.Airspace as Airspace);
				if (tfr.HighAltitudeType == Airspace.AltitudeType.None)
				{
					tfr.HighAltitudeType = Airspace.AltitudeType.SpecifiedInFeetAGL;
					tfr.HighAltitude     = Altitude.FromFeet(3000);
				}
			}

			return true;
		}

		protected abstract void _QueryForObstructionsAndAirspaces(Coordinate projectionStart, Coordinate projectionEnd);


		protected void _QueryLineForObstructionsAndAirspaces(Coordinate lineStart, Coordinate lineEnd, IntegerFloats.Scalar10 normalizedStartDistance, IntegerFloats.Scalar10 normalizedDistanceSpan)
		{
			// Same padding is handed to the obstruction query so its distance check matches the
			// search corridor.
			var queryPadding = Coordinate1.FromBaseUnits(15360); // 1.5 NM
			// One calculator per line, shared by both queries; QueryBeyondEndpoints lets shapes
			// past either end of the segment be found too.
			var dfl = new MathUtil.DistanceFromLineCalculator(lineStart, lineEnd, queryPadding, true);
			dfl.QueryBeyondEndpoints = true;

			Airspaces   .Query(dfl,                   normalizedStartDistance, normalizedDistanceSpan);
			Obstructions.Query(dfl, queryPadding,     normalizedStartDistance, normalizedDistanceSpan);
		}


		/// <summary>
		/// Collects airspaces crossed by the route, with their entry and exit positions; Query
		/// groups entries per layer in SortedAirspaces, and List only receives them when
		/// OnFullQueryCompleted copies them in layer order.
		/// </summary>
		public class AirspaceQuery
		{
			public Time      QueryTime { get; private set; }
			public List<AirspaceEntry> List = new List<AirspaceEntry>();
			/// <summary>
			/// Highest MSL top among stored entries whose top is given in feet, ignoring
			/// Altitude.MaximumAltitude; ResetQuery sets it back to the minimum.
			/// </summary>
			public Altitude  MaxAirspaceElevation;

			// sync object for updating AND RENDERING!!!! - anytime this object's container is modified, this lock must be used
			public readonly object Lock = new object();

			static iBrush TFRInactiveBrush = iBrush.Create(iColors.Yellow_Dark);

			/// <summary>
			/// List is cleared under Lock because rendering reads it; SortedAirspaces and
			/// MaxAirspaceElevation are reset after the lock is released.
			/// </summary>
			public void ResetQuery()
			{
				lorriRo.Lock.Execute(Lock, "RouteData.ResetQuery", ()=>
				{
					List.Clear();
				}, 300);
				SortedAirspaces.Clear();
				MaxAirspaceElevation = Altitude.MinimumAltitude;
			}

			public SortedList<Map.VectorLayer.Type, List<AirspaceEntry>> SortedAirspaces = new SortedList<Map.VectorLayer.Type, List<AirspaceEntry>>();

			/// <summary>
			/// SortedList keeps its keys ordered, so List ends up grouped by layer type in the
			/// enum's ordering; entries from every line queried since ResetQuery are appended
			/// together here.
			/// </summary>
			public void OnFullQueryCompleted()
			{
				if (SortedAirspaces.Count > 0)
				{
					lorriRo.Lock.Execute(Lock, "RouteData.OnFullQueryCompleted", ()=>
					{
						foreach (var collection in SortedAirspaces.Values)
							List.AddRange(collection);
					}, 300);
				}
			}

			/// <summary>
			/// Crossing positions of the current shape, keyed by their raw units so that Values
			/// come back sorted along the line; cleared for each shape.
			/// </summary>
			SortedList<int, IntegerFloats.Scalar10> _intersectionDistances = new SortedList<int, IntegerFloats.Scalar10>();
			/// <summary>
			/// For every airspace layer result, finds polygon edges that cross the padded line,
			/// records the crossing positions and turns them into entry and exit pairs through
			/// _ProcessIntersections.
			/// </summary>
			public void Query(MathUtil.DistanceFromLineCalculator dfl, IntegerFloats.Scalar10 normalizedStartDistance, IntegerFloats.Scalar10 normalizedDistanceSpan)
			{
				var resultSets = MetaDataResult.ListSet.GetMetaData(dfl, Map.VectorLayer.AirspaceLayers);
				int numberRejected = 0;
				int numberPoints = 0;

				foreach (var resultList in resultSets.ResultsSet)
				{
					// Empty layers are skipped, and so is a whole layer list when its first shape
					// reports IsNormal.
					if (resultList.Count == 0) continue;
					if (resultList.Results[0].Shape.IsNormal) continue;

					foreach (var result in resultList.Results)
					{
						var geoShape = result.Shape;

						var airspace = geoShape as GeoShape.IAirspace;
						// Shapes that do not implement GeoShape.IAirspace are ignored.
						if (airspace == null) continue;

						// remove inactive TFRs
						var tfr = airspace as Airspace.TFR;
						if (tfr != null)
						{
							if (tfr.IsActiveNow == false)
								continue; // we want to skip inactive ones from routeData - we don't want them showing up in the project panels
						}

						// now let's find any airspace boundary points which interesect the dfl
						bool   isPointWithinLine = false;
						bool   isAnyPointOnLine  = false;
						_intersectionDistances.Clear();

						foreach (var part in geoShape.Parts)
						{
							var pts = part.Points;
							int numPts = pts.Length;

							// Starting from the last vertex closes the ring, so the first edge
							// tested runs from the last point back to the first.
							Coordinate prevPoint = pts[numPts-1];
							// Seeds isPointWithinLine with the closing vertex so the first point's
							// test compares against it.
							dfl.IsLineIntersection(prevPoint, ref isPointWithinLine); // initialize isPointWithinLine

							foreach (var point in pts)
							{
								numberPoints++;

								if (dfl.IsLineIntersection(point, ref isPointWithinLine))
								{
									isAnyPointOnLine = true;
									// Each crossing adds one sorted position; a convex shape
									// crossed straight through gives one entry and one exit.
									_CalculateAndAddIntersection(dfl, point, prevPoint);
								}

								prevPoint = point;
							}
						}

						// Shapes with no crossing are only counted as rejected and produce no
						// entry.
						if ( isAnyPointOnLine )
						{
							// now let's investigate how these intersections map to our list of normalized point distances
							_ProcessIntersections(airspace, resultList, normalizedStartDistance, normalizedDistanceSpan);
						}
						else
						{
							numberRejected++;
						}
					}
				}

				DebugTimer.SetEventResult("AirspaceCount", List.Count);
			}

			/// <summary>
			/// Finds where the edge from prevPoint to point meets the line and stores that
			/// normalized position; equal keys are bumped by one so both crossings survive, e.g.
			/// two at 512 get keys 512 and 513 while both stored values stay 512.
			/// </summary>
			void _CalculateAndAddIntersection(MathUtil.DistanceFromLineCalculator dfl, Coordinate point, Coordinate prevPoint)
			{
				IntegerFloats.Scalar10 distanceNotUsed;
				var  normalizedDistance = dfl.FindIntersectionWithLineSegment(prevPoint, point, out distanceNotUsed); // where on the line is the intersection?

				var key = normalizedDistance._Units;

				while( _intersectionDistances.ContainsKey(key) ) key++; // simple collision avoidance
				_intersectionDistances.Add(key, normalizedDistance);
			}

			/// <summary>
			/// Builds an AirspaceEntry from the sorted crossings, pairs them as entry and exit
			/// positions, maps them into route positions and files the entry under its layer when
			/// any pair remains.
			/// </summary>
			void _ProcessIntersections(GeoShape.IAirspace airspace, MetaDataResult.List resultList, IntegerFloats.Scalar10 normalizedStartDistance, IntegerFloats.Scalar10 normalizedDistanceSpan)
			{
				var entry = new AirspaceEntry(airspace, resultList.Layer.LayerType);

				var sectorLayer = resultList.Layer as lorriRo.MapLayers.LineShapeSectorLayer;
				// Sector layers supply their washed-out brush and hide entries whose DrawMode is
				// zero; other layers get dark blue and stay visible.
				entry.Brush     = (sectorLayer != null) ? sectorLayer.WashedOutBrush : iBrushes.Blue_Darker;
				entry.IsVisible = (sectorLayer == null) || (sectorLayer.DrawMode != 0);

				if (resultList.Layer.LayerType == Map.VectorLayer.Type.TFRs)
				{
					var tfr = airspace as Airspace.TFR;
					if (tfr != null && tfr.IsActiveNow == false)
						entry.Brush = TFRInactiveBrush;
				}

				// Crossings should pair up; with an odd count a single crossing drops the shape,
				// otherwise middle crossings are removed until the first and last remain, e.g.
				// 100, 400, 700 becomes the single pair 100 to 700.
				if (_intersectionDistances.Count % 2 != 0)
				{
					Log.Warn("VerticalProfile.AirspaceData.QueryAirspaces() - found odd number of intersections.  This should not be possible: {0}, {1}", _intersectionDistances.Count, airspace);
					if (_intersectionDistances.Count == 1) return;

					while (_intersectionDistances.Count > 2)
						_intersectionDistances.RemoveAt(1);
				}

				// With sorted positions, consecutive values form pairs, e.g. 100, 300, 600, 900
				// gives (100, 300) and (600, 900).
				var pairCount = _intersectionDistances.Count / 2;
				entry.Intersections = new List<AirspaceEntry.IntersectionDistancePair>(pairCount);

				var distances     = _intersectionDistances.Values;
				int distanceIndex = 0;
				for (int pairNumber=0; pairNumber < pairCount; ++pairNumber)
				{
					var pair = new AirspaceEntry.IntersectionDistancePair()
						{
						NormalizedEntryDistance = distances[distanceIndex++],
						NormalizedExitDistance  = distances[distanceIndex++],
						};

					// A pair entering past 1024 starts beyond the end of this line; because
					// positions are sorted, every later pair does too, so the loop stops.
					if (pair.NormalizedEntryDistance._Units > 1024) break;

					// A span of 1024 means this line is the whole profile, so positions are kept
					// as found; otherwise TransformDistances maps them into the route and may
					// reject the pair.
					if (normalizedDistanceSpan._Units == 1024 || pair.TransformDistances(normalizedStartDistance, normalizedDistanceSpan))
						entry.Intersections.Add(pair);
				}

				// Entries with no surviving pair are dropped and do not affect
				// MaxAirspaceElevation.
				if (entry.Intersections.Count > 0)
				{
					// Tested as a bit flag, so any altitude type carrying the SpecifiedInFeet bit,
					// including AGL, contributes its MaxMSL.
					if ((entry.HighAltitudeType & Airspace.AltitudeType.SpecifiedInFeet) != 0)
					{
						var maxMSL = entry.MaxMSL;
						if (maxMSL > MaxAirspaceElevation && maxMSL != Altitude.MaximumAltitude)
							MaxAirspaceElevation = maxMSL;
					}

					List<AirspaceEntry> layerEntries;
					// Each layer's list is created the first time that layer has an entry.
					if (SortedAirspaces.TryGetValue(entry.LayerType, out layerEntries) == false)
					{
						layerEntries = new List<AirspaceEntry>(8);
						SortedAirspaces.Add(entry.LayerType, layerEntries);
					}
					layerEntries.Add(entry);
				}
			}

			/// <summary>
			/// One airspace crossed by the route: the shape, its layer and derived AirspaceType,
			/// the brush and visibility used for drawing, and the normalized entry and exit
			/// positions.
			/// </summary>
			public class AirspaceEntry : IEquivalence
			{
				public readonly GeoShape.IAirspace   Airspace;
				public readonly Map.VectorLayer.Type LayerType;
				public readonly AirspaceType         AirspaceType;
				internal        iBrush               Brush;
				public          bool                 IsVisible;
				public          List<IntersectionDistancePair> Intersections;
				public          int                  FirstIntersectionIndex;

				/// <summary>
				/// Assumes at least one pair, which holds for every entry _ProcessIntersections
				/// stores in SortedAirspaces.
				/// </summary>
				public IntersectionDistancePair FirstIntersection { get { return Intersections[0]; } }

				public struct IntersectionDistancePair
				{
					public IntegerFloats.Scalar10 NormalizedEntryDistance;
					public IntegerFloats.Scalar10 NormalizedExitDistance;

					public override string ToString()
					{
						return "(" + NormalizedEntryDistance + " => " + NormalizedExitDistance + ")";
					}

					/// <summary>
					/// Drops a pair lying wholly before the line, clamps both ends to -64..1088 so
					/// no more than a sixteenth of the line hangs over either end, then maps each
					/// position p to start + p*span/1024, e.g. start 256, span 512, p 512 gives 256
					/// + 256 = 512.
					/// </summary>
					public bool TransformDistances(IntegerFloats.Scalar10 normalizedStartDistance, IntegerFloats.Scalar10 normalizedDistanceSpan)
					{
						if (NormalizedEntryDistance._Units < -64 && NormalizedExitDistance._Units < 0) return false;

						NormalizedEntryDistance._Units = MathUtil.Clamp(NormalizedEntryDistance._Units, -64, 1024 + 64);
						NormalizedExitDistance._Units  = MathUtil.Clamp(NormalizedExitDistance._Units,  -64, 1024 + 64);

						var startUnits = normalizedStartDistance._Units;
						var spanUnits  = normalizedDistanceSpan._Units;
						NormalizedEntryDistance._Units = startUnits + ((NormalizedEntryDistance._Units * spanUnits) >> 10);
						NormalizedExitDistance._Units  = startUnits + ((NormalizedExitDistance ._Units * spanUnits) >> 10);

						return true;
					}
				}

				public Airspace.AltitudeType LowAltitudeType  { get { return Airspace   .LowAltitudeType;  } }
				public Altitude              LowAltitude      { get { return Airspace   .LowAltitude;      } }
				/// <summary>
				/// Ground elevation at the airspace's box centre; stays Null unless the low or high
				/// bound is given in feet AGL.
				/// </summary>
				public Altitude              AglElevationBasis = Altitude.Null;


				/// <summary>
				/// Bounds not given in feet AGL are returned as stored; AGL bounds add the ground
				/// basis, e.g. a basis of 1200 ft and 3000 ft AGL gives 4200 ft MSL.
				/// </summary>
				public Altitude MinMSL
				{
					get
					{
						if (LowAltitudeType != lorriRo.Airspace.AltitudeType.SpecifiedInFeetAGL) return LowAltitude;
						return AglElevationBasis + LowAltitude;
					}
				}

				public Airspace.AltitudeType HighAltitudeType { get { return Airspace   .HighAltitudeType; } }
				public Altitude              HighAltitude     { get { return Airspace   .HighAltitude;     } }
				/// <summary>
				/// Same rule as MinMSL applied to the high bound; this is the value compared
				/// against MaxAirspaceElevation.
				/// </summary>
				public Altitude              MaxMSL
				{
					get
					{
						if (HighAltitudeType != lorriRo.Airspace.AltitudeType.SpecifiedInFeetAGL) return HighAltitude;
						return AglElevationBasis + HighAltitude;
					}
				}


				/// <summary>
				/// For airspaces with an AGL bound, computes the bounding box when missing and
				/// samples the terrain once at its centre, the halved sums of the min and max
				/// latitude and longitude base units, so one ground height serves the whole
				/// airspace.
				/// </summary>
				public AirspaceEntry(GeoShape.IAirspace airspace, Map.VectorLayer.Type layerType)
				{
					Airspace    = airspace;
					LayerType   = layerType;
					AirspaceType= _GetAirspaceTypeFromLayerType(layerType);

					if (airspace.LowAltitudeType  == lorriRo.Airspace.AltitudeType.SpecifiedInFeetAGL ||
						airspace.HighAltitudeType == lorriRo.Airspace.AltitudeType.SpecifiedInFeetAGL)
					{
						if (airspace.Box.IsNull) airspace.CalcMBR();

						var box = airspace.Box;
						var latBasis = Coordinate1 .FromBaseUnits((box.MinCoordinate.Latitude .BaseUnits + box.MaxCoordinate.Latitude .BaseUnits) >> 1);
						var lonBasis = Coordinate1 .FromBaseUnits((box.MinCoordinate.Longitude.BaseUnits + box.MaxCoordinate.Longitude.BaseUnits) >> 1);
						var midCoord = new Coordinate(latBasis, lonBasis);

						AglElevationBasis = lorriRo.Elevations.ElevationService.Instance.GetElevation(0, false, midCoord);
					}
				}

				/// <summary>
				/// Reads FirstIntersection, so it relies on the entry having at least one pair.
				/// </summary>
				public override string ToString()
				{
					var name = !string.IsNullOrEmpty(Airspace.Name) ? "'" + Airspace.Name + "'" : "";
					var desc = "Airspace<" + LayerType + ">" + name + "(" + FirstIntersection.NormalizedEntryDistance + " -> " + FirstIntersection.NormalizedExitDistance + ")" +
							   "[" + _GetAltitudeString(LowAltitude, LowAltitudeType) + " -> " + _GetAltitudeString(HighAltitude, HighAltitudeType) +"]";

					if (Intersections != null)  desc += "(#Intersections = " + Intersections.Count + ")";

					return desc;
				}

				public string GetDescriptionText()
				{
					return ToString();
				}

				/// <summary>
				/// Feet values print as numbers, with an AGL suffix for the AGL type; any type
				/// without the SpecifiedInFeet bit prints its enum name.
				/// </summary>
				string _GetAltitudeString(Altitude altitude, Airspace.AltitudeType type)
				{
					if ((type & lorriRo.Airspace.AltitudeType.SpecifiedInFeet) != 0)
					{
						if (type == lorriRo.Airspace.AltitudeType.SpecifiedInFeetAGL)  return altitude.ToString() + "(AGL)";
						return altitude.ToString();
					}

					return type.ToString();
				}

				/// <summary>
				/// Both TFR layers map to TFR and both MET layers to AirSigmet; any layer not
				/// listed becomes OtherSUA.
				/// </summary>
				AirspaceType _GetAirspaceTypeFromLayerType(Map.VectorLayer.Type layerType)
				{
					switch (layerType)
						{
						case Map.VectorLayer.Type.Class_B              : return AirspaceType.ClassB;
						case Map.VectorLayer.Type.Class_C              : return AirspaceType.ClassC;
						case Map.VectorLayer.Type.Class_D              : return AirspaceType.ClassD;
						case Map.VectorLayer.Type.MOA                  : return AirspaceType.MOA;
						case Map.VectorLayer.Type.Restricted           : return AirspaceType.Restricted;
						case Map.VectorLayer.Type.TFRs                 : return AirspaceType.TFR;
						case Map.VectorLayer.Type.TFRStadium           : return AirspaceType.TFR;
						case Map.VectorLayer.Type.MET                  : return AirspaceType.AirSigmet;
						case Map.VectorLayer.Type.AdsbMET              : return AirspaceType.AirSigmet;
						}
						return AirspaceType.OtherSUA;
				}

				/// <summary>
				/// Two entries are equivalent when their airspace shapes are, whatever their
				/// intersections or brush; a non-entry is never equivalent.
				/// </summary>
				bool IEquivalence.IsEquivalentTo(IEquivalence otherItem)
				{
					var entry = otherItem as AirspaceEntry;
					if (entry == null) return false;

					return Airspace.IsEquivalentTo( entry.Airspace );
				}
			}
		}


		/// <summary>
		/// Per-sample terrain maxima in feet for one RouteData, one short per sample, plus the
		/// extremes of the last pass; the elevation map is fetched on first use and then cached.
		/// </summary>
		public class ElevationData
		{
			public readonly    RouteData        Data;
			public             Altitude         MaxElevation;
			public             Altitude         MinElevation;
			public readonly    bool             UseFilteredElevations;
			public readonly    short[]          MaxElevations;

			protected lorriRo.Elevations.ElevationMap _elevationMap;

			public ElevationData(RouteData data, bool useFilteredElevations)
			{
				Data                  = data;
				MaxElevations         = new short[data.SampleCount];
				UseFilteredElevations = useFilteredElevations;

				_elevationMap = null;
			}

			/// <summary>
			/// Walks the provider's subsamples, emits one terrain maximum per sample into
			/// MaxElevations and, when given, a safe elevation per sample into safeElevations,
			/// records per-leg terrain extremes on the route's waypoints, and returns the location
			/// of the provider's current sample as the end of the projection.
			/// </summary>
			public Coordinate UpdateMaxElevations
							  ( IRouteSamplesProvider routePoints
							  , short[]               safeElevations
							  , WaypointList          route
							  , Waypoint              endWP
							  )
			{
				bool          processSafeElevations = (safeElevations != null);
				Altitude      initialAltitude = routePoints.StartingAltitude;
				int           subSampleInterval = routePoints.SubSampleInterval;
				var           maxElevations = MaxElevations;
				Altitude      maxElevation  = Altitude.MinimumAltitude;
				Altitude      minElevation  = Altitude.MaximumAltitude;
				Altitude      elevation;
				Altitude      safeElevation = Altitude.Zero;
				int           sampleCount = this.Data.SampleCount;

				// The map is requested only while none is cached; if it is still unavailable the
				// arrays and extremes keep their previous contents.
				if (_elevationMap == null)
				{
					_elevationMap = lorriRo.Elevations.ElevationService.Instance.GetOrCreateMap(0, this.UseFilteredElevations);
				}
				if (_elevationMap == null)
				{
					return routePoints.StartLocation; // can't process this route yet - waiting for elevation map(s) to load.
				}

				// The whole walk holds the map's DataLock, which is why the loop uses the _NoLock
				// elevation getter.
				lorriRo.Lock.Execute(_elevationMap.DataLock, "RouteData.UpdateMaxElev", ()=>
					{
						Altitude critThreshold; 
						Altitude warnThreshold; 

						Data.GetElevationThresholds(0, out critThreshold, out warnThreshold);

						// Gap between critical and warning thresholds, kept so per-sample
						// thresholds derived from a safe elevation keep the same spacing.
						Altitude buffThreshold = critThreshold - warnThreshold;
						var      updateThresholds = Data.AreThresholdsVariable;

						int      elevIndex     = -1;
						int      skipRemaining = subSampleInterval; // always do the first point
						int      sampleNumber  = 0;
						Altitude subSampleElevationMax = Altitude.MinimumAltitude;
						Altitude subSampleSafeElevationMax = Altitude.MaximumAltitude;
						Altitude subSampleSafeElevationMaxDiff = Altitude.MinimumAltitude;
						Coordinate location        = Coordinate.Null;
						// blockMinimumAltitude gathers the highest emitted elevation of the
						// current waypoint leg and maxPrevRouteElevation the lowest; both are
						// written to the leg's waypoint and reset at each boundary.
						Altitude blockMinimumAltitude     = Altitude.MinimumAltitude;
						Altitude    prevRouteElevation    = Altitude.MinimumAltitude;
						Altitude    maxPrevRouteElevation = Altitude.MaximumAltitude;
						// Waypoint bookkeeping only runs with a route, so the projection, which
						// passes null, skips it.
						Waypoint    prevWP = (route == null) ? null : route[0];
						int         totalSampleCount = 0;
						foreach (var rs in routePoints.GetSamples(endWP))
						{
							totalSampleCount++;

							location     = rs.Location;
							safeElevation= rs.SafeElevation;

							if (prevWP != null)
							{
								// A boundary sample closes the previous leg; a leg that emitted no
								// elevation falls back to the previous leg's value, and if that is
								// still the minimum marker both extremes take this sample's safe
								// elevation.
								if (rs.MoveToNextWaypoint)
								{
									if (blockMinimumAltitude.Feet == Altitude.MinimumAltitude.Feet)
									{
										blockMinimumAltitude = prevRouteElevation;
									}
									prevWP.MaxElevationToNextWaypoint = blockMinimumAltitude;
									prevRouteElevation                = blockMinimumAltitude; // we have no valid prev route elevation associated with next blockMinimumAltitude yet
									blockMinimumAltitude              = Altitude.MinimumAltitude;
									prevWP.MinElevationToNextWaypoint = maxPrevRouteElevation;
									maxPrevRouteElevation             = Altitude.MaximumAltitude;

									if (prevWP.MaxElevationToNextWaypoint.Feet == Altitude.MinimumAltitude.Feet)
									{
										prevWP.MaxElevationToNextWaypoint = safeElevation;
										prevWP.MinElevationToNextWaypoint = safeElevation;
									}

									// we have to match two waypoints together who have exactly the same shortName and location, but different altitude in MSL
									var next = prevWP.NextRealWaypoint;
									// Only one duplicate following the waypoint receives the
									// copied extremes before moving on.
									if (next.ObjectShortName == prevWP.ObjectShortName && next.Location == prevWP.Location)
									{
										next.MaxElevationToNextWaypoint = prevWP.MaxElevationToNextWaypoint;
										next.MinElevationToNextWaypoint = prevWP.MinElevationToNextWaypoint;
										next = next.NextRealWaypoint;
									}

									prevWP = next;
								}
							}

							// With more than one subsample per sample, the terrain maximum is
							// gathered over the group and one value is emitted at its end.
							if (subSampleInterval > 1)
							{
								var subSampleElevation = _elevationMap.GetElevation_NoLock(location);

								if (subSampleElevation > subSampleElevationMax) subSampleElevationMax = subSampleElevation;
								if (processSafeElevations)
								{
									// Keeps the safe elevation of the subsample whose terrain
									// rises most above its safe elevation, considering only safe
									// elevations below the one already chosen.
									if (safeElevation < subSampleSafeElevationMax)
									{
										var safeElevationDiff = (subSampleElevation - safeElevation);
										if (safeElevationDiff > subSampleSafeElevationMaxDiff)
										{
											subSampleSafeElevationMaxDiff = safeElevationDiff;
											subSampleSafeElevationMax     = safeElevation;
										}
									}
								}

								// Emits once skipRemaining reaches zero, e.g. with an interval of
								// 4 the first three subsamples of a group continue and the fourth
								// emits the maximum of all four.
								--skipRemaining;
								++sampleNumber;
								if (skipRemaining > 0)
								{
									continue;
								}

								elevation     = subSampleElevationMax;
								safeElevation = subSampleSafeElevationMax;

								// Group accumulators go back to their starting markers so the next
								// group starts fresh.
								subSampleElevationMax           = Altitude.MinimumAltitude;
								subSampleSafeElevationMax       = Altitude.MaximumAltitude;
								subSampleSafeElevationMaxDiff   = Altitude.MinimumAltitude;
								skipRemaining   = subSampleInterval;
							}
							else
							{
								++sampleNumber;
								elevation = _elevationMap.GetElevation_NoLock(location);
							}

							++elevIndex;
							if (elevIndex >= sampleCount) break; // protect against subsample integrity issues - who knows - update in the middle of the route calc cycle!

							// Leg extremes are updated before the null check below, so they see
							// the value as read.
							if (elevation._Feet > blockMinimumAltitude._Feet) blockMinimumAltitude._Feet = elevation._Feet;
							if (elevation._Feet < maxPrevRouteElevation._Feet) maxPrevRouteElevation._Feet = elevation._Feet;

							// A null reading is logged and replaced by zero, so the arrays and
							// extremes never hold the null value.
							if (elevation.IsNull)
							{
								Log.Error("_ReadElevations() - resulted in Null Elevation!: {0}", location);
								elevation = Altitude.Zero;
							}

							// Only the flight plan moves thresholds per sample, following that
							// sample's safe elevation.
							if (updateThresholds)
							{
								critThreshold = safeElevation + buffThreshold;
								warnThreshold = safeElevation;
							}

							if ( elevation > maxElevation ) maxElevation = elevation;
							if ( elevation < minElevation ) minElevation = elevation;
							// Stored as whole feet in a short, the unit GetElevationThresholds and
							// the projection code read back.
							maxElevations[elevIndex] = elevation.FeetShort;
							if (processSafeElevations) safeElevations[elevIndex] = safeElevation.FeetShort;
						}
						// The last leg has no following boundary sample, so its extremes are
						// written once the walk ends.
						if (prevWP != null)
						{
							prevWP.MaxElevationToNextWaypoint = blockMinimumAltitude;
							prevWP.MinElevationToNextWaypoint = maxPrevRouteElevation;
						}
					}, 300);

				// Published after the lock is released; they cover only samples emitted in this
				// pass.
				MaxElevation = maxElevation;
				MinElevation = minElevation;

				// The provider updates CurrentSample as it yields, so after a full walk this is
				// the last sample's location.
				return routePoints.CurrentSample.Location;
			}
		}



		/// <summary>
		/// Collects obstructions near the route: Query searches the database along a padded line,
		/// keeps those within the corridor, keeps the tallest per position, maps positions into the
		/// route into FilteredList and then thins obstructions that sit close together.
		/// </summary>
		public class ObstructionQuery
		{
			/// <summary>
			/// Culling spacing of 8 units, 8/1024 of the profile length.
			/// </summary>
			public static IntegerFloats.Scalar10 DefaultNormalizedObstructionSpacing = new IntegerFloats.Scalar10() { _Units =  8 };

			public          List<Entry>     FilteredList   = new List<Entry>();
			public Altitude MaxObstructionElevation;

			/// <summary>
			/// Obstructions near the current line keyed by normalized position units; rebuilt on
			/// each processing pass, not by ResetQuery.
			/// </summary>
			public SortedList<int, Entry> UnfilteredList  = new SortedList<int, Entry>();

			List<Obstruction> _obstructionsFound;
			bool              _filterObstructions = true;

			/// <summary>
			/// Entries that lay past the end of an earlier line; if the same obstruction reappears
			/// on a later line, its earlier copy is removed from FilteredList.
			/// </summary>
			List<Entry>       _potentialDuplicateObstructionsToRemove = new List<Entry>();

			// sync object for updating AND RENDERING!!!! - anytime this object's container is modified, this lock must be used
			public readonly object Lock = new object();

			/// <summary>
			/// Linear scan that compares longitude base units first as a cheap filter before the
			/// full IsEqualTo comparison.
			/// </summary>
			public bool IsContainedInList(Obstruction obstr)
			{
				foreach (var entry in FilteredList)
				{
					var fileted = entry;
					if ((fileted.Obstruction.Location.Longitude.BaseUnits == obstr.Location.Longitude.BaseUnits) &&
						(obstr.IsEqualTo(fileted.Obstruction)))
					{
						return true;
					}
				}
				return false;
			}

			/// <summary>
			/// Clears the filtered results and the duplicate candidates under Lock, then resets the
			/// elevation maximum.
			/// </summary>
			public void ResetQuery()
			{
				lorriRo.Lock.Execute(Lock, "RouteData.ResetQuery", ()=>
				{
					FilteredList.Clear();
					_potentialDuplicateObstructionsToRemove.Clear();
				}, 300);
				MaxObstructionElevation = Altitude.MinimumAltitude;
			}

			/// <summary>
			/// Entries are structs, so list reads return copies; changes such as
			/// TransformDistanceFromStart are made on a local before it is added.
			/// </summary>
			public struct Entry : IEquivalence
			{
				public Obstruction               Obstruction;
				public Altitude                  MSL_Base;
				public IntegerFloats.Scalar10    NormalizedDistanceFromStart;
				public Coordinate                ClosestRoutePoint;

				public override string ToString()
				{
					return "Entry(" + NormalizedDistanceFromStart + ") = " + Obstruction;
				}

				/// <summary>
				/// Clamps the position to the line, 0..1024, then maps it into the route, e.g.
				/// start 300 and span 200 move 1024 to 500.
				/// </summary>
				public void TransformDistanceFromStart(IntegerFloats.Scalar10 normalizedStartDistance, IntegerFloats.Scalar10 normalizedDistanceSpan)
				{
					NormalizedDistanceFromStart._Units = MathUtil.Clamp(NormalizedDistanceFromStart._Units, 0, 1024);

					var startUnits = normalizedStartDistance._Units;
					var spanUnits  = normalizedDistanceSpan._Units;
					NormalizedDistanceFromStart._Units = startUnits + ((NormalizedDistanceFromStart._Units * spanUnits) >> 10);
				}

				bool IEquivalence.IsEquivalentTo(IEquivalence otherItem)
				{
					if ((otherItem is Entry) == false) return false;
					var otherEntry = (Entry)otherItem;

					return Obstruction.IsEqualTo( otherEntry.Obstruction );
				}

				// this is a non-null entry, but far away, so as to not conflict with the "default" entry
				public static readonly Entry Invalid = new Entry()
				{
					NormalizedDistanceFromStart = new IntegerFloats.Scalar10 { _Units = 0x3fffffff }, // some huge nubmer
				};
			}

			/// <summary>
			/// Fills _obstructionsFound through the database search; when it finds nothing the
			/// lists are left unchanged, otherwise processing and culling both run under Lock.
			/// </summary>
			public void Query(MathUtil.DistanceFromLineCalculator dfl, Coordinate1 queryPadding, IntegerFloats.Scalar10 normalizedStartDistance, IntegerFloats.Scalar10 normalizedDistanceSpan)
			{
				Obstruction.Database.Instance.HiRezData.Search(dfl, ref _obstructionsFound);

				if (_obstructionsFound.Count > 0)
				{
					lorriRo.Lock.Execute(Lock, "RouteData.ObstrQuery", ()=>
					{
						_ProcessObstructionsFound(dfl, normalizedStartDistance, normalizedDistanceSpan);

						if (_filterObstructions && FilteredList.Count > 0)
						{
							_CullAdjacentObstructions(DefaultNormalizedObstructionSpacing);
						}
					}, 300);
				}
			}

			/// <summary>
			/// Keeps obstructions within the corridor, resolves same-position collisions in favour
			/// of the taller, and appends them to FilteredList, mapped into route positions and
			/// with cross-line duplicates removed.
			/// </summary>
			void _ProcessObstructionsFound(MathUtil.DistanceFromLineCalculator dfl, IntegerFloats.Scalar10 normalizedStartDistance, IntegerFloats.Scalar10 normalizedDistanceSpan)
			{
				// When earlier lines already filled FilteredList, obstructions before this line's
				// start, with negative positions, are not taken.
				bool includeFirst = (FilteredList.Count > 0);
				long maxUnitsFromLine = dfl.ScaledMaxUnitsFromLine;
				double A = dfl.A;
				long C = dfl.C;

				int numberDuplicates = 0;
				int numberInclude = 0;
				int numberExclude = 0;

				UnfilteredList.Clear();
				foreach (var obstruction in _obstructionsFound)
				{
					var data = obstruction;
					// Perpendicular offset from the line equation, A times longitude minus
					// latitude plus C in base units, made absolute and compared with the
					// calculator's scaled limit.
					var distanceFromLine = (long)(A * data.Location.Longitude.BaseUnits) - data.Location.Latitude.BaseUnits + C;
					if (distanceFromLine < 0) distanceFromLine = -distanceFromLine;

					if (distanceFromLine <= maxUnitsFromLine)
					{
						Coordinate closestPoint;
						var normalizedDistance = dfl.FindNormalizedDistanceFromStartLocation(data.Location, out closestPoint);
						if (includeFirst == false || normalizedDistance._Units >= 0)
						{
							var MSL_Max  = data.MSL_Max;
							var groundElevation = lorriRo.Elevations.ElevationService.Instance.GetElevation(0, false, data.Location);
							var MSL_Base = data.MSL_Max - data.AGL_Max;

							// some of our monopoles are notoriously imprecise regarding the accuracy of the base altitude
							if (MSL_Base > groundElevation) MSL_Base = groundElevation;

							var newEntry = new Entry()
								{
								Obstruction        = data,
								NormalizedDistanceFromStart = normalizedDistance,
								ClosestRoutePoint  = closestPoint,
								MSL_Base           = MSL_Base,
								};

							// Only one entry per position unit survives; on a collision the taller
							// MSL_Max replaces the existing one.
							var distanceKey = normalizedDistance._Units;
							if (UnfilteredList.ContainsKey(distanceKey))
							{
								++numberDuplicates;
								var existingEntry = UnfilteredList[distanceKey];
								if (existingEntry.Obstruction.MSL_Max < newEntry.Obstruction.MSL_Max)
								{
									UnfilteredList.Remove(distanceKey);
									UnfilteredList.Add(distanceKey, newEntry);
								}
							}
							else
							{
								UnfilteredList.Add(distanceKey, newEntry);
							}

							++numberInclude;
						}
					}
					else
					{
						++numberExclude;
					}
				}

				// A full-span line needs no mapping, so every entry is copied in position order.
				if (normalizedDistanceSpan._Units == 1024)
				{
					FilteredList.AddRange(UnfilteredList.Values);
				}
				else
				{
					// now let's crop the obstructions so those found only within our route's x-axis bounds make it to FilteredList
					// we have to remove any adjacent duplicate obstructions that have been off screen before... which obstr are off screen?
					foreach (var obstruction in UnfilteredList.Values)
					{
						var newEntry = obstruction;
						// Entries before this line's start are dropped here as well.
						if ( newEntry.NormalizedDistanceFromStart._Units >= 0 )
						{
							// Searches the candidates newest first; on a match its copy in
							// FilteredList and the candidate itself are both removed, and the
							// search ends.
							for ( int i_off=_potentialDuplicateObstructionsToRemove.Count-1;  i_off >= 0;   --i_off)
							{
								var potentialDuplicate = _potentialDuplicateObstructionsToRemove[i_off];
								if ( potentialDuplicate.Obstruction.IsEqualTo( newEntry.Obstruction ) )
								{
									for (int i=0; i < FilteredList.Count; ++i)
									{
										var existingEntry = FilteredList[i];
										if (existingEntry.Obstruction.IsEqualTo( potentialDuplicate.Obstruction ))
										{
											FilteredList.RemoveAt(i);
											_potentialDuplicateObstructionsToRemove.RemoveAt(i_off);
											break;
										}
									}
									break;
								}
							}

							// An entry past the line's end is still added, clamped to the end by
							// the transform, and remembered so a later line can replace it.
							if (newEntry.NormalizedDistanceFromStart._Units > 1024)
							{
								_potentialDuplicateObstructionsToRemove.Add( newEntry );
							}

							newEntry.TransformDistanceFromStart(normalizedStartDistance, normalizedDistanceSpan);

							FilteredList.Add(newEntry);
						}
					}
				}

				DebugTimer.SetEventResult("ObstrInclude", numberInclude);
				DebugTimer.SetEventResult("ObstrExclude", numberExclude);
			}

			/// <summary>
			/// Thins FilteredList from its last entry back to its first, treating list order as
			/// increasing position: an entry farther than the spacing from prevPos2 is kept; a
			/// closer entry that is taller than prevPos1 replaces it; otherwise the closer entry is
			/// removed.
			/// </summary>
			void _CullAdjacentObstructions(IntegerFloats.Scalar10 normalizedSpacing)
			{
				var numberCulled   = 0;
				var normalizedSpacingInheli = normalizedSpacing._Units;
				int prevPos =       FilteredList.Count - 1;
				Entry    prevPos2= FilteredList[prevPos];
				Entry    prevPos1= FilteredList[prevPos];

				for ( int pos=FilteredList.Count-1;  pos >= 0;  --pos)
				{
					var thisPos = FilteredList[pos];

					if (prevPos2.NormalizedDistanceFromStart._Units - thisPos.NormalizedDistanceFromStart._Units > normalizedSpacingInheli)
					{
						prevPos2 = prevPos1;
						prevPos1 = thisPos;
						prevPos  = pos;
					}
					else if (thisPos.Obstruction.MSL_Max._Feet > prevPos1.Obstruction.MSL_Max._Feet)
					{
						// Removing at prevPos, which lies after pos, leaves pos and the earlier
						// entries where they were.
						if (prevPos >= 0 && prevPos < FilteredList.Count)
						{
							++numberCulled;
							FilteredList.RemoveAt(prevPos);
						}
						prevPos1 = thisPos;
						prevPos  = pos;
					}
					else if (prevPos != pos)
					{
						// Removing at pos shifts the later entry at prevPos down one place, hence
						// the decrement.
						FilteredList.RemoveAt(pos);
						--prevPos;
						++numberCulled;
					}
				}
			}
		}

		/// <summary>
		/// One point on a route with its distance from the start and the safe elevation expected
		/// there, kept as a short count of feet.
		/// </summary>
		public struct RouteSample
		{
			public Coordinate  Location;
			public Distance    DistanceFromStart;
			short       _safeElevFt;
			/// <summary>
			/// Set on the sample where ElevationData closes the previous waypoint's leg and moves
			/// to the next waypoint.
			/// </summary>
			public bool        MoveToNextWaypoint;

			public Altitude SafeElevation
			{
				get { return Altitude.FromFeet(_safeElevFt); }
				set { _safeElevFt = (short)value.Feet; }
			}

			public override string ToString()
			{
				return "RS["  + SafeElevation + ", " + DistanceFromStart + ", " + Location + ", " + MoveToNextWaypoint + "]";
			}
		}

		#region RouteData_CurrentProjection


		/// <summary>
		/// Projects a straight line along the aircraft's course, starting PaddingSampleCount
		/// samples behind it and covering the zoom-selected distance, with thresholds set just
		/// below the aircraft altitude.
		/// </summary>
		public class RouteData_CurrentProjection : RouteData
		{
			/// <summary>
			/// Yields evenly spaced subsamples by adding a fixed coordinate increment, adjusting
			/// the latitude step as the cosine of latitude changes.
			/// </summary>
			public class PointProvider : IRouteSamplesProvider
			{
				Coordinate   _lastStartLocation;
				Coordinate   _lastIncrement;
				Altitude     _lastStartingAltitude;
				RouteSample  _currentSample;

				Coordinate   _increment;
				Altitude     _safeAltitude;

				/// <summary>
				/// Returns whether any compared input changed and stores that result in IsDirty.
				/// </summary>
				public bool Initialize( Coordinate startLocation
									  , int        sampleCount
									  , int        subSampleInterval
									  , Coordinate increment
									  , Altitude   startingAltitude
									  , Distance   subSampleSpacing
									  , Speed      speed
									  , Angle      course
									  )
				{
					IsDirty = _Initialize(startLocation, sampleCount, subSampleInterval, increment, startingAltitude, subSampleSpacing, speed, course);
					return IsDirty;
				}

				Time _timeOfLastEnumeration          = Time.FromMilliseconds(-100000);
				public static Time MinimumTimeBeforeDirty             = Time.FromMilliseconds(1200);

				public bool   IsDirty { get; private set; }

				public Coordinate StartLocation      { get; private set; }
				public RouteSample  CurrentSample    { get { return _currentSample; } }
				public int    SampleCount            { get; private set; }
				public int    SubSampleCount         { get; private set; }

				public int    BackwardPaddingSampleCount = 30;
				public int    SubSampleInterval      { get; private set; }
				public Altitude StartingAltitude     { get; private set; }

				public Distance SubSampleSpacing     { get; private set; }
				/// <summary>
				/// Time per subsample: nautical miles over knots gives hours, times 60 gives
				/// minutes, scaled by 2^14 and rounded, e.g. 0.01 NM at 120 kt is 0.005 min, stored
				/// as about 82.
				/// </summary>
				public int    MinutesPerSubSample_S14;

				int _lastSampleCount          = -1;
				int _lastSubSampleInterval    = -1;

				public PointProvider()
				{
					IsDirty = true;
				}


				bool _Initialize( Coordinate startLocation
								, int        sampleCount
								, int        subSampleInterval
								, Coordinate increment
								, Altitude   startingAltitude
								, Distance   subSampleSpacing
								, Speed      speed
								, Angle      course
								)
				{
					// Nothing is rebuilt when the provider is clean and start, altitude, counts
					// and increment all match the last call.
					if (   IsDirty == false
					    && startLocation             .Latitude .BaseUnits == _lastStartLocation  .Latitude .BaseUnits
					    && startLocation             .Longitude.BaseUnits == _lastStartLocation  .Longitude.BaseUnits
					    && startingAltitude          .Feet                == _lastStartingAltitude .Feet
					    && sampleCount                                    == _lastSampleCount
					    && subSampleInterval                              == _lastSubSampleInterval
					    && increment                 .Latitude .BaseUnits == _lastIncrement       .Latitude .BaseUnits
					    && increment                 .Longitude.BaseUnits == _lastIncrement       .Longitude.BaseUnits
					   )
					{
						return false;
					}

					_lastStartLocation     = startLocation;
					_lastStartingAltitude  = startingAltitude;
					_lastSampleCount       = sampleCount;
					_lastSubSampleInterval = subSampleInterval;
					_lastIncrement         = increment;

					StartLocation          = startLocation;
					_currentSample         = new RouteSample()
						{
						Location              = startLocation,
						SafeElevation         = startingAltitude - AltitudeBufferInform,
						DistanceFromStart     = Distance.Zero,
						};
					SampleCount            = sampleCount;
					SubSampleInterval      = subSampleInterval;
					// Total subsamples one enumeration yields, the start point included.
					SubSampleCount         = (sampleCount * subSampleInterval);

					_increment             = increment;
					StartingAltitude       = startingAltitude;
					_safeAltitude          = startingAltitude - AltitudeBufferInform;

					SubSampleSpacing       = subSampleSpacing;
					var minutesPerSubSample= (subSampleSpacing.InNauticalMiles / speed.Knots);
					MinutesPerSubSample_S14= (int) System.Math.Round(minutesPerSubSample * (60 * (1<<14)));

					return true;
				}


				/// <summary>
				/// As an iterator, the body and the IsDirty clear only run when enumeration begins;
				/// it yields the start point and then SubSampleCount - 1 further points.
				/// </summary>
				public IEnumerable<RouteSample> GetSamples(Waypoint endWP)
				{
					_timeOfLastEnumeration = Time.ApplicationTime;

					IsDirty = false;

					var  subSampleCount = SubSampleCount;
					var  increment      = _increment;
					var  distIncr       = SubSampleSpacing;
					var  totalDistance  = Distance.Zero;
					var  aircraft       = AircraftState.Current;

					_currentSample      = new RouteSample()
							{
							Location              = StartLocation,
							SafeElevation         = _safeAltitude,
							DistanceFromStart     = Distance.Zero,
							};

					// Cosine of the start latitude in the TrigMath s25 form, the baseline for the
					// latitude step adjustment below.
					var    lastCosLt_shifted = MathUtil.TrigMath.CosOf_s25(StartLocation.Latitude);

					yield return _currentSample;
					for (int subSampleNumber=1; subSampleNumber < subSampleCount; ++subSampleNumber)
					{
						_currentSample.Location += increment;
						_currentSample.DistanceFromStart += distIncr;
						yield return _currentSample;

						// Every fourth subsample, the mask being 3, the latitude step is scaled by
						// the smaller cosine over the larger, so each adjustment shrinks it, e.g.
						// a ratio of 0.99 makes the step 1% smaller.
						if ((subSampleNumber & (4-1)) == 0)
						{
							// create adjusted increment values in latitude as we get closer to the pole - don't want pixellation syndrome that was there before at all!!!!
							var cosLatitude_shifted = MathUtil.TrigMath.CosOf_s25(_currentSample.Location.Latitude);
							if (cosLatitude_shifted != lastCosLt_shifted)
							{
								var ratio = ((cosLatitude_shifted < lastCosLt_shifted) ? (double)cosLatitude_shifted/(double)lastCosLt_shifted : (double)lastCosLt_shifted/(double)cosLatitude_shifted);
								increment.Latitude.BaseUnits = (int) System.Math.Round(increment.Latitude.BaseUnits * ratio);
								lastCosLt_shifted = cosLatitude_shifted;
							}
						}
					}

					yield break;
				}
			}

			public RouteData_CurrentProjection(int sampleCount) : base(RouteType.CurrentProjection, sampleCount)
			{
			}

			public Time       TimeSpanCovered      { get; private set; }
			public Distance   DistancePerUnit;
			public Time       TimePerDistanceUnit;
			public Altitude   ClimbAmountPerSampleCount;

			public Altitude   WarningThreshold;
			public Altitude   InformThreshold;

			public int        PaddingSampleCount = DefaultPaddingSampleCount;

			Altitude          _assumedAirplaneElevation = Altitude.Null;


			/// <summary>
			/// Clamps into MinZoomIndex..MaxZoomIndex before storing, so a set never selects a
			/// level shorter than MininumProjectionDistance.
			/// </summary>
			public int         ZoomIndex
			{
				get { return _zoomIndex; }
				set
				{
					var max = MaxZoomIndex;
					if (value > max) value = max;
					if (value < MinZoomIndex) value = MinZoomIndex;

					_zoomIndex = value;
				}
			}

			/// <summary>
			/// Unclamped view of the persisted value; ProjectionDistance indexes the zoom table
			/// with it directly.
			/// </summary>
			public int _zoomIndex
			{
				get
				{
					return CurrentState.PersistentState.VPZoom;
				}
				set
				{
					CurrentState.PersistentState.VPZoom = value;
				}
			}


			public Distance[] s_ZoomLevels                = new Distance[]
				{
					Distance.FromNauticalMiles(12.5),
					Distance.FromNauticalMiles(25.0),
					Distance.FromNauticalMiles(50.0),
					Distance.FromNauticalMiles(125.0),
				};

			/// <summary>
			/// Distance covered by the projection at the current zoom level.
			/// </summary>
			public Distance ProjectionDistance                      { get { return s_ZoomLevels[_zoomIndex]; } }



			/// <summary>
			/// Moves up at most one zoom level per call, e.g. 12.5 NM is below the 20 NM minimum
			/// and becomes 25 NM.
			/// </summary>
			void _EnsureProjectDistanceIsAboveMinimum()
			{
				if (ProjectionDistance.Feet < MininumProjectionDistance.Feet && ZoomIndex < MaxZoomIndex)
					++ZoomIndex;
			}

			public static Distance   MininumProjectionDistance      = Distance.FromNauticalMiles(20);
			public int MaxZoomIndex                                 { get { return s_ZoomLevels.Length - 1;  } }
			/// <summary>
			/// First level at or above MininumProjectionDistance, index 1 (25 NM) for this table;
			/// the loop never tests the last level and falls back to MaxZoomIndex.
			/// </summary>
			public int MinZoomIndex
			{
				get
				{
					for (int lp=0; lp < MaxZoomIndex; ++lp)
					{
						var distance = s_ZoomLevels[lp];
						if (distance.Feet >= MininumProjectionDistance.Feet) return lp;
					}
					return MaxZoomIndex;
				}
			}

			/// <summary>
			/// Refreshes the aircraft state before each projection; OnUpdate does nothing and
			/// returns false while it is null.
			/// </summary>
			public static System.Action<AircraftState> AirplaneStateUpdater = null;

			PointProvider _routePoints = new PointProvider();
			public override IRouteSamplesProvider RoutePoints { get { return _routePoints; } }

			/// <summary>
			/// Every update reprojects, since the aircraft moves between calls.
			/// </summary>
			protected override void DetermineIsDirty()
			{
				IsDirty = true;
			}


			/// <summary>
			/// The same thresholds apply to every sample, so sampleNumber is not used.
			/// </summary>
			public override void GetElevationThresholds(int sampleNumber, out Altitude criticalElevation, out Altitude warningElevation)
			{
				criticalElevation = WarningThreshold;
				warningElevation  = InformThreshold;
			}

			public int         BackwardPaddingSampleCount  { get; private set; }
			public Distance    BackwardPaddingDistance     { get; private set; }
			public IntegerFloats.Scalar10  BackwardPaddingNormalizedOffset { get; private set; }

			/// <summary>
			/// Refreshes the aircraft, fixes the zoom, derives thresholds and spacing, sets the
			/// provider's start behind the aircraft and its per-subsample step, then runs the
			/// shared _Update and the short-range terrain check.
			/// </summary>
			protected override bool OnUpdate()
			{
				if (AirplaneStateUpdater == null) return false;

				AirplaneStateUpdater(Airplane);
				_EnsureProjectDistanceIsAboveMinimum();

				// add some elevation back in
				var airplaneAltitude = Airplane.Altitude;
				if (airplaneAltitude.IsNull)
				{
					// example: Airplane is using a NullAGL map (water/ocean), no altitude driver is enabled, and the user becomes stationary long enough so that the ias isn't calculated from groundspeed.
					// in order to keep the screen from drawing forever, we will arbitrarily pick a relativly high 3,000 ft. but, we will also track how high the terrain is under the simulated airplane's x positions
					if (_assumedAirplaneElevation.IsNull && Elevations.MaxElevations.Length > 0)
					{
						_assumedAirplaneElevation = Altitude.FromFeet((int) (Elevations.MaxElevations[0]) + 1000);
					}

					airplaneAltitude = _assumedAirplaneElevation.IsValid ? _assumedAirplaneElevation : Altitude.FromFeet(3000);
				}
				else
				{
					// A valid altitude clears the assumed value, so the next null stretch derives
					// it again from terrain.
					_assumedAirplaneElevation = Altitude.Null;
				}

				// e.g. at 4500 ft the warning threshold is 4000 ft and the inform threshold 3500
				// ft.
				WarningThreshold = airplaneAltitude - AltitudeBufferWarn;
				InformThreshold  = airplaneAltitude - AltitudeBufferInform;


				var    startLocation    = Airplane.Location;
				// Also recomputes SampleSpacing from the zoom distance.
				DistanceCovered         = ProjectionDistance;
				// Speed is floored at 20 kt so the time span stays finite when the aircraft is
				// slow or stopped.
				var    speed            = (Airplane.Speed.Knots >= 20 ? Airplane.Speed : Speed.FromKnots(20));

				var    feetPerMillisecond = speed.Knots * 0.0016878098583333334; // (feet covered per millisecond)
				TimeSpanCovered         = (feetPerMillisecond <= 0.0)  ?  Time.Null :  Time.FromMilliseconds((long)(DistanceCovered.Feet / feetPerMillisecond));
				// Both are 1/1024 of the covered distance or time, matching the 1024-unit
				// normalized scale.
				DistancePerUnit         = Distance.FromQuarterFeet(DistanceCovered._QuarterFeet >> 10);
				TimePerDistanceUnit     = TimeSpanCovered.IsValid ? Time.FromMilliseconds(TimeSpanCovered.Milliseconds >> 10) : Time.Null;

				var maxCoverableDistance= SampleSpacing;
				var spacingRadians      = maxCoverableDistance.InRadians;
				// Subsamples per sample: the spacing in radians times a fixed factor, rounded up,
				// so any positive spacing gives at least one.
				var maxSubSamplesNeeded = (int) System.Math.Ceiling(spacingRadians * 8595.0);

				var distIncPerSubSample = 1.0 / maxSubSamplesNeeded;

				var heading_cos         =  Airplane.Course.CosOf();
				var heading_sin         =  Airplane.Course.SinOf();

				// Per-sample steps in radians along the course; the longitude step is then divided
				// by the cosine of the start latitude so east-west steps cover the same ground
				// distance.
				var increment_lat       = (spacingRadians * heading_cos);
				var increment_lon       = (spacingRadians * heading_sin);

			//  Compute coordinate increment to get us back to the real first point:
				var start_coord         = startLocation;
				var    cosLat           = MathUtil.TrigMath.CosOf(start_coord.Latitude);
				increment_lon /= cosLat;
				// Steps back PaddingSampleCount samples against the course so the first samples
				// lie behind the aircraft.
				start_coord = Coordinate.FromRadians(start_coord.Latitude.Radians - (increment_lat * PaddingSampleCount),
													 start_coord.Longitude.Radians - (increment_lon * PaddingSampleCount));	
				var actual_first        = start_coord;

				BackwardPaddingSampleCount     = PaddingSampleCount;
				BackwardPaddingDistance        = maxCoverableDistance * PaddingSampleCount;
				// Integer fraction of the profile taken by the padding, e.g. 20 of 200 samples
				// gives 1024*20/200 = 102.
				var normOffsetDouble1024    = (1024 * PaddingSampleCount) / SampleCount;
				BackwardPaddingNormalizedOffset = new IntegerFloats.Scalar10() { _Units = normOffsetDouble1024};

				var scheduled_first     = Coordinate.FromRadians(start_coord.Latitude.Radians + (increment_lat),
				                                                 start_coord.Longitude.Radians + (increment_lon));

				var distanceRadians     = actual_first.FindDistance(scheduled_first);

				ClimbAmountPerSampleCount   = _CalculateClimbRateAndSpeedDistance();

				// Per-subsample step is the per-sample step divided by the subsample count,
				// matching the distance step below.
				var  coordinateIncrement= Coordinate.FromRadians(increment_lat * distIncPerSubSample,
																 increment_lon * distIncPerSubSample);
				var distanceIncrement   = Distance.FromFeet(SampleSpacing.Feet / maxSubSamplesNeeded);


				_routePoints.Initialize(actual_first, SampleCount, maxSubSamplesNeeded, coordinateIncrement, airplaneAltitude, distanceIncrement, speed, Airplane.Course);

				// Seeds the extremes 500 ft either side of the aircraft; _Update can only widen
				// them.
				MaxElevation = airplaneAltitude + Altitude.FromFeet(500);
				MinElevation = airplaneAltitude - Altitude.FromFeet(500);

				// No safe elevation array and no route, so ElevationData skips safe elevations and
				// waypoint bookkeeping.
				var result = _Update(_routePoints, null, null);

				if (result)
				{
					_UpdateMaxElevation_30seconds();
				}

				return result;
			}

			/// <summary>
			/// Finds the highest terrain within MinAGL_ProjectionTime ahead and stores the
			/// aircraft's projected minimum AGL, capped at the current AGL.
			/// </summary>
			void _UpdateMaxElevation_30seconds()
			{
				// store off this SafeElevation because it's min within the next 30 sec.
				int pathStepsFor30seconds = 1;
				if (TimeSpanCovered.IsValid)
				{
					var timeBetweenSamples   = Time.FromMilliseconds(TimeSpanCovered.Milliseconds / (SampleCount-1));
					// Samples ahead to scan, e.g. a 199000 ms span over 200 samples is 1000 ms per
					// sample, so 30000 ms gives 31 steps.
					pathStepsFor30seconds = 1 + (int) (Airplane.MinAGL_ProjectionTime.Milliseconds / timeBetweenSamples.Milliseconds);
				}

				// Starting value used as the highest elevation when no sample is scanned.
				var elevationWithinNext30sec = (short)-1000;
				// Scanning starts at the padding index, the sample at the aircraft's position, and
				// the end index is kept inside the array.
				var endIndex = (BackwardPaddingSampleCount + pathStepsFor30seconds);
				if (endIndex >= Elevations.MaxElevations.Length) endIndex = Elevations.MaxElevations.Length - 1;
				for (int i = BackwardPaddingSampleCount; i < endIndex; ++i)
				{
					var elevation = Elevations.MaxElevations[i];
					if (elevation > elevationWithinNext30sec)
					{
						elevationWithinNext30sec = elevation;
					}
				}
				Airplane.MinAGL_Projected = Altitude.FromFeet(Airplane.Altitude.Feet - elevationWithinNext30sec);

				if (Airplane.AGL < Airplane.MinAGL_Projected)
				{
					Airplane.MinAGL_Projected = Airplane.AGL;
				}
			}

			/// <summary>
			/// One line from start to end with a span of 1024, so airspace pairs and obstruction
			/// positions are stored untransformed.
			/// </summary>
			protected override void _QueryForObstructionsAndAirspaces(Coordinate projectionStart, Coordinate projectionEnd)
			{
				var startLoc = projectionStart;
				var endLoc   = projectionEnd;

				var offsetNormalized = new IntegerFloats.Scalar10() { _Units = 0 };
				_QueryLineForObstructionsAndAirspaces(startLoc, endLoc, offsetNormalized, normalizedDistanceSpan: new IntegerFloats.Scalar10 { _Units = 1024 });
			}

			/// <summary>
			/// Climb over the whole profile: profile length over speedDistance gives the time to
			/// fly it in minutes, times vertical speed, e.g. ten times speedDistance at 500 fpm
			/// gives 5000 ft; returns Null below 1 kt.
			/// </summary>
			Altitude _CalculateClimbRateAndSpeedDistance()
			{
				var ias = Airplane.Speed;
				if (ias.Knots < 1) return Altitude.Null;

				var speedDistance          =  ias.ToDistancePerMinute();

				var climbAmountPerSampleCount = ((double)(SampleCount * SampleSpacing.Feet) / (double) speedDistance.Feet) * (Airplane.VerticalSpeed.FPM);

				return Altitude.FromFeet((int) climbAmountPerSampleCount);
			}

			/// <summary>
			/// Reads CurrentState.Aircraft on every access, so AirplaneStateUpdater's changes are
			/// seen directly.
			/// </summary>
			public AircraftState Airplane { get { return CurrentState.Aircraft; } }
		}


		#endregion  RouteData_CurrentProjection



		#region RouteData_FlightPlan

		/// <summary>
		/// Profiles the current flight plan route, filling a safe elevation per sample from the
		/// planned altitudes; route change events mark it dirty.
		/// </summary>
		public class RouteData_FlightPlan : RouteData
		{
			/// <summary>
			/// Spreads the subsamples over the route's segments in proportion to their length and
			/// steps each segment's safe elevation from its start altitude toward its end altitude.
			/// </summary>
			public class PointProvider : IRouteSamplesProvider
			{
				public bool     IsDirty       { get; private set; }
				public WaypointList Route         { get; private set; }
				public Coordinate   StartLocation { get; private set; }
				public RouteSample  CurrentSample { get { return _currentSample; } }
				public int      SampleCount       { get; private set; }
				public int      SubSampleCount    { get; private set; }
				public int      SubSampleInterval { get; private set; }
				public Altitude StartingAltitude  { get; private set; }
				public Distance SubSampleSpacing  { get; private set; }

				int _lastSampleCount       = -1;
				int _lastSubSampleInterval = -1;

				public PointProvider()
				{
					IsDirty = true;
					WaypointList.RouteUpdated += WaypointList_RouteUpdated;
				}

				/// <summary>
				/// Only updates to the route this provider sampled mark it dirty.
				/// </summary>
				void WaypointList_RouteUpdated(WaypointList route)
				{
					if (route == Route)
						 IsDirty = true;
				}

				public bool Initialize(WaypointList route, int sampleCount, int subSampleInterval, Distance subSampleSpacing)
				{
					IsDirty = _Initialize(route, sampleCount, subSampleInterval, subSampleSpacing);
					return IsDirty;
				}

				/// <summary>
				/// Returns false when nothing changed or when the route is null, has fewer than two
				/// waypoints or has no altitudes; in those cases the previous route and samples are
				/// kept.
				/// </summary>
				bool _Initialize(WaypointList route, int sampleCount, int subSampleInterval, Distance subSampleSpacing)
				{
					if (   IsDirty == false
						&& (Route == route)
						&& sampleCount       == _lastSampleCount
						&& subSampleInterval == _lastSubSampleInterval
						)
					{
						return false;
					}

					if (route == null || route.Count < 2 || route.AreAllAltitudesNull())
					{
						return false;
					}

					this.Route             = route;
					_lastSampleCount       = sampleCount;
					_lastSubSampleInterval = subSampleInterval;
					var firstWP            = route.FirstWaypoint;
					// Links the first waypoint to the second when unlinked, since the course
					// lookup below reads NextWaypoint.
					if (firstWP.NextWaypoint == null && Route.Count > 1)
					{
						firstWP.NextWaypoint = Route[1];
					}

					StartLocation          = firstWP .Location;
					SampleCount            = sampleCount;
					SubSampleInterval      = subSampleInterval;
					SubSampleCount         = (sampleCount * subSampleInterval);
					StartingAltitude       = firstWP.ExpectedAltitude;
					var    course              = Utilities.Geo.FindCourse(firstWP.Location, firstWP.NextWaypoint.Location);
					_firstSample           = new RouteSample()
							{
							Location              = StartLocation,
							SafeElevation         = StartingAltitude - AltitudeBufferInform,
							DistanceFromStart     = Distance.Zero,
							};
					_currentSample         = _firstSample;


					SubSampleSpacing       = subSampleSpacing;

					return true;
				}


				RouteSample _currentSample;
				RouteSample _firstSample;


				/// <summary>
				/// As an iterator, the body runs only when enumeration begins: it restarts from the
				/// first sample, walks the route segments until the one starting at endWP, and pads
				/// with the last sample up to SubSampleCount.
				/// </summary>
				public IEnumerable<RouteSample> GetSamples(Waypoint endWP)
				{
					IsDirty = false;
					_currentSample = _firstSample;

					var  route = this.Route;
					var  routeDistance  = route.TotalDistance;
					// A route shorter than two waypoints or with no length yields nothing.
					if (route.Count < 2 || routeDistance.Feet <= 0) yield break;

					var routeLines              =  route.GetSegments();
					var remainingRouteLength    =  routeDistance.InNauticalMiles;
					var remainingSubSampleCount = SubSampleCount;
					var skipFirstPoint          = false;

					var distIncr                = SubSampleSpacing;

					Waypoint prevWP             = null;
					var prevRisePer1Kft         = Distance.MaxValue;
					var moveToNextWP            = false;

					var totalSampleCount        = 0;

					foreach (var line in routeLines)
					{
						if (line.PreviousWaypoint == endWP) break;

						var lineLength          = (line.Length.InNauticalMiles);
						var lineLength_fraction =  lineLength / remainingRouteLength;
						// Shares the remaining subsamples by this line's part of the remaining
						// length, adding 0.85 before rounding, e.g. 1000 remaining and a line with
						// 30% of what is left gives round(300.85) = 301; using remaining totals
						// carries rounding into later lines.
						var subSamplesForLine   = (int) System.Math.Round(0.85 + remainingSubSampleCount * lineLength_fraction);

						remainingRouteLength   -= lineLength;

						var startAltitude       = line.StartAltitude;
						var deltaAltitude       = line.EndAltitude - startAltitude;
						var isSloped            = (deltaAltitude.Feet != 0);
						var safeElevation       = startAltitude - AltitudeBufferInform;
						var changeInAltitudePerSample = 0;

						// Each line restarts its safe elevation from its own start altitude minus
						// the inform buffer.
						_currentSample.SafeElevation     = safeElevation;				// reset for new line
						_currentSample.MoveToNextWaypoint = false;
						// A new previous waypoint flags the next yielded sample as a leg boundary,
						// except for the first line and for non-procedural pseudo waypoints; a
						// change of rise rate alone only updates prevRisePer1Kft.
						if (line.PreviousWaypoint != prevWP || prevRisePer1Kft._QuarterFeet != line.AltitudeRisePerKFeet._QuarterFeet)
						{
							if (line.PreviousWaypoint != prevWP)
							{
								if (prevWP != null && line.PreviousWaypoint.IsNonProceduralPseudoWaypoint == false) moveToNextWP = true;
								prevWP = line.PreviousWaypoint;
							}
							prevRisePer1Kft    = line.AltitudeRisePerKFeet;
						}

						if (subSamplesForLine > 0)
						{
							// Sloped lines spread their altitude change evenly over their
							// subsamples.
							if (isSloped)
								 changeInAltitudePerSample = deltaAltitude.Feet / subSamplesForLine;

							// After the first line the start point is skipped, so the point shared
							// by consecutive lines is yielded once.
							var points = Map.Drawing.FindGreatCircleCoordinates(line.StartLocation, line.EndLocation, subSamplesForLine, skipFirstPoint);
							var pathPointCount     = 0;

							foreach (var point in points)
							{
								_currentSample.DistanceFromStart += distIncr;

								_currentSample.Location = point;
								if (isSloped)
								{
									// The sample gets the current value before it is stepped, so
									// the first point of a sloped line carries its start value.
									_currentSample.SafeElevation = safeElevation;
									safeElevation._Feet += changeInAltitudePerSample; 
								}
								++pathPointCount;
								--remainingSubSampleCount;

								_currentSample.MoveToNextWaypoint = moveToNextWP;
								moveToNextWP = false;
								// The last allotted subsample closes the final leg.
								if (remainingSubSampleCount == 0) _currentSample.MoveToNextWaypoint = true;

								++totalSampleCount;
								yield return _currentSample;
							}

							skipFirstPoint = true;
						}
					}

					// When rounding left subsamples unallocated, the last sample is repeated until
					// SubSampleCount is reached, the final one marked as a boundary.
					while (remainingSubSampleCount > 0)
					{
						--remainingSubSampleCount;
						if (remainingSubSampleCount == 0) _currentSample.MoveToNextWaypoint = true;
						yield return _currentSample;
					}

					yield break;
				}
			}

			/// <summary>
			/// One safe elevation per sample in feet, filled during _Update and read by
			/// GetElevationThresholds.
			/// </summary>
			public short[] SafeElevations;

			public RouteData_FlightPlan(int sampleCount) : base(RouteType.FlightPlan, sampleCount)
			{
				SafeElevations = new short[SampleCount];
				// Hooked here and unhooked in OnDisposed.
				WaypointList.RouteUpdated += WaypointList_RouteUpdated;
			}

			protected override void OnDisposed()
			{
				base.OnDisposed();
				WaypointList.RouteUpdated -= WaypointList_RouteUpdated;
				SafeElevations = null;
			}

			void WaypointList_RouteUpdated(WaypointList route)
			{
				if (route == CurrentRoute)
					 IsDirty = true;
			}

			PointProvider _routePoints = new PointProvider();
			public override IRouteSamplesProvider RoutePoints { get { return _routePoints; } }

			/// <summary>
			/// short.MaxValue means no limit, so both thresholds become the maximum altitude;
			/// otherwise warning is the safe elevation and critical 500 ft above it.
			/// </summary>
			public override void GetElevationThresholds(int sampleNumber, out Altitude criticalElevation, out Altitude warningElevation)
			{
				var elevation = SafeElevations[sampleNumber];
				if (elevation == short.MaxValue)
				{
					warningElevation  = Altitude.MaximumAltitude;
					criticalElevation = Altitude.MaximumAltitude;
				}
				else
				{
					warningElevation  = Altitude.FromFeet(elevation);
					criticalElevation = Altitude.FromFeet(elevation + 500);
				}
			}

			WaypointList CurrentRoute {  get {return WaypointList.CurrentFlightPlanRoute; } }

			/// <summary>
			/// Rejects routes that cannot be profiled, sizes the samples to the route length,
			/// initializes the provider and seeds the extremes from the route's altitude range
			/// widened by 250 ft each way before the shared update.
			/// </summary>
			protected override bool OnUpdate()
			{
				var route = CurrentRoute;
				if (route == null || route.Count < 2 || route.AreAllAltitudesNull())
				{
					return false;
				}

				var lastAltitude = route.FirstWaypoint.ExpectedAltitude;

				DistanceCovered = route.TotalDistance;
				// A spacing under one foot is treated as a route too short to profile.
				if (SampleSpacing.Feet < 1)
				{
					return false;
				}

				var maxCoverableDistance= SampleSpacing;
				// Subsamples per sample: the spacing in radians times a fixed factor, rounded up.
				var maxSubSamplesNeeded = (int) System.Math.Ceiling(maxCoverableDistance.InRadians * 8595.0);

				var distanceIncrement   = Distance.FromFeet(SampleSpacing.Feet / maxSubSamplesNeeded);

				var routeStartLocation  = route.FirstWaypoint.Location;

				_routePoints.Initialize(CurrentRoute, SampleCount, maxSubSamplesNeeded, distanceIncrement);

				route.FindAltitudeExtents(out MinElevation, out MaxElevation);
				MinElevation.Feet -= 250;
				MaxElevation.Feet += 250;

				return _Update(_routePoints, SafeElevations, route);
			}


			/// <summary>
			/// Queries each route line separately, giving its offset and length as fractions of the
			/// total route, e.g. on a 100 NM route the line from 25 NM to 50 NM starts at a quarter
			/// and spans a quarter.
			/// </summary>
			protected override void _QueryForObstructionsAndAirspaces(Coordinate projectionStart, Coordinate projectionEnd)
			{
				var route = CurrentRoute;
				var routeDistance = route.TotalDistance;
				if (routeDistance.Feet <= 0) return;

				double conversionFactor = 1.0/routeDistance.Feet;
				var    offset          = Distance.Zero;
				foreach(var line in route.GetRouteLines())
				{
					var normalizedOffset = new IntegerFloats.Scalar10 { Value = (offset.Feet * conversionFactor) };
					var normalizedSpan   = new IntegerFloats.Scalar10 { Value = (line.Length.Feet * conversionFactor) };

					// Lines whose span rounds to zero units are skipped, and their length is not
					// added to the offset.
					if (normalizedSpan  ._Units != 0)
					{
						_QueryLineForObstructionsAndAirspaces(line.StartLocation, line.EndLocation, normalizedOffset, normalizedSpan);
						offset += line.Length;
					}
				}
			}
		}

		#endregion RouteData_FlightPlan

		#endregion RouteData implementations/types
	}
}
