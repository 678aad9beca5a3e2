/*
 * Trims a finished path and builds the start and end segments of a search, most of it for a climb
 * or descent that must stay under the lowest airspace shelf. _SimplifyPath walks a path backward
 * and relinks nodes to earlier nodes when the shortcut is collision-free. For landing ends,
 * _ProcessEndPath finds the shelf or obstruction altitude above field elevation and hands off to a
 * UtilNodeRaySet. Otherwise it clears stack nodes inside surrounding shapes. _FindPathToUnderShelf
 * extends one ramp along a course, raising the target level or shortening the ramp on collisions,
 * with FindTerrainCollision and _CalcRampBoostRatio supplying terrain limits and boost ratios. The
 * shared _findPathDepth counter caps nesting at 40.
 */
using System;
using System.Collections.Generic;

namespace lorriRo
{
    public partial class RealPlan
    {
        /// <summary>
        /// Used for pathfinding
        /// </summary>
        public partial class PathFinding
        {
            /// <summary>
            /// Removes nodes from the path where a faster route to an earlier node is clear
            /// </summary>
            private void _SimplifyPath(ref Pathway path)
            {
                // The walk starts at the final node's SourceNode and follows PreviousNode links
                // toward the start, and ApplyToNodes runs on the path before any link is
                // rewritten.
                INode node = path.FinalNode.SourceNode;
                path.ApplyToNodes(this);
                while (node != null && node.PreviousNode != null)
                {
                    bool simplified = false;
                    double routeValueA, routeValueB, routeValueC;
                    // FindFasterRoute gets the current predecessor and the node, and its three
                    // route values are not used here. A non-null result is an earlier node the
                    // current node could link to directly.
                    INode fasterNode = FindFasterRoute(node.PreviousNode, node, out routeValueC, out routeValueA, out routeValueB);
                    // The shortcut is only kept when no ramp collision is found from the
                    // candidate's own predecessor through the candidate to this node at this
                    // node's altitude index.
                    if (fasterNode != null && _FindRampCollisions(fasterNode.PreviousNode, fasterNode.Location, fasterNode, node, node.AltitudeIndex) == null)
                    {
                        simplified = true;
                        UtilNode2 utilNode = node as UtilNode2;
                        // Linking a UtilNode2 to a node of another type needs one more test: when
                        // its AA_NextNode sits at altitude index 0, a collision against the
                        // parent's _otherShapes that reports a shape cancels the shortcut.
                        if (utilNode != null && !(fasterNode is UtilNode2))
                        {
                            byte nextAltIndex = utilNode.AA_NextNode.AltitudeIndex;
                            if (nextAltIndex == 0 && utilNode.ParentNode.UtilNodes != null)
                            {
                                List<Shape> otherShapes = utilNode.ParentNode.UtilNodes._otherShapes;
                                CollisionResult collision = _FindCollision(fasterNode, node.Location, node, nextAltIndex, true, otherShapes);
                                if (collision != null && collision.Shape != null)
                                    simplified = false;
                            }
                        }
                        if (simplified)
                            node.SetPreviousNode(this, fasterNode);
                    }
                    // After a successful relink the same node is tried again against its new
                    // predecessor, so several nodes can be skipped in a row. Only a failed attempt
                    // moves the walk one node back.
                    if (!simplified)
                        node = node.PreviousNode;
                }
                Visualizer.s_StaySlow = false;
                // The pathway is rebuilt from the final source node so the caller's ref sees the
                // rewritten links.
                path = new Pathway(path.FinalNode.SourceNode);
            }

            /// <summary>
            /// Clears the stack nodes that lie inside the shapes surrounding the start or end point
            /// </summary>
            private void _ProcessObstructionForStartEnd(RealPlan br, NodeStack stack)
            {
                // With no encapsulating shapes there is nothing to clear and every stack node is
                // kept.
                if (stack.EncapsulatingShapes == null || stack.EncapsulatingShapes.Count == 0)
                    return;

                // isBlocked, once set, clears this and every later index. foundFree marks that a
                // lower index was kept.
                bool isBlocked = false;
                bool foundFree = false;
                // Each index is treated as an altitude level: a shape only affects a node when the
                // shape's AltitudeIndex equals the index.
                for (int index = 0; index < stack.StackSize; index++)
                {
                    Node node = stack.GetNode(index);
                    if (node == null)
                        continue;

                    bool removeNode = false;
                    if (!isBlocked)
                    {
                        foreach (Shape shape in stack.EncapsulatingShapes)
                        {
                            // Every branch below ends with break, so only the first shape that
                            // contains the node at this level is acted on.
                            if (shape.AltitudeIndex != index || !Shape.IsPointInsideShape(node.Location, shape))
                                continue;

                            // Above a kept level, a containing shape always removes the node. It
                            // also blocks all higher levels when the shape has no terrain or the
                            // node lies inside a non-terrain source. Example: levels 0 to 2 with a
                            // terrain-free shape containing level 1: level 0 is kept, level 1 is
                            // removed and blocked, and level 2 is cleared.
                            if (foundFree)
                            {
                                removeNode = true;
                                if (shape.HasTerrain)
                                {
                                    foreach (Shape source in shape.GetSourceObstructions())
                                    {
                                        if (!source.IsTerrainOnly && Shape.IsPointInsideShape(node.Location, source))
                                        {
                                            isBlocked = true;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    isBlocked = true;
                                }
                                break;
                            }

                            // At the first level inside a shape, a shape without terrain keeps the
                            // node.
                            if (!shape.HasTerrain)
                                break;

                            // With terrain, the node is removed when it lies in a hydro-only
                            // source, or in a terrain-only source while the stack holds more than
                            // one node.
                            foreach (Shape source in shape.GetSourceObstructions())
                            {
                                if (source.IsTerrainOnly || source.IsHydroOnly)
                                {
                                    if (source.IsHydroOnly || stack.NodeCount > 1)
                                    {
                                        if (Shape.IsPointInsideShape(node.Location, source))
                                            removeNode = true;
                                    }
                                }
                            }
                            break;
                        }

                        // A level that does not block is counted as free even when it was removed
                        // or no shape contained it.
                        if (!isBlocked)
                            foundFree = true;
                    }

                    if (isBlocked || removeNode)
                        stack.SetNode(index, null);
                }
            }

            private void _ProcessStartPath(RealPlan br, NodeStack stack, Distance maxDist, List<Shape> ignoredShapes)
            {
                // The course from the overall start to the end is used as the base direction for
                // the departure rays.
                Angle baseCourse = Utilities.Geo.FindCourse(AllNodes.StartLoc, AllNodes.EndLoc);
                Node startNode = _ProcessEndPath(true, br, stack, baseCourse, IsStartLanding, maxDist, ignoredShapes);
                // A new start node that is not already a leaf replaces every leaf node, so the
                // search grows only from it.
                if (startNode != null && !AllNodes.LeafNodes.Contains(startNode))
                {
                    AllNodes.LeafNodes.Clear();
                    AllNodes.InsertLeafNode(startNode);
                }
            }

            private Node _ProcessEndPath(bool isDeparture, RealPlan br, NodeStack stack, Angle baseCourse, bool isLanding, Distance maxDist, List<Shape> ignoredShapes)
            {
                // Under-shelf handling applies only to landing ends. Other ends, and landings
                // where no valid altitude is found, fall through to clearing obstructed stack
                // nodes.
                if (isLanding)
                {
                    // The reference altitude is the ground elevation at the stack location plus 50
                    // ft.
                    Altitude elev = lorriRo.Elevations.ElevationService.Instance.GetElevation(2, false, stack.Location) + Altitude.FromFeet(50);
                    Shape minShape;
                    // This finds the lowest airspace shelf altitude above that reference, along
                    // with the shape that sets it.
                    Altitude minMSL = _FindNextMinAirspaceShelfAltitude(stack.Location, elev, elev, stack.EncapsulatingShapes, out minShape);
                    // When no shelf is found or it lies above 40000 ft, and the area check returns
                    // true, the first ObstructionDataSet altitude above the reference is taken. If
                    // none is higher, the loop leaves the last entry's altitude, and minShape
                    // stays as the shelf search returned it.
                    if (minMSL.IsNull || minMSL.Feet > 40000)
                    {
                        if (_FindNextMinAreaAltitude(stack.Location, elev, elev, stack.EncapsulatingShapes))
                        {
                            for (int index = 0; index < RP.ObstructionDataSet.Length; index++)
                            {
                                minMSL = RP.ObstructionDataSet[index].Altitude;
                                if (minMSL > elev)
                                    break;
                            }
                        }
                    }
                    if (minMSL.IsValid)
                        return _ProcessEndPathTo_UnderShelf(isDeparture, stack, elev, minMSL, minShape, baseCourse, maxDist, ignoredShapes);
                }
                _ProcessObstructionForStartEnd(br, stack);
                return null;
            }

            private Node _ProcessEndPathTo_UnderShelf(bool isDeparture, NodeStack endStack, Altitude elev, Altitude minMSLAspc, Shape minShape, Angle baseCourse, Distance maxDist, List<Shape> ignoredShapes)
            {
                // The ray set does the ramp building, and its ParentNode, which may be null, is
                // the result.
                UtilNodeRaySet raySet = new UtilNodeRaySet();
                raySet.Initialize(this, endStack, elev, isDeparture, baseCourse, maxDist, ignoredShapes, minMSLAspc, minShape);
                return raySet.ParentNode;
            }

            /// <summary>
            /// Returns false for any shape that contains startLoc or lies too near it, so as a
            /// filter it keeps only shapes clear of the point.
            /// </summary>
            private static bool _FilterNearbySpaces(Coordinate startLoc, Shape shape)
            {
                if (Shape.IsPointInsideOrTooNearShape(startLoc, shape))
                    return false;
                return true;
            }

            /// <summary>
            /// Steps away from a node to find a ramp that stays under the shelf and clear of obstructions
            /// </summary>
            private bool _FindPathToUnderShelf(Coordinate originLoc, bool isDeparture, bool isFirstSuccess, INode nearNode, Altitude nearNodeAlt, Angle awayCourse, byte nextAltIndex, Shape prevMinShape, Shape currentMinShape, Altitude currentMinMSL, List<Shape> moreMinShapes, List<Shape> lowShapes, List<Shape> nearbyShapes, List<Shape>[] nearbyObstructions, ref List<UtilNode2> targetNodes, ref byte lowestAltIndex, Distance maxDist)
            {
                // Each entry raises the shared depth and the finally block lowers it again, so
                // calls nested deeper than 40 fail at once.
                _findPathDepth++;
                try
                {
                    if (_findPathDepth > 40)
                        return false;

                    Coordinate nearLoc = nearNode.Location;
                    Distance distFromOrigin = nearLoc.FindDistance(originLoc);
                    // Within 100 ft of the distance limit, the step ends with success once a
                    // target list exists or the depth is past 5. Otherwise it still tries to build
                    // a ramp.
                    if (distFromOrigin.Feet > maxDist.Feet - 100)
                    {
                        if (targetNodes != null || _findPathDepth > 5)
                            return true;
                    }

                    // The ramp ratio is feet of ground distance per foot of altitude change.
                    // Aiming below the lowest allowed level uses a fixed, steeper 5 to 1.
                    double rampRatio = isDeparture ? RP.RampFtPerClimbFt : RP.RampFtPerDescentFt;
                    if (nextAltIndex < lowestAltIndex)
                        rampRatio = 5d;

                    // baseMinMSL is the floor each attempt restarts from. Collisions can raise it
                    // for later attempts.
                    Altitude baseMinMSL = currentMinMSL;
                    int startAltIndex = nearNode.AltitudeIndex;
                    double rampBoostRatio = 1d;
                    int attempt = 0;

                    while (true)
                    {
                        attempt++;
                        if (nextAltIndex >= _altitudes.Length)
                            return false;

                        int targetIndex = -1;
                        Altitude lipAlt = Altitude.Null;
                        bool isFromInside = false;
                        bool isAltCapped = false;
                        currentMinMSL = baseMinMSL;
                        // When the target level is at or below the shelf minimum, the ramp is
                        // capped at that level and isAltCapped marks that obstacles may force it
                        // higher.
                        if (_altitudes[nextAltIndex] <= currentMinMSL)
                        {
                            isAltCapped = true;
                            currentMinMSL = _altitudes[nextAltIndex];
                        }

                        int climbFt = currentMinMSL.Feet - nearNodeAlt.Feet;
                        // When descending from a UtilNode2 below _maxFrMSL whose next node is also
                        // a UtilNode2, the larger of the two altitude changes sets the ramp
                        // length.
                        if (!isDeparture && nearNode is UtilNode2 && currentMinMSL < RP._maxFrMSL)
                        {
                            UtilNode2 utilNode = nearNode as UtilNode2;
                            if (utilNode.AA_NextNode is UtilNode2)
                            {
                                int stepFt = utilNode.Altitude.Feet - utilNode.AA_NextNode.Altitude.Feet;
                                if (stepFt > climbFt)
                                    climbFt = stepFt;
                            }
                        }

                        // On a first successful step from a plain Node needing under 250 ft of
                        // change, the target becomes the near altitude plus 275 ft, snapped to a
                        // 50 ft step and held to the shape's minimum. Example: 1000 ft gives 1275
                        // ft before snapping. A target above the current level moves the level up
                        // one.
                        if (climbFt < 250 && isFirstSuccess && nearNode is Node)
                        {
                            Altitude firstAlt = Altitude.FromFeet(MathUtil.SnapToIncrement(nearNodeAlt.Feet + 275, 50));
                            if (currentMinShape != null)
                            {
                                Altitude shapeMinMSL = currentMinShape.GetMinMSL(RealPlan.s_elev0.GetElevation(nearLoc));
                                if (firstAlt > shapeMinMSL)
                                    firstAlt = shapeMinMSL;
                            }
                            currentMinMSL = firstAlt;
                            if (firstAlt > _altitudes[nextAltIndex])
                                nextAltIndex++;
                        }

                        // Example: a ratio of 20 with a 500 ft climb gives a 10000 ft ramp.
                        Distance rampDist = Distance.FromFeet(rampRatio * climbFt);
                        // A ramp passing the distance limit is cut to the remaining distance plus
                        // 120 ft. Example: 10000 ft with 4000 ft left gives 4120 ft and a boost of
                        // 0.8 × 10000 / 4120 ≈ 1.94. A boost over 3 above the lowest level ends
                        // the step with success when allowed.
                        if (distFromOrigin + rampDist > maxDist)
                        {
                            Distance remainDist = maxDist - distFromOrigin;
                            remainDist.Feet += 120;
                            rampBoostRatio = _CalcRampBoostRatio(rampDist, remainDist);
                            if (rampBoostRatio > 3d && nextAltIndex > lowestAltIndex)
                            {
                                if (targetNodes != null || _findPathDepth > 5)
                                    return true;
                            }
                            rampDist = remainDist;
                        }

                        Coordinate newLoc = Utilities.Geo.FindCoordinateAtDistanceAndBearing(nearLoc, rampDist, awayCourse);
                        Altitude newElev = RealPlan.s_elev0.GetElevation(newLoc);
                        Shape collShape = null;
                        Altitude collMaxMSL = Altitude.Zero;
                        Coordinate collLoc = Coordinate.Null;
                        bool hasCollision = false;
                        LineDistanceCalc lineCalc = new LineDistanceCalc(Vec2.FromCoord(nearLoc), Vec2.FromCoord(newLoc));
                        long closestDist = long.MaxValue;
                        CollisionResult collision = new CollisionResult();

                        // Obstructions are checked for every level from the near node's index up
                        // to the target index, and checking stops at the first level that yields a
                        // collision shape.
                        for (int altIndex = startAltIndex; altIndex <= nextAltIndex; altIndex++)
                        {
                            if (altIndex < 0)
                                continue;
                            List<Shape> obstructions = nearbyObstructions[altIndex];
                            if (obstructions == null)
                                continue;

                            foreach (Shape shape in obstructions)
                            {
                                // FindCollision keeps the closest crossing found on the segment.
                                // An end point inside or too near the shape also counts as hitting
                                // it.
                                FindCollision(lineCalc, nearLoc, newLoc, shape, ref closestDist, ref collision);
                                if (!ReferenceEquals(collision.Shape, shape) && Shape.IsPointInsideOrTooNearShape(newLoc, shape))
                                    collision.Shape = shape;

                                if (ReferenceEquals(collision.Shape, shape))
                                {
                                    // For a shape that is hit, its source obstructions are
                                    // retested from zero up to 1 ft below the target altitude.
                                    // When not capped, non-hydro hits and hydro shapes at the
                                    // origin are dropped, and other hydro hits are re-measured
                                    // from the origin.
                                    CollisionResult mslCollision = __FindCollisionAtMSL(Altitude.Zero, currentMinMSL - Altitude.FromFeet(1), nearLoc, newLoc, shape.GetSourceObstructions(), _NearbyShapeFilterer);
                                    if (!isAltCapped && mslCollision != null && mslCollision.Shape != null)
                                    {
                                        if (!mslCollision.Shape.IsHydroOnly)
                                        {
                                            mslCollision = null;
                                        }
                                        else if (Shape.IsPointInsideOrTooNearShape(originLoc, mslCollision.Shape))
                                        {
                                            mslCollision = null;
                                        }
                                        else
                                        {
                                            LineDistanceCalc originCalc = new LineDistanceCalc(Vec2.FromCoord(originLoc), Vec2.FromCoord(newLoc));
                                            long originClosest = long.MaxValue;
                                            FindCollision(originCalc, originLoc, newLoc, mslCollision.Shape, ref originClosest, ref mslCollision);
                                        }
                                    }
                                    if (mslCollision != null)
                                    {
                                        // A hit is recorded unless it comes from inside a shape
                                        // that already contains the near point, since the ramp
                                        // starts there.
                                        if (!mslCollision.IsFromInside || !Shape.IsPointInsideShape(nearLoc, mslCollision.Shape))
                                        {
                                            collLoc = mslCollision.Intersection;
                                            hasCollision = true;
                                            isFromInside = mslCollision.IsFromInside;
                                            collShape = mslCollision.Shape;
                                            collMaxMSL = collShape.GetMaxMSL(newElev);
                                        }
                                    }
                                }

                                // With no crossing but the end point inside the shape, the source
                                // holding the end point but not the near point with the highest
                                // top is taken as an inside collision.
                                if (collLoc.IsNull && Shape.IsPointInsideShape(newLoc, shape))
                                {
                                    foreach (Shape source in shape.GetSourceObstructions())
                                    {
                                        if (Shape.IsPointInsideShape(newLoc, source))
                                        {
                                            Altitude sourceMaxMSL = source.GetMaxMSL(newElev);
                                            if (sourceMaxMSL > collMaxMSL && !Shape.IsPointInsideShape(nearLoc, source))
                                            {
                                                isFromInside = true;
                                                collShape = source;
                                                collMaxMSL = sourceMaxMSL;
                                            }
                                        }
                                    }
                                }
                            }
                            if (collShape != null)
                                break;
                        }

                        if (collShape != null)
                        {
                            // Terrain-only, non-hydro shapes are judged by the terrain profile
                            // instead. When that finds no conflict the collision is dropped,
                            // though the shape is still kept.
                            if (collShape.IsTerrainOnly && !collShape.IsHydroOnly)
                            {
                                Altitude terrainMaxMSL = Altitude.Null;
                                CollisionResult terrainCollision = FindTerrainCollision(rampDist, originLoc, nearLoc, newLoc, nearNodeAlt, currentMinMSL, isFirstSuccess, ref terrainMaxMSL, ref rampBoostRatio);
                                if (terrainCollision != null)
                                {
                                    collMaxMSL = terrainMaxMSL;
                                    collLoc = terrainCollision.Intersection;
                                    hasCollision = true;
                                }
                                else
                                {
                                    hasCollision = false;
                                }
                            }

                            // Capped ramps step the level up until its altitude reaches the
                            // obstacle top. Example: levels 2000, 3000 and 4000 ft with a 2500 ft
                            // top move from index 0 to 1, and a plain obstruction gets a 2550 ft
                            // target. targetIndex notes where the next target node will land.
                            if (isAltCapped && !collShape.IsHydroOnly)
                            {
                                while (true)
                                {
                                    if (nextAltIndex >= _altitudes.Length)
                                        return false;
                                    bool isAboveCollision = _altitudes[nextAltIndex] >= collMaxMSL;
                                    if (_altitudes[nextAltIndex] <= collMaxMSL)
                                    {
                                        nextAltIndex++;
                                        targetIndex = targetNodes != null ? targetNodes.Count : 0;
                                    }
                                    // An obstacle entered from inside also raises lowestAltIndex,
                                    // so later steps do not aim below it.
                                    if (isFromInside)
                                        lowestAltIndex = nextAltIndex;
                                    if (isAboveCollision)
                                    {
                                        lipAlt = collMaxMSL;
                                        if (!collShape.IsTerrainOnly && !collShape.IsHydroOnly)
                                            collMaxMSL.Feet += 50;
                                        if (collMaxMSL > nearNodeAlt)
                                            currentMinMSL = collMaxMSL;
                                        if (collMaxMSL > baseMinMSL)
                                            baseMinMSL = collMaxMSL;
                                        break;
                                    }
                                }
                            }

                            // When a forced altitude reaches the shelf's minimum over the new
                            // point, no ramp fits under the shelf and the step fails.
                            if (currentMinShape != null)
                            {
                                Altitude shapeMinMSL = currentMinShape.GetMinMSL(newElev);
                                if ((isAltCapped || hasCollision) && collMaxMSL >= shapeMinMSL)
                                    return false;
                            }

                            if (collLoc.IsValid)
                            {
                                // For a crossing met from outside at least 10 ft away, the end
                                // point is pulled back to 1200 ft before the crossing, but never
                                // more than 90 % of the way to the near point. Example: a crossing
                                // 6000 ft away gives ratio 0.2 and an end 4800 ft out.
                                if (hasCollision && !isFromInside)
                                {
                                    Distance collDist = nearLoc.FindDistance(collLoc);
                                    if (collDist.Feet >= 10)
                                    {
                                        double backRatio = 1200d / collDist.Feet;
                                        if (backRatio > 0.9)
                                            backRatio = 0.9;
                                        newLoc = Coordinate.Lerp(collLoc, nearLoc, backRatio);
                                        Distance newRampDist = nearLoc.FindDistance(newLoc);
                                        rampBoostRatio = _CalcRampBoostRatio(rampDist, newRampDist);
                                        rampDist = newRampDist;
                                    }
                                }
                            }
                            else if (attempt < 3 && isAltCapped)
                            {
                                // With no crossing point while capped, the first two attempts
                                // restart from the raised floor and check obstructions only from
                                // the new level up, unless the shape is hydro-only.
                                if (collShape == null || !collShape.IsHydroOnly)
                                {
                                    currentMinMSL = baseMinMSL;
                                    isFromInside = false;
                                    startAltIndex = nextAltIndex;
                                    continue;
                                }
                            }
                        }

                        // Stepping up can run past the last level, so the index is clamped before
                        // the hand-off.
                        if (nextAltIndex >= _altitudes.Length)
                            nextAltIndex = (byte)(_altitudes.Length - 1);

                        bool result = __FindPathToUnderShelf(originLoc, newLoc, nearLoc, isAltCapped, rampRatio, isDeparture, isFirstSuccess, nearNode, nearNodeAlt, awayCourse, nextAltIndex, prevMinShape, currentMinShape, currentMinMSL, rampBoostRatio, moreMinShapes, lowShapes, nearbyShapes, nearbyObstructions, ref targetNodes, maxDist, rampDist, isFromInside, lipAlt, ref lowestAltIndex);

                        // A capped ramp that produced no target nodes is retried one level higher.
                        // When the levels run out, the result is whether any target nodes exist.
                        if (isAltCapped && (targetNodes == null || targetNodes.Count == 0))
                        {
                            nextAltIndex++;
                            if (nextAltIndex >= _altitudes.Length)
                                break;
                            continue;
                        }

                        // When the level was raised for an obstacle, the node added at the noted
                        // index records the obstacle top as its lip, if it sits at or above it.
                        if (targetIndex >= 0 && targetNodes.Count >= targetIndex + 1)
                        {
                            UtilNode2 targetNode = targetNodes[targetIndex];
                            if (targetNode.Altitude >= lipAlt)
                                targetNode.LipAltitude = lipAlt;
                        }
                        return result;
                    }

                    return targetNodes != null && targetNodes.Count > 0;
                }
                finally
                {
                    _findPathDepth--;
                }
            }

            /// <summary>
            /// Returns 0.8 times the old length over the new length, with a floor of 1. Example:
            /// 5000 ft cut to 2000 ft gives 2.0. A ramp under 1 ft gives 9999.
            /// </summary>
            private double _CalcRampBoostRatio(Distance rampDist, Distance newRampDist)
            {
                if (rampDist.Feet < 1)
                    return 9999d;
                double ratio = 0.8 * rampDist.FeetDouble / newRampDist.Feet;
                if (ratio <= 1d)
                    return 1d;
                return ratio;
            }

            /// <summary>
            /// Checks the terrain profile along a ramp and returns where it comes too close
            /// </summary>
            public CollisionResult FindTerrainCollision(Distance rampDist, Coordinate originLoc, Coordinate nearLoc, Coordinate newLoc, Altitude nearAlt, Altitude currentMinMSL, bool isFirstTakeOff, ref Altitude collMaxMSL, ref double rampBoostRatio)
            {
                // Elevation is sampled about every 1200 ft. Ramps too short for three samples,
                // under 3600 ft, skip the check and return null.
                int sampleSpacingFt = 1200;
                int sampleCount = rampDist.Feet / sampleSpacingFt;
                if (sampleCount > 2)
                {
                    lorriRo.Elevations.ElevationMap elevMap = RealPlan.s_elev0;
                    Altitude[] profile = new Altitude[sampleCount];
                    elevMap.GetLinearProfile(nearLoc, newLoc, sampleCount, ref profile);

                    Altitude takeOffAGL = Altitude.Zero;
                    // Within 12000 ft of the origin the ramp counts as a take-off, with a starting
                    // clearance that grows linearly. Example: 6000 ft out gives half of MinAbsAGL.
                    if (!isFirstTakeOff && originLoc.IsValid)
                    {
                        Distance originDist = originLoc.FindDistance(nearLoc);
                        if (originDist.Feet < 12000)
                        {
                            isFirstTakeOff = true;
                            takeOffAGL = Altitude.FromFeet((int)(originDist.Feet / 12000d * MinAbsAGL.Feet));
                        }
                    }

                    int lastIndex = sampleCount - 1;
                    Altitude totalClimb = currentMinMSL - nearAlt;
                    Altitude climbStep = Altitude.FromFeet(totalClimb.Feet / lastIndex);
                    // The test line starts 100 ft above the near altitude during take-off.
                    // Otherwise it starts MinAbsAGL less 50 ft below it, but never more than 150
                    // ft deeper than the near point's height above ground.
                    Altitude clearance = isFirstTakeOff ? Altitude.FromFeet(-100) : MinAbsAGL - Altitude.FromFeet(50);
                    Altitude nearElev = RealPlan.s_elev0.GetElevation(nearLoc);
                    Altitude maxClearance = nearAlt - nearElev + Altitude.FromFeet(150);
                    if (clearance > maxClearance)
                        clearance = maxClearance;
                    Altitude lineAlt = nearAlt - clearance;

                    // Only interior samples are tested, and the line rises by one climbStep per
                    // sample toward the target altitude.
                    for (int index = 1; index < lastIndex; index++)
                    {
                        lineAlt += climbStep;
                        Altitude terrainAlt = profile[index];
                        // At the first sample where terrain tops the line, the needed altitude is
                        // terrain plus the required height, reduced during take-off. If that
                        // exceeds the target, the point steps back toward the near end until it
                        // fits or reaches index 1, and the target is used.
                        if (terrainAlt > lineAlt)
                        {
                            bool isCapped = false;
                            double ratio;
                            Altitude requiredAGL, requiredMSL;
                            while (true)
                            {
                                ratio = (double)index / (double)lastIndex;
                                terrainAlt = profile[index];
                                requiredAGL = MinAbsAGL;
                                if (isFirstTakeOff)
                                {
                                    int rampAGLFt = takeOffAGL.Feet + climbStep.Feet * index / 2;
                                    if (rampAGLFt < requiredAGL.Feet)
                                        requiredAGL.Feet = rampAGLFt;
                                }
                                requiredMSL = terrainAlt + requiredAGL;
                                if (!(requiredMSL > currentMinMSL) || index <= 1)
                                    break;
                                isCapped = true;
                                index--;
                            }
                            if (isCapped)
                                requiredMSL = currentMinMSL;

                            // The collision point lies the same fraction along the ramp as the
                            // chosen sample.
                            CollisionResult collision = new CollisionResult() { Intersection = Coordinate.Lerp(nearLoc, newLoc, ratio) };
                            collMaxMSL = requiredMSL;
                            // Only an altitude taken from the terrain is snapped to 50 ft. A
                            // capped one stays exactly at the target.
                            if (!isCapped)
                                collMaxMSL = Altitude.FromFeet(MathUtil.SnapToIncrement(collMaxMSL.Feet, 50));
                            newLoc = collision.Intersection;
                            // The boost compares the share of the climb needed with the share of
                            // ramp used. Example: 600 of 1000 ft needed at 30 % of the ramp gives
                            // 2.0 × 0.8 = 1.6, never below 1.
                            if (totalClimb.Feet != 0)
                            {
                                double climbRatio = (double)(collMaxMSL.Feet - nearAlt.Feet) / (double)totalClimb.Feet / ratio;
                                rampBoostRatio = Math.Max(1d, 0.8 * climbRatio);
                            }
                            return collision;
                        }
                    }
                }
                return null;
            }
        }
    }
}
