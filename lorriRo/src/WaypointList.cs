/*
 * Holds a flight-plan route as an ordered list of Waypoint objects and recomputes everything
 * derived from it. Public edits such as Add, Insert, RemoveAt, Clear and Reverse end in
 * UpdateRouteData (Add and Insert only when no load is in progress). Under Lock, that update
 * renumbers and re-links the waypoints, strips and regenerates synthetic turn, hold and take-off
 * end points, and fills in altitudes, leg distances, times and fuel before _OnChanged runs and
 * RouteUpdated is raised. AnalyzeWinds caches wind and cloud samples in Winds and Clouds, which
 * are later looked up by distance from the start. BaseInsert and BaseRemoveAt shift _selectedIndex
 * so the selection stays on the same waypoint, and EditManager drives interactive insert-and-drag
 * edits through the same methods. The members here hide List<Waypoint> members rather than
 * override them, so calls made through a List<Waypoint> reference bypass all of this bookkeeping.
 */
using System.Collections;
using System.Collections.Generic;
using static lorriRo.MathUtil;
using System;
using Time = lorriRo.Time;

namespace lorriRo
{
    public class WaypointList : List<Waypoint>
    {
        /// <summary>
        /// Static; IsCurrent compares this list against it by reference, and nothing in this class
        /// assigns it.
        /// </summary>
        public static WaypointList CurrentFlightPlanRoute;
        /// <summary>
        /// Monitor object handed to lorriRo.Lock.Execute around the body of the three-argument
        /// _UpdateRouteData.
        /// </summary>
        public readonly object Lock = new object();
        public readonly FlightPlan Plan;
        private bool _isLoadingInProgress;
        public bool IsTempPlan;
        /// <summary>
        /// Waypoint whose removal RemoveAt is carrying out; a nested RemoveAt for the same waypoint
        /// returns at once, and the field is cleared right after the base removal.
        /// </summary>
        private Waypoint _removingWaypoint;
        private string _reversePlatesData;
        private bool _isSelectedWaypointFocused;
        /// <summary>
        /// Zero-based list position of the selection, -1 for none; BaseInsert and BaseRemoveAt
        /// shift it directly without raising SelectedIndexChanged.
        /// </summary>
        private int _selectedIndex;
        /// <summary>
        /// Locations of all waypoints except take-off end points as of the last full analysis;
        /// _HaveWaypointLocationsChangedSinceLastAnalysis compares against it to decide whether
        /// winds must be analyzed again.
        /// </summary>
        private List<Coordinate> _lastAnalyzedCoordinateSet = new List<Coordinate>();
        private DateTime _lastAnalyzedDepartureTimeUTC = DateTime.MinValue;
        /// <summary>
        /// Forces the next change check to report a change; the two-argument _UpdateRouteData
        /// resets it and AllowOptimization to false at the end of every non-empty run.
        /// </summary>
        public bool DoFullAnalysisNextTime;
        public bool AllowOptimization;
        public Waypoint FinalWaypointToAnalyzeNextTime;
        /// <summary>
        /// Waypoints already returned by FindClosestWaypoint during the current round of nearby
        /// picks.
        /// </summary>
        private List<Waypoint> _previouslyFoundWaypoints = new List<Waypoint>();
        /// <summary>
        /// Set once a first pass has had its chance to insert procedure turn points;
        /// RemovePseudoWaypoints and _RemoveTakeOffEndPoints(true) clear it so the next pass
        /// regenerates them.
        /// </summary>
        private bool _areDynamicProcedurePointsAdded;
        public bool DisableRemovalOfUnnecessaryTargetAltitudes;
        /// <summary>
        /// Until Time.ApplicationTime reaches this value, route segments are computed with
        /// forceGround set; see DeferUpdate and AllowUpdate.
        /// </summary>
        private Time _earliestTimeToUpdateRouteData;
        /// <summary>
        /// Result of the previous FindClosestWaypoint call; an equally distant candidate may
        /// replace the current best only while the best is this waypoint.
        /// </summary>
        private Waypoint _lastClosestWaypointFound;
        private static bool s_HasThrownOnTotalDistanceError;
        /// <summary>
        /// Scale for distance ratios: ConvertDistFtToRatio is this divided by the total route
        /// length in feet, so any distance from the start maps into 0..65520, which fits the ushort
        /// CloudSample.DistRatio. Example: a 131040 ft route gives a ratio of 0.5, so a point 65520
        /// ft along maps to 32760.
        /// </summary>
        private const int MaxRatioInt = 65520;
        public const bool IsDebugWeatherSamples = false;
        /// <summary>
        /// Wind samples in order of DistanceFromStart, an order GetWindSample and
        /// GetWindSampleIndex rely on; each holds one value per forecast altitude.
        /// </summary>
        public List<WindSample> Winds = new List<WindSample>();
        /// <summary>
        /// Cloud samples in order of DistRatio, read by GetCloudSample.
        /// </summary>
        public List<CloudSample> Clouds = new List<CloudSample>();

        /// <summary>
        /// The owner may be null; _OnChanged then stops after renumbering, but Reverse, Rebuild and
        /// the IsLoadingInProgress setter read Plan members directly and need an owner.
        /// </summary>
        public WaypointList(FlightPlan owner = null)
        {
            Plan = owner;
            Edited = new EditManager(this);
        }

        bool IsCurrent => (this==CurrentFlightPlanRoute);

        public EditManager Edited { get; private set; }

        /// <summary>
        /// Runs after every UpdateRouteData pass. It renumbers and re-links the waypoints; when an
        /// owner exists it then rebuilds real-plan paths on the owner's Route, which need not be
        /// this list. It shares the plan when that plan is the current one and sharing is on.
        /// OnRouteChanged is called only when this list is the owner's Route, so other lists of the
        /// same plan do not trigger it.
        /// </summary>
        void _OnChanged()
        {
            SetCorrectIndices();
            FlightPlan owner = Plan;
            if (owner==null) return;
            owner.Route.UpdateRealPlanPaths();
            if (owner == CurrentState.FlightPlan && FlightPlan.IsSharingToOtherDevicesNow)
            {
                Data.DataSharing.Instance.ShareFlightPlan(owner, false);
            }
            if (this == owner.Route)
            {
                owner.OnRouteChanged();
            }
        }

        /// <summary>
        /// Assigning false, or assigning anything while the field is already false, recomputes
        /// route data unless the plan is processing instructions or this is a temporary plan.
        /// OnAdded skips its own update while loading is in progress, so a load can add many
        /// waypoints and recompute once at the end. The setter reads Plan, so it needs an owner.
        /// </summary>
        public bool IsLoadingInProgress
        {
            set
            {
                _isLoadingInProgress = value;

                // if not in error and we need an update - do it now
                if (_isLoadingInProgress == false && Plan.IsProcessingInstructions == false)
                {
                    if (IsTempPlan == false)
                    {
                        UpdateRouteData();
                    }
                }
            }
            get
            {
                return _isLoadingInProgress;
            }
        }

        /// <summary>
        /// Appends the waypoint, then lets OnAdded apply landing defaults and recompute, and
        /// finally notifies neighbouring airways.
        /// </summary>
        public void Add(Waypoint waypoint)
        {
            base.Add(waypoint);
            OnAdded(waypoint, Count - 1);
            OnWaypointInserted(waypoint, Count - 1);
        }

        /// <summary>
        /// A waypoint already present by reference is refused: the refusal is logged and the list
        /// is unchanged, so one object never sits in two slots. Otherwise it inserts with the
        /// selection shift, applies OnAdded and notifies neighbouring airways.
        /// </summary>
        public void Insert(int index, Waypoint waypoint)
        {
            foreach (Waypoint waypoint2 in this)
            {
                if (waypoint2 == waypoint)
                {
                    Log.Error("WaypointList.Insert() - already inserted: {0}, {1}, {2}", index, waypoint, base.IndexOf(waypoint));
                    return;
                }
            }

            BaseInsert(index, waypoint);
            OnAdded(waypoint, index);
            OnWaypointInserted(waypoint, index);
        }

        /// <summary>
        /// Raw insertion that keeps the selection on the same waypoint: inserting at or before the
        /// selected position moves the selection up one. Example: selection at 3 and an insert at 2
        /// give a selection of 4; with no selection (-1) no index of 0 or more changes it. No
        /// re-linking or route update happens here.
        /// </summary>
        internal void BaseInsert(int index, Waypoint waypoint)
        {
            base.Insert(index, waypoint);
            if (index <= SelectedIndex)
            {
                _selectedIndex++;
            }
        }

        /// <summary>
        /// An index outside 0..Count-1 yields null instead of throwing. The neighbour lookups
        /// (this[i - 1], this[i + 1]) and the forward scans in this class use that null as their
        /// stop condition.
        /// </summary>
        public Waypoint this[int index]
        {
            get
            {
                if (index < 0) return null;
                if (index >= Count) return null;
                return base[index];
            }
            // Replacement is refused; the setter only logs and the list stays unchanged, so every
            // change goes through the insertion and removal bookkeeping.
            set
            {
                Log.Error("WaypointList[index].Set() - not permitted.  You can only Insert, Add, or Remove waypoints, but NOT replace them via this indexor: {0}, {1}", index, value);
            }
        }

        /// <summary>
        /// Does nothing while a load is in progress. A landable waypoint appended as the new last
        /// entry of a route of two or more becomes a defaulted landing: a take-off location flagged
        /// as defaulted. A previous last waypoint that held only such a default loses its take-off
        /// flag. Example: A, B (defaulted landing) plus a landable C gives A, B, C with the flag
        /// moved to C. Route data is then recomputed.
        /// </summary>
        void OnAdded(Waypoint newWaypoint, int newIndex)
        {
            if (IsLoadingInProgress) return; // (will update it when loading is done)

            if (newWaypoint.CanLandHere && newIndex == Count - 1 && Count >= 2)
            {
                newWaypoint.IsTakeOffLocation = true;
                newWaypoint.WasLandingDefaulted = true;

                // With newIndex 1 the previous entry is the route's start, which is never cleared
                // here.
                if (newIndex > 1)
                {
                    Waypoint back = this[newIndex - 1];
                    if (back.IsTakeOffLocation && back.WasLandingDefaulted)
                    {
                        back.IsTakeOffLocation = false;
                    }
                }
            }

            UpdateRouteData();
        }

        /// <summary>
        /// Tells the airways on both sides of a new waypoint about it, looking past take-off end
        /// points to the real neighbours. The previous waypoint's airway is told only when that
        /// waypoint's ObjectShortName is shorter than six characters and differs from the new
        /// one's. Its return value, whether the airway was split, is then passed to the next
        /// waypoint's airway as its inside flag. The whole method is skipped while the plan loads a
        /// procedure.
        /// </summary>
        public void OnWaypointInserted(Waypoint newWaypoint, int newIndex)
        {
            if(Plan != null && Plan.IsLoadingProcedureNow) return;
            // Neighbours out of range come back null from the indexer, so inserts at either end
            // need no special case.
            Waypoint prevWP = this[newIndex - 1];
            if(prevWP != null && prevWP.IsTakeOffEndPoint) prevWP = prevWP.PreviousWaypoint;
            Waypoint nextWP = this[newIndex + 1];
            if(nextWP != null && nextWP.IsTakeOffEndPoint) nextWP = nextWP.NextWaypoint;

            bool airwayWasSplit = false;
            if (prevWP != null && prevWP.AirwayOwner != null && prevWP.ObjectShortName.Length < 6)
            {
                // True when the new waypoint belongs to an airway other than the neighbour's.
                bool wasInside = newWaypoint.AirwayOwner != null && newWaypoint.AirwayOwner != prevWP.AirwayOwner;
                if (prevWP.ObjectShortName != newWaypoint.ObjectShortName)
                {
                    airwayWasSplit = prevWP.AirwayOwner.OnInsertAdjacentWaypoint(newWaypoint, wasInside);
                }
            }

            if (nextWP != null && nextWP.AirwayOwner != null)
            {
                bool wasInside = newWaypoint.AirwayOwner != null && newWaypoint.AirwayOwner != nextWP.AirwayOwner;
                nextWP.AirwayOwner.OnInsertAdjacentWaypoint(newWaypoint, airwayWasSplit || wasInside);
            }
        }

        /// <summary>
        /// Unlike RemoveAt, this does not touch _selectedIndex. On the emptied list the
        /// recomputation returns early, but _OnChanged still runs.
        /// </summary>
        public void Clear()
        {
            base.Clear();
            UpdateRouteData();
        }

        /// <summary>
        /// Finds the entry through IndexOf, which can match an Equals-equal waypoint when the
        /// object itself is absent (see FindIndexOf). There is no selection adjustment and no route
        /// update; a waypoint that is not found is logged and left alone.
        /// </summary>
        public void BaseRemove(Waypoint wp)
        {
            int index = IndexOf(wp);
            if (index >= 0 && index < Count)
            {
                base.RemoveAt(index);
            }
            else
            {
                Log.Warn("WaypointList.BaseRemove() - out of range: {0}, {1}, {2}", index, Count, wp);
            }
        }

        /// <summary>
        /// Removes through RemoveAt and then carries the removed altitude to a neighbour.
        /// Neighbours and altitudes are read first because RemoveAt re-links and recomputes. After
        /// a take-off location or end point whose target equals the removed altitude, the next
        /// waypoint's explicitly set altitude moves to the take-off location and nothing else
        /// changes. Otherwise a lower previous target is raised to the removed altitude, or, if the
        /// previous target is higher, a next waypoint already reading that altitude gets it
        /// assigned.
        /// </summary>
        public void Remove(Waypoint waypoint)
        {
            Waypoint prev = waypoint.PreviousWaypoint;
            Waypoint next = waypoint.NextRealWaypoint;
            Altitude removedAlt = waypoint.ExpectedAltitude;
            Altitude nextAlt = next != null ? next.GetTargetAltitude() : Altitude.Null;

            int index = IndexOf(waypoint);
            if (index >= 0)
            {
                RemoveAt(index);
                if (prev != null)
                {
                    if (removedAlt.IsValid)
                    {
                        if (prev.IsTakeOffEndPoint || prev.IsTakeOffLocation)
                        {
                            // If its just an expected alt then don't modify the next point, otherwise buble the alt back
                            if (prev.TargetAltitude == removedAlt) // means its without an "Alt@" next to it
                            {
                                // The take-off location is prev itself, or the one prev, as an end
                                // point, links back to.
                                Waypoint takeOffLoc = prev.IsTakeOffLocation ? prev : prev.PreviousTakeOffLocation;
                                if (takeOffLoc != null && takeOffLoc.TargetAltitude == removedAlt && next != null)
                                {
                                    nextAlt = next._TargetAltitudeSet;
                                    if (nextAlt.IsValid)
                                    {
                                        takeOffLoc.UserSetTargetAltitude(nextAlt);
                                    }
                                }
                                return;
                            }
                        }
                    }

                    // Example: prev at 3000 ft and removed at 5000 ft raise prev to 5000; prev at
                    // 7000, removed at 5000 and next reading 5000 give next an assigned 5000.
                    if (prev.GetTargetAltitude().IsValid && removedAlt.IsValid && prev.GetTargetAltitude() != removedAlt)
                    {
                        if (prev.GetTargetAltitude() < removedAlt)
                        {
                            prev.TargetAltitude = removedAlt;
                        }
                        else
                        {
                            if (nextAlt.IsValid && nextAlt == removedAlt)
                            {
                                next.TargetAltitude = removedAlt;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An entry with the same IdNumber wins; failing that an Equals-equal entry is returned, so
        /// the result can be a different but equal object.
        /// </summary>
        public int IndexOf(Waypoint waypoint)
        {
            return FindIndexOf(waypoint, this, false);
        }

        public int IndexOfEquivalent(Waypoint waypoint)
        {
            return FindIndexOf(waypoint, this, true);
        }

        /// <summary>
        /// Scans the whole list once, and a waypoint with the same IdNumber is returned at once.
        /// Otherwise candidates that are Equals, or IsEquivalent when acceptEquivalent is set, are
        /// noted. The last candidate whose Index equals the sought waypoint's Index is preferred,
        /// then the last candidate of any Index, else -1; null input also gives -1. Example: equal
        /// entries at positions 2 and 5, where only position 2 shares the Index, give 2.
        /// </summary>
        public static int FindIndexOf(Waypoint waypoint, List<Waypoint> list, bool acceptEquivalent)
        {
            if (waypoint != null)
            {
                int idx = 0;
                int barelyEquivIndex = -1;
                int anyEquivIndex = -1;
                foreach (Waypoint a in list)
                {
                    if (a.IdNumber == waypoint.IdNumber)
                    {
                        return idx; // if its in the list itself... great!
                    }

                    if (a.Equals(waypoint) || (acceptEquivalent && a.IsEquivalent(waypoint)))
                    {
                        anyEquivIndex = idx;
                        if (a.Index == waypoint.Index)
                        {
                            barelyEquivIndex = idx;
                        }
                    }

                    idx++;
                }

                if (barelyEquivIndex >= 0) return barelyEquivIndex;
                if (anyEquivIndex >= 0) return anyEquivIndex;
            }

            return -1;
        }

        /// <summary>
        /// Raw removal that keeps _selectedIndex on the same waypoint: removing at or before the
        /// selection moves it down one, so removing the selected entry leaves it on the
        /// predecessor, which RemoveAt then corrects. An index at or past Count is ignored; a
        /// negative index is passed on to List.RemoveAt, which throws.
        /// </summary>
        public void BaseRemoveAt(int index)
        {
            if (index >= Count) return;  // already been removed??
            base.RemoveAt(index);  // do the removal first just in case this changes the route

            if (index <= SelectedIndex)
            {
                _selectedIndex--;
            }
        }

        /// <summary>
        /// For a waypoint with an airport, its procedures are unassigned first; for the last
        /// waypoint, its predecessor's procedure is unassigned. After each step the positions are
        /// renumbered and the index is looked up again, and -1 is allowed for. After the removal, a
        /// procedure left with no waypoints, or only this one, is unassigned, and an airway that
        /// started or ended here is narrowed to its real neighbours. Then route data is recomputed
        /// and the selection adjusted.
        /// </summary>
        public void RemoveAt(int index)
        {
            Waypoint wp = this[index];
            // An out-of-range index gives null from the indexer, which equals the cleared guard,
            // so that call returns here too.
            if(wp == _removingWaypoint) return; // avoid recursive processing
            _removingWaypoint = wp;

            if (wp.HasAssociatedAirport)
            {
                FlightPlan.UnAssignProcedures(wp);
                SetCorrectIndices();
                index = IndexOf(wp);
            }

            if (wp == LastWaypoint && wp.PreviousWaypoint?.ProcedureOwner != null)
            {
                wp.PreviousWaypoint.ProcedureOwner.UnAssign("RemoveWP", false);
                SetCorrectIndices();
                index = IndexOf(wp);
            }

            bool selectionShifted = index >= 0 && index <= SelectedIndex;
            if (index >= 0)
            { // is this waypoint still in the list?
                BaseRemoveAt(index);
            }
            _removingWaypoint = null;

            ArincDB.ILoadedProcedure procOwner = wp.ProcedureOwner;
            if (procOwner != null)
            {
                if (procOwner.Waypoints.Count == 0 || (procOwner.Waypoints.Count == 1 && procOwner.Waypoints[0] == wp))
                {
                    wp.ProcedureOwner.UnAssign("RemoveWP2", false);
                }
            }

            if (wp.AirwayOwner != null)
            {
                if (wp == wp.AirwayOwner.FirstWaypoint)
                {
                    wp.AirwayOwner.FirstWaypoint = wp.NextRealWaypoint;
                }
                if (wp == wp.AirwayOwner.LastWaypoint)
                {
                    wp.AirwayOwner.LastWaypoint = wp.PreviousRealWaypoint;
                }
            }

            UpdateRouteData();
            // BaseRemoveAt already moved the selection, so that shift is undone before this check
            // applies it once.
            if (selectionShifted)
            {
                _selectedIndex++;
            }
            // Example: selection 5 and a removal at 2: BaseRemoveAt moves the selection to 4, the
            // undo gives 5, and the setter moves it to 4 again, now clamped and raising
            // SelectedIndexChanged. Removing the selected entry at 5 ends with -1.
            if (SelectedIndex == index)
            {
                SelectedIndex = -1;
            }
            else if (SelectedIndex > index)
            {
                SelectedIndex--;
            }
        }

        /// <summary>
        /// Reverses the route in place. First the take-off end points, procedures and direct-to
        /// insertions are removed, and every target altitude except the first waypoint's is
        /// cleared. After base.Reverse, each airway met has FirstWaypoint and LastWaypoint swapped,
        /// a final airport becomes a landing, and Rebuild recomputes and reloads procedures. The
        /// plan re-derives altitudes when airways were swapped, or when explicit altitudes existed
        /// outside simple mode. The selection is restored by looking up the same object.
        /// </summary>
        public void Reverse()
        {
            bool hadAltitudes = AreAllAltitudesNull() == false;
            bool simpleMode = IsSimpleAltitudeMode();

            Waypoint selWP = SelectedWaypoint;
            _RemoveTakeOffEndPoints();

            Plan.UnloadProcedures(false);
            // Walks backwards so removing at i does not shift the entries still to be visited.
            for(int i=Count-1; i>=0; --i)
            {
                Waypoint wp = this[i];
                if (wp.IsDirectToInsertion)
                {
                    BaseRemoveAt(i);
                }
            }
            UpdateRouteData();

            // otherwise, all altitudes are cleared - reapply below
            if(Count > 0)
            {
                // Stops at 1, so the first waypoint keeps its target altitude.
                for (int i = Count - 1; i >= 1; --i)
                {
                    this[i].TargetAltitude = Altitude.Null;
                }
            }

            Plan.UnloadProcedures(true);
            base.Reverse();

            ArincDB.Airway activeAirway = null;
            bool airwaysWereReversed = false;
            // activeAirway remembers only the previous owner, so the swap runs once per
            // consecutive run of an airway; an airway that reappears after another one is swapped
            // again.
            foreach(Waypoint wp in this)
            {
                if (wp.AirwayOwner != null && wp.AirwayOwner != activeAirway)
                {
                    airwaysWereReversed = true;
                    activeAirway = wp.AirwayOwner;
                    Waypoint tmp = activeAirway.FirstWaypoint;
                    activeAirway.FirstWaypoint = activeAirway.LastWaypoint;
                    activeAirway.LastWaypoint = tmp;
                }
            }

            // The new end is made a landing when it has an airport and was not already a take-off
            // location.
            if (LastWaypoint != null && LastWaypoint.HasAssociatedAirport && LastWaypoint.IsTakeOffLocation == false)
            {
                LastWaypoint.IsTakeOffLocation = true;
            }

            Rebuild();

            if (airwaysWereReversed || (hadAltitudes && simpleMode == false))
            {
                Plan.EnsureReasonableAltitude(false);
            }

            SelectedWaypoint = selWP;
        }

        /// <summary>
        /// Recomputes, then clears redundant target altitudes and reloads procedures, recomputing
        /// again after each step that reports a change. Requires an owner plan.
        /// </summary>
        public void Rebuild()
        {
            UpdateRouteData();

            // for any changes since the last update...
            if (RemoveUnnecessaryTargetAltitudes(true))
            {
                UpdateRouteData();
            }

            if (Plan.ReloadProcedures())
            {
                UpdateRouteData();
            }
        }

        /// <summary>
        /// Raises the static SelectedWaypointFocusChanged only on an actual change; assigning the
        /// current value does nothing.
        /// </summary>
        public bool IsSelectedWaypointFocused
        {
            get
            {
                return _isSelectedWaypointFocused;
            }
            set
            {
                if (_isSelectedWaypointFocused == value) return; // no change?
                _isSelectedWaypointFocused = value;

                if (SelectedWaypointFocusChanged != null)
                {
                    SelectedWaypointFocusChanged(this);
                }
            }
        }

        public static event Action<WaypointList> SelectedWaypointFocusChanged;

        public int SelectedIndex
        {
            set
            {
                SetSelectedIndex(value, true);
            }
            get
            {
                return _selectedIndex;
            }
        }

        /// <summary>
        /// Clamps the request to -1..Count-1. Example: with Count 4, a request of 9 gives 3 and a
        /// request of -5 gives -1; on an empty list every request gives -1. Focus is set only when
        /// a waypoint ends up selected. SelectedIndexChanged fires only when the index moved, and
        /// an exception from a handler is logged instead of reaching the caller.
        /// </summary>
        public void SetSelectedIndex(int selectedIndex, bool isFocused)
        {
            int priorIndex = _selectedIndex;

            selectedIndex = MathUtil.Clamp(selectedIndex, -1, Count - 1);
            if (_selectedIndex != selectedIndex)
            {
                _selectedIndex = selectedIndex;
            }

            IsSelectedWaypointFocused = isFocused && (SelectedWaypoint != null);

            // need to do this last so the Route Index is evaluated correctly
            if (_selectedIndex != priorIndex && SelectedIndexChanged != null)
            {
                try
                {
                    SelectedIndexChanged(this);
                }
                catch (Exception ex)
                {
                    Log.Error("Exception occurred on WaypointList.SelectedIndexChanged() - failed with exception: {0}, {1}", _selectedIndex, ex);
                }
            }
        }

        public event Action<WaypointList> SelectedIndexChanged;

        public void RaiseWaypointClicked(Waypoint waypoint)
        {
            if (WaypointClicked != null)
            {
                WaypointClicked(this, waypoint);
            }
        }
        public event Action<WaypointList, Waypoint> WaypointClicked;

        public void RaiseRouteLineClicked(int fromIndex)
        {
            Waypoint from = this[fromIndex];
            if (from == null) return;

            if (RouteLineClicked != null)
            {
                RouteLineClicked(this, from);
            }
        }
        public event Action<WaypointList, Waypoint> RouteLineClicked; // passes the FROM waypoint

        public Waypoint SelectedWaypoint
        {
            get
            {
                if (_selectedIndex < 0 || _selectedIndex >= Count) return null;
                return this[_selectedIndex];
            }
            set
            {
                // A waypoint that is not in the list makes IndexOf return -1, which clears the
                // selection.
                SelectedIndex = (value == null) ? -1 : IndexOf(value);
            }
        }

        /// <summary>
        /// The waypoint's own valid TargetAltitude wins; otherwise the waypoint found by
        /// GetInheritedWaypointAltitude in either direction supplies it. Altitude.Null when there
        /// is none or the input is null.
        /// </summary>
        public Altitude GetActualWaypointAltitude(Waypoint waypoint)
        {
            if (waypoint == null) return Altitude.Null;
            if (waypoint.TargetAltitude.IsValid) return waypoint.TargetAltitude;
            Waypoint inherited = GetInheritedWaypointAltitude(waypoint, true);
            return inherited == null ? Altitude.Null : inherited.TargetAltitude;
        }

        /// <summary>
        /// Relies on the one-based Index set by SetCorrectIndices, which makes this[Index - 1] the
        /// waypoint itself. If that slot holds another waypoint that differs in location,
        /// dynamic-location flag or short name, the indices are stale: a warning is logged and the
        /// list renumbered before the search. Returns null for a null waypoint or an Index of 0 or
        /// less, as _RemoveTakeOffEndPoints leaves -1 on removed points.
        /// </summary>
        public Waypoint GetInheritedWaypointAltitude(Waypoint waypoint, bool checkBothDirections)
        {
            if (waypoint == null || waypoint.Index <= 0) return null;
            var loggingIndexError = false;
            if (this[waypoint.Index-1] != waypoint)
            {
                var wp = this[waypoint.Index-1];
                if (wp == null || wp.Location != waypoint.Location || wp.HasDynamicLocation != waypoint.HasDynamicLocation || waypoint.ObjectShortName != wp.ObjectShortName)
                {
                    loggingIndexError = true;
                    Log.Warn("GetInheritedWaypointAltitude() - waypoint index was incorrect!: {0}, {1}, {2}", waypoint, this[waypoint.Index - 1], waypoint.Index);
                    SetCorrectIndices();
                    var idx = IndexOf(waypoint);
                    Log.Warn("GetInheritedWaypointAltitude() - corrected!: {0}, {1}", this[waypoint.Index - 1], idx);
                }
            }

            ArincDB.ILoadedProcedure po = waypoint.ProcedureOwner;
            // Scans backwards from the entry just before the waypoint and takes the nearest one
            // with a valid target altitude, skipping procedural runways. For an airport landing it
            // also skips points of another procedure whose PlateType is not Departure. A take-off
            // location without a target ends the search with that location. Candidates that are
            // skipped do not stop the scan.
            for (int idx = waypoint.Index - 2; idx >= 0; idx--)
            {
                Waypoint wp = this[idx];
                if (wp == null)
                {
                    return null;
                }

                if (wp.TargetAltitude.IsValid)
                {
                    ArincDB.ILoadedProcedure owner = wp.ProcedureOwner;
                    if ((!waypoint.IsAirportLanding || owner == null || owner.PlateType == Charts.Type.Departure || owner == po) && !wp.IsProceduralRunway) // only allow intersection wp to inherit alt if its in the departure list
                    {
                        return wp;
                    }
                }
                else if (wp.IsTakeOffLocation)
                {
                    return wp;
                }
            }

            // The forward pass starts at position Index, the entry after the waypoint, and accepts
            // only explicitly set altitudes (_TargetAltitudeSet); a null entry or the end of the
            // list gives null.
            if (checkBothDirections)
            {
                for (int idx = waypoint.Index; idx < Count; idx++)
                {
                    Waypoint wp = this[idx];
                    if (wp == null)
                    {
                        if (loggingIndexError)
                        {
                            Log.WarnLimited("GetInheritedWaypointAltitude() - failed BOTH: {0}", waypoint);
                        }
                        return null;
                    }
                    if (wp._TargetAltitudeSet.IsValid)
                    {
                        return wp;
                    }
                }
            }

            if (loggingIndexError)
            {
                Log.WarnLimited("GetInheritedWaypointAltitude() - failed: {0}, {1}", waypoint, checkBothDirections);
            }
            return null;
        }

        /// <summary>
        /// First waypoint after the given one with an explicitly set altitude, or null; because
        /// Index is one-based, position Index is the next entry. A null waypoint or an Index of 0
        /// or less also gives null.
        /// </summary>
        public Waypoint GetNextChangeInAltitude(Waypoint waypoint)
        {
            if (waypoint == null || waypoint.Index <= 0) return null;
            for (int idx = waypoint.Index; idx < Count; idx++)
            {
                Waypoint wp = this[idx];
                if (wp._TargetAltitudeSet.IsValid)
                {
                    return wp;
                }
            }

            return null;
        }

        public Waypoint FirstWaypoint => (Count > 0) ? this[0] : null;
        public Waypoint LastWaypoint => (Count > 0) ? this[Count - 1] : null;

        /// <summary>
        /// True when no waypoint after the first has an explicitly set altitude, pseudo waypoints
        /// excepted; the first waypoint never counts, so an empty or single-waypoint list is
        /// simple.
        /// </summary>
        public bool IsSimpleAltitudeMode()
        {
            for (int i = 1; i < Count; i++)
            {
                Waypoint wp = this[i];
                if (wp._TargetAltitudeSet.IsValid && !wp.IsPseudoWaypoint) return false;
            }

            return true;
        }

        /// <summary>
        /// True when no waypoint, the first included, has an explicitly set altitude; an empty list
        /// counts as all null.
        /// </summary>
        public bool AreAllAltitudesNull()
        {
            foreach (Waypoint wp in this)
            {
                if (wp._TargetAltitudeSet.IsValid) return false;
            }
            return true;
        }

        /// <summary>
        /// Altitudes that come from a procedure path element are left alone unless forced.
        /// </summary>
        public void SetAllUniformAltitude(Altitude altitude, bool forced)
        {
            foreach (Waypoint waypoint in this)
            {
                if (forced || !waypoint.IsTargetAltitudeSpecifiedByPathElement)
                {
                    waypoint.TargetAltitude = altitude;
                }
            }
        }

        /// <summary>
        /// True when the last SetCorrectIndices found at least one real-plan point.
        /// </summary>
        public bool IsRealPlanOptimized { get; private set; }

        /// <summary>
        /// Full recomputation with altitudes that first removes turn points, followed by restyling
        /// the lines when this list's plan is the current one.
        /// </summary>
        public void UpdateRouteData()
        {
            UpdateRouteData(true);

            if (CurrentState.FlightPlan == Plan)
            {
                CurrentState.FlightPlan.UpdateLineStyles();
            }
        }

        /// <summary>
        /// Numbers Index from 1, so position 0 gets Index 1, and chains NextWaypoint and
        /// PreviousWaypoint between neighbours. The first waypoint's PreviousWaypoint and the last
        /// one's NextWaypoint are not reset here; the first pass of the update does that.
        /// BaseInsert(prevWP.Index, …) relies on this numbering to insert directly after prevWP.
        /// </summary>
        public void SetCorrectIndices()
        {
            bool hasRealPlan = false;
            Waypoint prevWP = null;
            for (int i = 0; i < Count; i++)
            {
                Waypoint wp = this[i];
                if (prevWP != null)
                {
                    prevWP.NextWaypoint = wp;
                    wp.PreviousWaypoint = prevWP;
                }

                prevWP = wp;
                wp.Index = i + 1;
                hasRealPlan |= wp.IsRealPlanPoint;
            }

            IsRealPlanOptimized = hasRealPlan;
        }

        /// <summary>
        /// Groups each run of consecutive real-plan points that are not landings under one
        /// RealPlan.RoutePath owned by the real waypoint just before the run. The path a point
        /// already belongs to is reused and recounted when its Airport is that source and it holds
        /// more than one waypoint; otherwise a new path is made. Any other waypoint ends the run. A
        /// real-plan point with no preceding real waypoint loses its real-plan flag and its path
        /// owner.
        /// </summary>
        public void UpdateRealPlanPaths()
        {
            IRoutePath lastRP = null;
            foreach (Waypoint wp in this)
            {
                if (wp.IsRealPlanPoint && !wp.IsLanding)
                {
                    if (lastRP == null)
                    {
                        var srcWP = wp.PreviousRealWaypoint;
                        if (srcWP != null)
                        {
                            var rp = wp.PathOwner as RealPlan.RoutePath;
                            if (rp != null && rp.Airport == srcWP && rp.WaypointCount>1)
                            {
                                rp.UpdateCount();
                                lastRP = rp;
                            }
                            else
                            {
                                lastRP = new RealPlan.RoutePath(srcWP);
                            }
                            srcWP.PathOwner = lastRP;
                        }
                        else
                        {
                            wp.IsRealPlanPoint = false;
                            Log.WarnLimited("RealPlan point found without an owner: {0}", wp);
                        }
                    }

                    if (wp.PathOwner != lastRP)
                    {
                        wp.PathOwner = lastRP;
                    }
                }
                else
                {
                    lastRP = null;
                }
            }
        }

        internal void UpdateRouteData(bool updateAltitudeData)
        {
            UpdateRouteData(updateAltitudeData, true);
        }
        /// <summary>
        /// Runs the recomputation and then _OnChanged; with removeTurnPoints false, existing turn
        /// and procedural insertion points are kept.
        /// </summary>
        internal void UpdateRouteData(bool updateAltitudeData, bool removeTurnPoints)
        {
            _UpdateRouteData(updateAltitudeData, removeTurnPoints);
            _OnChanged();
        }
        /// <summary>
        /// An empty list is left alone. Otherwise it renumbers, strips take-off end points and,
        /// when removeTurnPoints is set, turn and procedural insertion points. It then clears the
        /// direct-to flag on the first waypoint, runs the locked recomputation, refreshes the
        /// shared fix list, resets the one-shot analysis flags and raises the static RouteUpdated.
        /// </summary>
        internal void _UpdateRouteData(bool updateAltitudeData, bool removeTurnPoints)
        {
            if (Count == 0)
            {
                return;
            }

            SetCorrectIndices();
            // Take-off end points are always removed here; the locked pass re-creates them through
            // DetermineTakeOffEndPoints.
            _RemoveTakeOffEndPoints(removeTurnPoints);

            if(Count > 0 && this[0].IsDirectToInsertion)
            {
                this[0].IsDirectToInsertion = false;
            }

            _UpdateRouteData(updateAltitudeData, true, false);
            _UpdateFixList();

            DoFullAnalysisNextTime = false;
            AllowOptimization = false;

            if (RouteUpdated != null)
            {
                RouteUpdated(this);
            }
        }

        /// <summary>
        /// Reports whether the first pass changed Count; if so, the caller restarts the whole
        /// locked pass. A change that leaves Count the same, such as one insertion plus one
        /// removal, is not reported.
        /// </summary>
        bool _UpdateRoute_FirstPass(bool hasTakeOffEndPoints)
        {
            int oldCount = Count;
            __UpdateRoute_FirstPass(hasTakeOffEndPoints);

            return oldCount != Count;
        }

        /// <summary>
        /// First pass of the recomputation, in two loops. The first loop skips take-off end points;
        /// it aligns each airway's FirstWaypoint and LastWaypoint with the runs of waypoints it
        /// owns and removes duplicates. The second loop renumbers, re-links, sets take-off and
        /// fuel-stop references, and inserts procedure turn points. It then sums leg lengths into
        /// TotalDistance and ConvertDistFtToRatio.
        /// </summary>
        void __UpdateRoute_FirstPass(bool hasTakeOffEndPoints)
        {
            bool loopAgain = true;
            AircraftProfile ap = AircraftProfile.Current;
            Distance distanceFromLastStart = Distance.Zero;
            Distance distanceFromAirport = Distance.Zero;
            Altitude groundElevation = Altitude.Zero;

            // Procedure turn points are generated only when this is not the take-off end point
            // pass and the flag was clear; setting the flag keeps later passes from generating
            // them again.
            bool hasProcWP = !hasTakeOffEndPoints && !_areDynamicProcedurePointsAdded;
            _areDynamicProcedurePointsAdded = true;

            Waypoint prevWP;
            ArincDB.Airway curArwy = null;
            prevWP = null;
            ArincDB.Airway arwBefore = null;
            ArincDB.Airway arwBFeedback = null;
            for (int i = 0; i < Count; ++i)
            {
                Waypoint wp = this[i];
                // A take-off end point (the climb's end, placed on a leg) does not end the airway run it falls in.
                if (wp.IsTakeOffEndPoint) continue;  // ignore the synthetic wps

                // Leaving an airway's run closes it at the last waypoint seen inside it.
                if (curArwy != null && wp.AirwayOwner != curArwy)
                {
                    curArwy.LastWaypoint = prevWP;
                }

                if (wp.AirwayOwner != null)
                {
                    if (wp.AirwayOwner != curArwy)
                    {
                        // On entering a run, FirstWaypoint moves here when the airway had none or
                        // the previous run belonged to a different airway.
                        if (wp.AirwayOwner.FirstWaypoint != wp)
                        {
                            if (wp.AirwayOwner.FirstWaypoint == null || wp.AirwayOwner != arwBefore)
                            {
                                wp.AirwayOwner.FirstWaypoint = wp;
                            }
                        }

                        // Two airway objects with the same encoded ID meeting here are merged: the
                        // current run takes over the other's LastWaypoint, and the waypoint joins
                        // the current run.
                        if (curArwy != null && curArwy.ID.EncodedValue == wp.AirwayOwner.ID.EncodedValue)
                        {
                            curArwy.LastWaypoint = wp.AirwayOwner.LastWaypoint;
                            wp.PathOwner = curArwy;
                        }
                        else if (wp.AirwayOwner.FirstWaypoint == null)
                        {
                            wp.AirwayOwner.FirstWaypoint = wp;
                        }
                    }
                    else if (prevWP != null && prevWP.Location == wp.Location)
                    {
                        // Inside one airway run, a waypoint at the same location as the one before
                        // is removed, and i is stepped back so the next entry is not skipped.
                        BaseRemoveAt(i);
                        --i;
                        continue;
                    }
                }

                prevWP = wp;

                if (curArwy != null && curArwy != arwBefore)
                {
                    arwBefore = curArwy;
                }
                if (curArwy != wp.AirwayOwner)
                {
                    // An airway run of one waypoint whose short name equals the last waypoint of
                    // the run before it is removed, when the current waypoint is not the last and
                    // the entry after it is not on that run's airway. i is stepped back for the
                    // shift.
                    if (arwBFeedback != null && curArwy != null && arwBFeedback.LastWaypoint.ObjectShortName == curArwy.FirstWaypoint.ObjectShortName && curArwy.FirstWaypoint == curArwy.LastWaypoint && wp != LastWaypoint && this[i + 1].AirwayOwner != curArwy)
                    {
                        BaseRemove(curArwy.FirstWaypoint);
                        --i;
                    }
                    arwBFeedback = curArwy;
                    curArwy = wp.AirwayOwner;
                }
            }

            while (loopAgain)
            {
                loopAgain = false;

                int displayIndex = 1;
                distanceFromLastStart = Distance.Zero;
                distanceFromAirport = Distance.Zero;
                Waypoint prevTakeOffPoint = null;
                Waypoint prevFuelStop = Count > 0 ? this[0] : null;
                prevWP = null;

                for (int i = 0; i < Count; ++i)
                {
                    Waypoint wp = this[i];

                    // In the normal pass, dynamic locations are marked stale so procedure elements
                    // recompute them below; the take-off end point pass keeps them.
                    if (hasTakeOffEndPoints == false)
                    {
                        wp.IsDynamicLocationValid = false;
                    }

                    // Each waypoint records the last take-off location and fuel stop before it,
                    // with the first waypoint standing as the initial fuel stop.
                    wp.PreviousTakeOffLocation = prevTakeOffPoint;
                    wp.PreviousFuelStop = prevFuelStop;
                    // A take-off location restarts the distance from the airport and supplies the
                    // ground elevation for dynamic procedure points; a procedural runway does the
                    // same with its element's default altitude.
                    if (wp.IsTakeOffLocation)
                    {
                        prevTakeOffPoint = wp;
                        distanceFromAirport = Distance.Zero;
                        groundElevation = wp.GroundElevation;
                        if (wp.IsFuelStop)
                        {
                            prevFuelStop = wp;
                        }
                    }
                    if (wp.IsProceduralRunway)
                    {
                        distanceFromAirport = Distance.Zero;
                        groundElevation = wp.ProcedureElement._DefaultAltitude;
                    }

                    wp._inheritedTakeOffAltitude = Altitude.Null;

                    wp.Index = i + 1;

                    // UserIndex numbers only visible waypoints. Example: A, a pseudo turn point
                    // and B get 1, -1 and 2.
                    if (wp.IsPseudoWaypoint)
                    {
                        wp.UserIndex = -1;
                    }
                    else
                    {
                        wp.UserIndex = displayIndex;
                        displayIndex++;
                    }

                    wp.PreviousWaypoint = prevWP;
                    wp.NextWaypoint = null;

                    if (prevWP != null)
                    {
                        prevWP.NextWaypoint = wp;

                        // Procedure geometry is worked out on the waypoint before the current one,
                        // because a turn point has to be inserted between the two.
                        if (hasProcWP)
                        {
                            bool skipTheProcedure = false;
                            // prev value - before adding procedural wps
                            if (prevWP.IsTurnEndPoint == false && prevWP.ProcedureElement != null)
                            {
                                // A dynamic procedure point gets its location here. For a
                                // departure, the procedure's vertical rate is first set from the
                                // aircraft's climb speed. FindDynamicCoordinate receives i by ref
                                // and may move it. On failure the point is placed on its
                                // predecessor and no turn is built for this leg.
                                if (prevWP.ProcedureElement.HasDynamicLocation && prevWP.IsDynamicLocationValid == false)
                                {
                                    if (prevWP.ProcedureOwner.PlateType == Charts.Type.Departure)
                                    {
                                        Speed spd = Speed.FromKnots(ap.ClimbSpeedKnots);
                                        int cycleAlt;
                                        prevWP.ProcedureOwner.VerticalRateFPM = ArincDB.FindMinVertSpeedFPM(spd, out cycleAlt);
                                    }

                                    if (prevWP.ProcedureElement.FindDynamicCoordinate(prevWP, ap, distanceFromAirport, groundElevation, this, ref i) == false)
                                    {
                                        skipTheProcedure = true;
                                        Log.WarnLimited("WaypointList.Update() - failed to find Dyn Coord: {0}", prevWP);
                                        if (prevWP.PreviousWaypoint != null)
                                        {
                                            prevWP.Location = prevWP.PreviousWaypoint.Location;
                                        }
                                    }
                                }

                                // currWP moves forward over direct-to insertions of the same
                                // procedure that carry no procedure element, so the turn aims at
                                // the next procedure point. If the first of them lies closer to
                                // prevWP than one turn diameter, the scan stops there. Past the
                                // end of the list currWP becomes null from the indexer.
                                Waypoint currWP = wp;
                                int forwardsIdx = 0;
                                var isDistanceChecked = false;
                                while (currWP != null && (currWP.ProcedureElement == null && currWP.ProcedureOwner == prevWP.ProcedureOwner))
                                {
                                    if (currWP.IsDirectToInsertion == false) break;
                                    if (isDistanceChecked == false)
                                    {
                                        isDistanceChecked = true;
                                        Distance dist = currWP.Location.FindDistance(prevWP.Location);
                                        if (ap.FindTurnDiameter().Feet > dist.Feet)
                                            break;
                                    }
                                    ++forwardsIdx;
                                    currWP = this[i + forwardsIdx]; // could be null to avoid infinite looping going past the end
                                }

                                ArincDB.ProcedureElement peNWP = currWP?.ProcedureElement;

                                if (skipTheProcedure == false && peNWP != null && prevWP.ProcedureOwner == currWP.ProcedureOwner && peNWP.PathAndTermination != ArincDB.PathAndTermination.PI)
                                {
                                    ArincDB.ProcedureElement elementPrevWP = prevWP != null ? prevWP.ProcedureElement : null;
                                    // A turn point needs both legs inside one procedure with no PI
                                    // element on either side. The next element must specify a turn
                                    // direction, or the previous one must have a dynamic location.
                                    // Neither point's location may be customized.
                                    if (prevWP != null && prevWP.ProcedureOwner == currWP.ProcedureOwner && peNWP.PathAndTermination != ArincDB.PathAndTermination.PI && (elementPrevWP == null || elementPrevWP.PathAndTermination != ArincDB.PathAndTermination.PI) && (peNWP.IsTurnDirectionSpecified || (elementPrevWP != null && elementPrevWP.HasDynamicLocation)) && prevWP.IsProceduralLocationCustomized == false && wp.IsProceduralLocationCustomized == false)
                                    {
                                        // The turn point starts at prevWP's location and belongs
                                        // to the next point's procedure.
                                        Waypoint turnWP = new Waypoint(this, prevWP.Location);
                                        turnWP.IsTurnEndPoint = true;
                                        turnWP.ProcedureOwner = currWP.ProcedureOwner;

                                        _CalculateWaypointPrevDistBearing(prevWP);
                                        bool useProjectedTurn = true;
                                        if (peNWP.IsTurnDirectionSpecified)
                                        {
                                            // RF and AF elements get an arc. For AF with a
                                            // reference navaid the navaid is the center; in every
                                            // other case the center is constructed from the two
                                            // points.
                                            if (peNWP.PathAndTermination == ArincDB.PathAndTermination.RF || peNWP.PathAndTermination == ArincDB.PathAndTermination.AF)
                                            {
                                                Coordinate center = Coordinate.Null;
                                                bool turnIsRight;
                                                Distance centerDist = Distance.Null;
                                                Angle nextCourse = peNWP.MagneticCourse;
                                                Angle prevCourse = elementPrevWP.MagneticCourse;

                                                turnWP.Location = wp.Location;

                                                // dirCnt is a signed offset in angle base units,
                                                // positive for a right turn; adding it to a course
                                                // gives the bearing used toward the arc center.
                                                int dirCnt = peNWP.TurnDirection == ArincDB.TurnDirection.R ? 1440 : -1440;
                                                Distance projectedDist = Distance.Zero;
                                                Waypoint compareWP = prevWP.PreviousWaypoint;
                                                // With a navaid, both courses come from the navaid's
                                                // bearings to each point, offset by dirCnt.
                                                if (peNWP.PathAndTermination == ArincDB.PathAndTermination.AF && !peNWP.ReferenceNavaidLocation.IsNull)
                                                {
                                                    center = peNWP.ReferenceNavaidLocation;

                                                    Angle courseToPrev;
                                                    Angle courseToNext;
                                                    Utilities.Geo.FindDistanceCourse(center, prevWP.Location, out centerDist, out courseToPrev);
                                                    Utilities.Geo.FindDistanceCourse(center, wp.Location, out centerDist, out courseToNext);

                                                    prevCourse = Angle.FromBaseUnits(courseToPrev.BaseUnits + dirCnt);
                                                    nextCourse = Angle.FromBaseUnits(courseToNext.BaseUnits + dirCnt);
                                                }
                                                else
                                                {
                                                    // Without a published inbound course, one is taken
                                                    // into prevWP from the previous waypoint, or from
                                                    // the earlier element's fix when that element
                                                    // differs from the previous waypoint's.
                                                    if (prevCourse.IsNull && prevWP.PreviousWaypoint != null)
                                                    {
                                                        Coordinate prevLoc = compareWP.Location;
                                                        if (elementPrevWP.PreviousElement != null && elementPrevWP.PreviousElement != compareWP.ProcedureElement)
                                                        {
                                                            Coordinate backLoc = elementPrevWP.PreviousElement.FixLocation;
                                                            if (backLoc.IsValid) prevLoc = backLoc;
                                                        }

                                                        prevCourse = Utilities.Geo.FindCourse(prevLoc, prevWP.Location);
                                                    }

                                                    if (prevCourse.IsValid)
                                                    {
                                                        // projectedDist, three chords long, is the longest
                                                        // arc accepted below; maxCenterDist is half the
                                                        // chord.
                                                        Distance distToNextWP = Utilities.Geo.FindDistance(prevWP.Location, wp.Location, false);
                                                        projectedDist = Distance.FromFeet(distToNextWP.Feet * 3);
                                                        Distance maxCenterDist = Distance.FromFeet(distToNextWP.Feet >> 1);
                                                        int tdeg = Utilities.Geo.FindTurnDeg(prevCourse, nextCourse, peNWP.TurnDirection, out turnIsRight);

                                                        if (tdeg < 250)
                                                        {
                                                            Angle ar = Angle.FromDegrees(tdeg / 2);
                                                            double sin = ar.SinOf();

                                                            // Chord geometry: an arc that turns by tdeg over a
                                                            // chord c has radius (c/2)/sin(tdeg/2). Example: a
                                                            // 10000 ft chord and a 60° turn give 5000 / 0.5 =
                                                            // 10000 ft. tdeg/2 is integer division, and a
                                                            // negative result is made positive below.
                                                            centerDist = Distance.FromFeet(maxCenterDist.Feet / sin);
                                                            if (centerDist.Feet < 0) centerDist.Feet = -centerDist.Feet;

                                                            Angle tc = Angle.FromBaseUnits(prevCourse.BaseUnits + dirCnt);

                                                            // The center is estimated from each end in turn. The
                                                            // radius is then averaged with the distance from
                                                            // prevWP to the second estimate, and the final
                                                            // center is placed from prevWP along that bearing.
                                                            Coordinate toCenter1 = Waypoint.TurnInfo.FindProjectedCoord(prevWP.Location, tc, centerDist);

                                                            Distance d2;
                                                            Angle bearing2;
                                                            Utilities.Geo.FindDistanceCourse(wp.Location, toCenter1, out d2, out bearing2);
                                                            Coordinate toCenter2 = Waypoint.TurnInfo.FindProjectedCoord(wp.Location, bearing2, centerDist);

                                                            Distance dMaybe;
                                                            Angle bMaybe;
                                                            Utilities.Geo.FindDistanceCourse(prevWP.Location, toCenter2, out dMaybe, out bMaybe);

                                                            centerDist.Feet = (centerDist.Feet + dMaybe.Feet) >> 1;
                                                            center = Waypoint.TurnInfo.FindProjectedCoord(prevWP.Location, bMaybe, centerDist);

                                                            bool tangentIsRight;
                                                            Angle startTangent = Angle.FromBaseUnits(bMaybe.BaseUnits - dirCnt);
                                                            // Tangents at both ends are recomputed from the
                                                            // center and replace the courses; a tangent more
                                                            // than 95° off its course drops the center.
                                                            if (Utilities.Geo.FindTurnDeg(prevCourse, startTangent, ArincDB.TurnDirection.E, out tangentIsRight) > 95)
                                                            {
                                                                center = Coordinate.Null;
                                                            }
                                                            prevCourse = startTangent;

                                                            Angle endTangent = Angle.FromBaseUnits(bearing2.BaseUnits - dirCnt);
                                                            if (Utilities.Geo.FindTurnDeg(nextCourse, endTangent, ArincDB.TurnDirection.E, out tangentIsRight) > 95)
                                                            {
                                                                center = Coordinate.Null;
                                                            }
                                                            nextCourse = endTangent;
                                                        }
                                                    }
                                                }

                                                if (center.IsValid)
                                                {
                                                    turnIsRight = peNWP.TurnDirection == ArincDB.TurnDirection.R;
                                                    var tf = new Waypoint.TurnInfo(center, centerDist, turnIsRight, prevCourse, nextCourse, prevWP.Location);
                                                    turnWP.TurnConfig = tf;
                                                    turnWP.IsTurnEndPoint = true;
                                                    turnWP.IsNonDynamicTurnEndPoint = true;

                                                    // For a constructed arc (projectedDist above zero),
                                                    // the turn point is kept only when the arc is
                                                    // shorter than three chords and its end lies within
                                                    // an eighth of the arc length of wp. Example: an
                                                    // 8000 ft arc must end within 1000 ft. A
                                                    // navaid-centered arc is always inserted.
                                                    bool insertTheWP = true;
                                                    if (projectedDist.Feet > 0)
                                                    {
                                                        insertTheWP = false;
                                                        Distance arcLen = Distance.FromFeet(turnWP.TurnConfig.ArcIncrementDistance.Feet * turnWP.TurnConfig.NumberOfIncrements);
                                                        Distance tooClose = Distance.FromFeet(arcLen.Feet >> 3);
                                                        if (projectedDist.Feet == 0 || arcLen < projectedDist)
                                                        {
                                                            Distance d = Utilities.Geo.FindDistance(turnWP.TurnConfig.GetArcPoint(1d), wp.Location, false);
                                                            if (d < tooClose) insertTheWP = true;
                                                        }
                                                    }
                                                    if (insertTheWP)
                                                    {
                                                        // prevWP.Index is one-based, so this position is
                                                        // directly after prevWP. _AddTurnEndPoint steps i
                                                        // back, so the loop's ++i lands on the new point,
                                                        // which is then processed with the same prevWP.
                                                        BaseInsert(prevWP.Index, turnWP);
                                                        _AddTurnEndPoint(turnWP, prevWP, ref i);
                                                        continue;
                                                    }
                                                }

                                                // An RF or AF leg that did not get an inserted arc
                                                // gets no projected turn either.
                                                useProjectedTurn = false;
                                            }
                                        }

                                        Angle turnCourseChange;
                                        Angle nextCrs;
                                        Coordinate hold;
                                        Coordinate after;
                                        // Other turns use _FindLocationOfTurnEndPoint. When it
                                        // also returns hold and after locations, those become turn
                                        // points inserted in that order after the turn point. The
                                        // after point gets its own arc, drawn from the hold
                                        // location with the same radius and centered on the side
                                        // of its turn.
                                        if (useProjectedTurn && _FindLocationOfTurnEndPoint(turnWP, prevWP, currWP, ap, out turnCourseChange, out nextCrs, out hold, out after))
                                        {
                                            BaseInsert(prevWP.Index, turnWP);
                                            if (hold.IsValid)
                                            {
                                                Waypoint holdWP = new Waypoint(this, hold);
                                                holdWP.IsTurnEndPoint = true;
                                                holdWP.SetProcedureOwner(currWP.ProcedureOwner);
                                                BaseInsert(prevWP.Index + 1, holdWP);

                                                if (after.IsValid)
                                                {
                                                    Waypoint afterWP = new Waypoint(this, after);
                                                    afterWP.IsTurnEndPoint = true;
                                                    afterWP.SetProcedureOwner(currWP.ProcedureOwner);
                                                    BaseInsert(prevWP.Index + 2, afterWP);

                                                    bool turnIsRight;
                                                    Utilities.Geo.FindTurnDeg(turnCourseChange, nextCrs, ArincDB.TurnDirection.E, out turnIsRight);
                                                    Angle inverseTurn = Angle.FromDegrees(turnCourseChange.Degrees + (turnIsRight ? 90 : -90));
                                                    Coordinate turnArcCenter = Waypoint.TurnInfo.FindProjectedCoord(hold, inverseTurn, turnWP.TurnConfig.Radius);
                                                    Waypoint.TurnInfo turn2 = new Waypoint.TurnInfo(turnArcCenter, turnWP.TurnConfig.Radius, turnIsRight, turnCourseChange, nextCrs, hold);
                                                    afterWP.TurnConfig = turn2;
                                                }
                                            }

                                            _AddTurnEndPoint(turnWP, prevWP, ref i);
                                            continue;
                                        }
                                    }
                                }
                            }
                        }

                        // A leg is measured once its end waypoint becomes prevWP and has a
                        // predecessor. Legs that end on a procedural runway do not add to the
                        // distance from the airport.
                        if (prevWP.PreviousWaypoint != null)
                        {
                            // turns are already defined
                            _CalculateWaypointPrevDistBearing(prevWP);

                            distanceFromLastStart += prevWP.DistanceFromPreviousWaypoint;
                            if (prevWP.IsProceduralRunway == false)
                            {
                                distanceFromAirport += prevWP.DistanceFromPreviousWaypoint;
                            }
                        }
                    }
                    else
                    {
                        // WP does not support a bearing or distance
                        wp.PreviousWaypoint = null;
                        wp.BearingFromPreviousWaypoint = null;
                        wp.DistanceFromPreviousWaypoint = Distance.Zero;
                    }

                    prevWP = wp;

                    if (loopAgain) break;
                }
            }

            // Legs are measured when their end becomes prevWP, so the leg into the last waypoint
            // is added here.
            distanceFromLastStart += _CalculateWaypointPrevDistBearing(LastWaypoint);
            TotalDistance = distanceFromLastStart;

            // _FindTotalDistance overwrites both values later when the altitude path runs.
            ConvertDistFtToRatio = MaxRatioInt / TotalDistance.FeetDouble;
        }

        /// <summary>
        /// Renumbers and re-links after an insertion. It then walks from turnWP forward while the
        /// points carry a TurnConfig, sets prevWP as their predecessor and measures each as an arc.
        /// Decrementing index makes the caller's next iteration process turnWP itself.
        /// </summary>
        void _AddTurnEndPoint(Waypoint turnWP, Waypoint prevWP, ref int index)
        {
            index--;
            SetCorrectIndices();

            Waypoint prev = prevWP;
            for (Waypoint cur = turnWP; cur != null && cur.TurnConfig != null; cur = cur.NextWaypoint)
            {
                cur.PreviousWaypoint = prev;
                prev.NextWaypoint = cur;

                _CalculateWaypointPrevDistBearing(cur);
            }
        }

        /// <summary>
        /// Stores and returns the leg length and straight-line bearing from the previous waypoint;
        /// for the first waypoint it returns zero and stores nothing. A take-off end point keeps a
        /// valid length already set on it. A point with a TurnConfig gets the arc length |turn
        /// radians × radius|, less the previous leg when the previous waypoint is a take-off end
        /// point. Example: a 6000 ft radius turning π/2 gives about 9424 ft.
        /// </summary>
        Distance _CalculateWaypointPrevDistBearing(Waypoint wp)
        {
            if (wp.PreviousWaypoint == null) return Distance.Zero;

            Distance dist;
            Angle bearing;
            Utilities.Geo.FindDistanceCourse(wp.PreviousWaypoint.Location, wp.Location, out dist,
                out bearing);

            Distance d = wp.DistanceFromPreviousWaypoint;
            if (wp.IsTakeOffEndPoint && d.IsValid)
            {
                dist = wp.DistanceFromPreviousWaypoint;
            }
            else
            {
                Waypoint.TurnInfo turn = wp.TurnConfig;
                if (turn != null)
                {
                    dist = Distance.FromFeet(Math.Abs((int)(turn.TurnAmountRadians * turn.Radius.Feet)));

                    if (wp.PreviousWaypoint.IsTakeOffEndPoint)
                    {
                        dist -= wp.PreviousWaypoint.DistanceFromPreviousWaypoint;
                    }
                }
            }

            wp.DistanceFromPreviousWaypoint = dist;
            wp.BearingFromPreviousWaypoint = bearing;

            return dist;
        }

        void _RenderCoords(params Coordinate[] coords)
        {
        }

        /// <summary>
        /// Builds the first turn of a procedure leg: a circle of the aircraft's turn radius,
        /// centered at right angles to startCourse on the turn side. Returns the arc's end point,
        /// or Coordinate.Null when the geometry fails. It also outputs the turn, the course flown
        /// after it, and up to two extra points that become hold and after waypoints. With
        /// enforceEndCourse false the exit is the tangent to nextLoc; with true it must rejoin
        /// endCourse through nextLoc.
        /// </summary>
        private Coordinate _DetermineFirstTurnAngle(Coordinate startLoc, Angle startCourse, Coordinate nextLoc, Angle endCourse, ArincDB.TurnDirection turnDir, AircraftProfile acp, out Angle finalCourse, out Coordinate intersectionPoint, out Coordinate intersectionFinal, out Waypoint.TurnInfo turn, bool enforceEndCourse)
        {
            turn = null;

            bool turnIsRight;
            Distance turnRadius = acp.FindTurnRadius();
            int turnTot = Utilities.Geo.FindTurnDeg(startCourse, endCourse, turnDir, out turnIsRight);

            Angle centerAngle = Angle.FromDegrees(startCourse.Degrees + (turnIsRight ? 90 : -90));
            Coordinate center = Waypoint.TurnInfo.FindProjectedCoord(startLoc, centerAngle, turnRadius);

            intersectionPoint = Coordinate.Null;
            intersectionFinal = Coordinate.Null;

            finalCourse = endCourse;

            // Tangent from the circle to nextLoc: the angle between the center-to-nextLoc bearing
            // and the tangent is asin(radius / distance). Example: a 3000 ft radius with nextLoc
            // 6000 ft from the center gives 30°. The +1 keeps the division defined at zero
            // distance; a ratio above 0.99, with nextLoc on or inside the circle, or below 0.0001
            // gives up.
            if (enforceEndCourse == false && nextLoc.IsValid)
            {
                Distance projectedDist;
                Angle projectedCrs;
                Utilities.Geo.FindDistanceCourse(center, nextLoc, out projectedDist, out projectedCrs);

                double sin = (double)turnRadius.Feet / (double)(projectedDist.Feet+1);
                if (sin > .99 || sin < .0001) return Coordinate.Null;

                Angle ar = Angle.FromRadians(Math.Asin(sin));
                endCourse = Angle.FromBaseUnits(projectedCrs.BaseUnits + (turnIsRight ? ar.BaseUnits : -ar.BaseUnits));
            }
            // turn1End is the point of the circle where the heading equals endCourse; center2 is
            // the point of the circle opposite it.
            Angle directionToCenter = Angle.FromDegrees(endCourse.Degrees + (turnIsRight ? -90 : 90));
            Coordinate turn1End = Utilities.Geo.FindCoordinateAtDistanceAndBearing(center, turnRadius, directionToCenter);
            Coordinate center2 = Utilities.Geo.FindCoordinateAtDistanceAndBearing(center, turnRadius, Angle.FromDegrees(directionToCenter.Degrees + 180));

            bool enforceDirect = true;
            finalCourse = endCourse;
            const short maxInterceptAngle = 60; // where 0 is straight at the resume point
            // interceptAngle is endCourse shifted by the constant 360*8 base units; realResumeLoc
            // lies along it from nextLoc, at the turn end's distance from nextLoc.
            Angle interceptAngle = Angle.FromBaseUnits(endCourse.BaseUnits + (short)(360 * 8));
            if (nextLoc.IsValid)
            {
                Distance d = Utilities.Geo.FindDistance(turn1End, nextLoc, false);
                Coordinate realResumeLoc = nextLoc.IsValid ? Utilities.Geo.FindCoordinateAtDistanceAndBearing(nextLoc, d, interceptAngle) : turn1End;

                // dx compares the center's distances to the resume location and to the turn end;
                // the values are squared units, hence the square root. Within 1%, or when the end
                // course is not enforced, no correction is made.
                long turnCenter1ToTurnEnd = Utilities.Geo.FindDistance_SquaredUnits(center, turn1End);
                long turnCenter1ToResumeLoc = Utilities.Geo.FindDistance_SquaredUnits(center, realResumeLoc);
                double dx = Math.Sqrt((double)turnCenter1ToResumeLoc / turnCenter1ToTurnEnd);
                if (enforceEndCourse == false || (dx > 0.99 && dx < 1.01))
                {
                    enforceDirect = false;
                }
                else
                {
                    bool resumeIsFurtherAway = turnCenter1ToResumeLoc > turnCenter1ToTurnEnd;

                    long turnEnd2Dist = Utilities.Geo.FindDistance_SquaredUnits(turn1End, realResumeLoc);
                    long turn2Center2Dist = Utilities.Geo.FindDistance_SquaredUnits(center2, realResumeLoc);

                    bool hasHold = turnEnd2Dist > turn2Center2Dist;

                    int correctIdx;
                    // A resume location beyond the circle gets a fixed 60° correction, whose sign
                    // depends on whether the turn end or the opposite circle point is nearer to
                    // it. One inside the circle gets 45 × (squared-distance ratio)^0.3, and
                    // corrections of 1 or less are dropped. Example: a ratio of 0.1 gives about 45
                    // × 0.50 ≈ 23.
                    if (resumeIsFurtherAway)
                    {
                        correctIdx = hasHold ? maxInterceptAngle : -maxInterceptAngle;
                    }
                    else
                    {
                        double signal = Math.Pow((double)Utilities.Geo.FindDistance_SquaredUnits(turn1End, realResumeLoc) / (double)turnCenter1ToTurnEnd, 0.3);
                        correctIdx = (int)Math.Round(45 * signal);
                        enforceDirect = correctIdx > 1;
                    }

                    // The correction rotates the exit point around the circle, and finalCourse is
                    // the tangent heading at the new exit.
                    Angle angleToProjectedResumeLoc = Angle.FromDegrees(directionToCenter.Degrees + (turnIsRight ? correctIdx : -correctIdx));
                    finalCourse = Angle.FromDegrees(angleToProjectedResumeLoc.Degrees + (turnIsRight ? 90 : -90));

                    // The new exit course is intersected with the line through nextLoc. If the
                    // projected resume point misses the intercept by more than the intercept's own
                    // distance, and that distance exceeds 1000 ft, the turn is rejected.
                    if (enforceDirect)
                    {
                        Coordinate turn1EndProj = Utilities.Geo.FindCoordinateAtDistanceAndBearing(center, turnRadius, angleToProjectedResumeLoc);
                        Coordinate courseIntercept = Utilities.Geo.FindRouteIntersect(turn1EndProj, finalCourse, nextLoc, interceptAngle);
                        Distance distToIntercept = Utilities.Geo.FindDistance(courseIntercept, nextLoc, false);
                        Coordinate preterpolatedResume = Utilities.Geo.FindCoordinateAtDistanceAndBearing(nextLoc, distToIntercept, interceptAngle);

                        Distance unnecessaryDist = Utilities.Geo.FindDistance(courseIntercept, preterpolatedResume, false);
                        const int maxUnnecessaryDist = 1000; // any more error than this and the projection likely failed anyway
                        if (unnecessaryDist.Feet > distToIntercept.Feet && distToIntercept.Feet > maxUnnecessaryDist)
                        {
                            return Coordinate.Null;
                        }
                        else
                        {
                            bool orightIsTrue = resumeIsFurtherAway ? turnIsRight : !turnIsRight;

                            turnTot = Math.Abs(Utilities.Geo.FindTurnDeg(finalCourse, endCourse, ArincDB.TurnDirection.E, out orightIsTrue));
                            // Rejoining endCourse from finalCourse: a change of 15° or less
                            // rejoins directly at the resume point. A larger change is rounded
                            // with a lead of radius × tan(change/2), putting intersectionPoint
                            // that far before the resume point and intersectionFinal that far
                            // after. When the lead would reach past the intercept, the resume
                            // point is used instead. Example: a 90° change with a 3000 ft radius
                            // leads by 3000 ft.
                            if (turnTot <= 15)
                            {
                                intersectionPoint = preterpolatedResume;
                                intersectionFinal = Coordinate.Null;
                            }
                            else
                            {
                                Angle angleToTurnEnd = Angle.FromDegrees(turnTot / 2);
                                Distance extraTurnDist = Distance.FromFeet((int)(Math.Tan(angleToTurnEnd.InRadians()) * turnRadius.Feet));

                                if (extraTurnDist.Feet >= distToIntercept.Feet)
                                {
                                    intersectionPoint = preterpolatedResume;
                                    intersectionFinal = Coordinate.Null;
                                }
                                else
                                {
                                    intersectionPoint = Utilities.Geo.FindCoordinateAtDistanceAndBearing(preterpolatedResume, extraTurnDist, Angle.FromDegrees(finalCourse.Degrees + 180));
                                    intersectionFinal = Utilities.Geo.FindCoordinateAtDistanceAndBearing(preterpolatedResume, extraTurnDist, endCourse);
                                }
                            }
                        }
                    }
                }
            }

            turn = new Waypoint.TurnInfo(center, turnRadius, turnIsRight, startCourse, finalCourse, startLoc);
            // A turn of more than 290° counts as failed geometry.
            if (Math.Abs(turn.TurnAmountDegrees) > 290)
            {
                return Coordinate.Null;
            }

            return turn.GetArcPoint(1.0);
        }

        /// <summary>
        /// Decides whether the leg from prevWP to nextWP gets a turn point and where. It needs
        /// prevWP's inbound bearing; when both points have procedure elements, those elements must
        /// be linked as neighbours. The next course is the element's true course; without one, a
        /// dynamic next point gives up and a fixed one uses the direct course. On success, turnWP
        /// receives its location, TurnConfig and a valid dynamic-location flag.
        /// </summary>
        private bool _FindLocationOfTurnEndPoint(Waypoint turnWP, Waypoint prevWP, Waypoint nextWP, AircraftProfile acp, out Angle finalCourse, out Angle nextCourse, out Coordinate intersectionPoint, out Coordinate intersection2)
        {
            intersectionPoint = Coordinate.Null;
            intersection2 = Coordinate.Null;
            finalCourse = Angle.Null;
            nextCourse = Angle.Null;

            if (nextWP == null || prevWP == null || prevWP.BearingFromPreviousWaypoint.HasValue == false)
            {
                return false;
            }

            Angle prevCourse = prevWP.BearingFromPreviousWaypoint.Value;
            ArincDB.ProcedureElement peNWP = nextWP.ProcedureElement;
            ArincDB.TurnDirection turnDirection = ArincDB.TurnDirection.E;
            ArincDB.ProcedureElement elementPrevWP = prevWP.ProcedureElement;

            if (peNWP != null && elementPrevWP != null)
            {
                // Two elements linked in neither direction get no turn point.
                if ((elementPrevWP.NextElement == null || elementPrevWP.NextElement.IsEquivalent(peNWP) == false) && (peNWP.PreviousElement == null || peNWP.PreviousElement.IsEquivalent(elementPrevWP)==false))
                {
                    return false;
                }
            }

            bool necessaryTurn = false;

            if (peNWP != null)
            {
                nextCourse = peNWP.TrueCourse;
                // A turn is required when the next element's point has a fixed location or the
                // element gives a course.
                necessaryTurn = !nextWP.HasDynamicLocation || nextCourse.IsValid;
                turnDirection = peNWP.TurnDirection;
            }

            if (peNWP == null || nextCourse.IsNull)
            {
                // check for loaded procedures w/out turn info
                if (nextWP.HasDynamicLocation)
                {
                    // NOTE: dynamic end time does not have a specified course, so we need to use the turn radius
                    return false;
                }

                nextCourse = Utilities.Geo.FindCourse(prevWP.Location, nextWP.Location);
                necessaryTurn = false;
            }
            else
            {
                turnDirection = peNWP.TurnDirection;
            }

            if (prevCourse.IsNull || nextCourse.IsNull)
            {
                return false;
            }

            bool turnIsRight;

            int turnTotDeg = Utilities.Geo.FindTurnDeg(prevCourse, nextCourse, turnDirection, out turnIsRight);
            if (Math.Abs(turnTotDeg) < 30)
            {
                return false;
            }

            // Example: a 35° change that is not required and has direction E gives false; the same
            // change with direction R goes on to build a turn.
            if (Math.Abs(turnTotDeg) < 40 && necessaryTurn == false && (turnDirection == ArincDB.TurnDirection.E || turnDirection == default(ArincDB.TurnDirection)))
            {
                return false;
            }

            AircraftProfile.Current.FindTurnDist(turnTotDeg);

            Coordinate protectedDyn = Coordinate.Null;
            Coordinate turnCoord = protectedDyn;
            Waypoint.TurnInfo turnInfo = null;
            // A required turn must rejoin the published course, with no fallback if that fails; a
            // dynamic next point passes a null location, so the turn simply ends on nextCourse.
            // Otherwise the tangent-to-next-point variant is used.
            if (necessaryTurn)
            {
                Coordinate testCoord = nextWP.HasDynamicLocation ? Coordinate.Null : nextWP.Location;
                Coordinate dynProcCenter = _DetermineFirstTurnAngle(prevWP.Location, prevCourse, testCoord, nextCourse, turnDirection, acp, out finalCourse, out intersectionPoint, out intersection2, out turnInfo, true);
                if (dynProcCenter.IsNull) return false;
                protectedDyn = dynProcCenter;
                turnCoord = protectedDyn;
            }

            if (turnCoord.IsNull)
            {
                turnCoord = _DetermineFirstTurnAngle(prevWP.Location, prevCourse, nextWP.Location, nextCourse, turnDirection, acp, out finalCourse, out intersectionPoint, out intersection2, out turnInfo, false);
            }

            if (turnCoord.IsNull) return false;

            turnWP.Location = turnCoord;
            turnWP.IsDynamicLocationValid = true;
            turnWP.TurnConfig = turnInfo;

            return true;
        }
        /// <summary>
        /// Raised from the two-argument _UpdateRouteData after every recomputation of a non-empty
        /// list.
        /// </summary>
        public static event Action<WaypointList> RouteUpdated;

        /// <summary>
        /// Removes every pseudo waypoint, walking backwards so positions stay valid, then renumbers
        /// and clears the procedure-points flag so the next first pass can regenerate turn points.
        /// </summary>
        public void RemovePseudoWaypoints()
        {
            for(int i=Count-1; i>=0; --i)
            {
                if (this[i].IsPseudoWaypoint)
                {
                    BaseRemoveAt(i);
                }
            }

            SetCorrectIndices();
            _areDynamicProcedurePointsAdded = false;
        }
        public void _RemoveTakeOffEndPoints()
        {
            _RemoveTakeOffEndPoints(true);
        }
        /// <summary>
        /// Strips synthetic points. Every waypoint's inherited take-off altitude is cleared and its
        /// take-off end point detached; a target left at ground elevation first gets the end
        /// point's target back. Take-off end points are always removed, and turn end points and
        /// procedural insertions only when removeProceduralPoints is set. Removed points get Index
        /// -1, which GetInheritedWaypointAltitude and GetNextChangeInAltitude turn into null.
        /// </summary>
        public void _RemoveTakeOffEndPoints(bool removeProceduralPoints)
        {
            for(int i=Count-1; i>=0; i--)
            {
                Waypoint wp = this[i];
                wp._inheritedTakeOffAltitude = Altitude.Null;
                if (wp.TakeOffEndPoint != null)
                {
                    if (wp.TargetAltitude == wp.GroundElevation)
                    {
                        wp.TargetAltitude = wp.TakeOffEndPoint.TargetAltitude;
                    }
                    wp.TakeOffEndPoint = null;
                }

                if (wp.IsTakeOffEndPoint || (removeProceduralPoints && (wp.IsTurnEndPoint || wp.IsProceduralInsertion)))
                {
                    BaseRemoveAt(i);
                    wp.Index = -1;
                }
            }

            SetCorrectIndices();
            if (removeProceduralPoints)
            {
                _areDynamicProcedurePointsAdded = false;
            }
        }

        /// <summary>
        /// Reports a change when one is forced or the departure time moved. It also reports one
        /// when the locations, take-off end points left out, differ from the snapshot in count or,
        /// position by position, in value. Example: a snapshot of 3 locations against 4 waypoints
        /// reports a change at the fourth.
        /// </summary>
        private bool _HaveWaypointLocationsChangedSinceLastAnalysis()
        {
            if (DoFullAnalysisNextTime) return true;
            if (StartTimeUTC != _lastAnalyzedDepartureTimeUTC) return true;

            int idx = 0;
            foreach (Waypoint wp in this)
            {
                if (wp.IsTakeOffEndPoint) continue;  // ignore the synthetic wps
                if (idx >= _lastAnalyzedCoordinateSet.Count) return true;
                if (wp.Location != _lastAnalyzedCoordinateSet[idx])
                {
                    return true;
                }
                idx++;
            }

            if (idx != _lastAnalyzedCoordinateSet.Count)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Leaves out take-off end points just as the comparison does, so regenerating them does
        /// not look like a route change.
        /// </summary>
        private void _RecordWaypointLocationsAnalyzed()
        {
            _lastAnalyzedDepartureTimeUTC = StartTimeUTC;
            _lastAnalyzedCoordinateSet.Clear();
            foreach (Waypoint wp in this)
            {
                if (wp.IsTakeOffEndPoint) continue;  // ignore the synthetic wps
                _lastAnalyzedCoordinateSet.Add(wp.Location);
            }
        }

        /// <summary>
        /// Copies the route's fix waypoints that have no user name into the shared
        /// NavaidLayer.FixesInRoute, in route order. When the counts match and every FixName
        /// matches position by position, the shared list is left untouched. Any other difference
        /// clears and refills it, and a route without such fixes empties it.
        /// </summary>
        void _UpdateFixList()
        {
            List<NavDB.FixInfo> desiredFixes = null;
            var fixList = NavDB.NavaidLayer.FixesInRoute;
            foreach (Waypoint wp in this)
            {
                if (wp.Type == Waypoint.WaypointType.Fix && wp.UserName==null)
                {
                    if (desiredFixes == null) desiredFixes = new List<NavDB.FixInfo>();
                    var fix = wp.TypeInfo as Waypoint.WaypointTypeInfo.FixWaypointInfo;
                    desiredFixes.Add(fix.Fix);
                }
            }

            if (desiredFixes == null || desiredFixes.Count == 0)
            {
                fixList.Clear();
            }
            else if (desiredFixes.Count > 0 && desiredFixes.Count == fixList.Count)
            {
                bool different = false;
                for (int i = desiredFixes.Count - 1; i >= 0; --i)
                {
                    if (desiredFixes[i].FixName != fixList[i].Fix.FixName)
                        different = true;
                }

                if (different == false) return;
            }

            fixList.Clear();

            if (desiredFixes != null)
            {
                foreach (var fix in desiredFixes)
                {
                    NavDB.FixInfo.SearchResult item = new NavDB.FixInfo.SearchResult(fix, DistanceBearing.Null);
                    fixList.Add(item);
                }
            }
        }

        /// <summary>
        /// Locked core of the recomputation. Without altitude data only route lines are refreshed.
        /// Otherwise it may analyze winds and lets waypoints add take-off end points, restarting
        /// with hasTakeOffEndPoints set when they do. It builds segments from synthesized expected
        /// altitudes or from altitude changes. Last, it accumulates time and fuel leg by leg and
        /// records the analyzed locations.
        /// </summary>
        void _UpdateRouteData(bool updateAltitudeData, bool updateWinds, bool hasTakeOffEndPoints)
        {
            lorriRo.Lock.Execute(Lock, "UpdateRouteData", () =>
            {
                // Count changed, so positions computed so far are stale and the whole locked pass
                // runs again from the start.
                if (_UpdateRoute_FirstPass(hasTakeOffEndPoints))
                {
                    _UpdateRouteData(updateAltitudeData, updateWinds, hasTakeOffEndPoints);
                    return;
                }
                
                // updateAltitudeData false, as EditManager uses during a drag, rebuilds only the
                // route lines.
                if (updateAltitudeData == false)
                {
                    foreach (Waypoint wp in this)
                    {
                        wp.UpdateRouteLines();
                    }
                }
                else
                {
                    bool haveWPLocsChanged = _HaveWaypointLocationsChangedSinceLastAnalysis();

                    // initialize
                    foreach (Waypoint wsource in this)
                    {
                        wsource.AltitudeChange = null;
                        wsource.IsExpectedAltitudePartOfAscentOrDescent = false;
                    }

                    // && binds tighter than ||, so winds are analyzed when requested and the
                    // locations changed, or whenever no wind samples exist. A plan that is not
                    // current is not sampled while the plate browser is showing.
                    if (updateWinds && haveWPLocsChanged || this.Winds.Count < 1)
                    {
                        // dont waste resources - the route has probably been switched
                        if (Plan == CurrentState.FlightPlan || !UI.Instance.IsPlateBrowserShowing)
                        {
                            AnalyzeWinds();
                        }
                    }

                    // The first waypoint that adds take-off end points ends the loop. The pass
                    // then reruns with end points present and without wind analysis, and the
                    // rerun's first pass does not regenerate procedure turns.
                    bool needSecondPass = false;
                    foreach (Waypoint wsource in this)
                    {
                        if (wsource.DetermineTakeOffEndPoints(this))
                        {
                            needSecondPass = true;
                            break;
                        }
                    }

                    if (needSecondPass)
                    {
                        _UpdateRouteData(true, false, true);
                        return;
                    }

                    bool readyToLoadAlts = AreAllAltitudesNull() == false;
                    // Within two seconds of DeferUpdate, segments are computed with forceGround
                    // set.
                    bool forceGround = Time.ApplicationTime < _earliestTimeToUpdateRouteData;
                    float fuelBurnSinceTakeOff = 0;
                    // With no explicit altitude anywhere, expected altitudes are synthesized.
                    // Take-off locations and grounded points get their ground elevation. Any other
                    // waypoint keeps an expected altitude it already has; failing that, it copies
                    // the nearest earlier one.
                    if (readyToLoadAlts == false)
                    {
                        Distance ascentDistance = Distance.Zero;
                        foreach (Waypoint wp in this)
                        {
                            wp.DistanceFromStart = ascentDistance;
                            wp.AltitudeChange = null;
                            if (wp.IsTakeOffLocation || wp.IsGrounded)
                            {
                                wp.ExpectedAltitude = wp.GroundElevation;
                            }
                            else
                            {
                                // The loop stops at the first earlier waypoint with an expected
                                // altitude, and its last assignment leaves wp with that value, or
                                // null when there is none.
                                Waypoint backWayPoint = wp;
                                while (backWayPoint.ExpectedAltitude.IsNull && backWayPoint.PreviousWaypoint != null)
                                {
                                    wp.ExpectedAltitude = backWayPoint.PreviousWaypoint.ExpectedAltitude;
                                    backWayPoint = backWayPoint.PreviousWaypoint;
                                }
                            }

                            wp.IsExpectedAltitudePartOfAscentOrDescent = false;
                            wp.UpdateRouteSegments(this, forceGround, ref ascentDistance, ref fuelBurnSinceTakeOff, false /* do not process alt chg/wind */);
                            wp.UpdateRouteLines();
                        }
                    }
                    else
                    {
                        // With explicit altitudes, altitude changes and wind are computed first
                        // and then used by each waypoint's segments.
                        ProcessAltitudeChanges();
                        Distance lastWPDist = Distance.Zero;
                        Waypoint.ElevationSampleCount = 0;
                        foreach (Waypoint wp in this)
                        {
                            wp.DistanceFromStart = lastWPDist;
                            wp.FuelBurnedSinceStart = fuelBurnSinceTakeOff;
                            wp.UpdateRouteSegments(this, forceGround, ref lastWPDist, ref fuelBurnSinceTakeOff, true);
                            wp.UpdateRouteLines();
                        }
                    }

                    // The start has zero elapsed time and fuel on every counter; the loop below
                    // writes each later waypoint's counters from the leg that reaches it.
                    FirstWaypoint.TimeOffsetFromStart = Time.Zero;
                    FirstWaypoint.TimeSincePreviousTakeoff = Time.Zero;
                    FirstWaypoint.TimeSinceFuelStop = Time.Zero;
                    FirstWaypoint.FuelBurnedSinceStart = 0;
                    FirstWaypoint.FuelBurnedSincePreviousTakeoff = 0;
                    FirstWaypoint.FuelBurnedSinceFuelStop = 0;

                    Time tot = Time.Zero;
                    Time fromTakeoff = Time.Zero;
                    Time fromFuel = Time.Zero;
                    double totalFuelBurned = 0;
                    double fromTOFuelBurned = 0;
                    double fromFSFuelBurned = 0;
                    Distance fromFSDist = Distance.Zero;

                    // Floors keep the fallback estimate finite: the burn rate is at least 0.1 and
                    // the cruise speed at least 5 kn.
                    double burnRate = AircraftProfile.Current.FuelBurnRate;
                    if (burnRate < 0.1) burnRate = 0.1;
                    int cruiseKn = AircraftProfile.Current.CruiseSpeedKnots;
                    if (cruiseKn < 5) cruiseKn = 5;
                    foreach(Waypoint wp in this)
                    {
                        if(wp.NextWaypoint != null)
                        {
                            // A take-off location restarts the since-takeoff counters; when it is
                            // also a fuel stop, it restarts the since-fuel-stop counters and
                            // distance as well.
                            if (wp.IsTakeOffLocation)
                            {
                                fromTakeoff = Time.Zero;
                                fromTOFuelBurned = 0;
                                if (wp.IsFuelStop)
                                {
                                    fromFuel = Time.Zero;
                                    fromFSFuelBurned = 0;
                                    fromFSDist = Distance.Zero;
                                }
                            }
                            // A leg with computed segments sums their durations, fuel and lengths;
                            // a leg without segments is estimated at cruise speed. Example: 60 NM
                            // at 120 kn takes 0.5 h and, at a burn rate of 10 per hour, burns 5.
                            if (wp.RouteSegments != null)
                            {
                                foreach (var seg in wp.RouteSegments)
                                {
                                    Time segTime = seg.ExpectedDuration;
                                    tot += segTime;
                                    fromTakeoff += segTime;
                                    fromFuel += segTime;
                                    fromFSFuelBurned += seg.FuelBurned;
                                    totalFuelBurned += seg.FuelBurned;
                                    fromTOFuelBurned += seg.FuelBurned;
                                    fromFSDist += seg.Length;
                                }
                            }
                            else
                            {
                                Distance dist = wp.NextWaypoint.DistanceFromPreviousWaypoint;
                                double hours = dist.InNauticalMiles / cruiseKn;
                                Time secs = Time.FromHours(hours);
                                tot += secs;
                                fromTakeoff += secs;
                                fromFuel += secs;
                                double fb = hours*burnRate;
                                fromFSFuelBurned += fb;
                                totalFuelBurned += fb;
                                fromTOFuelBurned += fb;
                                fromFSDist += dist;
                            }

                            // Totals are stored on the leg's end waypoint, so each waypoint holds
                            // the values at its arrival.
                            wp.NextWaypoint.TimeOffsetFromStart = tot;
                            wp.NextWaypoint.TimeSincePreviousTakeoff = fromTakeoff;
                            wp.NextWaypoint.TimeSinceFuelStop = fromFuel;
                            wp.NextWaypoint.FuelBurnedSinceStart = (float)totalFuelBurned;
                            wp.NextWaypoint.FuelBurnedSincePreviousTakeoff = (float)fromTOFuelBurned;
                            wp.NextWaypoint.FuelBurnedSinceFuelStop = (float)fromFSFuelBurned;
                            wp.NextWaypoint.DistanceSinceFuelStop = fromFSDist;
                        }
                    }

                    // Recomputes TotalDistance from the stored leg lengths, turn arcs included,
                    // and snapshots the locations for the next change check.
                    _FindTotalDistance(readyToLoadAlts);
                    _RecordWaypointLocationsAnalyzed();
                }
            }, 300);
        }


        /// <summary>
        /// Each waypoint computes its altitude change and wind against this list; the altitude path
        /// calls this before building segments.
        /// </summary>
        public void ProcessAltitudeChanges()
        {
            foreach (Waypoint wp in this)
            {
                wp.CalculateAltitudeChangeAndWind(this);
            }
        }

        /// <summary>
        /// Counts take-off locations that have a predecessor. Example: A (take-off), B, C
        /// (take-off), D (take-off) gives 2.
        /// </summary>
        public int GetLandingCount()
        {
            int cnt = 0;
            foreach (var wp in this)
            {
                if (wp.IsTakeOffLocation && wp.PreviousWaypoint != null)
                {
                    cnt++;
                }
            }

            return cnt;
        }

        /// <summary>
        /// Redundant target altitudes are cleared first, so optimization waypoints whose altitude
        /// became redundant are removed as well. Walking backwards keeps positions valid as
        /// RemoveAt shrinks the list, and each RemoveAt also recomputes the route.
        /// </summary>
        public void RemoveUnusedOptimizationWaypoints(bool forced)
        {
            RemoveUnnecessaryTargetAltitudes(forced);

            for (int i = Count - 1; i >= 0; --i)
            {
                Waypoint wp = this[i];
                if (wp.WasInsertedForAltitudeOptimization)
                {
                    if (wp.TargetAltitude.IsNull)
                    {
                        RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Clears target altitudes that repeat what the waypoint would inherit from behind. Returns
        /// whether Count differs from its value before the pass; Rebuild uses that to decide on
        /// another recomputation. DisableRemovalOfUnnecessaryTargetAltitudes turns the whole method
        /// off.
        /// </summary>
        public bool RemoveUnnecessaryTargetAltitudes(bool forced)
        {
            if (DisableRemovalOfUnnecessaryTargetAltitudes) return false;

            int oldCount = Count;

            foreach (Waypoint wp in this)
            {
                if (wp.TargetAltitude.IsNull) continue;

                // if we have a synthetic takeoff end point, make sure our TO location has the same target alt
                if (wp.IsTakeOffLocation)
                {
                    // A take-off location gives its target to its take-off end point, or clears
                    // the end point's target when forced; a final airport landing with no next
                    // waypoint has its own target cleared.
                    if (wp.TakeOffEndPoint != null)
                    {
                        wp.TakeOffEndPoint.TargetAltitude = forced ? Altitude.Null : wp.TargetAltitude;
                    }
                    else if (wp.NextWaypoint == null && wp == LastWaypoint && wp.IsAirportLanding)
                    {
                        wp.TargetAltitude = Altitude.Null;
                        continue; // we might limit this further with a check for landable
                    }
                }

                // Take-off end points keep their targets unless forced, and path-element altitudes
                // are always kept.
                if (wp.IsTakeOffEndPoint && forced == false)
                {
                    continue;
                }

                if (wp.IsTargetAltitudeSpecifiedByPathElement)
                {
                    continue;
                }

                // Only backward inheritance counts here. A matching target is cleared unless the
                // next waypoint changes altitude and this waypoint's first segment already climbs
                // or descends; a waypoint with no next one keeps its target. Example: A, B and C
                // all at 5000 ft in level flight: B is cleared, and C keeps its target as the last
                // waypoint.
                Waypoint waypoint2 = GetInheritedWaypointAltitude(wp, false);
                if (waypoint2 != null && waypoint2.TargetAltitude == wp.TargetAltitude)
                {
                    Waypoint nextWayPoint = wp.NextWaypoint;
                    if(nextWayPoint != null)
                    {
                        if(nextWayPoint.AltitudeChange != null)
                        {
                            if(nextWayPoint.AltitudeChange.ChangeInAltitude.Feet != 0 && wp.RouteSegments != null)
                            {
                                if(wp.RouteSegments[0].AltitudeRisePerKFeet.Feet != 0)
                                {
                                    continue;
                                }
                            }
                        }
                        wp.TargetAltitude = Altitude.Null;
                    }
                }
            }

            return Count != oldCount;
        }

        public sbyte GetTailWind(Distance distFromStart, int hoursAhead, Altitude altitude)
        {
            return 0;
        }

        /// <summary>
        /// Opens a two-second window of application time during which recomputations build segments
        /// with forceGround set.
        /// </summary>
        public void DeferUpdate()
        {
            _earliestTimeToUpdateRouteData = Time.ApplicationTime + Time.FromSeconds(2);
        }
        /// <summary>
        /// Closes the deferral window at once.
        /// </summary>
        public void AllowUpdate()
        {
            _earliestTimeToUpdateRouteData = Time.Zero;
        }


        /// <summary>
        /// Returns the non-pseudo waypoints within the given distance, nearest first. SortedList
        /// keys are distances in whole feet, so a tie is bumped a foot at a time until the key is
        /// free. Example: two waypoints at 500 ft get keys 500 and 501. A waypoint object listed
        /// twice is returned once.
        /// </summary>
        public List<Waypoint> FindWaypoints(Coordinate searchLoc, Distance distance)
        {
            SortedList<int, Waypoint> list = new SortedList<int, Waypoint>();

            foreach (Waypoint wp in this)
            {
                if (wp.IsPseudoWaypoint) continue;
                Distance wpToDist = Distance.BetweenCoords(searchLoc, wp.Location);
                if (wpToDist <= distance)
                {
                    if (list.ContainsValue(wp)) continue;  // avoid duplicates
                    while (list.ContainsKey(wpToDist.Feet)) wpToDist.Feet++; // in the unlikely event that two waypoints are precisely the same distance
                    list.Add(wpToDist.Feet, wp);
                }
            }

            return new List<Waypoint>(list.Values);
        }

        /// <summary>
        /// Outputs the lowest and highest of all valid target and expected altitudes. Returns false
        /// when no waypoint has an explicitly set altitude; the outputs then stay at the inverted
        /// start values and expected altitudes are not examined.
        /// </summary>
        public bool FindAltitudeExtents(out Altitude minAltitude, out Altitude maxAltitude)
        {
            minAltitude = Altitude.MaximumAltitude;
            maxAltitude = Altitude.MinimumAltitude;

            if (AreAllAltitudesNull())
            {
                return false;
            }

            foreach (Waypoint wp in this)
            {
                Altitude alt = wp.TargetAltitude;
                if (alt.IsValid == false) continue;

                if (alt > maxAltitude) maxAltitude = alt;
                if (alt < minAltitude) minAltitude = alt;
            }

            foreach (Waypoint wp in this)
            {
                Altitude alt = wp.ExpectedAltitude;
                if (alt.IsValid == false) continue;

                if (alt > maxAltitude) maxAltitude = alt;
                if (alt < minAltitude) minAltitude = alt;
            }

            return true;
        }

        /// <summary>
        /// Lowest and highest ground elevation over all route sub-segments, compared in raw feet.
        /// Always returns true; with no sub-segments the outputs stay inverted, min at
        /// MaximumAltitude and max at MinimumAltitude, so min above max signals that nothing was
        /// found.
        /// </summary>
        public bool FindGroundElevationExtents(out Altitude minElevation, out Altitude maxElevation)
        {
            minElevation = Altitude.MaximumAltitude;
            maxElevation = Altitude.MinimumAltitude;

            foreach (Waypoint wp in this)
            {
                if (wp.RouteSubSegments != null)
                {
                    foreach (Waypoint.RouteSubSegment ss in wp.RouteSubSegments)
                    {
                        Altitude elev = ss.GroundElevation;
                        if (elev.IsValid == false) continue;

                        if (elev._Feet > maxElevation._Feet) maxElevation = elev;
                        if (elev._Feet < minElevation._Feet) minElevation = elev;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Picks the waypoint nearest to location within maxDistance, ignoring non-procedural
        /// pseudo waypoints that are not real-plan points. Earlier picks are kept in
        /// _previouslyFoundWaypoints, so repeated calls can move on to other nearby waypoints.
        /// </summary>
        public Waypoint FindClosestWaypoint(Coordinate location, Distance maxDistance)
        {
            Waypoint bestMatch = null;
            Distance loclBestDist = Distance.MaxValue;
            Boolean firstAttempt = true;

            var matches = new List<Waypoint>();

            foreach (Waypoint wp in this)
            {
                if (wp.IsNonProceduralPseudoWaypoint && wp.IsRealPlanPoint == false) continue;
                Distance wpToDist = Distance.BetweenCoords(location, wp.Location);
                if (wpToDist <= maxDistance)
                {
                    matches.Add(wp);
                    // A candidate must be at least as close as the current best, and an exact tie
                    // replaces the best only while the best is the previous call's result. Until a
                    // waypoint not yet returned is chosen, any closer candidate may take over;
                    // after that, only waypoints not yet returned can.
                    if (wpToDist <= loclBestDist)
                    {
                        if (wpToDist < loclBestDist || bestMatch == _lastClosestWaypointFound)
                        {
                            bool alreadyMatched = _previouslyFoundWaypoints.Contains(wp);
                            if (firstAttempt || alreadyMatched == false)
                            {
                                bestMatch = wp;
                                loclBestDist = wpToDist;
                                firstAttempt = alreadyMatched;
                            }
                        }
                    }
                }

            }

            // lets remember in case the user holds the button to cycle through waypoints
            if (_previouslyFoundWaypoints.Contains(bestMatch))
            {
                // The best is already in the history, so no fresh waypoint was chosen and the
                // round starts over from an empty history.
                _previouslyFoundWaypoints.Clear();
            }
            else
            {
                // remove old records that don't exist anymore
                for (int i = _previouslyFoundWaypoints.Count - 1; i >= 0; --i)
                {
                    // Otherwise, earlier picks that are no longer in range are forgotten.
                    Waypoint wp = _previouslyFoundWaypoints[i];
                    if (matches.Contains(wp) == false)
                    {
                        _previouslyFoundWaypoints.RemoveAt(i);
                    }
                }
            }

            if (bestMatch != null)
            {
                _lastClosestWaypointFound = bestMatch;
                _previouslyFoundWaypoints.Add(bestMatch);
            }

            return bestMatch;
        }
        /// <summary>
        /// Hex string of the XOR of the hash codes of all non-pseudo waypoints, passed to
        /// Utilities.EndN with crcLength and '0'. XOR ignores order, so the same waypoints in
        /// another order give the same value, and a waypoint counted twice cancels itself out.
        /// </summary>
        public string CalculateCRC(int crcLength)
        {
            int xor = 0;
            foreach (Waypoint wp in this)
            {
                if (wp.IsPseudoWaypoint) continue;
                xor ^= wp.GetHashCode();
            }

            return Utilities.EndN(xor.ToString("X"), crcLength, '0');  // eg 00012F9E
        }

        #region segment helpers
        /// <summary>
        /// Returns the RouteSegments of every waypoint but the last.
        /// </summary>
        public System.Collections.Generic.IEnumerable<Waypoint.RouteSegment> GetSegments()
        {
            // Reads by position instead of enumerating the list, so it yields lazily and sees the
            // list as it is at each step.
            if (this.Count >= 2)
            {
                int wpIndex = 0;
                while (wpIndex < this.Count - 1)
                {
                    var wp = this[wpIndex];
                    if (wp != null && wp.RouteSegments != null)
                    {
                        foreach (var seg in wp.RouteSegments)
                        {
                            yield return seg;
                        }
                    }
                    wpIndex++;
                }
            }
            yield break;
        }
        #endregion

        #region route line helpers
        /// <summary>
        /// Pairs a route line with the waypoint it starts from.
        /// </summary>
        public class RouteLineEntry
        {
            public RouteLine Line;
            public Waypoint PreviousWaypoint;
        }

        /// <summary>
        /// Route lines of every waypoint but the last, in route order, yielded lazily in the same
        /// way as GetSegments.
        /// </summary>
        public IEnumerable<RouteLine> GetRouteLines()
        {
            if (this.Count >= 2)
            {
                int wpIndex = 0;
                while (wpIndex < this.Count - 1)
                {
                    var startWp = this[wpIndex];
                    if (startWp.RouteLines != null && startWp.RouteLines.Count > 0)
                    {
                        foreach (var line in startWp.RouteLines)
                        {
                            yield return line;
                        }
                    }
                    wpIndex++;
                }
            }
            yield break;
        }

        /// <summary>
        /// With startWP null, every route line is yielded, paired with its starting waypoint;
        /// otherwise only lines of the entry equal to startWP are yielded.
        /// </summary>
        public IEnumerable<RouteLineEntry> GetRouteLineEntries(Waypoint startWP)
        {
            if (this.Count >= 2)
            {
                bool hasStarted = (startWP == null);
                int wpIndex = 0;
                while (wpIndex < this.Count - 1)
                {
                    var startPoint = this[wpIndex];
                    if ((hasStarted || startPoint == startWP) && startPoint.RouteLines != null && startPoint.RouteLines.Count > 0)
                    {
                        foreach (var line in startPoint.RouteLines)
                        {
                            var rle = new RouteLineEntry() { Line = line, PreviousWaypoint = startPoint };
                            yield return rle;
                        }
                    }
                    wpIndex++;
                }
            }
            yield break;
        }

        /// <summary>
        /// One straight piece of a drawn route with its start and end altitudes; the
        /// DistanceFromLineCalculator built in the constructor supplies its end points.
        /// </summary>
        public class RouteLine
        {
            public static Coordinate1 MaxCrossTrackError = Coordinate1.FromMinutes(50);
            public readonly DistanceFromLineCalculator DFL;

            public Coordinate StartLocation => DFL.LineStart;

            public Coordinate EndLocation => DFL.LineEnd;

            public readonly Distance Length;
            public readonly Angle Course;
            public readonly Altitude StartAltitude;
            public readonly Altitude EndAltitude;

            public static RouteLine Create(Coordinate startLocation, Coordinate endLocation, Altitude startAltitude, Altitude endAltitude)
            {
                var length = startLocation.FindDistance(endLocation);
                return new RouteLine(startLocation, endLocation, length, startAltitude, endAltitude);
            }
            public static RouteLine Create(Coordinate startLocation, Coordinate endLocation, Altitude startAltitude, int altRisePerKFeet)
            {
                var length = startLocation.FindDistance(endLocation);
                // The climb rate is per 1024 ft of length, hence the shift by 10. Example: 500 per
                // 1024 ft over a 2048 ft line gives a 1000 ft change.
                var dalt = (altRisePerKFeet * length.Feet) >> 10;
                var endAltitude = Altitude.FromFeet(startAltitude.Feet + dalt);
                return new RouteLine(startLocation, endLocation, length, startAltitude, endAltitude);
            }
            public RouteLine(Coordinate startLocation, Coordinate endLocation, Distance length, Altitude startAltitude, Altitude endAltitude)
            {
                // MaxCrossTrackError is static, so changing it affects every line built
                // afterwards.
                DFL = new DistanceFromLineCalculator(startLocation, endLocation, MaxCrossTrackError, true);
                Course = Utilities.Geo.FindCourse(startLocation, endLocation);
                Length = length;
                StartAltitude = startAltitude;
                EndAltitude = endAltitude;
            }
            public override string ToString()
            {
                return "RouteLine["+Length+" @ "+Course+", "+StartLocation+" -> "+EndLocation+", "+StartAltitude+" -> "+EndAltitude+"]";
            }
        }
        #endregion

        /// <summary>
        /// Sums the stored leg lengths of waypoints that have a predecessor; a null or negative
        /// length is logged and left out. TotalDistance and the ratio scale are set from the sum.
        /// </summary>
        private void _FindTotalDistance(bool hasAltitude)
        {
            Distance total = Distance.Zero;
            foreach (Waypoint wp in this)
            {
                if (wp.PreviousWaypoint == null) continue;

                if (wp.DistanceFromPreviousWaypoint.IsNull || wp.DistanceFromPreviousWaypoint.Feet < 0)
                {
                    Log.WarnLimited("WaypointList.FindTotalDist() - error: {0}", wp.DistanceFromPreviousWaypoint);
                }
                else
                {
                    total += wp.DistanceFromPreviousWaypoint;
                }
            }

            TotalDistance = total;
            ConvertDistFtToRatio = MaxRatioInt / TotalDistance.FeetDouble;
        }

        public Distance TotalDistance { get; private set; }

        public double ConvertDistFtToRatio { get; private set; }

        /// <summary>
        /// The plan's departure time, or the current UTC time when there is no plan.
        /// </summary>
        public DateTime StartTimeUTC => Plan?.DepartureTimeUTC ?? Time.UtcNow;

        public Time StartTimeOffsetFromWindsForecast => lorriRo.Winds.Database.Instance.Times.GetTimeOffsetFromUTC(StartTimeUTC);

        public int StartMinutesOffsetFromWindsForecast => lorriRo.Winds.Database.Instance.Times.GetMinutesOffsetFromUTC(StartTimeUTC);

        /// <summary>
        /// Sets a temporary query time on the cloud database for the analysis and clears it in
        /// finally, even when the analysis throws.
        /// </summary>
        public void AnalyzeWinds()
        {
            try
            {
                lorriRo.Clouds.Database.Instance.Times.SetTempQueryTimeUTC("Route.AnalyzeWinds", StartTimeUTC, 2000);
                _AnalyzeWinds();
            }
            finally
            {
                lorriRo.Clouds.Database.Instance.Times.ClearTempQueryTimeUTC("Route.AnalyzeWinds");
            }
        }

        /// <summary>
        /// Rebuilds the wind and cloud caches. They are cleared first and left empty when winds are
        /// disabled, no altitude is set, or the route has fewer than two waypoints. Otherwise each
        /// waypoint appends samples along its legs. Then, under the wind data lock, every sample
        /// gets a wind per forecast altitude, clouds are fetched when their data is ready, and
        /// speed gradients between altitudes are stored.
        /// </summary>
        private void _AnalyzeWinds()
        {
            ResetWindCache();
            if (!lorriRo.Winds.Database.IsEnabled) return;
            if (AreAllAltitudesNull()) return;
            if (Count < 2) return;

            Distance distFromStart = Distance.Zero;
            bool isSampling = false;
            double hoursAhead = StartTimeOffsetFromWindsForecast.ToHours();
            Altitude sampleAltitude = Altitude.Null;
            int sampleIndex = -1;
            Distance climbDistance = Distance.Zero;
            foreach (Waypoint wp in this)
            {
                // A take-off location with a target above ground works out the distance needed to
                // climb there, which is handed by ref to FindWeatherSamples together with the
                // running distance, time and sample counters.
                if (wp.IsTakeOffLocation && wp.TargetAltitude.IsValid)
                {
                    Altitude groundElev = wp.GroundElevation;
                    Altitude climb = wp.TargetAltitude - groundElev;
                    if (climb.Feet > 0 && groundElev.IsValid)
                    {
                        VerticalSpeed climbRate;
                        climbDistance = Waypoint.AltitudeChangeCalculations.CalculateDistanceRequiredToChangeAltitude(wp, groundElev, climb, true, out climbRate);
                    }
                }

                wp.FindWeatherSamples(ref distFromStart, ref isSampling, ref sampleAltitude, ref hoursAhead, ref sampleIndex, ref climbDistance);
            }

            var wdb = lorriRo.Winds.Database.Instance;
            var cdb = lorriRo.Clouds.Database.Instance;
            bool procClouds = lorriRo.Clouds.Database.IsReadyAndRecent;
            lorriRo.Lock.Execute(lorriRo.Winds.Database.DataLock, "WindData.UpdateQuery", () =>
            {
                List<int> altitudesFeet = wdb.MetaData.AltitudesFeet;
                int altCount = altitudesFeet.Count;
                var wind = lorriRo.Winds.Wind.Null;
                // For each altitude level, samples are walked backwards, and the region cache is
                // reloaded only when the region or time index differs from the previous sample.
                // The initial -2 forces a load for the first sample. Example: consecutive samples
                // in regions 4, 4 and 7 at one time index load region 4 once and region 7 once.
                for (int altIdx = 0; altIdx < altCount; altIdx++)
                {
                    Altitude altitude = Altitude.FromFeet(altitudesFeet[altIdx]);
                    int regionIndex = -2;
                    int timeIndex = int.MinValue;
                    lorriRo.Winds.Region region = null;
                    for (int s = this.Winds.Count - 1; s >= 0; s--)
                    {
                        WindSample sample = this.Winds[s];
                        var indices = sample.Indices;
                        bool regionChanged = false;
                        if (indices.RegionIndex != regionIndex)
                        {
                            regionChanged = true;
                            regionIndex = indices.RegionIndex;
                            region = wdb.GetRegion(regionIndex);
                            region?.EnsureCache(sample.TimeIndex, altitude);
                        }

                        // A negative region index has no data and gets Wind.Null.
                        if (regionIndex < 0)
                        {
                            wind = lorriRo.Winds.Wind.Null;
                        }
                        else
                        {
                            // A time change within the same region reloads its cache; after a
                            // region change, EnsureCache was already called with this sample's
                            // time.
                            if (sample.TimeIndex != timeIndex)
                            {
                                timeIndex = sample.TimeIndex;
                                if (!regionChanged)
                                {
                                    region._LoadCache(timeIndex, altitude);
                                }
                            }
                            wind = region.GetData_Fast(indices.LtIndex, indices.LgIndex);
                        }

                        sample.Values[altIdx] = wind;
                    }
                }

                // Each cloud sample is fetched at its own indices and then merged with up to two
                // side samples, whose offsets are packed into LeftIndicesOffset and
                // RightIndicesOffset.
                if (procClouds)
                {
                    for (int c = this.Clouds.Count - 1; c >= 0; c--)
                    {
                        CloudSample cs = this.Clouds[c];
                        cs.Cloud = cdb.GetData(cs.Indices, cs.TimeIndex);
                        if (cs.LeftIndicesOffset != 0)
                        {
                            _MergeWithCloudSideSample(ref cs, cs.LeftIndicesOffset);
                        }
                        if (cs.RightIndicesOffset != 0)
                        {
                            _MergeWithCloudSideSample(ref cs, cs.RightIndicesOffset);
                        }
                        this.Clouds[c] = cs;
                    }
                }

                // Speed gradient between neighbouring altitude levels, in encoded speed per 4096
                // ft, stored as the lower level's up-delta and the upper level's down-delta.
                // Example: 10 at 3000 ft and 30 at 6000 ft give 4096 × 20 / 3000 = 27. A null
                // lower level leaves both deltas unset.
                foreach (WindSample sample in this.Winds)
                {
                    var lower = sample.Values[0];
                    Altitude lowerAlt = Altitude.FromFeet(altitudesFeet[0]);
                    int idx = 1;
                    for (; idx < altCount; idx++)
                    {
                        Altitude upperAlt = Altitude.FromFeet(altitudesFeet[idx]);
                        var upper = sample.Values[idx];
                        if (!lower.IsNull)
                        {
                            int speedDiff = upper.EncodedSpeed - lower.EncodedSpeed;
                            int altDiff = upperAlt.Feet - lowerAlt.Feet;
                            sbyte delta = (sbyte)(4096 * speedDiff / altDiff);
                            lower.SpeedDeltaUp_per4Kft = delta;
                            upper.SpeedDeltaDown_per4Kft = delta;
                        }
                        // Each level is written back after its up-delta is set; the last level is
                        // written after the loop, carrying its down-delta.
                        sample.Values[idx - 1] = lower;
                        lowerAlt = upperAlt;
                        lower = upper;
                    }
                    sample.Values[idx - 1] = lower;
                }
            }, 300);
        }

        /// <summary>
        /// idxOffsets packs two offsets into its nibbles, each stored plus one: the high nibble
        /// steps LtIndex and the low nibble LgIndex. Example: 0x21 gives +1 on LtIndex and 0 on
        /// LgIndex. The cloud of that side cell is merged into cs.
        /// </summary>
        private void _MergeWithCloudSideSample(ref CloudSample cs, sbyte idxOffsets)
        {
            short ltOffset = (short)((idxOffsets >> 4) - 1);
            short lgOffset = (short)((idxOffsets & 15) - 1);
            var indices = cs.Indices;
            indices.LtIndex += ltOffset;
            indices.LgIndex += lgOffset;
            var sideCloud = lorriRo.Clouds.Database.Instance.GetData(indices, cs.TimeIndex);
            cs.Cloud.MergeWith(ref sideCloud);
        }

        public void ResetWindCache()
        {
            this.Winds.Clear();
            this.Clouds.Clear();
        }

        /// <summary>
        /// Returns the last sample whose start is not beyond distFromStart, searching only after
        /// startIndex; when the first sample searched already starts beyond it, startIndex comes
        /// back. Example: samples at 0, 10 and 20 NM, a distance of 15 and startIndex -1 give 1. An
        /// empty cache gives -1, and a distance past the last start gives the last index.
        /// </summary>
        public int GetWindSampleIndex(Distance distFromStart, int startIndex)
        {
            int count = this.Winds.Count;
            if (count == 0) return -1;

            for (int i = startIndex + 1; i < count; i++)
            {
                WindSample sample = this.Winds[i];
                if (distFromStart < sample.DistanceFromStart)
                {
                    return i - 1;
                }
            }

            return count - 1;
        }

        /// <summary>
        /// The same lookup from the start of the cache: a distance before the first sample returns
        /// the first, one past the last returns the last, and an empty cache returns null.
        /// </summary>
        public WindSample GetWindSample(Distance distFromStart)
        {
            if (this.Winds.Count == 0) return null;

            WindSample prev = this.Winds[0];
            foreach (WindSample sample in this.Winds)
            {
                if (distFromStart < sample.DistanceFromStart)
                {
                    return prev;
                }
                prev = sample;
            }

            return this.Winds[this.Winds.Count - 1];
        }

        /// <summary>
        /// Sample covering the given ratio on the ConvertDistFtToRatio scale; CloudSample.Null when
        /// there are no cloud samples.
        /// </summary>
        public CloudSample GetCloudSample(ushort distRatio)
        {
            if (this.Clouds.Count == 0) return CloudSample.Null;

            CloudSample prev = this.Clouds[0];
            foreach (CloudSample sample in this.Clouds)
            {
                if (distRatio < sample.DistRatio)
                {
                    return prev;
                }
                prev = sample;
            }

            return prev;
        }

        /// <summary>
        /// Tracks one interactive edit, either a newly inserted waypoint or an existing one being
        /// dragged, from OnStarted to OnEnded, and raises a static event at each stage. OnEnded
        /// either keeps the result or undoes it.
        /// </summary>
        public class EditManager
        {
            private WaypointList _list;
            /// <summary>
            /// Null until the drag threshold is crossed, then true for the rest of the edit.
            /// </summary>
            private bool? _wasDragged;

            internal EditManager(WaypointList list)
            {
                _list = list;
            }

            public bool IsWaypointNew { get; private set; }
            public bool WasWaypointNew { get; private set; }
            public Waypoint Waypoint { get; private set; }
            public Coordinate WaypointInitialLocation { get; private set; }
            public Time StartTime { get; private set; }
            public Time EditDuration => Time.ApplicationTime - StartTime;
            public System.Drawing.Point StartMousePosition { get; private set; }
            public Waypoint PreviousWaypoint { get; private set; }

            public static event Action<WaypointList> Started;
            public static event Action<WaypointList, System.Drawing.Point> Dragged;
            public static event Action<WaypointList, System.Drawing.Point, bool> DragEnded;
            public static event Action<WaypointList, WaypointListEditEvent> Ended;

            /// <summary>
            /// Starts an edit unless the plan refuses a drag. A non-negative insertionIndex marks
            /// the waypoint as new: it is inserted there and selected; otherwise the existing
            /// waypoint is selected. Only route lines are refreshed here, and the full altitude
            /// update runs in OnEnded. Returns whether the edit started.
            /// </summary>
            public bool OnStarted(Waypoint editedPoint, int insertionIndex, System.Drawing.Point mousePosition)
            {
                if (editedPoint.Route.Plan.CanStartDrag() == false)
                {
                    // this will be recalled shortly, but only after the point is added to the currently loaded procedure, so bail!
                    return false;
                }

                _wasDragged = null;

                StartTime = Time.ApplicationTime;
                StartMousePosition = mousePosition;
                IsWaypointNew = (insertionIndex >= 0) && editedPoint != null;
                WasWaypointNew = IsWaypointNew;
                Waypoint = editedPoint;
                WaypointInitialLocation = Waypoint.Location;
                PreviousWaypoint = null;

                editedPoint.Route.Plan.OnUserDragBegun(editedPoint);

                if (IsWaypointNew)
                {
                    _list.Insert(insertionIndex, editedPoint);

                    _list.SelectedIndex = insertionIndex;
                }
                else
                {
                    _list.SelectedIndex = _list.IndexOf(editedPoint);
                }


                // this needs to be run in case this is THE PLANE waypoint in which case it was moved forwards a slot, so if we
                // aren't ready to update the route data, it will crash and_list is needed...
                PreviousWaypoint = Waypoint;
                _list.UpdateRouteData(false /* just update the route lines */);

                if (Started != null)
                {
                    Started(_list);
                }

                return true;
            }

            /// <summary>
            /// Only forwards the mouse position to Dragged handlers; the drag threshold is checked
            /// in WasDragged.
            /// </summary>
            public void OnDragged(System.Drawing.Point mousePosition)
            {
                if (Dragged != null)
                {
                    Dragged(_list, mousePosition);
                }
            }

            /// <summary>
            /// wasDragged is evaluated only when DragEnded has handlers.
            /// </summary>
            public void OnDragEnded(System.Drawing.Point mousePosition)
            {
                if (DragEnded != null)
                {
                    bool wasDragged = WasDragged(mousePosition);
                    DragEnded(_list, mousePosition, wasDragged);
                }
            }

            public object LastHandledChangeEvent { get; private set; }

            /// <summary>
            /// Finishes the edit, clearing its state first so a second call returns at once. A
            /// cancelled new waypoint is removed; Remove already recomputes the route, so the
            /// update here is skipped. A cancelled move restores the start location. Then the full
            /// update runs, Ended is raised with the outcome, and a committed edit is reported to
            /// the plan last.
            /// </summary>
            public void OnEnded(bool isCommitted, bool wasDragged, object changeEvent = null)
            {
                if (Waypoint == null) return;
                var ed = Waypoint;
                var isNew = IsWaypointNew;

                Waypoint = null;
                IsWaypointNew = false;

                if (ed == null) return;

                bool okToUpdateRoute = true;
                if (isCommitted == false)
                {
                    if (isNew)
                    {
                        _list.Remove(ed);
                        okToUpdateRoute = false;
                    }
                    else
                    {
                        ed.Location = WaypointInitialLocation;
                    }
                }

                if (okToUpdateRoute)
                {
                    if (changeEvent != null)
                    {
                        LastHandledChangeEvent = changeEvent;
                    }
                    _list.UpdateRouteData(true);
                }

                if (Ended != null)
                {
                    WaypointListEditEvent wsEvent = new WaypointListEditEvent(ed, isNew, isCommitted == false, wasDragged);
                    Ended(_list, wsEvent);
                }

                if (isCommitted)
                {
                    ed.Route.Plan.OnUserDragCommitted(ed);
                }
            }

            public bool WasDraggedTooSoon()
            {
                if (_wasDragged.HasValue && _wasDragged.Value == false)
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Once the mouse has moved 20 pixels or more from the start position, the answer stays
            /// true for the rest of the edit. Example: a 12 px move returns false and stays
            /// undecided; a later 25 px move latches true.
            /// </summary>
            public bool WasDragged(System.Drawing.Point currentMousePosition)
            {
                if (_wasDragged.HasValue) return _wasDragged.Value;

                const int    MinMouseDragPixels = 20;
                if (lorriRo.MathUtil.FindPointDistance(StartMousePosition, currentMousePosition) >= MinMouseDragPixels)
                {
                    _wasDragged = true;
                    return _wasDragged.Value;
                }

                return false;
            }
        }

        #region Event Args
        /// <summary>
        /// Outcome of an edit as passed to EditManager.Ended; WasEditCommitted is the negation of
        /// WasEditCancelled.
        /// </summary>
        public class WaypointListEditEvent
        {
            public readonly Waypoint Waypoint;
            public readonly bool IsWaypointNew;
            public readonly bool WasEditCancelled;
            public readonly bool WasDragged;
            public bool WasEditCommitted => WasEditCancelled == false;

            public WaypointListEditEvent(Waypoint waypoint, bool isNew, bool wasCancelled, bool wasDragged)
            {
                Waypoint = waypoint;
                IsWaypointNew = isNew;
                WasEditCancelled = wasCancelled;
                WasDragged = wasDragged;
            }
        }
        #endregion

        #region weather samples
        /// <summary>
        /// Cloud data for one point along the route, placed by DistRatio on the 0..65520 route
        /// scale and by region, time and grid indices.
        /// </summary>
        public struct CloudSample
        {
            /// <summary>
            /// RegionIndex -2 marks the Null sample, and IsValid accepts any larger value, -1
            /// included.
            /// </summary>
            public static readonly CloudSample Null = new CloudSample() { RegionIndex = -2 };

            public ushort DistRatio;
            public sbyte RegionIndex;
            public sbyte TimeIndex;
            public short LtIndex;
            public short LgIndex;
            public Clouds.Cloud Cloud;
            public short GroundElevFt;
            public sbyte LeftIndicesOffset;
            public sbyte RightIndicesOffset;

            public Coordinate Location { get { return Coordinate.Null; } set { } }
            public bool IsNull => RegionIndex == -2;
            public bool IsValid => RegionIndex > -2;

            public override string ToString()
            {
                return string.Format("CS[{0}:{1}:({2},{3})] = {4}", DistRatio, TimeIndex, LtIndex, LgIndex, Cloud);
            }

            /// <summary>
            /// Cloud starts as Null until _AnalyzeWinds fills it.
            /// </summary>
            public CloudSample(ushort distRatio, sbyte timeIndex, Clouds.Database.IndexResult indices, sbyte leftIdxOfs, sbyte rightIdxOfs)
            {
                DistRatio = distRatio;
                RegionIndex = indices.RegionIndex;
                TimeIndex = timeIndex;
                LtIndex = indices.LtIndex;
                LgIndex = indices.LgIndex;
                Cloud = lorriRo.Clouds.Cloud.Null;
                GroundElevFt = 0;
                LeftIndicesOffset = leftIdxOfs;
                RightIndicesOffset = rightIdxOfs;
            }

            public Clouds.Database.IndexResult Indices => new Clouds.Database.IndexResult() {RegionIndex = RegionIndex, LtIndex = LtIndex, LgIndex = LgIndex};
        }

        /// <summary>
        /// Wind for one stretch of route starting at DistanceFromStart, with one value in Values
        /// per forecast altitude, in the wind database's altitude order; EndDistanceFromStart
        /// starts at MaxValue.
        /// </summary>
        public class WindSample
        {
            public int ID;
            public Winds.Database.IndexResult Indices;
            public Distance DistanceFromStart;
            public Distance EndDistanceFromStart;
            public Angle RouteCourse;
            public int TimeIndex;
            public Speed Airspeed;
            public Winds.Wind[] Values;
            public Coordinate Location { get { return Coordinate.Null; } set { } }
            public bool IsValid => Indices.RegionIndex >= 0;
            public WindSample(int id, Winds.Database.IndexResult indices, Distance distFromStart, Angle routeCourse, Speed airspeed, int timeIndex, int altCount)
            {
                ID = id;
                Indices = indices;
                DistanceFromStart = distFromStart;
                EndDistanceFromStart = Distance.MaxValue;
                RouteCourse = routeCourse;
                Airspeed = airspeed;
                TimeIndex = timeIndex;
                Values = new Winds.Wind[altCount];
            }

            public override string ToString()
            {
                return "Wind[" + DistanceFromStart + ", " + Airspeed + " @" + RouteCourse + ", " + Indices + "]";
            }

            /// <summary>
            /// These overloads fill in this sample's own airspeed and route course.
            /// </summary>
            public bool CalculateTailWind(int altIndex, Altitude altitudeDelta, out int tailWind)
            {
                return CalculateTailWind(altIndex, altitudeDelta.Feet, Airspeed.Knots, RouteCourse, out tailWind);
            }
            public bool CalculateTailWind(int altIndex, int altDeltaFt, int knots, out int tailWind)
            {
                return CalculateTailWind(altIndex, altDeltaFt, knots, RouteCourse, out tailWind);
            }
            /// <summary>
            /// Tail-wind component from the wind triangle. The wind speed at the level is adjusted
            /// by the stored gradient; ground speed is airspeed × cos(crab angle) plus the wind
            /// along the course, and the result is ground speed minus airspeed. Returns false with
            /// 0 when the level has no wind; winds under 2 return true with 0.
            /// </summary>
            public bool CalculateTailWind(int altIndex, int altDeltaFt, int knots, Angle routeCourse, out int tailWind)
            {
                tailWind = 0;
                var val = Values[altIndex];
                if (val.IsNull) return false;
                int windKts = val.EncodedSpeed;
                // The gradient is per 4096 ft, hence the shift by 12. Example: +13 per 4096 ft at
                // 3000 ft above the level gives 3000 × 13 / 4096 = 9 more.
                if (altDeltaFt >= 0)
                {
                    windKts += (altDeltaFt * val.SpeedDeltaUp_per4Kft)>> 12;
                }
                else
                {
                    windKts += (altDeltaFt * val.SpeedDeltaDown_per4Kft)>> 12;
                }

                // prevent div by zero or really high values...
                if (windKts >= knots) windKts = knots - 1;
                // Clamped below the airspeed so the arcsine argument stays under one. Example: a
                // wind of 120 at an airspeed of 100 is treated as 99.
                if (windKts >= 2)
                {
                    Angle oppcourse = Angle.FromBaseUnits(val.Direction.BaseUnits + 2880);
                    Angle inputCourse = routeCourse - oppcourse;
                    // insetAngle is the crab angle, the arcsine of the crosswind's share of the
                    // airspeed. Trig values shifted down by 13 are treated as fractions of 4096,
                    // so posPart (airspeed × its cosine) and negPart (wind × cosine of
                    // inputCourse) come back in speed units after the shift by 12.
                    Angle insetAngle = Angle.FromDegrees(MathUtil.TrigMath.FastArcSinDegrees(((inputCourse.SinOf_s25() >> 13) * windKts) / knots));
                    int projectedRatio = insetAngle.CosOf_s25() >> 13;
                    int posPart = (knots * projectedRatio) >> 12;

                    int cosOffset = (inputCourse.CosOf_s25() >> 13);
                    int negPart = (windKts * cosOffset) >> 12;
                    int addition = posPart + negPart;

                    tailWind = addition - knots;
                }
                return true;
            }
        }
        #endregion
    }

}
