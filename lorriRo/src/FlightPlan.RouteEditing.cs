#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using static lorriRo.ArincDB;
using static lorriRo.Charts;
using lorriRo.Data;
using lorriRo.Forms;
using static lorriRo.Utilities;
using static lorriRo.FlightPlan.ChangeEventType;
// P1702 suppress "doesn't correspond to the namespace" warning
#pragma warning disable 1702, 1591
#endregion

namespace lorriRo
{
	public partial class FlightPlan
	{
		#region Properties

		public bool IsCurrentlyDragging => CurrentState.FlightPlan.Route.Edited.Waypoint != null;

		#endregion

		#region Public Methods

		/// <summary>
		/// Clears the existing flight plan and leaves you with an empty flight plan.
		/// </summary>
		/// <returns></returns>
		public Waypoint ClearFlightPlan()
		{
			IgnoreAllAltitudes = null;
			SetCurrentTargetWaypoint(null, "ClearFlightPlan");
			// The cache entry is keyed by Name, so this must run before _ClearFlightPlan blanks
			// the name.
			Cache.Remove(Name);

			// The restore copy must be taken before anything is cleared; afterwards Route would be
			// empty and SaveRestorePlan would drop it.
			SaveRestorePlan();
			// Held true only while clearing and raising Cleared, so handlers can see that the
			// restore copy is kept. The finally block resets it even if a handler throws.
			IsRestoredPlanPreserved = true;
			
			try
			{
				HideCurrentPlate();
				ExpandedPath = null;
				_ClearFlightPlan();
				RaiseChangedEvent(new ChangeEvent(ChangeEventType.Cleared, null));
			}
			finally
			{
				IsRestoredPlanPreserved = false;
			}

			// Always null. The Waypoint return type only matches the other edit methods.
			return null;
		}

		public void AutoDetectTarget()
		{
			AutoDetectTarget(_forceImmediateRouteDetection);
		}

		public void AutoDetectTarget(bool forced)
		{
			// The forced flag is used once, then reset, so only the next detection after a clear
			// is immediate.
			FlightPhaseManager.Instance.TargetWaypointCalculator.AutoDetectTarget(forced || _forceImmediateRouteDetection);
			_forceImmediateRouteDetection = false;
		}

		public void HideCurrentPlate()
		{
			var po = Charts.Controller.PlateOverlay;
			if (po != null && po.Layer.IsShowing && _pinnedPlates.Contains(po.CurrentChart))
				Charts.Controller.PlateOverlay.CurrentChart = null;
		}
		#endregion

		#region Private Methods

		public void _ClearFlightPlan()
		{
			SetPlatesDirty("ClearFlightPlan", this);
			Route._RemoveTakeOffEndPoints(true);
			UnloadProcedures(true);
			_pinnedPlates.Clear();
			_loadedProcedures.Clear();

			Route.Clear();
			Name = "";
			// Makes the next AutoDetectTarget run immediately, even when not forced, because the
			// old target is gone.
			_forceImmediateRouteDetection = true;
			_ClearDataString();
		}

		public void SaveRestorePlan()
		{
			// Don't save an empty flight plan
			if (Route.Count == 0)
			{
				// A null restore copy makes RestorePlan a no-op, so clearing an empty plan cannot
				// overwrite a real copy with nothing.
				RestorePlanDef = null;
				return;
			}
			RestorePlanDef = new FPDef(Name, ToSaveString(false), PlatesData);
			// Remembers whether the saved copy was in the list, so a restore brings back that flag
			// too.
			IsRestorePlanSaved = IsSavedToList;
		}

		public void RestorePlan()
		{
			if (RestorePlanDef != null)
			{
				LastDirectToWaypoint = null;

				if (Route.Count > 0)
				{
					// Clears first, so the restored instructions do not append to what is already
					// in the route.
					_ClearFlightPlan();
				}
				ProcessInstructionString(RestorePlanDef, true, false);
				IsSavedToList = IsRestorePlanSaved;
				IsRestoredPlanPreserved = false;
				// The copy is consumed, so a second RestorePlan does nothing.
				RestorePlanDef = null;
			}
		}

		/// <summary>
		/// Reverses the plan by reversing the order of the CoordinateList
		/// </summary>
		/// <returns></returns>
		public Waypoint Reverse()
		{
			// Suppresses the events that per-item route changes might raise during the reverse.
			// Exactly one Reordered event is raised afterwards.
			_suspendChangedEvent = true;
			
			Route.Reverse();
			// Pinned plates are sorted by route order, so reversing invalidates that order.
			_arePinnedPlatesSorted = false;

			_suspendChangedEvent = false;
			RaiseChangedEvent(new ChangeEvent(ChangeEventType.Reordered, null));

			return null;
		}
		#endregion

        #region Waypoint Collection

		/// <summary>
        /// Appends a new RouteItem to the end of the flight plan
        /// </summary>
        /// <param name="routeItem"></param>
        public Waypoint AppendRoutePoint(Waypoint routeItem, bool triggerChangedEvent)
        {
            return AppendRoutePoint(routeItem, triggerChangedEvent, false);
        }

        /// <summary>
        /// Appends a new RouteItem to the end of the flight plan
        /// </summary>
        /// <param name="routeItem"></param>
        public Waypoint AppendRoutePoint(Waypoint routeItem, bool triggerChangedEvent, bool isFlyOver)
        {
            if (routeItem == null)
            {
                return null;
            }

            routeItem.IsFlyOverPoint = isFlyOver;
            this.Route.Add(routeItem);

            this._lastAddedWaypoint = routeItem;
            
            // While an airway is being entered, each added point is owned by it. The first point
            // added becomes the airway's FirstWaypoint.
            if (s_CurrentAirway != null)
            {
                routeItem.PathOwner = s_CurrentAirway;
                if (s_CurrentAirway.FirstWaypoint == null)
                {
                    s_CurrentAirway.FirstWaypoint = routeItem;
                }
            }

            CurrentState.AviationMap.SetMapChanged("AddRoutePoint");
            if (triggerChangedEvent)
            {
                RaiseChangedEvent(new ChangeEvent(Added, routeItem));
            }

            return routeItem;
        }

        /// <summary>
        /// Removes an existing route item from the flight plan
        /// </summary>
        /// <param name="index"></param>
        public Waypoint RemoveRoutePoint(int index, bool triggerChangedEvent)
        {
            // An out-of-range index is ignored and returns null, with no event and no map change.
            if (index < 0 || index >= Route.Count)
            {
                return null;
            }

            var rpToRemove = Route[index];
            Route.RemoveAt(index);
            CurrentState.AviationMap.SetMapChanged("RemoveRoutePoint");
            if (triggerChangedEvent)
            { 
                RaiseChangedEvent(new ChangeEvent(Removed, rpToRemove));
            }
            return rpToRemove;
        }

	    public Waypoint InsertRoutePoint(Waypoint routeItem, int insertAfter, bool triggerChangedEvent, bool isFlyOver)
	    {
            // Unlike AppendRoutePoint, this overload has no null guard, so routeItem must not be
            // null.
            routeItem.IsFlyOverPoint = isFlyOver;

            // Any index at or past the last element appends, so out-of-range high values never
            // throw. A negative insertAfter below -1 would reach Route.Insert with a negative
            // index.
            if (insertAfter >= Route.Count - 1)
            {
                Route.Add(routeItem);
            }
            else
                Route.Insert(insertAfter + 1, routeItem);

            CurrentState.AviationMap.SetMapChanged("AddRoutePoint");
            if (triggerChangedEvent)
            {
                RaiseChangedEvent(new ChangeEvent(Added, routeItem));
            }

            // Runs after the change event, so handlers see the point before it is tied to an
            // approach.
            CurrentState.App.AssociateInsertedWaypointToApproach(routeItem);

            return routeItem;
	    }

	    public Waypoint InsertRoutePoint(Waypoint wp, bool triggerChangedEvent, bool isFlyOver)
        {
            this._lastAddedWaypoint = wp;

            if (s_CurrentAirway != null)
            {
                wp.PathOwner = s_CurrentAirway;
                if (s_CurrentAirway.FirstWaypoint == null)
                {
                    s_CurrentAirway.FirstWaypoint = wp;
                }
            }

            int idx = DetermineWaypointInsertionIndex(wp, wp.Location);
            if (idx < 0)
            {
                // -1 covers a short route, a duplicate location, and a best spot at the end.
                return AppendRoutePoint(wp, triggerChangedEvent, isFlyOver);
            }
            else
            {
                // The search returns a position in the list, and InsertRoutePoint(…, insertAfter,
                // …) inserts at insertAfter + 1. Subtracting one makes the point land exactly at
                // idx.
                return InsertRoutePoint(wp, idx - 1, triggerChangedEvent, isFlyOver);
            }
            
        }

        public int DetermineWaypointInsertionIndex(Waypoint waypoint, Coordinate location)
        {
            // There may be nothing to do here
            if (Route.Count < 2)
            {
                return -1;
            }

            // Check if the waypoint is already there
            bool bFoundWaypoint = false; // will only be set true if found
            // Sized for the route plus the one trial location inserted in the loop below.
            var coordCount = Route.Count + 1;
            var ll = new List<Coordinate>(coordCount);
            foreach (var _wpItem in Route)
            {
                ll.Add(_wpItem.Location);

                // Double check to make sure this route point isn't already within
                // our current coordinate collection. If it is there, do nothing.
                if (waypoint != null && _wpItem.Location == waypoint.Location)
                {
                    bFoundWaypoint = true;
                    break;
                }
            }

            if (bFoundWaypoint)
            {
                return -1;
            }

            // Determine which postion within the path to insert the routeitem
            // this determines the insertion point by calculating the distance of the entire flight path
            // based on the insertion of this new location all along the path and selecting the
            // position where the new location would add the least amount of distance to the total flight path.
            Distance bestDistance = Distance.MaxValue;
            int bestIndex = -1, nearIndex = -1;

             // Squared-distance threshold for treating the new location as "near" an existing
             // route point. The number is compared against FindDistance_SquaredUnits, so it is in
             // squared units, not a plain distance.
             var nearDisanceLimit = 1073741824L;

            // coordCount is Route.Count + 1, so idx also tries the slot after the last point. With
            // 3 route points, idx runs 0..3 and the list is 4 long on each pass.
            for (int idx = 0; idx<coordCount; idx++)
            {                
                // Insert the new location in each position
                ll.Insert(idx, location);
                // Compute the squared distance
                if (Utilities.Geo.FindDistance_SquaredUnits(location, ll[idx]) < nearDisanceLimit)
                {
                    // A near hit on the appended-at-end slot gives -1, which the caller turns into
                    // an append. Any other slot gives idx - 1, matching the "insert after"
                    // convention of InsertRoutePoint.
                    if (idx == coordCount - 1)
                    {
                        nearIndex = -1;                        
                    }
                    else
                    {
                        nearIndex = idx - 1;                        
                    }
                    
                }

                // Compute the total distance of the list
                Distance goodLegDistance = Distance.Zero;
                Coordinate cPrev = ll[0];
                // Sums the legs of the trial list, which holds coordCount points. For example,
                // inserting X at idx 1 into A,B,C measures A-X, X-B and B-C.
                for (int last = 1; last < coordCount; ++last)
                {
                    Coordinate cNext = ll[last];
                    goodLegDistance += cPrev.FindDistance(cNext);
                    cPrev = cNext;
                }

                // Strict less-than keeps the earliest index when trials tie, so the earlier slot
                // wins.
                if (goodLegDistance < bestDistance)
                {
                    bestIndex = idx;
                    bestDistance = goodLegDistance;
                }
                // Restores ll to the route's coordinates before the next trial position. Without
                // it, later trials would hold the location twice.
                ll.RemoveAt(idx);



            }
            // Now, insert the new routeitem at the position of best distance
            if(bestIndex == Route.Count)
            {
                return nearIndex;
            }

            return bestIndex;
           
        }
        #endregion
	    #region Change Event Handling

	    /// <summary>
        /// Called whenever the states of the flight plan changes 
        /// </summary>
        /// <param name="evt"></param>
        public void RaiseChangedEvent(ChangeEvent evt)
        {
			if (_suspendChangedEvent)
			{
				return;
			}
			// Inspite of the patches, this sometimes gets called for the CleanFlightPlan event. But we don't want it to.
			if (evt == null || evt.Type == None)
			{
				return;
			}

			if(this == CurrentState.FlightPlan)
				StopAutoAcceptingFlightPlan();			

	        // When the route already handled this same Edited event object, the route data is not
	        // recomputed a second time.
	        if (evt.Type == ChangeEventType.Edited && Route.Edited.LastHandledChangeEvent != evt)
			{
				Route.UpdateRouteData();
			}

			UpdateLineStyles();

			// A null waypoint stands for a whole-plan change (Cleared, Reordered). Both that and
			// airport points can change which plates apply.
			if (evt.Waypoint == null || evt.Waypoint.HasAssociatedAirport)
            {
                SetPlatesDirty("ChangeEvent", this);
            }

			// Now raise the event.
		    if (FlightPlanChanged != null)
		    {
		        // A throwing FlightPlanChanged handler is logged and swallowed.
		        // AnyFlightPlanChanged is not guarded, so its exceptions reach the caller.
		        try
		        {
		            FlightPlanChanged(this, evt);
		        }
		        catch (Exception ex)
		        {
					Log.Error("Exception thrown on FlightPlan.RaiseChangedEvent(): {0}, {1}", evt, ex);
		        }
		    }

		    if (AnyFlightPlanChanged != null)
		    {
                AnyFlightPlanChanged(this, evt);
		    }
        }

		/// <summary>
		/// If the plane takes off on departure, without activating the detail procedures, we want to plot them later...
		/// </summary>
		/// <param name="reason"></param>
		public static void SetPlatesDirty(string reason, FlightPlan fp)
		{
			// Only the current plan tracks plate dirtiness; calls for other plans are ignored.
			if(CurrentState.FlightPlan != null && fp == CurrentState.FlightPlan)
				fp._isPlatesListDirty = true;
		}

		public static event Action<FlightPlan, ChangeEvent> AnyFlightPlanChanged;

		#endregion

		#region SelectedObjectToWaypoint

		public static Waypoint SelectedObjectToWaypoint(WaypointList route, NavDB.GeoSearchable o)
		{
			var wp = new Waypoint(route);

			// Each search-result kind sets the waypoint's association differently. Any kind not
			// listed throws, so new result types must be added here.
			if (o is Airport.SearchResult)
			{
				wp.AssociateToAirport(((Airport.SearchResult)o).Airport);
			}
			else if (o is NavDB.NavaidInfo.SearchResult)
			{
				NavDB.NavaidInfo.SearchResult sr = (NavDB.NavaidInfo.SearchResult)o;
				NavDB.NavaidInfo navaid = sr.Navaid;
				wp.AssociateToNavaid(navaid);
			}
			else if (o is NavDB.FixInfo.SearchResult)
			{
				NavDB.FixInfo.SearchResult sr = (NavDB.FixInfo.SearchResult)o;
				NavDB.FixInfo fi = sr.Fix;
				wp.AssociateToFix(fi);
			}
			else if (o is Data.CustomLocation.SearchResult)
			{
				var sr = o as Data.CustomLocation.SearchResult;
				wp.AssociateToCustomLocation(sr.CustomLocation);
			}
			else if (o is NavDB.Find.LatLonSearchResult)
			{
				var sr = o as NavDB.Find.LatLonSearchResult;
				wp.AssociateToCoordinate(sr.ObjectLocation);
			}
			else if (o is Utilities.GeohashPhraseEncoder.GeohashPhraseInfo)
			{
				var gp = o as Utilities.GeohashPhraseEncoder.GeohashPhraseInfo;
				wp.AssociateToCoordinate(gp.ObjectLocation);
			}
			else if (o is ArincDB.AirwayDef.SearchResult)
			{
				var sr = o as ArincDB.AirwayDef.SearchResult;
				wp.AssociateToCoordinate(sr.ObjectLocation);
				// The waypoint gets a fresh Airway owner built from the selected airway
				// definition.
				wp.PathOwner = new ArincDB.Airway(route.Plan, sr.Airway);
			}
			else if (o is NavDB.LocationResult)
			{
				var lr = o as NavDB.LocationResult;
				wp.AssociateToCoordinate(lr.ObjectLocation);
			}
			else
			{
				throw new Exception("unknown object type");
			}

			return wp;
		}
		#endregion

		public void ShowIFRDisclaimer(bool forced)
		{
			// Shown once per process unless forced, and only once some paths are loaded.
			if (forced || (!s_HasShownDisclaimer && HasPathsLoaded()))
			{
				s_HasShownDisclaimer= true;
				iMessageBox.ShowModal(null, "REMEMBER:\nThis system is not certified for IFR navigation.  The IFR procedure points and altitudes in this plan may be incorrect.  The indicated GPS location may also be incorrect.  Always verify your flight plan using a current IFR Plate.  Always use certified equipment for your primary IFR navigation.",
                  "Disclaimer - Not IFR Certified", iMessageBox.Buttons.OK, "I Understand");
        
			}
		}

		public void ShowOnMap()
		{
			var cll = new List<Coordinate>(Route.Count);
			foreach (var _wpItem in Route)
			{
				cll.Add(_wpItem.Location);
			}
			// Expects Route to be non-empty. OnLoaded only calls it with more than one point.
			var rect = GeoRectangle.FromPoints(cll.ToArray());
			// The 1.3 factor leaves margin around the route's bounding box.
			AviationMap.Instance.FitAreaToScreen(rect, 1.3, true);			
		}

		public void OnLoaded()
		{
			if (FlightPlanForm.ActiveInstance != null && FlightPlanForm.ActiveInstance.Visible)
			{
				if (Route.Count > 1)
				{
					// A zero-size map extent means the map is not laid out yet, so the view falls
					// back to centring on takeoff.
					if (!AviationMap.Instance._map.MapInfo.ExtendedGeoMbr.IsZeroSize())
					{
						ShowOnMap();
						return;
					}					
				}
                CenterOnTakeoff();				
			}
		}

		public void CenterOnTakeoff()
		{
			if(Route.Count == 0)
				return;
			// In flight, the map follows the aircraft, so takeoff centring is skipped.
			if (FlightPhaseManager.Instance.IsInFlight)
				return;

			var takeoff = Route[0];

			if (takeoff != null)
			{
				CurrentState.AviationMap.SetModifiedCenterLocationAndClampZoom(takeoff.Location, 15, 18);

				// Check if this plane of flight path needs a default facing direction...
				if (!GPS.Instance.HasFix)
				{
					Coordinate loc = takeoff.Location;
					if (takeoff.NextWaypoint != null)
					{
						if (takeoff.NextWaypoint.BearingFromPreviousWaypoint != null)
						{
							Angle bearing = takeoff.NextWaypoint.BearingFromPreviousWaypoint.Value;
							// Turns the first leg's bearing around before normalizing. The
							// placeholder location is then put 400 ft from takeoff along that
							// direction, so without a GPS fix the first leg points away from it.
							bearing.BaseUnits += 2880;
							bearing.Normalize();

							loc = Utilities.Geo.FindCoordinateAtDistanceAndBearing(loc, Distance.FromFeet(400), bearing);
						}
					}
					// Only written without a GPS fix, so a real position is never overwritten.
					CurrentState.PersistentState.CurrentLocation = loc;
				}
			}
		}

		#region FiledData
		
		[XmlRoot]
		public class FiledData
		{
			public FlightRulesType Type;
			public string DeparturePoint;
			public string DestinationPoint;
			public string Route;
			
			public int AltitudeFeet;
			/// <summary>
			/// Zero marks an unknown airspeed; CheckBriefingCompatibility skips the speed check
			/// when the briefing's value is 0.
			/// </summary>
			[DefaultValue(0)]
			public int AirspeedKnots;

			[XmlElement("DepartureTime")]
			public DateTime DepartureTimeUTC;
			[XmlElement("ArrivalTime")]
			public DateTime ArrivalTimeUTC;
			private static int SignificantTimeChangeMinutes = 45;

			/// <summary>
			/// Parameterless constructor needed by XmlSerializer.
			/// </summary>
			protected FiledData()
			{}

			public FiledData(FiledPlan ffp)
			{
				Type = ffp.Type;
				DeparturePoint = ffp.DeparturePoint;
				DestinationPoint = ffp.Destination;
				Route = ffp.Route;
				AltitudeFeet = ffp.CruiseAltitudeFeet;
				AirspeedKnots = ffp.AirspeedKnots;

				DepartureTimeUTC = ffp.DepartureTimeUTC;
				ArrivalTimeUTC = ffp.GetArrivateTimeUTC();
			}

			public string GetFullRoute()
			{
				return $"{DeparturePoint}-{DestinationPoint} via {Route}";
			}

			public bool HasChangedSignificantly(FiledData fd)
			{
				if (fd.Type != Type)
					return true;
				if (RouteHasChangedSignificantly(fd))
					return true;

				// A difference of 1000 ft or more counts, so exactly 1000 is significant.
				if (Math.Abs(fd.AltitudeFeet - AltitudeFeet) >= 1000)
					return true;

				var timeDelta = DepartureTimeUTC - fd.DepartureTimeUTC;
				// Minutes are rounded before comparing. For example, a 44.6 minute shift rounds to
				// 45 and counts as significant.
				if (Math.Abs((int)Math.Round(timeDelta.TotalMinutes)) >= SignificantTimeChangeMinutes)
					return true;

				timeDelta = ArrivalTimeUTC - fd.ArrivalTimeUTC;
				if (Math.Abs((int)Math.Round(timeDelta.TotalMinutes)) >= SignificantTimeChangeMinutes)
					return true;

				return false;
			}

			private bool RouteHasChangedSignificantly(FiledData fd)
			{
				if (fd.DeparturePoint != DeparturePoint || fd.DestinationPoint != DestinationPoint || fd.Route != Route)
					return true;
				return false;
			}
		}
		#endregion

        #region FiledPlan

		[XmlRoot]
		public partial class FiledPlan
		{
			private string _filenameBase;
			public const int LatestFormatVersion = 1002;
			private static XmlSerializer s_Serializer;
			private string _filepath;
			private FlightPlan _associatedPlan;
			public const float SmallSpeedDeltaRatio = 0.07f; // 7%

			public DateTime? FileTime;
			public DateTime? ActivationTime;
			public DateTime? CompletionTime;

			public const int ArrivalTimeExpirationHours = 2;
			public const double TooLateForBriefingHours = 2;

			/// <summary>
			/// Sticky flag: once set it is not expected to revert.
			/// </summary>
			private bool _isTooLateForAmends; // once we're too late, always too late
			private static bool s_WasInCruise; // used to stop filing if other phases of flight are entered after this.

			public bool OnlyHasDeparture;

			private bool _isDoneLoading;

			private FiledPlanState _state;

			public string FlightID;
			public string VersionStamp;		// lorriRo serial number and app version (incld CR1)

			public string AircraftID;		// Aircraft ID (Tail number)
			public string AircraftColor;
			public string AircraftType;

			public string SpecialEquip;		// Aircraft Equipment/capabilities
			public string SpecialEquip_PBN;	// PBN string (only if they're both selected)
			public string SurveilEquip;		// Surveillance Equipment/capabilities

			private int _airspeedKnots;
			public string _departurePoint;
			public long DepartureTimeUTCTicks;
			public int CruiseAltitudeFeet;

			private string _destination;
			private string _lastDestination;
			
			public long FlightDurationMsec;
			public string Remarks;
			public long FuelOnBoardMsec;		// Really FuelTime, duration counted in msec
			public string AlternateAirport1;
			public string AlternateAirport2;

			public string PilotAccountName;
			public string PilotName;
			public string PilotAddress;	// Like 123 Main Street
			public string PilotPhoneNumber; // Like (987) 555-1234
			public string PilotHomeBase; // Like ABQ

			public string WakeTurbulence;
			public string CRC;

			public string ClosingLocation;	//airport or navaid
			public string LastErrorMessage;
			private string _lastFFPDataString;

			/// <summary>
			/// This is the instructionString that describes the associated Fss Plan Route.
			/// </summary>
			public FPDef FlightPlanDef;
			public string FlightPlanName;
			public string FlightPlanDataString;
			public string FlightPlanPlatesData;
			private Briefing _xmlBriefing;
			private PDFBriefing _pdfBriefing;

			/// <summary>
			/// -1 means no number has been assigned yet.
			/// </summary>
			private int _planNumber = -1;
			private static int s_NextPlanNumber = 0;

			[XmlIgnore]
			public string FilenameBase
			{
				get
				{
					if (_filenameBase != null)
						return _filenameBase;
					// Without an explicit base name, the name is recomputed from current fields on
					// every read, so it follows edits.
					return _AutoName();
				}
			}

			public void ResetFilenameBaseToDefault()
			{
				SetFilenameBase("ResetFilenameBaseToDefault", _AutoName());
			}

			public void ClearFilenameBase(string reason)
			{
				MarkAssociationDirty("ClearFilenameBase");
				SetFilenameBase("ClearBaseName", null);
			}

			public void SetFilenameBase(string reason, string filename)
			{
				// Setting the same value is a no-op.
				if (_filenameBase == filename)
					return;

				_filenameBase = filename;
			}

			public string GetFileName()
			{
				return FilenameBase + Naming._GetFilenameSuffix(IsIFR);
			}

			private string _AutoName()
			{
				var speedKnots = Speed.FromKnots(AirspeedKnots);
				var startTime = Naming.AsTimeString(this.DepartureTimeUTC);
				var startEndAlt = Naming.RouteStartEndAsString(this);
				var crc = Naming.CalcRouteCRC_ForRoute(Route, 6);
				return Naming._ComposeAutoName(startTime, speedKnots, startEndAlt, crc, IsIFR);
			}

			public static XmlSerializer Serializer
			{
				// XmlSerializer construction is costly, so one instance is cached lazily. This is
				// not thread-safe; concurrent first use may build two.
				get { return s_Serializer ?? (s_Serializer = new XmlSerializer(typeof(FiledPlan))); }
			}

			public string Filepath
			{
				get { return _filepath; }
				set
				{
					if (_filepath != value)
					{
						_filepath = value;
					}
				}
			}

			public bool AllowedToSave => (WasFiled || HasBriefing);

			public bool SaveIfAllowed(string reason, string subreason = null)
			{
				// Short-circuits, so Save (and its logging) runs only when allowed.
				return AllowedToSave && Save(reason, subreason);
			}

			public bool Save(string reason, string subreason = null, bool forced = false)
			{
				// Saves requested while loading are dropped, so a half-loaded plan is not written.
				if (!_isDoneLoading)
					return false;

				var dataStr = Filing.GetFiledPlanDataString("Save-Default", this);
				return Save_DataStr(reason, subreason, dataStr, forced);
			}

			public bool Save_DataStr(string reason, string subreason, string dataStr, bool forced = false)
			{
				if (!AllowedToSave)
				{
					Log.CodingError("FiledPlan.Save_DataStr - Save not allowed: {0}, {1}", WasFiled, HasBriefing);
					return false;
				}

				// A plan needing an amend is never saved, even when forced.
				if (IsAmendNeeded())
				{
					if (forced)
						Log.CodingError("FiledPlan.Save_DataStr - cannot FORCE when needs Amend");
					return false;
				}

				if (Storage.IsDeserializationInProgress)
				{
					// Saving during deserialization is retried on the next tick with the same
					// data, and false is returned for now.
					Platform.Instance.ExecuteOnNextTick(() =>
					{
						Save_DataStr("Delayed-SerializationInProgress", subreason, dataStr, forced);
					});
					return false;
				}

				// The path must be settled before FormatVersion and the write, because the name
				// may have changed.
				UpdateFilePath();
				FormatVersion = LatestFormatVersion;

				_Save(Filepath);
				CurrentState.App.RequestDeviceSyncUpload();
				return true;
			}

			private void _Save(string filepath)
			{
				// A non-editable plan is skipped silently, and the caller still returns true.
				if (!IsEditable)
					return;// Don't save a plan that must be replaced

				Paths.EnsureDirectoryExists(Storage.BaseFolder);
				Storage._RemoveExcessHistory();

				try
				{
					// FileMode.Create truncates any existing file. If Serialize throws, the stream
					// is not closed before the catch.
					var fs = new FileStream(filepath, FileMode.Create);
					Serializer.Serialize(fs, this);
					fs.Close();
				}
				catch (Exception ex)
				{
					Log.Error("Unable to save FssPlan to XML: {0}, {1}", filepath, ex);
				}
			}

			public void MoveToHistory(string currentFilepath)
			{
				if (WasArchived)
				{
					// Already archived, so the state is not changed again; the file is only moved
					// into History.
					Log.ErrorLimited("FFP.MoveToHistory() - FFP should have been Archived already!: {0}, {1}", currentFilepath, this);

					// Make sure at least it's in the History folder
					var historyPath = Naming.GetFilepathInHistory(this);
					Paths.TryMoveFile(currentFilepath, historyPath);
					return;
				}

				var newState = _GetArchivedState(State);
				SetStateAndSave("MoveToHistory", newState);
			}

			private FiledPlanState _GetArchivedState(FiledPlanState state)
			{
				if (state == FiledPlanState.Unfiled_Brief) return FiledPlanState.Archived_ButNeverFiled;
				if (state == FiledPlanState.Filed) return FiledPlanState.Archived_Filed;
				if (state == FiledPlanState.Activated) return FiledPlanState.Archived_Active;

				Log.CodingError("FFP._GetArchivedState() - unexpected State: {0}, {1}", state, this);
				// Unexpected states are logged and returned unchanged, so the plan stays
				// unarchived.
				return state;
			}

            private void _FixFilenameBase(string filepath)
            {
                var name = Path.GetFileNameWithoutExtension(filepath);
                SetFilenameBase("FixFilenameBase", name);
            }

			public string UpdateFilePath()
			{
				var oldPath = Filepath;
				var oldName = FilenameBase;

				// The name is re-derived from current fields before the path is computed, so the
				// path follows edits.
				SetFilenameBase("UpdateFilePath", _AutoName());

				var newPath = WasArchived ? Naming.GetFilepathInHistory(this) : Naming.GetFilepathInRecents(this);
				if (newPath == oldPath)
					return oldPath;

				// Going to move filepath -- we need to verify that it stays associated
				var newName = FilenameBase;
				var moveOK = true;

				// For a never-filed plan, a rename beyond a small time difference leaves the file
				// unmoved. The new path is still recorded.
				if(WasNeverFiled)
				{
					var fpCompat = CheckCompatibility(oldName, newName);

                    // Compatibility values are ordered from most to least similar, so a greater
                    // value means less alike.
                    if (fpCompat > FFPCompatibility.Similar_1_DiffTimeSmall)
					{
                        if (!HasBriefing)
                            Log.CodingError("UpdateFilePath, shouldn't happen for Unfiled FFP without a Briefing.");

						moveOK = false;
					}
                }

				if (moveOK)
					Storage.MoveFiledPlan(oldPath, newPath);

				Filepath = newPath;
				return Filepath;
			}

			private bool DoForceArchive()
			{
				return IsOpen && IsTimeToAutoClose();
			}

			private bool IsTimeToAutoClose()
			{
				// Open plans auto-close 23 hours after departure.
				return DepartureTimeUTC + TimeSpan.FromHours(23) < Time.UtcNow;
			}

            public bool IsPastDepartureTime(bool allowLeeway)
            {
                // Leeway adds 30 minutes before departure counts as past.
                return DepartureTimeUTC + TimeSpan.FromMinutes(allowLeeway ? 30 : 0) < Time.UtcNow;
            }

			public TimeSpan AmountPastDepartureTime()
			{
				return Time.UtcNow.Subtract(DepartureTimeUTC);
			}

			public FlightPlan AssociatedPlan => _associatedPlan;

			/// <summary>
			/// Retrieves associated plan only if it meets similarity criteria
			/// </summary>
			/// <param name="maxCompat"></param>
			/// <returns></returns>
			public FlightPlan AssociatedPlan_IfSimilar(FFPCompatibility maxCompat = FFPCompatibility.Similar_1_DiffTimeSmall)
			{
				if (EnsuredAssociatedPlanCompat > maxCompat)
					return null;
				return _associatedPlan;
			}

			public void MarkAssociationDirty(string reason)
			{
				IsAssociationDirty = true;
			}

			[XmlIgnore]
			public FFPCompatibility EnsuredAssociatedPlanCompat
			{
				get
				{
					// The compatibility is recomputed lazily, only after the associated plan
					// changed or was replaced.
					if (IsAssociationDirty)
					{
						_currentAssociationCompat = CheckCompatibility(this.AssociatedPlan);
						IsAssociationDirty = false;
					}
					return _currentAssociationCompat;
				}
			}


			public bool IsAssociationSimilar(FFPCompatibility maxCompat)
			{
				return EnsuredAssociatedPlanCompat <= maxCompat;
			}

			[Conditional("DEBUG")]
			public void AssertAssociatedPlanIsCurrent(string reason)
			{
			}

			public void SetAssociatedPlan(string reason, FlightPlan fp)
			{
				if (_associatedPlan == fp)
					return;

				var oldFP = _associatedPlan;
				_associatedPlan = fp;
				// The old plan is unhooked both ways so it stops dirtying this association.
				if (oldFP != null)
				{
					oldFP.SetAssociatedFiledPlan("FFP.SetAssocFP-PrevFP-Replaced", null);
					oldFP.FlightPlanChanged -= AssociatedFlightPlanChanged;
				}
				if (fp != null)
				{
					fp.SetAssociatedFiledPlan("FFP.SetAssocFP", this);
					fp.FlightPlanChanged += AssociatedFlightPlanChanged;
				}
				// Clearing the stored base name reverts to the auto name and marks the association
				// dirty.
				ClearFilenameBase("SetAssociatedPlan");
			}

			private void AssociatedFlightPlanChanged(FlightPlan flightPlan, FlightPlan.ChangeEvent evt)
			{
				MarkAssociationDirty("FPChanged");
			}

			public bool IsExactMatch(string fpNameBase)
			{
				var fpCompat = CheckCompatibility(FilenameBase, fpNameBase);
				return (fpCompat == FFPCompatibility.ExactMatch);
			}

            public bool IsExactMatch(FlightPlan fp, AircraftProfile acp = null)
            {
                var fpCompat = CheckCompatibility(fp, acp);
                return (fpCompat == FFPCompatibility.ExactMatch);
            }

	        public bool CheckIfBriefingSimilarEnough()
		    {
		        return CheckBriefingSimilarity(Briefing?.Basis, FFPCompatibility.Similar_3_DiffSpeedSmall);
            }

            public bool CheckLastBriefingSimilarity(FFPCompatibility maxCompat = FFPCompatibility.Similar_1_DiffTimeSmall)
            {
                return CheckLastBriefingSimilarity(out var _, maxCompat);
            }
		    public bool CheckLastBriefingSimilarity(out FFPCompatibility compat, FFPCompatibility maxCompat = FFPCompatibility.Similar_1_DiffTimeSmall)
		    {
		        return CheckBriefingSimilarity(Briefing?.Basis, out compat, maxCompat);
		    }

		    public bool CheckBriefingSimilarity(FiledData briefBasis, FFPCompatibility maxCompat = FFPCompatibility.Similar_1_DiffTimeSmall)
            {
                return CheckBriefingSimilarity(briefBasis, out var _, maxCompat);
            }

            public bool CheckBriefingSimilarity(FiledData briefBasis, out FFPCompatibility compat, FFPCompatibility maxCompat = FFPCompatibility.Similar_1_DiffTimeSmall)
			{
				compat = CheckBriefingCompatibility(this, briefBasis);

				return (compat <= maxCompat);
			}

			public FFPCompatibility CheckBriefingCompatibility(FiledData briefBasis)
			{
				return CheckBriefingCompatibility(this, briefBasis);
			}

			#region CheckCompatibility

			public bool IsAtLeastAsSimilarAs(FFPCompatibility maxCompat, string baseName1, string baseName2)
			{
				var fpNameCompat = CheckCompatibility(baseName1, baseName2);
				if(fpNameCompat <= maxCompat)
					return true;
				return false;
			}
			public bool IsAtLeastAsSimilarAs(FFPCompatibility maxCompat, FlightPlan fp, AircraftProfile acp=null)
			{
				var fpNameCompat = CheckCompatibility(fp, acp);
				if (fpNameCompat <= maxCompat)
					return true;
				return false;
			}

			public FFPCompatibility CheckCompatibility(FlightPlan fp, AircraftProfile acp = null)
			{
				// A missing plan is treated as least similar rather than throwing.
				if (fp == null)
					return FFPCompatibility.TooDifferent;

				var fpName = fp.GetFiledPlanBaseName(acp);
				return CheckCompatibility(FilenameBase, fpName);
			}

			public static FFPCompatibility CheckBriefingCompatibility(FiledPlan ffp, FiledData briefBasis)
			{
				if (briefBasis == null)
					return FFPCompatibility.TooDifferent;

				if (   ffp.Type != briefBasis.Type 
					|| ffp.DeparturePoint != briefBasis.DeparturePoint 
					|| ffp.Destination != briefBasis.DestinationPoint 
					|| ffp.Route != briefBasis.Route
					)
					return FFPCompatibility.TooDifferent;

				// A briefing speed of 0 means unknown and falls through to the time check. When
				// the speeds differ, the time is not compared at all.
				if (briefBasis.AirspeedKnots != 0 && briefBasis.AirspeedKnots != ffp.AirspeedKnots)
				{
					return _CheckCompat_AirspeedKnots(ffp.AirspeedKnots, briefBasis.AirspeedKnots);
				}

				return _CheckCompat_DepartureTime(ffp.DepartureTimeUTC, briefBasis.DepartureTimeUTC);
			}

			private static FFPCompatibility _CheckCompat_AirspeedKnots(float spd1, float spd2)
			{
				// An own speed of 0 forces the "too big" result, because 999 exceeds the ratio.
				// For example, 100 kt against 106 kt gives 0.06, which is within 7%, so the result
				// is Similar_3.
				float delta = (spd1 == 0 ? 999 : Math.Abs(1 - spd2 / spd1));
				if (delta == 0)
				{
					return FFPCompatibility.ExactMatch;
				}
				if (delta <= SmallSpeedDeltaRatio)
				{
					return FFPCompatibility.Similar_3_DiffSpeedSmall;
				}
				return FFPCompatibility.Similar_4_DiffSpeedTooBig;
			}

			private static FFPCompatibility _CheckCompat_DepartureTime(DateTime utc1, DateTime utc2)
			{
				// A zero tick difference is an exact match. Any nonzero difference is graded by
				// Timing.IsDepartureTimeClose.
				var dt = utc2 - utc1;
				if (dt.Ticks == 0)
				{

					return FFPCompatibility.ExactMatch;
				}
				if (Timing.IsDepartureTimeClose(dt))
				{
					return FFPCompatibility.Similar_1_DiffTimeSmall;
				}

				return FFPCompatibility.Similar_2_DiffTimeTooBig;
			}
			#endregion
		}
		#endregion
	}
}
