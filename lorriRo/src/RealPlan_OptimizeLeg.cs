using System;
using System.Collections.Generic;

using lorriRo.Elevations;

namespace lorriRo
{
    public partial class RealPlan
    {
        /// <summary>
        /// Plans one leg of both candidate routes, from legStart to legEnd (legStart2 to legEnd2 in
        /// the cheapest route). The obstructions in the leg's scope (airspaces, terrain above the
        /// minimum AGL, water, ADS-B required areas) are gathered and stitched per altitude, the
        /// path finder searches around them, and the fastest and cheapest paths it returns are
        /// inserted as Real Plan points before legEnd and legEnd2. On success elapsed moves to the
        /// arrival time, both routes carry the leg's costs, and the leg moves on to the next real
        /// waypoint (endOfBranch once the destination is reached). On failure the legs are left
        /// where they are for Find to move on; failedFindingFuelStop (with a true result) asks Find
        /// to retry the plan with an alternate start.
        /// </summary>
        private bool _OptimizeLeg(int complexityLevel, Progress progress, FlightPlan fastestRoute, FlightPlan cheapestRoute,
            float startingFuel, float preferFuelStopAmt, ref double elapsed, out bool failedFindingFuelStop,
            ref Waypoint legStart, ref Waypoint legEnd, ref Waypoint legStart2, ref Waypoint legEnd2,
            out string errMsg, out bool endOfBranch, out bool wasBlockedByHydro)
        {
            failedFindingFuelStop = false;
            wasBlockedByHydro = false;
            errMsg = null;
            endOfBranch = false;

            if (legStart == null || legEnd == null || legStart2 == null || legEnd2 == null)
            {
                endOfBranch = true;
                errMsg = "The route has no leg left to plan.";
                return false;
            }
            if (_aircraft.CruiseSpeedKnots <= 0)
            {
                errMsg = "The aircraft profile has no cruise speed.";
                return false;
            }

            // A few places are searched from a nearby point; the route is joined to it afterwards.
            _ModifyWaypointLocation(legStart);
            _ModifyWaypointLocation(legEnd);
            Coordinate startLoc = legStart.Location;
            Coordinate endLoc = legEnd.Location;
            _RestoreWaypointLocation(legStart);
            _RestoreWaypointLocation(legEnd);
            bool isStartLanding = legStart.IsLanding;
            bool isEndLanding = legEnd.IsLanding;

            // The path finder gives no path between points this close; the leg is flown direct.
            if (startLoc.IsNearTo(endLoc, 3200))
            {
                elapsed += startLoc.FindDistance(endLoc).InNauticalMiles / _aircraft.CruiseSpeedKnots;
                legEnd.FuelInfo = legStart.FuelInfo;
                legEnd2.FuelInfo = legStart2.FuelInfo;
                legStart = legEnd;
                legStart2 = legEnd2;
                legEnd = legEnd.NextRealWaypoint;
                legEnd2 = legEnd2.NextRealWaypoint;
                endOfBranch = legEnd == null || legEnd2 == null;
                return true;
            }

            int legIndex = progress.Legs.FindIndex(l => l.StartLoc == startLoc);
            if (legIndex >= 0) progress.CurrentLegIndex = legIndex;
            _Progress = progress;
            _CurrentLegProgress = (legIndex >= 0) ? progress.CurrentLeg
                : new Progress.LegProgress(null, startLoc, endLoc, legStart.ObjectCodeName, legEnd.ObjectCodeName, 0, 0, _maxFuelStopGuesses);

            // The altitudes searched: evenly spaced 500 ft multiples between the minimum and the
            // ceiling (more of them at higher complexity), plus the legs' own in-air altitudes.
            Altitude maxMSL, maxAGL, targetMaxMSL;
            DetermineMaxAltitudes(startLoc, endLoc, isStartLanding, isEndLanding, out maxMSL, out maxAGL, out targetMaxMSL);
            List<int> altFtList = new List<int>();
            int stepFt = Math.Max(500, (_maxMSL.Feet - _minMSL.Feet) / (3 + complexityLevel) / 500 * 500);
            for (int ft = (_minMSL.Feet + 499) / 500 * 500; ft <= _maxMSL.Feet; ft += stepFt) altFtList.Add(ft);
            _EnsureInAirAltitudeInList(altFtList, legStart);
            _EnsureInAirAltitudeInList(altFtList, legEnd);
            Altitude[] alts = new Altitude[altFtList.Count];
            for (int i = 0; i < alts.Length; i++) alts[i] = Altitude.FromFeet(altFtList[i]);

            // The scope is widened until no shape blocking the direct line is cut off by it.
            var elevProc = new ElevationProcessor();
            GeoRectangle blockingBounds = GeoRectangle.Null;
            Shape lastBlockingShape = null;
            GeoRectangle legScope = GeoRectangle.Null;
            for (int pass = 0; pass < 3; pass++)
            {
                _FindScope(complexityLevel, startLoc, endLoc, blockingBounds);
                _ExpandScopeForNearbyShapes(startLoc, ref ScopeInner);
                _ExpandScopeForNearbyShapes(endLoc, ref ScopeInner);
                _AdjustScopes();

                ObstructionDataSet = new ObstructionData[alts.Length];
                for (int i = 0; i < alts.Length; i++)
                {
                    List<Shape> shapes = QueryShapesAtAltitude(alts[i], alts[i], i, Scope);
                    int lod = 0;
                    List<GeoShape> contours = elevProc.FindHighTerrainContours(false, complexityLevel, Scope, alts[i] - _minAbsAGL, Altitude.Null, Distance.Zero, ref lod, startLoc, endLoc);
                    if (contours != null)
                    {
                        List<Shape> terrain = _ConvertTerrainShapes(contours, alts[i], i);
                        // Terrain around a landing end is left out so the path can reach the ground there.
                        if (isStartLanding) _RemoveEncapsulatingShapes(startLoc, s_elev0.GetElevation(startLoc), i, alts[i], terrain);
                        if (isEndLanding) _RemoveEncapsulatingShapes(endLoc, s_elev0.GetElevation(endLoc), i, alts[i], terrain);
                        shapes.AddRange(terrain);
                    }
                    GetWaterShapes(Scope, alts[i], i, shapes);
                    if (!_adsbEquipped) shapes.AddRange(_FindAdsbObstructions(shapes, i));
                    _EnsureNoLongShapeLines(shapes);

                    Time stitchStart = Time.ApplicationTime;
                    Stitching.StitchShapes(_CurrentLegProgress.RouteStitching, shapes, true, true, i);
                    StitchingTime += Time.ApplicationTime - stitchStart;
                    if (s_AbortNow || CurrentState.App.IsShuttingDown)
                    {
                        errMsg = "Real Plan was stopped.";
                        return false;
                    }

                    AltitudeChangeCost[] changeCosts = new AltitudeChangeCost[alts.Length];
                    for (int j = 0; j < alts.Length; j++) changeCosts[j] = CalcAltChangeCost(alts[j].Feet, alts[i].Feet);
                    ObstructionDataSet[i] = new ObstructionData(alts[i].Feet, shapes, changeCosts);
                }
                StitchedScope = Scope;

                legScope = new GeoRectangle(startLoc, Distance.FromFeet(6000));
                legScope.ExtendIfNeeded(new GeoRectangle(endLoc, Distance.FromFeet(6000)));
                int topIndex = alts.Length - 1;
                while (topIndex > 0 && alts[topIndex] > targetMaxMSL) topIndex--;
                CurrentObstructions = ObstructionDataSet[topIndex].Obstructions;
                GeoRectangle expand = _ReduceScope(ref legScope, complexityLevel, startLoc, endLoc, CurrentObstructions, ref lastBlockingShape);
                if (expand.IsNull || expand.IsZeroSize()) break;
                blockingBounds = legScope;
            }

            // The path search
            double startHrs = elapsed;
            double directHrs = startLoc.FindDistance(endLoc).InNauticalMiles / _aircraft.CruiseSpeedKnots;
            Altitude takeOffAlt = isStartLanding ? s_elev0.GetElevation(startLoc) : legStart.GetTargetAltitude();
            if (!takeOffAlt.IsValid) takeOffAlt = targetMaxMSL;
            Altitude endAlt = isEndLanding ? Altitude.Null : legEnd.GetTargetAltitude();
            float fuelBeforeFillUp = (legStart.FuelInfo != null) ? legStart.FuelInfo.FuelRemainingBeforeFillup : startingFuel;
            bool isEndFuelStop = legEnd.IsFuelStop;

            PathFinder = new PathFinding(this, ObstructionDataSet, alts, _aircraft, _minAGL, _minAbsAGL, UseWinds);
            PathFinder.Initialize(complexityLevel, _CurrentLegProgress, legStart.ObjectCodeName, startLoc, legEnd.ObjectCodeName, endLoc,
                isEndFuelStop, isStartLanding, isEndLanding, takeOffAlt, endAlt,
                startingFuel, fuelBeforeFillUp, FuelCapacity, preferFuelStopAmt, isEndFuelStop ? FuelCapacity : 0,
                startHrs, null, directHrs, 0, targetMaxMSL, ref legScope);
            PathFinder.AllNodes.SetBoundsForNodes();

            PathFinding.Pathway origPath, cheapestPath;
            int fuelStopCount;
            PathFinding.Pathway fastestPath = PathFinder.FindPath(true, AllowFindFuelStops, FuelCapacity, new List<String5>(),
                out origPath, out errMsg, out fuelStopCount, out cheapestPath, out wasBlockedByHydro);
            if (fastestPath == null || fastestPath.FinalNode == null)
            {
                // A path that exists but runs short of fuel is a fuel stop failure, which Find
                // retries with an alternate start.
                failedFindingFuelStop = AllowFindFuelStops && origPath != null && origPath.Nodes.Count > 1;
                if (errMsg == null || errMsg == "No Error")
                    errMsg = "Unable to find a path from " + legStart.ObjectCodeName + " to " + legEnd.ObjectCodeName + ".";
                return failedFindingFuelStop;
            }
            if (cheapestPath == null || cheapestPath.FinalNode == null) cheapestPath = fastestPath;
            errMsg = null;

            _InsertPath(fastestRoute, fastestPath, legEnd);
            _InsertPath(cheapestRoute, cheapestPath, legEnd2);
            _ModifyFlightPlan(legStart, fastestRoute, true);
            _ModifyFlightPlan(legEnd, fastestRoute, false);
            _ModifyFlightPlan(legStart2, cheapestRoute, true);
            _ModifyFlightPlan(legEnd2, cheapestRoute, false);
            elapsed = fastestPath.FinalNode.HrsAhead;
            // Fueling up at a planned stop takes its time before the next leg.
            if (legEnd.IsFuelStop && legEnd.NextRealWaypoint != null) elapsed += FuelStopIdleTime;

            legStart = legEnd;
            legStart2 = legEnd2;
            legEnd = legEnd.NextRealWaypoint;
            legEnd2 = legEnd2.NextRealWaypoint;
            endOfBranch = legEnd == null || legEnd2 == null;
            return true;
        }

        /// <summary>
        /// Inserts the inner nodes of path before legEnd as Real Plan points (fuel stops as
        /// landings at their airport), gives each (and the leg's start) the altitude of the segment
        /// out of it, from its layer (a path node's is that of the segment into it, the ground at a
        /// landing end), and its arrival time and fuel, and adds the path's costs to the route.
        /// </summary>
        private void _InsertPath(FlightPlan route, PathFinding.Pathway path, Waypoint legEnd)
        {
            legEnd.PreviousRealWaypoint.TargetAltitude = ObstructionDataSet[path.Nodes[1].AltitudeIndex].Altitude;
            for (int n = 1; n < path.Nodes.Count - 1; n++)
            {
                PathFinding.Pathway.PathNode node = path.Nodes[n];
                Waypoint wp;
                Airport.Header apt = node.IsFuelStop ? NavDB.Find.AirportByCode((string)node.FuelInfo.AirportCode) : Airport.Header.Null;
                if (apt.IsValid)
                {
                    wp = new Waypoint(route.Route);
                    wp.AssociateToAirport(apt);
                    wp.IsTakeOffLocation = true;
                    wp.IsFuelStop = true;
                }
                else
                {
                    wp = new Waypoint(route.Route, node.Location);
                    wp.TargetAltitude = ObstructionDataSet[path.Nodes[n + 1].AltitudeIndex].Altitude;
                }
                wp.IsRealPlanPoint = true;
                wp.FuelInfo = node.FuelInfo;
                wp.TimeOffsetFromStart = Time.FromHours(node.HrsAhead - _startingHrsAhead);
                route.Route.Insert(route.Route.IndexOf(legEnd), wp);
            }
            // A priced stop at legEnd fills the tank up to what the path finder allows there.
            PathFinding.FuelingInfo endFuel = path.FinalNode.FuelInfo;
            if (endFuel != null && endFuel.IsValid)
                endFuel.FuelPurchased = Math.Max(0, PathFinder.MaxRefuelAtDestination - endFuel.FuelRemainingBeforeFillup);
            legEnd.FuelInfo = endFuel;
            legEnd.TimeOffsetFromStart = Time.FromHours(path.FinalNode.HrsAhead - _startingHrsAhead);

            route.MaintCost += (int)Math.Round(path.MaintCost);
            route.CostEstimateDollars += (int)Math.Round(path.TotalCost + (endFuel != null ? endFuel.FuelCost : 0));
            route.NetFuelValueGainedDollars += (int)Math.Round(path.NetFuelValue);
        }
    }
}
