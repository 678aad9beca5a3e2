/*
 * Plans a flight route between two points around obstruction shapes, tracking time and fuel and
 * adding fuel stops when the direct route runs short. FindPath undoes any start and end shape
 * replacements left from an earlier run. It then restitches the obstructions so that low shapes
 * holding an endpoint can be ignored, and rebuilds the start and end node stacks. Next it calls
 * __FindPath, simplifies the results and re-applies the earlier replacements. __FindPath runs the
 * base search, and if fuel at the destination is short it builds nested PathFinding instances for
 * each start-to-stop and stop-to-end leg, sharing RP's caches and progress legs. _CalculatePath
 * walks a route's nodes in order and writes the accumulated hours and fuel onto each one.
 */
using System;
using System.Collections.Generic;
using static lorriRo.Utilities;
using lorriRo.Data;
using static lorriRo.FBO;

namespace lorriRo
{
    public partial class RealPlan
    {
        public partial class PathFinding
        {
            
            #region Routiner Calculations
            /// <summary>
            /// High level path calcs
            /// </summary>
            /// <param name="path"></param>
            private void _CalculatePath(Pathway path)
            {
                // A null path is ignored and no node changes.
                if (path == null) { return; }

                // prev trails pn by one node, so each pass handles the leg prev to pn; the first
                // node is never passed to SetTimeAndFuel and its own hours and fuel seed the walk.
                Pathway.PathNode prev = null;
                // Seeded from IsStartLanding so that a start that is a landing charges takeoff
                // time and fuel on the first leg.
                bool isPrevFuelStop = path.IsStartLanding;
                foreach (Pathway.PathNode pn in path.Nodes)
                {
                    if (prev != null)
                    {
                        // Target altitude of the leg, looked up by pn's altitude index and passed
                        // to _CalcETE.
                        Altitude alt = _altitudes[pn.AltitudeIndex];
                        // When GetMinHrs gives a positive minimum duration for this altitude pair,
                        // the altitude-change time is charged up front and deducted from that
                        // minimum before the ETE call.
                        double minHrs = GetMinHrs(prev.Altitude, pn.Altitude);

                        //Include climb hrs at end of prev leg
                        double hrs = prev.HrsAhead;
                        // lowPriorityHrs starts from prev.Priority and receives every increment
                        // that hrs does, so the two totals move side by side into SetTimeAndFuel.
                        double lowPriorityHrs = prev.Priority;
                        if (minHrs > 0)
                        {
                            // ChangeCosts is indexed by the new level's dataset first and then the
                            // previous altitude index.
                            AltitudeChangeCost cost = ObstructionDataSet[pn.AltitudeIndex].ChangeCosts[prev.AltitudeIndex];
                            hrs += cost.TimeCost;
                            lowPriorityHrs += cost.TimeCost;
                            // Example: minHrs 0.5 and TimeCost 0.2 leave 0.3 as the minimum passed
                            // on to _CalcETE.
                            minHrs -= cost.TimeCost;
                        }

                        // _CalcETE advances hrs and lowPriorityHrs by ref; its returned hours
                        // times FuelBurnRate give the leg's cruise fuel, e.g. 1.5 h at 10 per hour
                        // needs 15.
                        float fuelNeeded = (float)(this._CalcETE(prev.Location, pn.Location, alt, prev.IsFuelStop, minHrs, 
                            ref hrs, ref lowPriorityHrs, false, false) * this.Aircraft.FuelBurnRate);

                        //Include climb hrs at start of this leg
                        if (prev.AltitudeIndex != pn.AltitudeIndex)
                        {
                            // Whenever the altitude indices differ, the same cost entry is applied
                            // here, and its fuel cost is charged only in this branch.
                            AltitudeChangeCost cost = ObstructionDataSet[pn.AltitudeIndex].ChangeCosts[prev.AltitudeIndex];
                            hrs += cost.TimeCost;
                            lowPriorityHrs += cost.TimeCost;
                            fuelNeeded += cost.FuelCost;
                        }

                        //Include hrs + fuel for fuel stop at beginning of this leg if applicable
                        if ((pn.IsFuelStop) && (!Object.ReferenceEquals(pn, path.FinalNode)))
                        {
                            // Only the stop time minus the takeoff share is added here, plus
                            // landing fuel; the takeoff share is charged on the next leg through
                            // isPrevFuelStop. The final node is excluded so the destination adds
                            // no stop time.
                            double stopHrs = (RealPlan.FuelStopTotalTime - RealPlan.TakeOffHrs);
                            hrs += stopHrs;
                            lowPriorityHrs += stopHrs;
                            fuelNeeded += (float)(RealPlan.LandingHrs * this.Aircraft.FuelBurnRate);
                        }

                        //Include hrs + fuel for takeoff at beginning of this leg if applicable
                        if (isPrevFuelStop)
                        {
                            // The leg leaving a fuel stop, or leaving a start that is a landing,
                            // pays takeoff hours and fuel.
                            hrs += RealPlan.TakeOffHrs;
                            lowPriorityHrs += RealPlan.TakeOffHrs;
                            fuelNeeded += (float)(TakeOffHrs * this.Aircraft.FuelBurnRate);
                        }

                        // Fuel carries forward from prev; origFuel keeps the arrival amount before
                        // any refill.
                        float fuelRemaining = prev.FuelRemaining - fuelNeeded;
                        float origFuel = fuelRemaining;
                        if (pn.IsFuelStop)
                        {
                            // A fuel stop refills to MaxFuel so the next leg starts full. This
                            // also applies to the final node when it is flagged, while origFuel
                            // still records what was left on landing.
                            fuelRemaining = this.MaxFuel; 
                        }

                        pn.SetTimeAndFuel(hrs, lowPriorityHrs, fuelRemaining, origFuel);
                    }

                    //Reset the prev vars
                    prev = pn;
                    // For the first node the path's start-landing flag stands in for its
                    // IsFuelStop flag.
                    isPrevFuelStop = (Object.ReferenceEquals(pn, path.FirstNode) ? path.IsStartLanding : pn.IsFuelStop);

                }
            }
            #endregion //Routiner Calculations




            #region Restiching Stuff

            /// <summary>
            /// Restitch the remaining obstructions which weren't ignored
            /// </summary>
            private List<Shape> _RestitchWithoutIgnoredShapes()
            {
                // Shapes whose floor is within 1000 ft above ground at an endpoint, or within
                // terrain plus 1000 ft in MSL, are candidates to be ignored there.
                Altitude ignorableAltitudeThreshold = Altitude.FromFeet(1000);
                // Position in ObstructionDataSet, used as the altitude index into _altitudes for
                // each level.
                int index = -1;
                bool processStart = true;
                bool processEnd = true;
                // These stay null until the first level that finds a replacement fills them
                // (passed by ref); later levels then match source shapes by these names instead of
                // testing geometry.
                List<string> startEncapsulatingNames = null;
                List<string> endEncapsulatingNames = null;
                // Collects the replacement shapes from every level and both endpoints.
                List<Shape> encapObstructions = new List<Shape>();

                foreach (ObstructionData dataset in this.ObstructionDataSet)
                {
                    index++;

                    // Both flags are left true, so the start and the end are processed at every
                    // level.
                    if (processStart)
                    {
                        // The start replacement is stored on the dataset so FindPath can later
                        // restore or re-apply it.
                        dataset.StartReplacement = __FindIgnoredShapes(_startLoc, this.AllNodes.StartStack, ignorableAltitudeThreshold,
                            index, dataset, ref startEncapsulatingNames, this.IsStartLanding);
                        // Each level's start replacement is handed to MergeEncapsulationShapes to
                        // gather into encapObstructions.
                        ShapeReplacement.MergeEncapsulationShapes(dataset.StartReplacement, encapObstructions);
                        processStart = true;
                    }

                    if (processEnd)
                    {
                        // The end endpoint gets the same treatment with its own stack, names list
                        // and landing flag.
                        dataset.EndReplacement = __FindIgnoredShapes(_endLoc, this.AllNodes.EndStack, ignorableAltitudeThreshold,
                            index, dataset, ref endEncapsulatingNames, this.IsEndLanding);
                        ShapeReplacement.MergeEncapsulationShapes(dataset.EndReplacement, encapObstructions);
                        processEnd = true;
                    }
                }

                // Add Final Stitching of Shapes
                foreach (Shape shape in encapObstructions)
                {
                    // Clean-up runs once per collected shape after all levels have been merged.
                    Stitching.CleanUpShape(shape);
                }

                // Return List of Stitched Shapes
                return encapObstructions;
            }

            
            /// <summary>
            /// Finds, for one altitude level, the obstruction that holds loc inside an ignorable
            /// source shape. It swaps that obstruction in dataset.Obstructions for its restitched
            /// version and records the new shapes on the stack. Returns null when no obstruction
            /// qualifies.
            /// </summary>
            private ShapeReplacement __FindIgnoredShapes(Coordinate loc, NodeStack stack, Altitude maxAglThreshold, int altIndex, ObstructionData dataset, ref List<string> encapNames, bool isLanding)
            {
                Altitude alt = _altitudes[altIndex];
                // Terrain elevation at the endpoint is the base for MSL floor checks.
                Altitude elev = RealPlan.s_elev3.GetElevation(loc);

                int index = -1;

                // OPTIMIZATION : Store cache of Source coord to obstruction info using base alt above terrain as a key
                if (RP.ReplacementCache == null)
                {
                    // The cache lives on RP, so it is shared with any PathFinding built over the
                    // same RP, including the nested ones that __FindPath creates.
                    RP.ReplacementCache = new Dictionary<Altitude, Dictionary<Coordinate, ShapeReplacement>>();
                }
                if (!RP.ReplacementCache.ContainsKey(alt))
                {
                    RP.ReplacementCache[alt] = new Dictionary<Coordinate, ShapeReplacement>();
                }

                // Keyed by altitude and then location. A hit skips the stitch search entirely,
                // while a miss that finds nothing is not stored and is searched again next time.
                var cachedReplacements = RP.ReplacementCache[alt];
                ShapeReplacement replacement;
                if (!cachedReplacements.TryGetValue(loc, out replacement))
                {
                    // index counts obstructions so the replacement records the position of the
                    // shape it replaces; the first obstruction that qualifies wins.
                    foreach (Shape s in dataset.Obstructions)
                    {
                        index++;

                        if (_FindEncapsulation(index, loc, elev, maxAglThreshold, s, altIndex, encapNames, out replacement, isLanding))
                        {
                            cachedReplacements.Add(loc, replacement);
                            break;
                        }
                    }
                }

                // This block also runs for a cached replacement, reusing the same object, so its
                // Success flag and the stack updates are recomputed each time.
                if (replacement != null)
                {
                    if (encapNames == null)
                    {
                        // Only the first replacement found seeds the names; because the list is
                        // passed by ref, the caller keeps it for later levels.
                        encapNames = new List<string>(replacement.EncapsulationNames);
                    }

                    // Swaps the original shape out of dataset.Obstructions for the modified
                    // shapes; FindPath undoes this with _RestoreOriginal.
                    _ReplaceOriginal(replacement, dataset.Obstructions);

                    if (stack.EncapsulatingShapes == null)
                    {
                        stack.EncapsulatingShapes = new List<Shape>();
                    }

                    // The replaced original leaves the stack's encapsulating list, and each
                    // modified shape is added once.
                    stack.EncapsulatingShapes.Remove(replacement.Original);

                    // Success stays true only if loc lies outside every modified shape; if a
                    // restitched shape still contains the endpoint, it becomes false.
                    replacement.Success = true;
                    if (replacement.Modified != null)
                    {
                        foreach (Shape s2 in replacement.Modified)
                        {
                            if (Shape.IsPointInsideShape(loc, s2))
                            {
                                replacement.Success = false;
                            }
                            if (!stack.EncapsulatingShapes.Contains(s2))
                            {
                                stack.EncapsulatingShapes.Add(s2);
                            }
                        }

                    }
                }

                return replacement;
            }

            /// <summary>
            /// Wraps __FindEncapsulation and packages the result with the obstruction's index and
            /// the original shape; on failure the out value is null.
            /// </summary>
            private bool _FindEncapsulation(int index, Coordinate loc, Altitude baseElev, Altitude maxAglThreshold, Shape s, int altIndex, List<string> encapNames, out ShapeReplacement replace, bool isLanding)
            {
                List<Shape> nonEncapsulatingSourceShapes;
                List<Shape> encapsulatedSourceShapes;
                if (__FindEncapsulation(loc, baseElev, maxAglThreshold, s, altIndex, encapNames, out nonEncapsulatingSourceShapes, out encapsulatedSourceShapes, isLanding))
                {
                    replace = new ShapeReplacement(index, s, nonEncapsulatingSourceShapes, encapsulatedSourceShapes);
                    return true;
                }

                replace = null;
                return false;
            }


            /// <summary>
            /// Splits s's source shapes into those to ignore at loc and those to keep, then
            /// restitches the kept ones. Returns false when nothing is ignorable or the run is
            /// aborted.
            /// </summary>
            private bool __FindEncapsulation(Coordinate loc, Altitude baseElev, Altitude maxAglThreshold, Shape s, int altIndex, List<string> encapNames, out List<Shape> modifiedShapes, out List<Shape> encapsulatingSourceShapes, bool isLanding)
            {
                modifiedShapes = null;
                encapsulatingSourceShapes = null;
                // Without names from an earlier level, s must contain loc to be considered; with
                // names, this geometry test is skipped and matching is done by source name.
                if ((encapNames == null) && (!Shape.IsPointInsideShape(loc, s)))
                {
                    return false;
                }

                List<Shape> origShapes = new List<Shape>();
                // origShapes receives the kept source shapes and encapsulatingSourceShapes the
                // ignored ones.
                if (!_FindNonEncapsulatingShapes(loc, baseElev, maxAglThreshold, s, origShapes, encapNames, ref encapsulatingSourceShapes, isLanding))
                {
                    return false;
                }

                Time start = Time.ApplicationTime;
                //Do the big stitch!
                Stitching.StitchShapes(null, origShapes, true, true, altIndex);
                // On abort, false is returned, so no replacement is recorded and no stitch time is
                // added.
                if (RealPlan.s_AbortNow)
                {
                    return false;
                }

                // Stitch time is accumulated in RP.StitchingTime across all calls.
                Time dt = Time.ApplicationTime - start;
                RP.StitchingTime += dt;

                modifiedShapes = origShapes;
                return true;
            }

            /// <summary>
            /// Sorts each source obstruction of s into encapsulatingShapes (lazily created) or
            /// nonEncapsulatingSourceShapes, where duplicates are skipped. Returns true if at least
            /// one encapsulating shape is left.
            /// </summary>
            private bool _FindNonEncapsulatingShapes(Coordinate loc, Altitude baseElev, Altitude maxAglThreshold, Shape s, List<Shape> nonEncapsulatingSourceShapes, List<string> encapNames, ref List<Shape> encapsulatingShapes, bool isLanding)
            {
                bool isEncapsulated = false;
                foreach (Shape src in s.GetSourceObstructions())
                {
                    bool encapsulated = false;
                    // Name mode: a source is ignored only when its name was ignored at an earlier
                    // level.
                    if (encapNames != null)
                    {
                        if (encapNames.Contains(src.Name))
                        {
                            encapsulated = true;
                        }
                        else
                        {
                            if (!nonEncapsulatingSourceShapes.Contains(src))
                            {
                                nonEncapsulatingSourceShapes.Add(src);
                            }
                        }
                    }
                    else
                    {
                        // Geometry mode: ignorability, altitude floor and containment decide, and
                        // kept shapes are added by the check itself.
                        encapsulated = _CheckSourceShapeEncapsulation(loc, baseElev, maxAglThreshold, src, nonEncapsulatingSourceShapes);
                    }

                    if (encapsulated)
                    {
                        if (encapsulatingShapes == null)
                        {
                            // Created only on the first match, so the list stays null when nothing
                            // encapsulates.
                            encapsulatingShapes = new List<Shape>(4);
                        }
                        encapsulatingShapes.Add(src);
                    }
                }

                // For a landing endpoint in geometry mode, an encapsulating shape is kept only if
                // its minimum MSL at the terrain is at or below terrain elevation. Example: with
                // terrain at 500 ft, a floor at 500 is kept and a floor at 800 is dropped. A kept
                // shape also pulls in every kept source with the same name.
                if ((isLanding) && (encapsulatingShapes != null))
                {
                    if (encapNames == null)
                    {
                        // Walking backwards lets RemoveAt(i) leave unvisited entries in place;
                        // shapes appended at the end sit beyond i and are not revisited.
                        for (int i=encapsulatingShapes.Count-1; i>=0; i--)
                        {
                            Shape encap = encapsulatingShapes[i];

                            // The elevation is looked up for the same loc on every pass.
                            Altitude srcElev = RealPlan.s_elev3.GetElevation(loc);
                            Altitude minMSL = encap.GetMinMSL(srcElev);
                            if (minMSL.Feet <= srcElev.Feet)
                            {
                                for (int j=nonEncapsulatingSourceShapes.Count-1; j>=0; j--)
                                {
                                    Shape nonEncap = nonEncapsulatingSourceShapes[j];
                                    if (nonEncap.Name == encap.Name)
                                    {
                                        encapsulatingShapes.Add(nonEncap);
                                        nonEncapsulatingSourceShapes.RemoveAt(j);
                                    }
                                }
                            }
                            else
                            {
                                encapsulatingShapes.RemoveAt(i);
                            }
                        }
                    }
                }

                if ((encapsulatingShapes != null) && (encapsulatingShapes.Count > 0))
                {
                    isEncapsulated = true;
                }

                return isEncapsulated;
            }

            /// <summary>
            /// Returns true only when s can be ignored, its floor is within the threshold and loc
            /// lies inside it; otherwise s is recorded once as a kept shape.
            /// </summary>
            private bool _CheckSourceShapeEncapsulation(Coordinate loc, Altitude baseElev, Altitude maxAglThreshold, Shape s, List<Shape> nonEncapsulatingSourceShapes)
            {
                if (s.CanBeIgnored)
                {
                    if (_CheckAltitudeOverlap(loc, baseElev, maxAglThreshold, s))
                    {
                        if (Shape.IsPointInsideShape(loc, s))
                        {
                            return true;
                        }
                    }
                }

                if (!nonEncapsulatingSourceShapes.Contains(s))
                {
                    nonEncapsulatingSourceShapes.Add(s);
                }

                return false;
            }

            /// <summary>
            /// Prefers the AGL floor and compares it directly with the threshold. Failing that, it
            /// compares the MSL floor with terrain plus threshold: with terrain 2000 and threshold
            /// 1000, a floor of 2800 passes and 3200 fails. A shape with neither floor valid
            /// returns true.
            /// </summary>
            private bool _CheckAltitudeOverlap(Coordinate loc, Altitude baseElev, Altitude maxAglThreshold, Shape s)
            {
                if (s.AGL.Low.IsValid)
                {
                    if (s.AGL.Low.Feet <= maxAglThreshold.Feet)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (s.MSL.Low.IsValid)
                {
                    Altitude maxElev = baseElev + maxAglThreshold;
                    if (s.MSL.Low.Feet <= maxElev.Feet)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }

            private void _AttemptSetIgnored(Coordinate loc, Shape s, ObstructionData dataset)
            {
            }

            /// <summary>
            /// Stores replace in ary[index] before undoing it, so FindPath can re-apply it
            /// afterwards; a null is stored too.
            /// </summary>
            private void _RestoreOriginal(ShapeReplacement replace, ShapeReplacement[] ary, int index, List<Shape> obstructions)
            {
                ary[index] = replace;
                _RestoreOriginal(replace, obstructions);
            }

            /// <summary>
            /// Restores the original shapes
            /// </summary>
            /// <param name="replace"></param>
            /// <param name="obstructions"></param>
            private void _RestoreOriginal(ShapeReplacement replace, List<Shape> obstructions)
            {
                // A null replacement means nothing is applied on this level, so there is nothing
                // to undo.
                if (replace == null)
                {
                    return;
                }

                replace.RestoreOriginal(obstructions);

            }

            /// <summary>
            /// Replaces the original shapes
            /// </summary>
            /// <param name="replace"></param>
            /// <param name="obstructions"></param>
            private void _ReplaceOriginal(ShapeReplacement replace, List<Shape> obstructions)
            {

                // A null replacement means nothing needs applying on this level.
                if (replace == null)
                {
                    return;
                }

                replace.ReplaceOriginal(obstructions);

            }

            #endregion // Restiching Stuff


            #region Public Interface

            /// <summary>
            /// Determines the shortest path possible between two points.  This method assumes no fuel stops are neccessary.
            /// </summary>
            /// <returns>
            /// Returns null if there is no valid path.
            /// </returns>
            public Pathway FindPath(bool isFirstRun, bool allowFuelStops, float fuelCapacity, List<String5> excludedFuelstops,
                out Pathway origPath, out string errMsg, out int fuelStopCount, out Pathway cheapestRoute, out bool wasBlockedByHydro)
            {
                // The finally block reports done on every exit, including the early returns and
                // exceptions.
                try
                {
                    //Do quick solvability test
                    if (!this.AllNodes.IsSolvable)
                    {
                        // The blocked-by-water flag only selects which message is returned.
                        wasBlockedByHydro = this.AllNodes.IsBlockedByWater;
                        if (wasBlockedByHydro)
                        {
                            errMsg = "Real Plan not solvable due to water blockage at end point.  Perhaps try configuring Water to avoidance to be more risky (less safe), or raising your maximum MSL.";
                        }
                        else
                        {
                            errMsg = "Real Plan not solvable for unknown reason.";
                        }
                        // Every out parameter is set before this early return.
                        fuelStopCount = 0;
                        origPath = null;
                        cheapestRoute = null;
                        return null;
                    }
                    wasBlockedByHydro = false;

                    // These hold each level's replacements from before this call so they can be
                    // reinstated at the end.
                    ShapeReplacement[] startOrigBackup = new ShapeReplacement[_altitudes.Length];
                    ShapeReplacement[] endOrigBackup = new ShapeReplacement[_altitudes.Length];

                    // Undoing the current replacements first lets the restitch work from the
                    // unmodified obstructions.
                    for (int i = 0; i < ObstructionDataSet.Length; i++)
                    {
                        // Reset Start / End Replacements
                        _RestoreOriginal(this.ObstructionDataSet[i].EndReplacement, endOrigBackup, i, this.ObstructionDataSet[i].Obstructions);
                        _RestoreOriginal(this.ObstructionDataSet[i].StartReplacement, startOrigBackup, i, this.ObstructionDataSet[i].Obstructions);
                    }

                    // Restitch
                    List<Shape> newObstructions = _RestitchWithoutIgnoredShapes();

                    // The straight-line start-to-end distance is passed to both stack rebuilds.
                    Distance dist = _startLoc.FindDistance(_endLoc);

                    //Redo Start Stack
                    _ProcessStartPath(RP, this.AllNodes.StartStack, dist, newObstructions);

                    // The course runs from the end location back to the start and is used when
                    // rebuilding the end stack.
                    Angle flightCourse = Geo.FindCourse(this.AllNodes.EndLoc, this.AllNodes.StartLoc);
                    _ProcessEndPath(false, RP, this.AllNodes.EndStack,
                        flightCourse, this.IsEndLanding, dist, newObstructions);

                    //Path
                    Pathway path = this.__FindPath(isFirstRun, allowFuelStops, fuelCapacity, excludedFuelstops, out origPath, out errMsg, out fuelStopCount, out cheapestRoute);
                    // On shutdown null is returned straight away, skipping simplification and the
                    // restore loop below.
                    if (CurrentState.App.IsShuttingDown)
                    {
                        return null;
                    }

                    // OPTIMIZATION : No need to clone both, they will get simplified, and then cloned at the end of this function
                    if ((ReferenceEquals(cheapestRoute, path)) && (cheapestRoute != null))
                    {
                        // When __FindPath returns one object for both results, cheapestRoute is
                        // cloned so later changes to one do not alter the other.
                        cheapestRoute = cheapestRoute.Clone();
                    }

                    if (path != null)
                    {
                        path.StartCode = (String5)this.StartCode;
                        path.EndCode = (String5)this.EndCode;
                        if (cheapestRoute != null)
                        {
                            cheapestRoute.StartCode = (String5)this.StartCode;
                            cheapestRoute.EndCode = (String5)this.EndCode;
                        }

                        // OPTIMIZATION : Detect whether they are the same, and if so, don't bother simplify twice
                        bool areSame = path.IsEquivalentTo(cheapestRoute);
                        
                        // SimplifyPath takes the route by ref; when the two routes are equivalent,
                        // cheapestRoute becomes a clone of the simplified path instead of being
                        // simplified a second time.
                        SimplifyPath(ref path);
                        if (!areSame)
                        {
                            SimplifyPath(ref cheapestRoute);
                        }
                        else
                        {
                            // Assign equivalent
                            cheapestRoute = path.Clone();
                        }
                    }


                    // Undoes this run's replacements, then re-applies and reinstates the backed-up
                    // ones, leaving ObstructionDataSet as it was on entry.
                    for (int i = 0; i < ObstructionDataSet.Length; i++)
                    {
                        // Reset Start / End Replacements
                        _RestoreOriginal(this.ObstructionDataSet[i].EndReplacement, this.ObstructionDataSet[i].Obstructions);
                        _RestoreOriginal(this.ObstructionDataSet[i].StartReplacement, this.ObstructionDataSet[i].Obstructions);

                        _ReplaceOriginal(startOrigBackup[i], this.ObstructionDataSet[i].Obstructions);
                        _ReplaceOriginal(endOrigBackup[i], this.ObstructionDataSet[i].Obstructions);

                        this.ObstructionDataSet[i].StartReplacement = startOrigBackup[i];
                        this.ObstructionDataSet[i].EndReplacement = endOrigBackup[i];
                    }

                    return path;
                }
                finally
                {
                    // Report the "done" status on the progress form
                    this.Progress.OnDone();
                }
            }

            /// <summary>
            /// Determines the shortest path possible between two points.  This method assumes no fuel stops are neccessary.
            /// </summary>
            /// <returns>
            /// Returns null if there is no valid path.
            /// </returns>
            private Pathway __FindPath(bool isFirstRun, bool allowFuelStops, float fuelCapacity, List<String5> excludedFuelstops, out Pathway origPath, out string errMsg, out int fuelStopCount, out Pathway cheapestRoute)
            {
                // Returns the fastest route and, through cheapestRoute, the cheapest one; both
                // include any fuel stop found.
                cheapestRoute = null;
                fuelStopCount = _fuelStopCount;
                errMsg = "No Error";
                // If the endpoints are within 3200 of each other, no search is made and both
                // routes are null.
                if (_startLoc.IsNearTo(_endLoc, 3200))
                {
                    origPath = null;
                    return null;
                }
                
                // Clear out Collision Nodes in all vertices
                foreach (ObstructionData dataset in ObstructionDataSet)
                {
                    // Collision nodes are cleared on every vertex of every obstruction and of its
                    // source shapes, so the base search starts without marks from an earlier
                    // search.
                    foreach (Shape shape in dataset.Obstructions)
                    {
                        foreach (Vertex v in shape.Points)
                        {
                            v.RemoveAllCollisionNodes();
                        }
                        // Also clear out source obstructions
                        if (shape.AA_SourceObstructions != null)
                        {
                            foreach (Shape src in shape.AA_SourceObstructions)
                            {
                                foreach (Vertex v in src.Points)
                                {
                                    v.RemoveAllCollisionNodes();
                                }
                            }
                        }
                    }
                }

                // Base search with no fuel stops; its result is kept as OriginalPath and passed to
                // the nested searches below.
                origPath = _FindPath();

                // Track orig path in PathFinding class
                this.OriginalPath = origPath;

                // Bail if the user has closed the computation form
                if (CurrentState.App.IsShuttingDown)
                {
                    return null;
                }
                
                Progress.LegProgress parentLeg = this.Progress.ParentLeg;

                // Update Progress Forms
                if (isFirstRun)
                {
                    // The first run feeds the visualizer, while nested runs report to their parent
                    // progress leg.
                    RealPlan.Visualizer.OriginalPath = this.OriginalPath;
                }
                else
                {
                    parentLeg.OnSubLegCompleted(this.Progress);
                }

                this.Progress.OnParentDone();

                // A null final node means no route reached the end.
                Pathway.PathNode finalNode = origPath.FinalNode;
                if (finalNode == null)
                {
                    StatusForm.UpdateStatusText("Route Failed: " + this.StartCode + " -> " + this.EndCode);
                    cheapestRoute = null;
                    return null;
                }

                // Add Route needed for solved directly
                Time elapsedFlightTime = Time.FromHours(finalNode.HrsAhead - origPath.Nodes[0].HrsAhead);
                StatusForm.UpdateStatusText("Completed Route: " + this.StartCode + " -> " + this.EndCode + " (" + elapsedFlightTime.HrsMinDisplayString() + ")");
                          

                // Hours and fuel are filled in before the fuel check below reads FuelRemaining.
                CalculatePath(origPath);

                //Check for safe fuel
                if ((finalNode.FuelRemaining >= MinFuelAtDestinationLanding) || (!RP.AllowFindFuelStops))
                {
                    FBO.DisplayedPrice dispPrice;
                    if (this.IsEndPointFuelStop)
                    {
                        dispPrice = RealPlan.PathFinding.GetFuelPrice(new String5(this.EndCode), finalNode.Location);
                        origPath.FinalNode.FuelInfo = new FuelingInfo((String5)EndCode, (dispPrice.Price * .01f), 
                            origPath.FinalNode.FuelRemaining, MinFuelAtDestinationLanding);
                    }
                    else
                    {
                        origPath.FinalNode.FuelInfo = FuelingInfo.CreateNull(origPath.FinalNode.FuelRemaining, MinFuelAtDestinationLanding);
                    }


                    // Assume that OrigPath is cheapest route since no FuelStops required
                    cheapestRoute = origPath;
                    return origPath;
                }
                else if (!allowFuelStops)
                {
                    // Fuel stops are not allowed for this call, so the short-fuel base path is
                    // returned with cheapestRoute null.
                    return origPath;
                }

                // Handle No Obstruction Path Found
                if (origPath.Nodes.Count <= 1)
                {
                    errMsg = "Unable to find unobstructed path from waypoint to waypoint.";
                    return null;
                }

                // Guesses are recomputed on the first run or once this stop count reaches the
                // estimate. deltaFuel is the shortfall as a positive number: final 5 with a
                // minimum of 12 gives 7.
                if ((isFirstRun) || (_fuelStopCount >= RP._estimatedFuelStopCount))
                {
                    float deltaFuel = -1f * (finalNode.FuelRemaining - MinFuelAtDestinationLanding);
                    RP.CalculateFuelStopGuesses(deltaFuel, _fuelStopCount, MaxFuel);

                    parentLeg.EvaluateSubLegs(RP._estimatedFuelStopCount, RP._maxFuelStopGuesses);
                }

                //We need a fuel stop here since we couldn't get there.
                int stopNum = 0;
                // A null candidate list means no stop is reachable.
                List<FuelStopOption> fuelStopResort = this._FindFuelStops(origPath);
                if (fuelStopResort == null)
                {
                    errMsg = "NO FUEL STOPS FOUND : RAN OUT OF FUEL";
                    return null;
                }
                // The backward loop keeps indices valid while excluded airports are removed.
                for (int x = (fuelStopResort.Count - 1); x >= 0; x--)
                {
                    FuelStopOption b = fuelStopResort[x];
                    if (excludedFuelstops.Contains(b.AirportCode))
                    {
                        fuelStopResort.RemoveAt(x);
                    }
                }
                // A copy, so the caller's list is untouched; it grows with each tried stop, so
                // later nested searches avoid earlier candidates and the current one.
                List<String5> exFuelstops = new List<String5>(excludedFuelstops);

                Pathway optimalRoute = null;
                // Starting at the maximum float lets the first evaluated route become
                // optimalRoute.
                double minHrs = float.MaxValue;
                Pathway resortPath = null;
                int i = 0;
                foreach (FuelStopOption resort in fuelStopResort)
                {
                    // In actual flying conditions, gets really slow when we evaluate all fuel stops.
                    if (i >= RP._maxFuelStopGuesses)
                    {
                        // i grows only when a second leg is found, so the limit counts completed
                        // candidates, not attempts.
                        break;
                    }


                    int prevLegsDone = parentLeg.SubLegsCompleted;

                    string resortCode = resort.AirportCode.Value;
                    // A stop at the destination itself is skipped.
                    if (resortCode == this.EndCode)
                    {
                        //Destination resort... let someone else handle that one, or let the long range planner do it.
                        continue;
                    }
                    else
                    {
                        exFuelstops.Add(resort.AirportCode);
                    }

                    // Path Finding
                    RealPlan.PathFinding pf = new PathFinding(RP, ObstructionDataSet, _altitudes, Aircraft, MinAGL, MinAbsAGL, UseWinds);

                    Airport.Header apt = NavDB.Find.AirportByCode(resortCode);
                    double origStartHrs = _startingHrsAhead;
                    double origHrsAhead = _startingHrsAhead; ;
                    // Direct ETE to the stop at no fixed altitude, passed to Initialize as the
                    // leg's reference time.
                    double origEte = _CalcETE(_startLoc, apt.Location, Altitude.Null, false, 0, ref origStartHrs, ref origHrsAhead, false, false);
                    Altitude maxTargetAltitudeForLeg = RP.DetermineMaxTargetAltitude(_startLoc, apt.Location, this.IsStartLanding, true);

                    // The progress sub-leg must exist before Initialize, which receives
                    // parentLeg.CurrentSubLeg.
                    parentLeg.CreateNextSubLeg(_startLoc, apt.Location, this.StartCode, resortCode, stopNum, RP._maxFuelStopGuesses);
                    pf.Initialize(RP.PathFinder.ComplexityLevel, parentLeg.CurrentSubLeg, this.StartCode, _startLoc, resortCode, apt.Location, 
                        true, this.IsStartLanding, true, _takeOffAltitude, Altitude.Null, _startingFuel, _startingFuelBeforeFillUp, fuelCapacity, 0, float.MaxValue, 
                        _startingHrsAhead, this.OriginalPath, origEte, _fuelStopCount, maxTargetAltitudeForLeg, ref this.Scope);
                    pf.AllNodes.SetBoundsForNodes();

                    //Attempts to find NoFuel path from start to fuel stop
                    string errMsg2;
                    Pathway origPath2;
                    int fuelStopCount2;
                    Pathway cheapestRoute2;
                    bool wasBlockedByHydro;
                    // The first leg must be flown without further stops (allowFuelStops false).
                    Pathway path = pf.FindPath(false, false, fuelCapacity, exFuelstops, out origPath2, out errMsg2,
                        out fuelStopCount2, out cheapestRoute2, out wasBlockedByHydro);

                    // The first leg counts only if fuel is not negative on arrival at the stop.
                    if ((path != null) && (path.FinalNode.FuelRemaining >= 0))
                    {
                        path.StartCode = (String5)this.StartCode;
                        path.IsStartLanding = this.IsStartLanding;

                        // Attempts to find NoFuel path from fuel stop to end point
                        Altitude resortElev = Altitude.FromFeet(apt.MoreInfo.Elevation);

                        origStartHrs = _startingHrsAhead;
                        origHrsAhead = _startingHrsAhead;

                        double origEte2 = _CalcETE(apt.Location, _endLoc, Altitude.Null, false, 0, ref origStartHrs, ref origHrsAhead, false, false);
                        int orgStopCnt = _fuelStopCount;

                        double hrsOut = path.FinalNode.HrsAhead;

                        // Determine if predicted timeout is already calculated and cached
                        float predictFuel = path.FinalNode.FuelRemaining;
                        // The second leg is cached per stop-to-destination pair. Cached routes are
                        // cloned and shifted by Adjust to this arrival time plus idle time.
                        string cacheKey = resortCode + ">" + this.EndCode;
                        Pathway fast2 = null;
                        Pathway optimal2 = null;
                        PathwayPair pair;
                        if (RP.PathCache.TryGetValue(cacheKey, out pair))
                        {
                            RP.PathCacheHits++;
                            fast2 = ((pair.FastestPath != null) ? pair.FastestPath.Clone() : null);
                            if (fast2 != null)
                            {
                                fast2.Adjust(hrsOut + RealPlan.FuelStopIdleTime);
                            }
                            optimal2 = ((pair.CheapestPath != null) ? pair.CheapestPath.Clone() : null);
                            if (optimal2 != null)
                            {
                                optimal2.Adjust(hrsOut + RealPlan.FuelStopIdleTime);
                            }
                        }
                        // A cache miss, or a cached null fastest path, plans the second leg
                        // afresh.
                        if (fast2 == null)
                        {
                            //Time needed to fix the "time debt" incurred by taking a random hard left off fuel.
                            double timeLost = finalNode.HrsAhead - hrsOut;
                            if (origEte2 < timeLost)
                                origEte2 = timeLost;
                            //Time needed to actually fuel up.
                            hrsOut += RealPlan.FuelStopIdleTime;

                            Altitude maxAlt = RP.DetermineMaxTargetAltitude(apt.Location, _endLoc, true, this.IsEndLanding);
                            parentLeg.CreateNextSubLeg(apt.Location, _endLoc, resortCode, this.EndCode, stopNum, RP._maxFuelStopGuesses);
                            // The second leg starts from the stop with fuelCapacity as its
                            // starting fuel, stop number _fuelStopCount + 1, and may itself add
                            // stops.
                            pf.Initialize(RP.PathFinder.ComplexityLevel, parentLeg.CurrentSubLeg, resortCode, apt.Location, this.EndCode, _endLoc,
                                this.IsEndPointFuelStop, true, this.IsEndLanding, resortElev, Altitude.Null, fuelCapacity, predictFuel, fuelCapacity, MinFuelAtDestinationLanding, MaxRefuelAtDestination,
                                hrsOut, this.OriginalPath, origEte2, _fuelStopCount + 1, maxAlt, ref this.Scope);
                            // Without an end stack the second leg is not searched and fast2 stays
                            // null.
                            if (pf.AllNodes.EndStack != null)
                            {
                                pf.AllNodes.SetBoundsForNodes();
                                fast2 = pf.FindPath(false, true, fuelCapacity, exFuelstops, out origPath2, out errMsg2, out orgStopCnt, out optimal2,
                                    out wasBlockedByHydro);
                                pair = new PathwayPair()
                                { FastestPath = fast2, CheapestPath = optimal2 };

                                //Cache Time Out
                                RP.PathCache[cacheKey] = pair;

                                if (fast2 == null)
                                {   // Note : fast2 may have failed due to hydrological blockage
                                    // A failed second leg drops the candidate unless the stop is
                                    // near the destination.
                                    if (!apt.Location.IsNearTo(this._endLoc, 3200))
                                    {
                                        continue;
                                    }
                                }
                            }
                        }
                        if (fast2 != null)
                        {
                            i++;

                            //Replace the last node of path with the nodes of fast2
                            int j = path.Nodes.Count - 1;
                            // Splice: the first leg's last node, the stop, is replaced by the
                            // second leg's nodes. The new stop node takes the old node's altitude
                            // and previous link, plus fuel info with the stop's price and arrival
                            // fuel.
                            RealPlan.PathFinding.Pathway.PathNode old = path.Nodes[j];
                            path.Nodes.RemoveAt(j);
                            path.Nodes.AddRange(fast2.Nodes);
                            RealPlan.PathFinding.Pathway.PathNode resortNode = fast2.Nodes[0];
                            resortNode.SourceNode.SetAltitude(old.Altitude, old.AltitudeIndex);
                            resortNode.SetAltitude(old.Altitude, old.AltitudeIndex);
                            resortNode.SourceNode.SetPreviousNode(null, old.SourceNode.PreviousNode);
                            //Set the final fuel info for the resort
                            resortNode.FuelInfo = new FuelingInfo((String5)resortCode, resort.FuelPrice * .01f, predictFuel, 0);

                            // Copy destination part into cheapest route
                            path.EndCode = (String5)this.EndCode;
                            // The same splice joins optimal2 onto cheapestRoute2.
                            j = cheapestRoute2.Nodes.Count - 1;
                            old = cheapestRoute2.Nodes[j];
                            cheapestRoute2.Nodes.RemoveAt(j);
                            cheapestRoute2.Nodes.AddRange(optimal2.Nodes);
                            cheapestRoute2.EndCode = (String5)this.EndCode;
                            resortNode = optimal2.Nodes[0];
                            resortNode.SourceNode.SetAltitude(old.Altitude, old.AltitudeIndex);
                            resortNode.SetAltitude(old.Altitude, old.AltitudeIndex);
                            resortNode.SourceNode.SetPreviousNode(null, old.SourceNode.PreviousNode);
                            //Set the final fuel info for the resort
                            resortNode.FuelInfo = new FuelingInfo((String5)resortCode, resort.FuelPrice * .01f, predictFuel, 0);
                        }
                        else
                        {
                            // Progress is told that the sub-legs started since prevLegsDone
                            // failed.
                            parentLeg.OnSubLegsFailed(prevLegsDone);
                        }

                        // The fastest candidate by final hours becomes optimalRoute, and its stop
                        // count is reported.
                        double totalHrs = path.FinalNode.HrsAhead;
                        if (totalHrs < minHrs)
                        {
                            this.CalculatePath(path);
                            minHrs = totalHrs;
                            optimalRoute = path;
                            fuelStopCount = orgStopCnt;
                        }

                        //Just show this always, else price can look incorrect... even if a bit more fuel is looked for...
                        if (this.IsEndPointFuelStop)
                        {
                            // Destination fuel info is always set on the cheap route so its price
                            // display includes the destination fill.
                            FBO.DisplayedPrice dispPrice = RealPlan.PathFinding.GetFuelPrice(new String5(this.EndCode), cheapestRoute2.FinalNode.Location);
                            cheapestRoute2.FinalNode.FuelInfo = new FuelingInfo((String5)EndCode, (dispPrice.Price * .01f), 
                                cheapestRoute2.FinalNode.FuelRemaining, MinFuelAtDestinationLanding);
                        }
                        else
                        {
                            cheapestRoute2.FinalNode.FuelInfo = FuelingInfo.CreateNull(cheapestRoute2.FinalNode.FuelRemaining, MinFuelAtDestinationLanding);
                        }

                        // Calculate Path for Secondary Path after applying fuel stop route to secondary path code
                        this.CalculatePath(cheapestRoute2);
                        // The cheapest candidate is chosen with IsCheaperThan; the first candidate
                        // is taken unconditionally.
                        if (resortPath != null)
                        {
                            if (cheapestRoute2.IsCheaperThan(resortPath))
                            {
                                resortPath = cheapestRoute2;
                            }
                        }
                        else
                        {
                            resortPath = cheapestRoute2;
                        }
                    }
                }

                cheapestRoute = resortPath;

                return optimalRoute;
            }

            /// <summary>
            /// Searches the highest-detail map data within 4096 base units of the airport and
            /// returns the first price entry that matches the code or lies within 4096; otherwise
            /// DisplayedPrice.Null.
            /// </summary>
            public static FBO.DisplayedPrice GetFuelPrice(String5 aptCode, Coordinate aptLoc)
            {
                var tree = MapData.Instance.GetData(MapData.DetailLevel.Highest);
                var matches = new List<FBO.DisplayedPrice>();
                tree.Search(aptLoc, Coordinate1.FromBaseUnits(4096), ref matches);

                foreach (var match in matches)
                {
                    if (((String5)match.AirportID == aptCode) ||
                        (match.Location.IsNearTo(aptLoc, 4096)))
                    {
                        return match;
                    }
                }

                return FBO.DisplayedPrice.Null;
            }


            #endregion
        }
    }
}
