/*
 * Prepares the inputs for routing one leg of a flight plan: it nudges certain waypoints, estimates
 * altitude ceilings from ground elevation and ramp rates, and sizes the rectangular search scope
 * around the leg. _FindScope builds Scope, ScopeInner and ScopeInner2 from the leg geometry and a
 * complexity level, and _AdjustScopes then rebuilds the outer rectangles from ScopeInner.
 * _ReduceScope grows a smaller rectangle from the shapes that the straight path and its corner
 * detours cross, and it can return an enlargement around a blocking shape. Airspace queries filter
 * layers by the settings and by the altitude band before wrapping the results as Shape objects.
 * Shared state includes the scope rectangles, _scopeExpandAmt, _airspaceLayers and the static
 * s_AbortNow flag, which is checked after each stitch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lorriRo.Elevations;

namespace lorriRo
{
    public partial class RealPlan
    {
        #region MkFlightPlan Code
        /// <summary>
        /// Returns a replacement location for a waypoint. Four listed codes get fixed coordinates,
        /// any waypoint inside _floridaKeys gets one shared coordinate, and one more code is
        /// checked only after that area test. Anything else gets Coordinate.Null, which
        /// _ModifyFlightPlan treats as no change.
        /// </summary>
        private Coordinate __GetWaypointModifiedLocation(Waypoint wp)
        {
            switch (wp.ObjectCodeName)
            {
                case "9N2":
                    return Coordinate.FromDMS(39, 50, 38, -075, 17, 32);
                case "LA98":
                    return Coordinate.FromDMS(29, 11, 58, -089, 20, 36);
                case "5LA6":
                    return Coordinate.FromDMS(28, 58, 37, -089, 23, 04);
                case "MSY":
                    return Coordinate.FromDMS(29, 59, 08, -090, 15, 54);
            }

            // Runs before the second switch, so a "NEW" waypoint lying inside this area gets the
            // area coordinate instead of its own.
            if (_floridaKeys.ContainsCoord(wp.Location))
                return Coordinate.FromDMS(24, 43, 08, -081, 04, 32);


            switch (wp.ObjectCodeName)
            {
                case "NEW":
                    return Coordinate.FromDMS(30, 01, 44, -090, 01, 24);
            }

            return Coordinate.Null;
        }

        /// <summary>
        /// Looks up the waypoint's current location in _waypointLocs and writes the mapped location
        /// back. Waypoints whose location has no entry are left untouched.
        /// </summary>
        private void _RestoreWaypointLocation(Waypoint wp)
        {
            Coordinate loc;
            if (!_waypointLocs.TryGetValue(wp.Location, out loc))
                return;

            wp.Location = loc;
        }

        /// <summary>
        /// Inserts an extra real-plan waypoint at wp's replacement location into fp.Route. Nothing
        /// is added when there is no replacement, or when the replacement lies less than 3 NM from
        /// the current location. isStart picks the insertion index.
        /// </summary>
        private void _ModifyFlightPlan(Waypoint wp, lorriRo.FlightPlan fp, bool isStart)
        {
            Coordinate newLoc = __GetWaypointModifiedLocation(wp);

            if (newLoc.IsNull)
                return;

            var dist = wp.Location.FindDistance(newLoc);
            if (dist.InNauticalMiles < 3)
                return;

            Waypoint newWp = new Waypoint(fp.Route, newLoc);
            newWp.IsRealPlanPoint = true;

            // Starts from wp.Index but takes the index of the last route waypoint sharing wp's
            // location, so several waypoints at one spot resolve to the final one.
            int ind = wp.Index;
            foreach (var wpt in fp.Route)
            {
                if (wp.Location == wpt.Location)
                    ind = wpt.Index;
            }

            if (isStart)
            {
                fp.Route.Insert(ind, newWp);
            }
            else
            {
                // For an end waypoint the new point is inserted one position lower than for a
                // start waypoint.
                fp.Route.Insert(ind - 1, newWp);
            }
        }


        /// <summary>
        /// Adds water shapes only when _avoidWater is set. The query altitude is raised by
        /// _waterAvoidanceModifer steps of Hydro.FeetPerIndex; for example, a modifier of 2 and 500
        /// ft per index turn 3000 ft into 4000 ft. The blobs are stitched and appended to shapes
        /// only when GetHydroBlobs reports success.
        /// </summary>
        public void GetWaterShapes(GeoRectangle area, Altitude alt, int altIndex, List<Shape> shapes)
        {
            if (_avoidWater)
            {
                List<Shape> waterShapes = new List<Shape>();
                Altitude waterAlt = alt;
                waterAlt.Feet += _waterAvoidanceModifer * RealPlan.Hydro.FeetPerIndex;
                if (RealPlan.Hydro.GetHydroBlobs(waterAlt, area, waterShapes))
                {
                    Stitching.StitchShapes(null, waterShapes, false, true, altIndex);
                    // Returning here leaves shapes unchanged when an abort was requested during
                    // stitching.
                    if (s_AbortNow)
                        return;

                    shapes.AddRange(waterShapes);
                }
            }
        }

        /// <summary>
        /// Thin wrapper over DetermineMaxAltitudes that keeps only the target ceiling.
        /// </summary>
        public Altitude DetermineMaxTargetAltitude(Coordinate startLoc, Coordinate endLoc, bool isStartLanding, bool isEndLanding)
        {
            // Figure (anticipated) max-MSL altitude...
            Altitude maxMSL, maxAGL, targetMaxMSL;
            DetermineMaxAltitudes(startLoc, endLoc, isStartLanding, isEndLanding, out maxMSL, out maxAGL, out targetMaxMSL);
            return targetMaxMSL;
        }

        /// <summary>
        /// Estimates altitude limits for a leg from the ground elevations and ramp rates. With
        /// landings at both ends, the climb and descent ramps over half the leg are averaged. With
        /// one landing end, the full leg length and that end's rate and ground elevation are used.
        /// With no landing, _minAGL and _maxMSL are taken as they are.
        /// </summary>
        public void DetermineMaxAltitudes(Coordinate startLoc, Coordinate endLoc, bool isStartLanding, bool isEndLanding, out Altitude maxMSL, out Altitude maxAGL, out Altitude targetMaxMSL)
        {
            Altitude startGroundMSL = s_elev0.GetElevation(startLoc);
            Altitude endGroundMSL = s_elev0.GetElevation(endLoc);

            // Average of the two ground elevations. It is used only in the two-landing case.
            Altitude baseAGL = Altitude.FromFeet((startGroundMSL.Feet + endGroundMSL.Feet) / 2);
            if (isStartLanding && isEndLanding)
            {
                Coordinate middleLoc = Coordinate.Lerp(startLoc, endLoc, 0.5);
                Distance middlePlaneDist = startLoc.FindDistance(middleLoc);

                // Example: a half-leg of 30,000 ft with a RampFtPerClimbFt of 20 gives 1.5 × 30000
                // / 20 = 2250 ft.
                Altitude rampUp = Altitude.FromFeet((int)(1.5 * middlePlaneDist.Feet / RampFtPerClimbFt));
                Altitude rampDown = Altitude.FromFeet((int)(1.5 * middlePlaneDist.Feet / RampFtPerDescentFt));
                maxAGL = Altitude.FromFeet((rampUp.Feet + rampDown.Feet) / 2);
                // Adds a fixed 50 ft margin on top of the average ground elevation plus the ramp
                // height.
                maxMSL = Altitude.FromFeet(50 + baseAGL.Feet + maxAGL.Feet);
            }
            else if (isStartLanding)
            {
                Distance middlePlaneDist = startLoc.FindDistance(endLoc);
                maxAGL = Altitude.FromFeet((int)(1.5 * middlePlaneDist.Feet / RampFtPerClimbFt));
                maxMSL = Altitude.FromFeet(50 + startGroundMSL.Feet + maxAGL.Feet);
            }
            else if (isEndLanding)
            {
                Distance middlePlaneDist = startLoc.FindDistance(endLoc);
                maxAGL = Altitude.FromFeet((int)(1.5 * middlePlaneDist.Feet / RampFtPerDescentFt));
                maxMSL = Altitude.FromFeet(50 + endGroundMSL.Feet + maxAGL.Feet);
            }
            else
            {
                maxAGL = _minAGL;
                maxMSL = _maxMSL;
            }

            // Example: a maxMSL of 5000 and a maxAGL of 2000 give a target of 5000 − 1500 = 3500
            // ft. It is computed before the quartering below, so it uses the full maxAGL.
            targetMaxMSL = maxMSL - Altitude.FromFeet((int)(0.75 * maxAGL.Feet)); 

            // The caller receives a quarter of the ramp height, for example 2000 becomes 500.
            maxAGL.Feet /= 4;
        }
        
        /// <summary>
        /// Enlarges scope when loc lies inside, or too near, a source obstruction whose name
        /// contains "CLASS B". A 10×10-minute query around loc tests this first. Then a
        /// 90×90-minute query is stitched, and each shape carrying an obstruction name that
        /// contains loc has its bounds, padded by 5 minutes, merged into scope.
        /// </summary>
        private void _ExpandScopeForNearbyShapes(Coordinate loc, ref GeoRectangle scope)
        {
            List<GeoShape> airspaces = new List<GeoShape>();

            var nearbyScope = GeoRectangle.FromCenterAndSize(loc, Coordinate.FromMinutes(10, 10));
            _QueryAirspaces(Altitude.Zero, _maxMSL, airspaces, nearbyScope);

            var shapes = _ConvertShapes(0, airspaces, 0);

            bool isLocInB = false;
            foreach (var s in shapes)
            {
                foreach (var sh in s.GetSourceObstructions())
                {
                    if (sh.Name.Contains("CLASS B") && Shape.IsPointInsideOrTooNearShape(loc, sh))
                        isLocInB = true;
                }
            }

            if (!isLocInB)
                return;

            // airspaces is not cleared, so the wider query appends to the results of the first
            // one.
            nearbyScope = GeoRectangle.FromCenterAndSize(loc, Coordinate.FromMinutes(90, 90));

            _QueryAirspaces(Altitude.Zero, _maxMSL, airspaces, nearbyScope);
            shapes = _ConvertShapes(0, airspaces, 0);

            var cropAmt = Coordinate.FromMinutes(5, 5);

            Stitching.StitchShapes(null, shapes, true, false, 0);
            if (s_AbortNow)
                return;

            List<string> names = new List<string>();
            foreach (var s in shapes)
            {
                foreach (var sh in s.GetSourceObstructions())
                {
                    // Uses strict containment, unlike the inside-or-too-near test above, and
                    // records each name once.
                    if (Shape.IsPointInsideShape(loc, sh) && !names.Contains(sh.Name))
                        names.Add(sh.Name);
                }
            }

            if (names.Count > 0)
            {
                foreach (var s in shapes)
                {
                    foreach (var sh in s.GetSourceObstructions())
                    {
                        if (names.Contains(sh.Name))
                        {
                            var bnds = s.Bounds;
                            bnds.Expand(cropAmt);
                            if (!scope.Contains(bnds))
                                scope.ExtendIfNeeded(bnds);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Inserts the waypoint's target altitude in feet into the ascending list, keeping it
        /// sorted and free of duplicates. Landing waypoints and invalid altitudes are skipped.
        /// Example: [1000, 3000] with 2000 becomes [1000, 2000, 3000], and 5000 would be appended
        /// at the end.
        /// </summary>
        private void _EnsureInAirAltitudeInList(List<int> altFtList, Waypoint wp)
        {
            if (wp.IsLanding)
                return;

            Altitude alt = wp.GetTargetAltitude();
            if (!alt.IsValid)
                return;

            var altFt = alt.Feet;

            if (altFtList.Contains(altFt))
                return;

            bool inserted = false;

            for (int i = 0; i < altFtList.Count; i++)
            {
                if (altFt < altFtList[i])
                {
                    altFtList.Insert(i, altFt);
                    inserted = true;
                    break;
                }
            }
            
            if (!inserted)
                altFtList.Add(altFt);
        }

        /// <summary>
        /// Returns the ADS-B-required shapes from ADSBRequired.str that lie in Scope, renamed
        /// "AdsbReq" and wrapped at altIndex. It returns an empty list when the file is missing.
        /// The database is loaded once into the static s_AdsbRequiredSpaces and reused by later
        /// calls.
        /// </summary>
        private List<Shape> _FindAdsbObstructions(List<Shape> obstructions, int altIndex)
        {
            string adbsPath = Constants.DataDir + "ADSBRequired.str";
            if (!Utilities.Paths.FileExists(adbsPath))
                return new List<Shape>();

            List<GeoShape> shapes = null;
            if (s_AdsbRequiredSpaces == null)
            {
                s_AdsbRequiredSpaces = new GeoShape.Database("AdsbRequired", adbsPath, false, false, GeoShape.ConstructorMethod);
            }

            s_AdsbRequiredSpaces.TreeData.Search(Scope, ref shapes);
            foreach (var s in shapes)
            {
                s.Name = "AdsbReq";
            }
            return _ConvertShapes(0, shapes, altIndex);
        }


        /// <summary>
        /// Grows reducedScope to cover the obstacles around the straight start–end line. Each
        /// collected shape adds its bounds, cropped to ScopeInner2. A shape leaving ScopeInner2,
        /// with both min and max corners and at least two side points outside, counts as blocking.
        /// For such a shape, a new non-empty expansion from _IncreaseScopeForBlockingShape is
        /// merged and returned at once. Otherwise the method returns GeoRectangle.Null.
        /// </summary>
        private GeoRectangle _ReduceScope(ref GeoRectangle reducedScope, int complexityLevel, Coordinate startLoc, Coordinate endLoc, List<Shape> allShapes, ref Shape lastBlockingShape)
        {
            List<Shape> shapesInPath = new List<Shape>();
            _FindShapesInPath(startLoc, endLoc, allShapes, shapesInPath);

            List<Shape> newShapes = new List<Shape>();

            //Keep a copy of all shapes for reference
            List<Shape> allShapesInPath = new List<Shape>(shapesInPath);

            //Search for shapes from corners until there are no more new shapes found...
            do
            {
                // The inner call probes the corners of every shape collected so far, using a
                // snapshot of allShapesInPath. shapesInPath is emptied so it receives only shapes
                // not seen before. The loop ends on a round with no new shapes, which must come
                // because allShapesInPath only grows from the finite allShapes.
                newShapes.Clear();
                newShapes.AddRange(shapesInPath);
                shapesInPath.Clear();    
                _FindShapesInPathFromCorners(startLoc, endLoc, newShapes, allShapesInPath, shapesInPath, allShapes);
            }
            while (shapesInPath.Count > 0);

            foreach (var shape in allShapesInPath)
            {
                GeoRectangle bnds = shape.Bounds;

                if (!ScopeInner2.Contains(bnds))
                {
                    // Only shapes with both their min and max corners outside ScopeInner2 are
                    // tested as possible blockers.
                    bool doesNotContainCorners = !ScopeInner2.ContainsCoord(bnds.MinCoordinate)
                                                       && !ScopeInner2.ContainsCoord(bnds.MaxCoordinate);

                    if (doesNotContainCorners)
                    {
                        foreach (var sh in shape.GetSourceObstructions())
                        {
                            if (sh.IsHydroOnly)
                            {
                                _CheckForHydroBlocks(sh, Angle.FromDegrees(-90.0), Angle.FromDegrees(90.0));
                            }
                        }

                        int outCount = 0;
                        // Counts the side points of the bounds that lie outside ScopeInner2. Two
                        // or more mark the shape as reaching out of the inner scope.
                        foreach (Coordinate p in bnds.GetSidePoints())
                        {
                            if (!ScopeInner2.ContainsCoord(p))
                                outCount++;
                        }

                        if (outCount >= 2)
                        {
                            var expand = _IncreaseScopeForBlockingShape(startLoc, endLoc, shape, ref lastBlockingShape);
                            if (!expand.IsZeroSize() && !reducedScope.Contains(expand))
                            {
                                reducedScope.ExtendIfNeeded(expand);
                                if (lastBlockingShape != null)
                                    reducedScope.ExtendIfNeeded(lastBlockingShape.Bounds);
                                // Pads reducedScope by 0.15 degrees after the merge.
                                // lastBlockingShape is updated only when an expansion is returned,
                                // so the next call also covers this shape.
                                reducedScope.Expand(Coordinate.FromDegrees(0.15, 0.15));
                                lastBlockingShape = shape;
                                return expand;
                            }
                        }
                    }

                    // Shapes not handled as blockers add only their part inside ScopeInner2.
                    bnds.CropTo(ScopeInner2);
                }

                reducedScope.ExtendIfNeeded(bnds);
            }
            
            return GeoRectangle.Null;
        }
        
        /// <summary>
        /// Chooses which end of the leg to grow the scope around. The line is tested against the
        /// blocking shape from each end. The outline is then walked in index order from the
        /// start-side hit vertex to the end-side one, and back again, summing edge lengths and
        /// growing rectangles seeded at 6000 ft around startLoc and endLoc. The rectangle of the
        /// shorter walk is returned.
        /// </summary>
        private GeoRectangle _IncreaseScopeForBlockingShape(Coordinate startLoc, Coordinate endLoc, Shape blockingShape, ref Shape lastBlockingShape)
        {
            PathFinding.CollisionResult clsTos = new PathFinding.CollisionResult();
            var calc = new LineDistanceCalc(Vec2.FromCoord(startLoc), Vec2.FromCoord(endLoc));

            long sqrDistToCollision = long.MaxValue;

            PathFinding.FindCollision(calc, startLoc, endLoc, blockingShape, ref sqrDistToCollision, ref clsTos);
            
            LineDistanceCalc calc2 = new LineDistanceCalc(Vec2.FromCoord(endLoc), Vec2.FromCoord(startLoc));
            PathFinding.CollisionResult clsFromE = new PathFinding.CollisionResult();
            // Reset so the search from the end starts just as unbounded as the search from the
            // start.
            sqrDistToCollision = long.MaxValue;
            PathFinding.FindCollision(calc2, endLoc, startLoc, blockingShape, ref sqrDistToCollision, ref clsFromE);

            // Both hits must have a vertex, because the perimeter walks start from these indices.
            if (clsTos.Vertex == null || clsFromE.Vertex == null)
                return GeoRectangle.Null;

            int max = blockingShape.PointCount;
            int fromEIdx = clsFromE.Vertex.Index;
            int toSIdx = clsTos.Vertex.Index;
            Distance clsToDist = Distance.Zero;
            GeoRectangle relocBnds = new GeoRectangle(startLoc, Distance.FromFeet(6000));
     
            while (toSIdx != fromEIdx)
            {
                Vertex v = blockingShape._Points[toSIdx];
                clsToDist += v.Length;
                relocBnds.ExtendIfNeeded(v.Location);
                // The modulo wraps from the last vertex to index 0. Example: with 10 points and
                // hits at 2 and 5, this walk covers 2, 3, 4 and the second walk covers 5 to 9, 0
                // and 1.
                toSIdx = (toSIdx + 1) % max;
            }

            fromEIdx = clsFromE.Vertex.Index;
            toSIdx = clsTos.Vertex.Index;
            Distance clsFromEDist = Distance.Zero;
            GeoRectangle relocEnd = new GeoRectangle(endLoc, Distance.FromFeet(6000));

            while (fromEIdx != toSIdx)
            {
                Vertex v = blockingShape._Points[fromEIdx];
                clsFromEDist += v.Length;
                relocEnd.ExtendIfNeeded(v.Location);
                fromEIdx = (fromEIdx + 1) % max;
            }

            // Ties go to the rectangle around endLoc.
            if (clsToDist < clsFromEDist)
                return relocBnds;

            return relocEnd;
        }


        private GeoRectangle _CheckForHydroBlocks(Shape sourceShape, Angle direction1, Angle direction2)
        {
            return GeoRectangle.Null;
        }

        /// <summary>
        /// For each shape in the snapshot, tests the lines from startLoc to each of its four bounds
        /// corners, and from each corner to endLoc, against allShapes. Hits are appended to
        /// addedShapes, which is never cleared here. Any hit not yet in shapesInPath is added to
        /// both shapesInPath and newShapes.
        /// </summary>
        private void _FindShapesInPathFromCorners(Coordinate startLoc, Coordinate endLoc, List<Shape> addedShapes, List<Shape> shapesInPath, List<Shape> newShapes, List<Shape> allShapes)
        {
            Coordinate[] corners = new Coordinate[4];

            // The snapshot is needed because shapesInPath grows inside the loop, and a List
            // changed during foreach throws.
            Shape[] blockingShapes = shapesInPath.ToArray();
            foreach (var blockingShape in blockingShapes)
            {
                GeoRectangle bnds = blockingShape.Bounds;
                bnds.GetCorners(ref corners);
                foreach (var cor in corners)
                {
                    _FindShapesInPath(startLoc, cor, allShapes, addedShapes);
                    _AddUniqueShapesInPath(addedShapes, shapesInPath, newShapes);

                    _FindShapesInPath(cor, endLoc, allShapes, addedShapes);
                    _AddUniqueShapesInPath(addedShapes, shapesInPath, newShapes);
                }
            }
        }

        /// <summary>
        /// Adds each shape not yet in shapesInPath to both lists. shapesInPath therefore holds each
        /// shape once, and newShapes receives only first-time additions.
        /// </summary>
        private void _AddUniqueShapesInPath(List<Shape> addShapes, List<Shape> shapesInPath, List<Shape> newShapes)
        {
            foreach (var shape in addShapes)
            {
                if (!shapesInPath.Contains(shape))
                {
                    shapesInPath.Add(shape);
                    newShapes.Add(shape);
                }
            }
        }

        /// <summary>
        /// Appends every shape that FindCollision reports for the segment. The same
        /// sqrDistToCollision is passed to every call and is not reset between shapes.
        /// </summary>
        private void _FindShapesInPath(Coordinate startLoc, Coordinate endLoc, List<Shape> shapes, List<Shape> shapesInPath)
        {
            LineDistanceCalc calc = new LineDistanceCalc(Vec2.FromCoord(startLoc), Vec2.FromCoord(endLoc));
            long sqrDistToCollision = long.MaxValue;
            foreach (var bShape in shapes)
            {
                PathFinding.CollisionResult sR = new PathFinding.CollisionResult();
                PathFinding.FindCollision(calc, startLoc, endLoc, bShape, ref sqrDistToCollision, ref sR);
                if (sR.Shape != null)
                    shapesInPath.Add(sR.Shape);
            }
        }

        /// <summary>
        /// Sets the scopes for a leg. Complexity 0, 1 and anything higher select spread angles of
        /// 30, 45 and 60 degrees, reaches of 50%, 77% and 100% of the great-circle distance, and
        /// padding of 0.5, 1.2 and 2.0 degrees. Example: at level 1, a 100 NM leg on course 090
        /// projects points 77 NM out on 120 and 060, which bound the rectangle together with both
        /// ends.
        /// </summary>
        private void _FindScope(int complexityLevel,
                                Coordinate startLoc, Coordinate endLoc, 
                                GeoRectangle blockingBounds)
        {
            int deg;
            double expandPct;

            if (complexityLevel == 0)
            {
                deg = 30;
                expandPct = 0.5;
                _scopeExpandAmt = 0.5;
            }
            else if (complexityLevel == 1)
            {
                deg = 45;
                expandPct = 0.77;
                _scopeExpandAmt = 1.2;
            }
            else
            {
                deg = 60;
                expandPct = 1.00;
                _scopeExpandAmt = 2.0;
            }

            Distance gcDist;
            Angle gcCrs;
            Utilities.Geo.FindDistanceCourse(startLoc, endLoc, out gcDist, out gcCrs);
            
            Distance cplxDist = Distance.FromFeet(gcDist.Feet * expandPct);
            Angle crs1 = gcCrs + Angle.FromDegrees(deg);
            Coordinate cplx1 = Utilities.Geo.FindCoordinateAtDistanceAndBearing(startLoc, cplxDist, crs1);

            Angle crs2 = gcCrs - Angle.FromDegrees(deg);
            Coordinate cplx2 = Utilities.Geo.FindCoordinateAtDistanceAndBearing(startLoc, cplxDist, crs2);

            Scope = GeoRectangle.FromPoints(startLoc, endLoc, cplx1, cplx2);
            Scope.Expand(Coordinate.FromDegrees(_scopeExpandAmt, _scopeExpandAmt));
            
            double smallAmt = _scopeExpandAmt * 0.1;
            if (!blockingBounds.IsZeroSize())
            { 
                // Example: at level 0 smallAmt is 0.05, so the blocking bounds grow by 0.17
                // degrees before they are merged.
                blockingBounds.Expand(Coordinate.FromDegrees(smallAmt + 0.12, smallAmt + 0.12));
                Scope.ExtendIfNeeded(blockingBounds);
            }

            // The ScopeInner2 value set here is replaced by _AdjustScopes.
            ScopeInner = Scope;
            ScopeInner2 = Scope;
            // A negative amount shrinks ScopeInner inside Scope by 10% of the padding.
            ScopeInner.Expand(Coordinate.FromDegrees(-smallAmt, -smallAmt));

            _AdjustScopes();
        }

        /// <summary>
        /// Rebuilds Scope as ScopeInner grown by 10% of _scopeExpandAmt, and ScopeInner2 as
        /// ScopeInner grown by 2%, so ScopeInner2 lies between them. Example: at 1.2 the growths
        /// are 0.12 and 0.024 degrees. Returns true when StitchedScope does not cover ScopeInner.
        /// </summary>
        private bool _AdjustScopes()
        {
            double amt = _scopeExpandAmt * 0.1;
            Scope = ScopeInner;
            Scope.Expand(Coordinate.FromDegrees(amt, amt));
            
            ScopeInner2 = ScopeInner;
            amt = _scopeExpandAmt * 0.02;
            ScopeInner2.Expand(Coordinate.FromDegrees(amt, amt));

            return !StitchedScope.Contains(ScopeInner);
        }

        /// <summary>
        /// Walks each shape's vertices from last to first and splits edges longer than
        /// MaxShapeLineLengthFt. Walking backwards keeps the indices of the vertices still to visit
        /// valid while points are inserted after the current one.
        /// </summary>
        private void _EnsureNoLongShapeLines(List<Shape> shapes)
        {
            foreach (var s in shapes)
            {
                for (int i = s.PointCount - 1; i >= 0; i--)
                {
                    Vertex v = s._Points[i];
                    if (v.Length.Feet > MaxShapeLineLengthFt)
                        _InsertShorterLines(s, i, v);
                }
            }
        }

        /// <summary>
        /// Splits the edge from vert to vert.Next along a great circle. Terrain edges are skipped,
        /// and so are edges with both ends outside ScopeInner. Example: a 25,000 ft edge with a
        /// 10,000 ft limit gives pairs = 3, so four coordinates are requested. The first two
        /// enumerated are inserted at vertIndex+1 and vertIndex+2, each copying the edge's IsHydro
        /// flag.
        /// </summary>
        private void _InsertShorterLines(Shape s, int vertIndex, Vertex vert)
        {
            if (vert.IsTerrain)
                return;

            if (!ScopeInner.ContainsCoord(vert.Location) && !ScopeInner.ContainsCoord(vert.Next.Location))
                return;
            
            Distance totDist = vert.Length;
            int pairs = 1 + (totDist.Feet / MaxShapeLineLengthFt);
            Distance deltaDist = Distance.FromFeet(totDist.Feet / pairs);
            IEnumerable<Coordinate> locs = Map.Drawing.FindGreatCircleCoordinates(vert.Location, vert.Next.Location, pairs + 1, true);
            List<Coordinate> locList = new List<Coordinate>(locs);
            var enumer = locList.GetEnumerator();

            int i = 0;
            while (enumer.MoveNext())
            {
                i++;
                if (i < pairs)
                {
                    s.InsertCoord(vertIndex + i, enumer.Current).IsHydro = vert.IsHydro;
                }
                else
                {
                    break;
                }
            }

            // Recalculates the shape after the insertions.
            s.Calculate();
        }

        /// <summary>
        /// Queries the airspaces in scope that overlap the altitude band and wraps them as Shape
        /// objects at altIndex.
        /// </summary>
        public List<Shape> QueryShapesAtAltitude(Altitude minAlt, Altitude maxAlt, int altIndex, GeoRectangle scope)
        {
            List<GeoShape> airspaces = new List<GeoShape>();
            List<Shape> shapes;

            _QueryAirspaces(minAlt, maxAlt, airspaces, scope);
            shapes = _ConvertShapes(0, airspaces, altIndex);

            return shapes;
        }

        /// <summary>
        /// Wraps terrain shapes as terrain-only, spanning from zero up to maxMSL. Every vertex is
        /// marked as terrain, which makes _InsertShorterLines leave their edges alone.
        /// </summary>
        private List<Shape> _ConvertTerrainShapes(List<GeoShape> terrainShapes, Altitude maxMSL, int altIndex)
        {
            var newShapes = new List<Shape>(terrainShapes.Count);
            foreach (var sh in terrainShapes)
            {
                RealPlan.Shape newShape = new Shape(sh.Name, sh.Part1, sh, altIndex);
                newShape.IsTerrainOnly = true;
                newShape.HasTerrain = true;
                newShape.MSL.Low = Altitude.Zero;
                newShape.MSL.High = maxMSL;
                newShapes.Add(newShape);

                foreach (var v in newShape.Points)
                    v.IsTerrain = true;
            }

            return newShapes;
        }
        
        /// <summary>
        /// Wraps each GeoShape as a Shape at altIndex, keeping the input order.
        /// </summary>
        private List<Shape> _ConvertShapes(double varianceDeg, List<GeoShape> geoShapes, int altIndex)
        {
            var newShapes = new List<Shape>(geoShapes.Count);
            foreach (var sh in geoShapes)
            {
                Shape s = new Shape(sh.Name, sh.Part1, sh, altIndex);
                newShapes.Add(s);
            }

            return newShapes;
        }

        private void _MakeShapesConvex(List<GeoShape> shapes)
        {
            foreach (var sh in shapes)
            {
            }
        }

        private void _MakeShapeConvex(GeoShape shape)
        {
        }

        /// <summary>
        /// Appends to shapes the airspaces in scope that overlap the band from minAlt to maxAlt.
        /// _airspaceLayers is rebuilt on each call from the non-null airspace layers that are not
        /// in the ignored list. Limits given in feet AGL are turned into MSL by adding the
        /// elevation at the airspace's box center, fetched at most once per airspace. Items that
        /// are not IAirspace are ignored.
        /// </summary>
        private void _QueryAirspaces(Altitude minAlt, Altitude maxAlt, List<GeoShape> shapes, GeoRectangle scope)
        {
            bool minAltIsValid = minAlt.IsValid;
            
            _airspaceLayers.Clear();

            foreach (var layer in Map.VectorLayer.AirspaceLayers)
            {
                if (layer == null)
                    continue;

                if (!RealPlan.Settings.Current.IgnoredAirspaces.Contains(layer.LayerType))
                    _airspaceLayers.Add(layer);
            }            
            
            foreach (var meta in CurrentState.AviationMap.GetMetaData(scope, false, _airspaceLayers))
            {
                GeoShape.IAirspace aspc = meta.Item as GeoShape.IAirspace;
                if (aspc != null)
                {
                    Altitude elev0 = Altitude.Null;
                    
                    if (meta.Layer.LayerType == Map.VectorLayer.Type.TFRStadium)
                    {
                        // Changes the queried item itself, so the 3000 ft AGL top stays on it
                        // after this call.
                        aspc.HighAltitudeType = Airspace.AltitudeType.SpecifiedInFeetAGL;
                        aspc.HighAltitude = Altitude.FromFeet(3000);
                    }

                    //*** MaxMSL
                    if ((aspc.HighAltitudeType & Airspace.AltitudeType.SpecifiedInFeet) != 0)
                    {
                        Altitude high = aspc.HighAltitude;

                        if (aspc.HighAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL)
                        {
                            elev0 = lorriRo.Elevations.ElevationService.Instance.GetElevation(2, false, aspc.Box.GetCenter());
                            high.Feet += elev0.Feet;
                        }

                        // Example: a 1000 ft AGL top over 500 ft of ground gives 1500 ft MSL,
                        // which a minAlt of 2000 excludes.
                        if (minAltIsValid && minAlt > high)
                        {
                            if (aspc.HighAltitude.Feet != 0)
                                continue;
                            //When its 0ft, we often make it 'unlimited' instead of skipping it...:
                            high.Feet = 99999;
                        }
                    }

                    //*** MinMSL
                    if((aspc.LowAltitudeType & Airspace.AltitudeType.SpecifiedInFeet) != 0)
                    {
                        Altitude low = aspc.LowAltitude;

                        if (aspc.LowAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL)
                        {
                            if (elev0.IsNull)
                                elev0 = lorriRo.Elevations.ElevationService.Instance.GetElevation(2, false, aspc.Box.GetCenter());
                            low.Feet += elev0.Feet;
                        }

                        // A base at or above maxAlt puts the airspace wholly above the band, so it
                        // is dropped.
                        if (minAltIsValid && maxAlt <= low)
                            continue;
                    }

                    shapes.Add(aspc as GeoShape);
                }
            }
        }
        #endregion


        /// <summary>
        /// True when d1 and d2 differ by less than 0.000001 in either direction. A difference of
        /// exactly 0.000001 is not close, while 1.0000005 against 1.0 is.
        /// </summary>
        public static bool IsClose(double d1, double d2)
        {
            double diff = d1 - d2;
            if (diff < 0)
                return diff > -0.000001;
            else
                return diff < 0.000001;
        }
    }
}
