/*
 * Supports route search among airspace, terrain and water shapes, with types for collision hits,
 * shape swapping, fuel-stop ranking and node ordering, plus a recursive step that builds nodes
 * under or onto altitude shelves. ShapeReplacement must be used in order: ReplaceOriginal takes
 * the original out of a shape list and appends the modified shapes, and RestoreOriginal later
 * removes that many shapes from the end and reinserts the original. __FindPathToUnderShelf finds
 * what blocks a move from a near node, adjusts the minimum altitude and the altitude-level index,
 * and may record a UtilNode2 in targetNodes before recursing through _FindPathToUnderShelf. Around
 * that call it changes the shared lowShapes and moreMinShapes lists and reverses those changes
 * afterwards. The remaining helpers find shelf altitudes, gather and deduplicate nearby shapes,
 * and widen bounds for a climb ramp.
 */
using System;
using System.Collections.Generic;
using lorriRo;
using Newtonsoft.Json;
using static lorriRo.Utilities;

#pragma warning disable 219

namespace lorriRo
{
    public partial class RealPlan
    {
        // ==========================================================================================================

        public partial class PathFinding
        {
            /// <summary>
            /// Public and not readonly, so this one value is shared process-wide and any code can
            /// change it at run time.
            /// </summary>
            public static double SideDeviationRatio = 1.7;

            /// <summary>
            /// Record of a segment-versus-shape hit as used below: Intersection is the hit point,
            /// Shape is what was hit, and IsFromInside decides whether the search continues past a
            /// terrain-only hit.
            /// </summary>
            public class CollisionResult
            {
                public Coordinate PrevLoc;
                public float HoursForward;
                public Coordinate TargetLoc;
                public Shape Shape;
                public Vertex Vertex;
                public Coordinate Intersection;
                public CollisionResult NextCollisionTarget;
                public bool IsFromInside;
            }

            /// <summary>
            /// Pairs an original shape with the shapes that replace it, so a shape list can be
            /// swapped to the modified form and back again.
            /// </summary>
            public class ShapeReplacement
            {
                public int OrigIndex;
                public Shape Original;
                public List<Shape> Modified;
                public List<Shape> EncapsulatingSourceShapes;
                public List<string> EncapsulationNames;
                public bool Success;
                public bool IsNoRealChange;

                /// <summary>
                /// With a null or empty modified list IsNoRealChange stays false, and both
                /// ReplaceOriginal and RestoreOriginal then act on the list.
                /// </summary>
                public ShapeReplacement(int index, Shape orig, List<Shape> modified, List<Shape> encapsulatingSourceShapes)
                {
                    OrigIndex = index;
                    Original = orig;
                    Modified = modified;
                    EncapsulatingSourceShapes = encapsulatingSourceShapes;

                    if (modified != null && modified.Count >= 1)
                    {
                        // One equivalent entry is enough to mark the replacement as no real
                        // change, but the loop does not stop early, so every modified shape is
                        // compared.
                        bool same = false;
                        foreach (var m in modified)
                        {
                            same |= orig.IsEquivalentTo(m);
                        }
                        if (same)
                            IsNoRealChange = true;
                    }

                    // Names are kept in first-seen order without duplicates; source shapes named
                    // A, B, A give [A, B]. EncapsulationNames stays null when no source list is
                    // given.
                    if (encapsulatingSourceShapes != null)
                    {
                        EncapsulationNames = new List<string>();
                        foreach (var shape in encapsulatingSourceShapes)
                        {
                            string name = shape.Name;
                            if (!EncapsulationNames.Contains(name))
                                EncapsulationNames.Add(name);
                        }
                    }
                }

                /// <summary>
                /// Appends each source shape that has no equivalent already in shapes. Shapes
                /// appended earlier in this loop are also matched against, so two equivalent source
                /// shapes add only the first.
                /// </summary>
                public static void MergeEncapsulationShapes(ShapeReplacement replace, List<Shape> shapes)
                {
                    if (replace == null || replace.EncapsulatingSourceShapes == null)
                        return;
                    foreach (var shape in replace.EncapsulatingSourceShapes)
                    {
                        Shape matchingShape = null;
                        foreach (var shapeB in shapes)
                        {
                            if (shape.IsEquivalentTo(shapeB))
                            {
                                matchingShape = shapeB;
                                break;
                            }
                        }
                        if (matchingShape == null)
                            shapes.Add(shape);
                    }
                }

                /// <summary>
                /// The original is matched by equivalence rather than by reference. Original is
                /// then reassigned to the instance found in the list, so RestoreOriginal reinserts
                /// that same object.
                /// </summary>
                public void ReplaceOriginal(List<Shape> shapes)
                {
                    if (IsNoRealChange)
                        return;
                    if (Original != null)
                    {
                        Shape source = null;
                        var origCount = Original.PointCount;

                        foreach (var shape in shapes)
                        {
                            if (Original.IsEquivalentTo(shape))
                            {
                                source = shape;
                                break;
                            }
                        }
                        if (source != null)
                        {
                            Original = source;
                            shapes.Remove(source);
                        }
                        else
                        {
                            // Fallback match: bounds must be equal and point counts close. Unlike
                            // the exact search, this loop does not break, so the last qualifying
                            // shape in the list is the one used.
                            Shape approx = null;
                            foreach (var shape in shapes)
                            {
                                // Integer tolerance: an original with 60 points gives 60/6+10 =
                                // 20, so shapes with 41 to 79 points qualify.
                                if (shape.Bounds == Original.Bounds && Math.Abs(shape.PointCount - Original.PointCount) < Original.PointCount / 6 + 10)
                                {
                                    approx = shape;
                                }
                            }
                            if (approx != null)
                            {
                                Log.WarnLimited("ShapeReplacement.ReplaceOrig() - failed to find EXACT original shape, using this instead: {0} => {1}", approx, Original);
                                Original = approx;
                                shapes.Remove(approx);
                            }
                            else
                            {
                                    Log.ErrorLimited("ShapeReplacement.ReplaceOrig() - failed to find original shape!");
                            }
                        }

                        // Modified shapes go at the end of the list, and RestoreOriginal depends
                        // on that position when it removes them.
                        if (Modified != null)
                            shapes.AddRange(Modified);
                    }
                }

                /// <summary>
                /// Requires that nothing was appended after ReplaceOriginal, because it removes the
                /// last Modified.Count entries whatever they are. RemoveRange throws if the list
                /// holds fewer shapes than that.
                /// </summary>
                public void RestoreOriginal(List<Shape> shapes)
                {
                    if (IsNoRealChange)
                        return;
                    if (Original != null)
                    {
                        if (Modified != null)
                        {
                            shapes.RemoveRange(shapes.Count - Modified.Count, Modified.Count);
                        }
                        // The original goes back at its old index when that index still exists,
                        // otherwise at the end.
                        if (OrigIndex < shapes.Count)
                            shapes.Insert(OrigIndex, Original);
                        else
                            shapes.Add(Original);
                    }
                }
            }

            /// <summary>
            /// Candidate fuel stop; ToString shows FuelPrice as cents.
            /// </summary>
            class FuelStopOption
            {
                public String5 AirportCode;
                public Coordinate Location;
                public int FuelPrice;

                public FuelStopOption(String5 aptCode, Coordinate loc, int fuelPrice)
                {
                    AirportCode = aptCode;
                    Location = loc;
                    FuelPrice = fuelPrice;
                }

                public override string ToString()
                {
                    return "FuelStop[" + AirportCode + ", " + FuelPrice.ToString() + " cents]";
                }
            }

            /// <summary>
            /// Fuel price paired with a rank used for ordering.
            /// </summary>
            struct FuelPriceResult : IComparable<FuelPriceResult>
            {
                public String5 AirportCode;
                public FBO.DisplayedPrice Price;
                public float Rank;

                public FuelPriceResult(String5 aptCode, FBO.DisplayedPrice price, float rank)
                {
                    AirportCode = aptCode;
                    Price = price;
                    Rank = rank;
                }

                /// <summary>
                /// The comparison is reversed, so sorting gives descending Rank: ranks 1, 3, 2 sort
                /// as 3, 2, 1.
                /// </summary>
                public int CompareTo(FuelPriceResult other)
                {
                    return other.Rank.CompareTo(Rank);
                }

                public override string ToString()
                {
                    return "FuelPrice[" + Price.AirportID + ", " + Price.Price.ToString() + " cents, #" + Rank.ToString() + "]";
                }
            }

            #region A* Algorithm (A Star)
            // Algorithm is an implementation of the A* (A Star) search algorithm utilizing ray-traces to avoid obstructions

            public static readonly Coordinate1 CollisionOffset = Coordinate1.FromBaseUnits(4096); // approx 1200 feet

            #region Helpers

            /// <summary>
            /// Orders nodes with the higher Priority first, for use in a sorted open set.
            /// </summary>
            internal class _CompareNodes : IComparer<INode>
            {
                public int Compare(INode x, INode y)
                {
                    // compare the priority
                    if (y != null && x != null)
                        return y.Priority.CompareTo(x.Priority);
                    // A null on either side compares as equal, so nulls are not moved relative to
                    // other entries.
                    return 0;
                }
            }

            // ----------------------------------------------------------------------------------
            public partial class NodeSet
            {
                /// <summary>
                /// Setting this dictionary is what turns simplify mode on, as IsSimplifyMode shows;
                /// null means the mode is off.
                /// </summary>
                public Dictionary<INode, List<INode>> SimplifyNextNodes;

                public bool IsSimplifyMode
                {
                    get { return SimplifyNextNodes != null; }
                }

                public Coordinate StartLoc;
                public Coordinate EndLoc; // destination!
                public Node StartNode;
                public NodeStack StartStack;
                public NodeStack EndStack;
                public Node FastestFinal;

                public List<NodeRow> Rows;
                public int MaxRowIndex { get; private set; }
                public Altitude[] Altitudes;

                public Pathway FinalPath;
                public INode CurrentNode;
                public Distance RowSpacing;
                public bool IsSolvable;
                public bool IsBlockedByWater;

                /// <summary>
                /// Throws when Rows is empty or null, so check IsValid and the row count before
                /// using it.
                /// </summary>
                public NodeRow FirstRow
                {
                    get
                    {
                        return Rows[0];
                    }
                }
                /// <summary>
                /// Same precondition as FirstRow: Rows must be non-null and non-empty.
                /// </summary>
                public NodeRow LastRow
                {
                    get
                    {
                        return Rows[Rows.Count - 1];
                    }
                }

                /// <summary>
                /// Yields CurrentNode first when it is set, then each entry of LeafNodes by index.
                /// </summary>
                public IEnumerable<INode> GetAllCurrentLeafNodes()
                {
                    if (CurrentNode != null)
                        yield return CurrentNode;

                    // The count is read once before the loop, so leaves added during enumeration
                    // are not yielded, and removing leaves during enumeration can make the
                    // indexing throw.
                    var maxIndex = LeafNodes.Count;
                    for (var i = 0; i < maxIndex; i++)
                    {
                        yield return LeafNodes[i];
                    }
                }

                /// <summary>
                /// A set is treated as usable as soon as Rows exists, even when Rows is empty.
                /// </summary>
                public bool IsValid
                {
                    get
                    {
                        return Rows != null;
                    }
                }

                public bool IsNull
                {
                    get
                    {
                        return Rows == null;
                    }
                }

                public override string ToString()
                {
                    if (IsNull)
                        return "Nodes<NULL>";
                    return "Nodes[" + Rows.Count.ToString() + "]";
                }

            }

            #endregion Helpers

            // ------------------------------------------------------------------------------------------

            bool __FindPathToUnderShelf(Coordinate originLoc, Coordinate newLoc, Coordinate nearLoc,
                bool loweredMSL, double riseRate, bool isDeparture, bool isFirstSuccess, INode nearNode, Altitude nearNodeAlt, Angle awayCourse, byte nextAltIndex,
                Shape prevMinShape, Shape currentMinShape, Altitude currentMinMSL, double rampBoostRatio,
                List<Shape> moreMinShapes, List<Shape> lowShapes, List<Shape> nearbyShapes, List<Shape>[] nearbyObstructions,
                ref List<UtilNode2> targetNodes,
                Distance maxDist, Distance rampDist,
                bool isInsideObstr, Altitude prevLipAltitude, ref byte lowestAltIndex)
            {
                // The incoming shelf shape is kept so that the recursive call receives it as the
                // previous shape, even if currentMinShape is replaced below. The method returns
                // false when a move is rejected, true when it is blocked with no usable lower hold
                // or no altitude levels remain, and otherwise the result of the recursion.
                var currentMinShapePrev = currentMinShape;

                if (prevMinShape == null)
                    prevMinShape = currentMinShape;

                var intersection = Coordinate.Null;
                var groundElev = Altitude.Zero;

                var nearNodeNextAlt = nearNode.Altitude;
                // True when the near node is no more than 100 ft below the shelf minimum or
                // anywhere above it; a node at 3,950 ft under a 4,000 ft shelf gives 3950 >= 3900,
                // which is true.
                var nearIsLower = nearNodeNextAlt.Feet >= currentMinMSL.Feet - 100;

                // After the first success, a newLoc inside the current shelf shape is moved to 700
                // ft beyond where a 600,000 ft ray along awayCourse first meets that shape. Ground
                // elevation and the shelf minimum are then recomputed at the new point.
                if (currentMinShape != null && !isFirstSuccess)
                {
                    if (nearIsLower && Shape.IsPointInsideShape(newLoc, currentMinShape))
                    {
                        var intersectionTarget = Utilities.Geo.FindCoordinateAtDistanceAndBearing(
                            nearLoc, Distance.FromFeet(600000), awayCourse);

                        var tempShapes = new List<Shape> { currentMinShape };
                        var collision = FindCollision(nearLoc, intersectionTarget, tempShapes);
                        if (collision != null)
                        {
                            intersection = collision.Intersection;
                            var intersectFarther = Distance.FromFeet(700);
                            var intersectionLocFarther =
                                Utilities.Geo.FindCoordinateAtDistanceAndBearing(intersection, intersectFarther, awayCourse);

                            intersectionLocFarther.FindDistance(newLoc);
                            newLoc = intersectionLocFarther;
                            groundElev = s_elev0.GetElevation(newLoc);
                            currentMinMSL = currentMinShape.GetMinMSL(groundElev);
                        }
                    }
                }
                else //first success
                {
                    // Taken on the first success or when there is no current shelf shape. The move
                    // is rejected if newLoc lies inside any obstruction at this altitude level
                    // that does not also contain the near node.
                    foreach (var shapeInside in RP.ObstructionDataSet[nextAltIndex].Obstructions)
                    {
                        if (Shape.IsPointInsideShape(newLoc, shapeInside))
                        {
                            if (!Shape.IsPointInsideShape(nearNode.Location, shapeInside))
                            {
                                return false;
                            }
                        }
                    }
                }

                var lowShapeCollision = false;
                {
                    // Hits against lowShapes are checked first, using the near node's altitude and
                    // the current shelf minimum.
                    var blockingCollision = __FindCollisionAtMSL(nearNodeAlt, currentMinMSL, nearLoc, newLoc, lowShapes, null);
                    
                    if (blockingCollision != null)
                    {
                        // Walks past terrain-only hits. A following hit is adopted when its
                        // MSL.High is valid and higher. Otherwise the walk stops at a hit not
                        // entered from inside, or else moves on to the next hit, which may be
                        // null.
                        while (blockingCollision != null && blockingCollision.Shape.IsTerrainOnly)
                        {
                            var next = FindCollision(blockingCollision.Intersection, newLoc, lowShapes);
                            if (next != null)
                            {
                                var nextHighMSL = next.Shape.MSL.High;
                                if (nextHighMSL.IsValid && next.Shape.MSL.High > blockingCollision.Shape.MSL.High)
                                {
                                    blockingCollision = next;
                                    continue;
                                }
                            }
                            if (!blockingCollision.IsFromInside)
                                break;
                            blockingCollision = next;
                        }
                        lowShapeCollision = blockingCollision != null;
                    }

                    // A hit among nearbyShapes wins when its maximum MSL, evaluated at that hit's
                    // ground elevation, is higher than the current blocker's.
                    var nearbyCollision = __FindCollisionAtMSL(nearNodeAlt, currentMinMSL, nearLoc, newLoc, nearbyShapes, null);
                    if (nearbyCollision != null)
                    {
                        groundElev = s_elev0.GetElevation(nearbyCollision.Intersection);
                        if (blockingCollision == null || nearbyCollision.Shape.GetMaxMSL(groundElev) > blockingCollision.Shape.GetMaxMSL(groundElev))
                            blockingCollision = nearbyCollision;
                    }

                    var loweredMSLHoldMin = Altitude.Null;
                    // With no blocker, or only a terrain-only blocker that is not water, the
                    // terrain check decides the blocker. It may also set loweredMSLHoldMin and
                    // change rampBoostRatio through its ref parameters.
                    if (blockingCollision == null || (blockingCollision.Shape.IsTerrainOnly && !blockingCollision.Shape.IsHydroOnly))
                    {
                        blockingCollision = FindTerrainCollision(rampDist, originLoc, nearLoc, newLoc,
                            nearNodeAlt, currentMinMSL, isFirstSuccess, ref loweredMSLHoldMin, ref rampBoostRatio);
                    }

                    Shape shapeOnNewLocButLessMin = null;
                    var msl = Altitude.MaximumAltitude;
                    if (blockingCollision != null)
                    {
                        intersection = blockingCollision.Intersection;
                        groundElev = s_elev0.GetElevation(blockingCollision.Intersection);

                        // The blocker's top becomes the hold altitude when it has no floor, its
                        // floor is at or below ground (it rises from the ground), or there is no
                        // current shelf.
                        var collisionMin = Altitude.Zero;
                        if (blockingCollision.Shape != null)
                        {
                            collisionMin = blockingCollision.Shape.GetMinMSL(groundElev);
                            if (collisionMin.IsNull || collisionMin <= groundElev || currentMinShape == null)
                                loweredMSLHoldMin = blockingCollision.Shape.GetMaxMSL(groundElev);
                        }
                        // The move continues only when the hold is valid and either no shelf
                        // exists or the hold is below the shelf minimum. Otherwise the method
                        // returns true at once.
                        if (loweredMSLHoldMin.IsValid)
                        {
                            if (currentMinShape == null || loweredMSLHoldMin < currentMinMSL)
                            {
                                    var newMinShape = currentMinShape;
                                var newMinMSL = currentMinMSL;

                                // Reached only when there is no current shelf. It climbs through
                                // the shelves in moreMinShapes at the hit point until one lies
                                // above the hold or none remain. The loop ends because each call
                                // returns a strictly higher MSL or a null shape.
                                if (loweredMSLHoldMin >= currentMinMSL)
                                {
                                    var intersectionElev = s_elev0.GetElevation(blockingCollision.Intersection);
                                    if (!Shape.IsPointInsideShape(blockingCollision.Intersection, currentMinShape))
                                    {
                                        while (true)
                                        {
                                            newMinMSL = _FindNextMinAirspaceShelfAltitude(
                                                blockingCollision.Intersection, newMinMSL,
                                                intersectionElev, moreMinShapes, out newMinShape);

                                            if (newMinShape == null || newMinMSL > loweredMSLHoldMin)
                                                break;
                                        }
                                    }
                                }

                                // The node is placed at the blocking point instead of the
                                // requested location.
                                newLoc = blockingCollision.Intersection;
                                if (newMinShape != null)
                                {
                                    currentMinShape = newMinShape;
                                    if (currentMinMSL < loweredMSLHoldMin)
                                    {
                                        currentMinMSL = loweredMSLHoldMin;
                                        newMinMSL = currentMinMSL;
                                    }
                                    shapeOnNewLocButLessMin = newMinShape;
                                    msl = newMinMSL;

                                    // Advances to the first level at or above the shelf minimum,
                                    // staying on the last index if none is. With levels [3000,
                                    // 5000, 7000], index 0 and a minimum of 5500, the index goes
                                    // to 1 and then to 2.
                                    while (_altitudes[nextAltIndex] < currentMinMSL)
                                    {
                                        nextAltIndex++;
                                        if (nextAltIndex >= _altitudes.Length)
                                        {
                                            nextAltIndex -= 1;
                                            break;
                                        }
                                    }
                                }
                                // A ramp boost above 1 forces the minimum to the hold altitude.
                                if (rampBoostRatio > 1)
                                {
                                    currentMinMSL = loweredMSLHoldMin;
                                    newMinMSL = currentMinMSL;
                                }
                            }
                            else
                            {
                                return true;
                            }
                        }
                        else
                        {
                            return true;
                        }
                    }

                    var nextAlt = _altitudes[nextAltIndex];

                    // When no shelf was taken from the blocker, the shelf is looked up at newLoc
                    // itself; msl is still MaximumAltitude at this point.
                    if (shapeOnNewLocButLessMin == null)
                    {
                        groundElev = s_elev0.GetElevation(newLoc);
                        if (currentMinShape != null && Shape.IsPointInsideShape(newLoc, currentMinShape))
                        {
                            shapeOnNewLocButLessMin = currentMinShape;
                            // The shelf minimum is capped at the next level up; a shelf at 8,000
                            // ft with 6,000 ft as the next level gives msl 6,000.
                            msl = shapeOnNewLocButLessMin.GetMinMSL(groundElev);

                            if (nextAltIndex + 1 < _altitudes.Length)
                            {
                                var nextUpMSL = _altitudes[nextAltIndex + 1];
                                if (nextUpMSL < msl)
                                    msl = nextUpMSL;
                            }
                        }
                        else
                        {
                            // Picks the shelf from moreMinShapes whose floor lies between
                            // currentMinMSL and the best found so far. alwaysLower records that
                            // the current choice came from an approximate hit. An approximate hit
                            // cannot displace an exact choice, and any exact hit replaces an
                            // approximate choice whatever its altitude.
                            var alwaysLower = false;

                            foreach (var shapeOnNewLocGoingUp in moreMinShapes)
                            {
                                bool approxHit;
                                if (Shape.IsPointInsideOrTooNearShape(newLoc, shapeOnNewLocGoingUp, out approxHit))
                                {
                                    var shelfMinMSL = shapeOnNewLocGoingUp.GetMinMSL(groundElev);
                                    var isNextBest = shelfMinMSL <= msl && shelfMinMSL >= currentMinMSL && shapeOnNewLocGoingUp != currentMinShape;
                                    if (!isNextBest)
                                    {
                                        if (!approxHit && alwaysLower)
                                            isNextBest = true;
                                    }
                                    else
                                    {
                                        if (approxHit)
                                        {
                                            if (shapeOnNewLocButLessMin != null)
                                            {
                                                if (!alwaysLower)
                                                    isNextBest = false;
                                            }
                                        }
                                    }
                                    if (isNextBest)
                                    {
                                        alwaysLower = approxHit;
                                        shapeOnNewLocButLessMin = shapeOnNewLocGoingUp;
                                        msl = shelfMinMSL;
                                    }
                                }
                            }
                        
                            // No shelf at newLoc while a shelf exists: the minimum is raised to
                            // the next level when nearIsLower, or, if the minimum is already above
                            // that level, the index steps up one. The move is rejected when no
                            // level is left.
                            if (shapeOnNewLocButLessMin == null && currentMinShape != null)
                            {
                                if (!isFirstSuccess)
                                {
                                    if (currentMinMSL <= nextAlt)
                                    {
                                        if (nearIsLower)
                                            currentMinMSL = nextAlt;
                                    }
                                    else
                                    {
                                        nextAltIndex++;
                                        if (nextAltIndex >= _altitudes.Length)
                                            return false;
                                        nextAlt = _altitudes[nextAltIndex];
                                    }
                                }
                            }
                            else if (shapeOnNewLocButLessMin != null && msl > currentMinMSL && !isDeparture)
                            {
                                currentMinMSL = msl;
                            }
                        }
                    }
                    // Steps the index back when the minimum sits exactly on the level below; with
                    // levels [3000, 5000], index 1 and a minimum of 3000, the index becomes 0.
                    if (nextAltIndex > 0 && currentMinMSL == _altitudes[nextAltIndex - 1])
                        nextAltIndex -= 1;

                    bool shapeSnapped = false;
                    // Only this copy, which becomes the node altitude, gets the 50 ft offsets
                    // below; currentMinMSL is left unchanged. If both shelves match, the copy
                    // drops 100 ft.
                    var currentMinMSLPrev = currentMinMSL;
                    var priorAltIndex = nextAltIndex;
                    if (currentMinMSL <= nextAlt)
                    {
                        if (currentMinShape != null)
                        {
                            var currentShapeMSL = currentMinShape.GetMinMSL(groundElev);
                            if (currentMinMSLPrev == currentShapeMSL)
                            {
                                currentMinMSLPrev.Feet -= 50; //offset dist so that Shape.MSL.High is effective
                            }
                        }
                        if (shapeOnNewLocButLessMin != null)
                        {
                            var nextShapeMSL = shapeOnNewLocButLessMin.GetMinMSL(groundElev);
                            if (currentMinMSLPrev == nextShapeMSL)
                            {
                                currentMinMSLPrev.Feet -= 50; //offset dist so that Shape.MSL.High is effective
                            }
                        }
                    }
                    // A node may be snapped to a level when no shelf was found, the minimum
                    // already reaches the next level, or this is a departure that has no target
                    // nodes yet.
                    bool isRValid = shapeOnNewLocButLessMin == null || currentMinMSL >= nextAlt ||
                        (isDeparture && (targetNodes == null || targetNodes.Count == 0));

                    // Snapping is skipped while inside an obstruction. Otherwise the index climbs
                    // until its level covers the hold altitude (levels [3000, 5000, 7000] with a
                    // hold of 5500 end at 7000), and the minimum is capped at that level.
                    if (isRValid && !isInsideObstr)
                    {
                        shapeSnapped = true;
                        if (loweredMSLHoldMin.IsValid)
                        {
                            while (loweredMSLHoldMin > nextAlt)
                            {
                                nextAltIndex++;
                                if (nextAltIndex >= _altitudes.Length)
                                {
                                    nextAltIndex -= 1;
                                    break;
                                }
                                nextAlt = _altitudes[nextAltIndex];
                            }
                        }
                        if (currentMinMSL > nextAlt)
                        {
                            currentMinMSL = nextAlt;
                            currentMinMSLPrev = nextAlt;
                        }
                        // Without a shelf, the node counts as snapped only when the minimum lies
                        // exactly on a level. A minimum above its level instead sets msl to the
                        // level above.
                        if (shapeOnNewLocButLessMin == null)
                        {
                            shapeSnapped = currentMinMSL == _altitudes[nextAltIndex];
                            if (currentMinMSL > _altitudes[nextAltIndex])
                            {
                                var nextUpAltIndex = nextAltIndex + 1;
                                if (nextUpAltIndex < _altitudes.Length)
                                {
                                    nextAlt = _altitudes[nextUpAltIndex];
                                }

                                msl = nextAlt;
                            }
                        }
                    }

                    // On departure, after a hit, the node is pushed forward past the intersection
                    // by 1.1 * riseRate per foot still to climb, plus 400 ft. With riseRate 20 and
                    // 1,000 ft to climb, that is 22,000 + 400 = 22,400 ft along awayCourse.
                    if (isDeparture && intersection.IsValid && 
                        currentMinShape != null && !currentMinShape.IsEquivalentTo(shapeOnNewLocButLessMin))
                    {
                        var currShapeDeltaAlt = currentMinMSL.Feet - nearNodeNextAlt.Feet;
                        if (currShapeDeltaAlt < 0)
                            currShapeDeltaAlt = 0;
                        var forwardSnapDist = Distance.FromFeet((1.1 * riseRate) * currShapeDeltaAlt);
                        forwardSnapDist.Feet += 400;
                        var deltaTotal = forwardSnapDist - newLoc.FindDistance(intersection);
                        deltaTotal.Feet += 700;
                        var iloc = newLoc;
                        newLoc = Utilities.Geo.FindCoordinateAtDistanceAndBearing(intersection, forwardSnapDist, awayCourse);

                        if (shapeOnNewLocButLessMin != null && !Shape.IsPointInsideOrTooNearShape(newLoc, shapeOnNewLocButLessMin))
                        {
                            bool onMin = Shape.IsPointInsideOrTooNearShape(newLoc, currentMinShape);
                        }
                        // The stretch from the old point to the pushed point is checked against
                        // nearby shapes, then lowShapes, then this level's obstructions.
                        blockingCollision = __FindCollisionAtMSL(nearNodeAlt, currentMinMSL, iloc, newLoc, nearbyShapes, null);
                        if (blockingCollision == null)
                        {
                            blockingCollision = FindCollision(iloc, newLoc, lowShapes);
                            if (blockingCollision == null)
                                blockingCollision = FindCollision(iloc, newLoc, nearbyObstructions[nextAltIndex]);
                        }
                        if (blockingCollision != null)
                        {
                            var hitDist = iloc.FindDistance(blockingCollision.Intersection);
                            // A hit more than 700 ft away pulls the node back to 400 ft before it;
                            // a closer hit rejects the move.
                            if (hitDist.Feet > 700)
                            {
                                var backCourse = awayCourse;
                                backCourse.AddDegrees(180);
                                newLoc = Utilities.Geo.FindCoordinateAtDistanceAndBearing(
                                    blockingCollision.Intersection, Distance.FromFeet(400), backCourse);

                                var newNearNode = nearNode as UtilNode2;
                                // Beyond 1,200 ft, a below-shelf UtilNode2 near node is replaced
                                // by a copy at the old point that keeps its altitude and shelf
                                // fields and has the old near node as parent.
                                if (hitDist.Feet > 1200
                                    && newNearNode != null && newNearNode.IsBelowShelf)
                                {
                                    nearNode = new UtilNode2(iloc, nearNode.AltitudeIndex, nearNode.Altitude,
                                        nearNode.AltitudeIndex, nextAltIndex, awayCourse, nearNode)
                                    {
                                        IsCustomAltitude = newNearNode.IsCustomAltitude,
                                        LipAltitude = newNearNode.LipAltitude,
                                        MinShape = newNearNode.MinShape,
                                        ShelfAltitude = newNearNode.ShelfAltitude
                                    };
                                }
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                    // 255 marks "no shelf" for both indexes below.
                    var nextMinIndex = shapeOnNewLocButLessMin != null ? priorAltIndex : (byte)255;

                    byte lastMinShapeNodeAltIndex = priorAltIndex;
                    if (currentMinShape == null)
                        lastMinShapeNodeAltIndex = 255; //invalid

                    // Re-fits the level index to the node altitude: up while it reaches the next
                    // level, then down while it is at or below the previous one. With [3000, 5000,
                    // 7000] and index 0, 5000 moves the index to 1 and 4950 leaves it at 0.
                    while (priorAltIndex < _altitudes.Length - 1 && currentMinMSLPrev >= _altitudes[priorAltIndex + 1])
                        priorAltIndex++;

                    while (priorAltIndex > 0 && currentMinMSLPrev <= _altitudes[priorAltIndex - 1])
                        priorAltIndex--;

                    var newNode = new UtilNode2(newLoc, priorAltIndex, currentMinMSLPrev, lastMinShapeNodeAltIndex, nextMinIndex, awayCourse, nearNode);
                    newNode.CollidedWithLowShape = lowShapeCollision;
                    newNode.RampRatio = (float)rampBoostRatio;
                    // Flags any altitude that is not exactly a level, such as one lowered by the
                    // 50 ft offset.
                    newNode.IsCustomAltitude = currentMinMSLPrev != _altitudes[priorAltIndex];
                    newNode.MinShape = shapeOnNewLocButLessMin;
                    // A previous lip replaces the hold when the hold is unset or lower, but only
                    // if the node altitude reaches that lip.
                    if (prevLipAltitude.IsValid)
                    {
                        if (loweredMSLHoldMin.IsNull || prevLipAltitude > loweredMSLHoldMin)
                            if (currentMinMSLPrev >= prevLipAltitude)
                                loweredMSLHoldMin = prevLipAltitude;
                    }
                    // Non-departure nodes get a lip altitude only when this step hit something or
                    // a previous lip existed.
                    if (!isDeparture && loweredMSLHoldMin.IsValid)
                    {
                        if (intersection.IsValid || prevLipAltitude.IsValid)
                            newNode.LipAltitude = loweredMSLHoldMin;
                    }
                    var isWithinNewMinShape = Shape.IsPointInsideShape(newNode.Location, currentMinShape);
                    // Departures, and nodes outside the current shelf, take their shelf altitude
                    // from the shelf found at the new location; other nodes take it from the
                    // current shelf. Only valid, positive floors are stored.
                    Shape newShapeWithMSL = (isDeparture || !isWithinNewMinShape) ? shapeOnNewLocButLessMin : currentMinShape;
                    if (newShapeWithMSL != null)
                    {
                        var shelfMSL = newShapeWithMSL.GetMinMSL(groundElev);
                        if (shelfMSL.IsValid && shelfMSL.Feet > 0)
                            newNode.ShelfAltitude = shelfMSL;
                    }
                    // Changes only the local value passed to the recursion, so deeper steps take
                    // the non-first-success branch.
                    isFirstSuccess = false;
                    if (shapeSnapped)
                    {
                        if (targetNodes == null)
                            targetNodes = new List<UtilNode2>();
                        
                        // A target is recorded only when the altitude changes or the near node is
                        // not a UtilNode2. A new target lying within IsNearTo range 4000 of the
                        // last one replaces it and inherits its AA_NextNode.
                        if (newNode.Altitude != nearNode.Altitude || !(nearNode is UtilNode2))
                        {
                            if (targetNodes.Count > 0)
                            {
                                var lastNode = targetNodes[targetNodes.Count - 1];
                                if (lastNode.Location.IsNearTo(newNode.Location, 4000))
                                {
                                    newNode.AA_NextNode = lastNode.AA_NextNode;
                                    targetNodes.Remove(lastNode);
                                }
                            }
                            targetNodes.Add(newNode);
                        }

                        // Once the node reaches the current level, the search moves on to the next
                        // level up.
                        if (newNode.Altitude >= _altitudes[nextAltIndex])
                            nextAltIndex += 1;
                    }
                    if (nextAltIndex >= _altitudes.Length)
                        return true;

                    // Low shapes whose top at newLoc lies below msl are removed for the recursive
                    // call and added back after it. Ground elevation here comes from s_elev3, not
                    // s_elev0.
                    List<Shape> nextLowerShapeList = null;
                    var curMinMSL = msl;
                    var newLocGround = s_elev3.GetElevation(newLoc);

                    foreach (var shape in lowShapes)
                    {
                        var maxMSL = shape.GetMaxMSL(newLocGround);
                        if (maxMSL.IsValid && maxMSL < curMinMSL)
                        {
                            if (nextLowerShapeList == null)
                                nextLowerShapeList = new List<Shape>();
                            nextLowerShapeList.Add(shape);
                        }
                    }
                    if (nextLowerShapeList != null)
                    {
                        foreach (var s in nextLowerShapeList)
                            lowShapes.Remove(s);
                    }

                    // While the recursion runs, the old shelf counts as a low shape and the new
                    // shelf is taken out of moreMinShapes; both changes are reversed after the
                    // recursive call.
                    if (currentMinShape != shapeOnNewLocButLessMin)
                    {
                        if (currentMinShape != null)
                        {
                            lowShapes.Add(currentMinShape);
                        }
                        moreMinShapes.Remove(shapeOnNewLocButLessMin);
                    }

                    // The recursion receives the saved incoming shelf as the previous shape, the
                    // newly found shelf as the current one, and msl as its minimum.
                    var result = _FindPathToUnderShelf(originLoc, isDeparture, isFirstSuccess, newNode,
                        newNode.Altitude,
                        awayCourse, nextAltIndex, currentMinShapePrev, shapeOnNewLocButLessMin, msl, moreMinShapes, lowShapes,
                        nearbyShapes, nearbyObstructions, ref targetNodes, ref lowestAltIndex, maxDist);

                    if (currentMinShape != shapeOnNewLocButLessMin)
                    {
                        if (shapeOnNewLocButLessMin != null)
                        {
                            moreMinShapes.Add(shapeOnNewLocButLessMin);
                        }
                        lowShapes.Remove(currentMinShape);
                    }

                    // Restored shapes are appended only if absent, so their order in lowShapes can
                    // change.
                    if (nextLowerShapeList != null)
                    {
                        foreach (var s in nextLowerShapeList)
                        {
                            if (!lowShapes.Contains(s))
                                lowShapes.Add(s);
                        }
                    }

                    return result;
                }
            }

            /// <summary>
            /// Returns true when loc lies inside some shape that has no floor or a floor at or
            /// below elev, and whose maximum MSL is valid and above zero. A null list gives false.
            /// </summary>
            private bool _FindNextMinAreaAltitude(Coordinate loc, Altitude prevMinMSL, Altitude elev,
                List<Shape> shapes)
            {
                var nextMinMSL = Altitude.Zero;

                if (shapes != null)
                {
                    foreach (var shape in shapes)
                    {
                        var msl = shape.GetMinMSL(elev);
                        var maxMSL = shape.GetMaxMSL(elev);
                        if (msl.IsNull || msl <= elev)
                        {
                            if (maxMSL.IsValid && maxMSL > nextMinMSL && Shape.IsPointInsideShape(loc, shape))
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Finds the lowest valid floor strictly above prevMinMSL among ignorable source
            /// obstructions that contain loc. With prevMinMSL 3000 and floors 2500, 4500 and 6000,
            /// it returns 4500. With no match it returns MaximumAltitude and a null minShape.
            /// </summary>
            private Altitude _FindNextMinAirspaceShelfAltitude(Coordinate loc, Altitude prevMinMSL, Altitude elev,
                List<Shape> shapes, out Shape minShape)
            {
                Altitude nextMinMSL = Altitude.MaximumAltitude;
                minShape = null;

                if (shapes != null)
                {
                    foreach (var shape in shapes)
                    {
                        foreach (var sourceShape in shape.GetSourceObstructions())
                        {
                            if (sourceShape.CanBeIgnored)
                            {
                                var msl = sourceShape.GetMinMSL(elev);
                                if (msl.IsValid && msl < nextMinMSL && msl > prevMinMSL && Shape.IsPointInsideShape(loc, sourceShape))
                                {
                                    nextMinMSL = msl;
                                    minShape = sourceShape;
                                }
                            }
                        }
                    }
                }

                return nextMinMSL;
            }

            /// <summary>
            /// Skips a shape that is already present, either as the same reference or as one that
            /// _AreEquiv matches.
            /// </summary>
            private void _AddUniqueShape(Shape newShape, List<Shape> list)
            {
                if (list.Contains(newShape))
                    return;
                foreach (var shape in list)
                {
                    if (_AreEquiv(shape, newShape))
                        return;
                }
                list.Add(newShape);
            }

            /// <summary>
            /// Two shapes count as equal when their point counts, bounds, MSL ranges and AGL ranges
            /// match, even if their points differ.
            /// </summary>
            private bool _AreEquiv(Shape s1, Shape s2)
            {
                if (s1.PointCount == s2.PointCount && s1.Bounds == s2.Bounds &&
                    s1.MSL.IsEqualTo(s2.MSL) && s1.AGL.IsEqualTo(s2.AGL))
                    return true;
                return false;
            }

            /// <summary>
            /// Gathers source obstructions that overlap bounds, including water shapes. Water
            /// shapes are requested with an altitude 2000 ft above ground, and each has its
            /// MSL.High overwritten with lowestMSL.
            /// </summary>
            private List<Shape> _FindNearbyShapes(GeoRectangle bounds, Coordinate loc, Altitude grndElev, Altitude lowestMSL)
            {
                var result = new List<Shape>();
                Shape matchingWater = null;

                var elev = grndElev + Altitude.FromFeet(2000);
                var waterShapes = new List<Shape>();

                RP.GetWaterShapes(bounds, elev, 0, waterShapes);

                foreach (var shape in waterShapes)
                    shape.MSL.High = lowestMSL;
                var shapes = RP.QueryShapesAtAltitude(Altitude.Null, Altitude.Null, 0, bounds);

                shapes.AddRange(waterShapes);

                foreach (var shape in shapes)
                {
                    if (!bounds.Intersects(shape.Bounds))
                        continue;
                    var sourceObs = shape.GetSourceObstructions();
                    foreach (var sourceShape in sourceObs)
                    {
                        if (!bounds.Intersects(sourceShape.Bounds))
                            continue;
                        var upMSL = sourceShape.GetMaxMSL(grndElev);
                        // A shape is kept when its floor is above ground, its top is above
                        // lowestMSL, or loc lies outside it. With ground at 500 ft and lowestMSL
                        // at 3000, a shape from 0 to 2000 ft is kept only if loc is outside it.
                        var isShapeValid = sourceShape.GetMinMSL(grndElev) <= grndElev;
                        var isUpValid = upMSL > lowestMSL;
                        bool addToResult = !isShapeValid | isUpValid;
                        bool onShape = Shape.IsPointInsideShape(loc, sourceShape);
                        // Water that contains loc and rises from the ground is remembered, so all
                        // its matching pieces can be dropped below.
                        if (onShape && isShapeValid && sourceShape.IsHydroOnly)
                                matchingWater = sourceShape;
                        if (addToResult || !onShape)
                            _AddUniqueShape(sourceShape, result);
                    }
                }


                // if a matching shape was found at the location, remove its equivalents
                if (matchingWater != null)
                {
                    // Iterates backwards so that RemoveAt does not skip entries. It removes every
                    // result with the same name as the remembered water whose bounds overlap it.
                    for (int i = result.Count - 1; i >= 0; i--)
                    {
                        var waterShape = result[i];
                        if (waterShape.Name == matchingWater.Name &&
                            waterShape.Bounds.Intersects(matchingWater.Bounds))
                        {
                            result.RemoveAt(i);
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// Widens initBounds by the ramp length on each side and then extends bounds to cover
            /// it; zero or negative rise changes nothing.
            /// </summary>
            private void _ExtendBoundsForRamp(Altitude rampRise, GeoRectangle initBounds, double rampFtPerRiseFt, ref GeoRectangle bounds)
            {
                if (rampRise.Feet > 0)
                {
                    // A ratio of 20 with 3,000 ft of rise gives 60,000 ft, about 9.87 NM, which is
                    // 9.87 minutes of latitude.
                    var rampDist = Distance.FromFeet(rampFtPerRiseFt * rampRise.Feet);
                    var dLat = Coordinate1.FromMinutes(rampDist.InNauticalMiles);
                    var dist = dLat.BaseUnits;
                    // Dividing the longitude delta by the cosine of the center latitude keeps the
                    // ground distance the same; at 60 degrees, cosine 0.5 doubles it to about 19.7
                    // minutes.
                    var dLong = Coordinate1.FromBaseUnits((int)(dist / initBounds.GetCenter().Latitude.CosOf()));

                    var delta = new Coordinate(dLat, dLong);
                    var newBounds = initBounds;
                    newBounds.MinCoordinate -= delta;
                    newBounds.MaxCoordinate += delta;

                    bounds.ExtendIfNeeded(newBounds);
                }
            }


            // --------------------------------------------------------------------------------------

            #endregion A* Algorithm (A Star)

        }
    }
}
