/*
 * Builds and rates the utility-node rays that let a path climb out of or descend into a node's
 * altitude stack, and holds the bookkeeping shared by every search node. A UtilNodeRay is a list
 * of UtilNode2 objects whose real order is the chain formed by their AA_NextNode links. Analyze
 * walks that chain to rate each altitude change against the climb and descent ramp settings and to
 * flag the ray's shape. SetAsDeparture reverses an arrival chain in place so it runs outward from
 * a parent Node. BaseNode keeps timing, targets and a processed flag: ProcessPaths runs a node's
 * own expansion once, then moves its pending targets into a processed list before handing each to
 * pf.ProcessPath.
 */
using System;
using System.Collections.Generic;

namespace lorriRo
{
    public partial class RealPlan
    {
        public partial class PathFinding
        {
            public partial class UtilNodeRay : List<UtilNode2>
            {
                /// <summary>
                /// Pairs the ramp ratio found at one altitude index with the worst ratio seen so
                /// far along the ray. A value of 1 means the required ramp distance fits; larger
                /// values mean the chain is that many times steeper than the ramp settings allow.
                /// </summary>
                public struct RampRatioPair
                {
                    public float RampRatio;
                    public float WorstRatio;

                    public RampRatioPair(float ramp, float worst)
                    {
                        RampRatio = ramp;
                        WorstRatio = worst;
                    }

                    /// <summary>
                    /// Neutral entry used to pad WorstRampRatios for the altitude indexes below the
                    /// first step steeper than 1.
                    /// </summary>
                    public static RampRatioPair One = new RampRatioPair(1.0f, 1.0f);

                    public override string ToString()
                    {
                        return "Ratios[" + RampRatio.ToString() + ", " + WorstRatio.ToString() + "]";
                    }
                }

                /// <summary>
                /// Sets WorstRampRatio, WorstRampRatios, IsFullRay and HasSkippedAltitude once per
                /// ray. A completed run stores a worst ratio of at least 1, so a later call returns
                /// at once. ramps[0] is read before the loop, so the ray is expected to hold at
                /// least one node.
                /// </summary>
                public void Analyze(PathFinding pf)
                {
                    // A zero WorstRampRatio marks the ray as not yet analyzed; both exits below
                    // store a value of 1 or more.
                    if (WorstRampRatio != 0f) { return; }

                    // A simple stack needs no ramp check, so it is rated 1 and the shape flags set
                    // at the end are left as they are.
                    if (IsSimpleStack == true)
                    {
                        WorstRampRatio = 1.0f;
                        return;
                    }
                    
                    float worstOverall = 1f;
                    List<RampRatioPair> worstRatios = null;

                    INode prevRampableNode = null;
                    // Nodes come out in chain order from the start node, with the parent node
                    // first for a departure. An arrival list is reversed so the walk starts from
                    // the last node the chain reaches.
                    List<INode> ramps = new List<INode>(GetAllNodes());
                    if (IsDeparture == false)
                    {
                        ramps.Reverse();
                    }

                    byte altIndex;
                    // The first node walked is the initial anchor: distances are measured back to
                    // rampToNode and altitude changes from rampFromAlt, until a below-shelf node
                    // moves the anchor.
                    INode rampToNode = ramps[0];
                    Altitude rampFromAlt = rampToNode.Altitude;
                    int rampIndex = -1;

                    foreach (INode rampFromNode in ramps)
                    {
                        rampIndex++;
                        // fromNode is null for the leading parent node and for any node that is
                        // not a UtilNode2, so those steps skip the RampRatio shortcut and the
                        // shelf handling.
                        UtilNode2 fromNode = rampFromNode as UtilNode2;
                        // altIndex is the band this node is counted in; a node above the nominal
                        // altitude of its index counts in the next band up. For example, a node at
                        // index 3 whose altitude exceeds pf._altitudes[3] is recorded under index
                        // 4.
                        altIndex = rampFromNode.AltitudeIndex;
                        if (rampFromNode.Altitude > pf._altitudes[altIndex])
                        {
                            altIndex++;
                        }

                        // The first node only seeds prevRampableNode, since there is no step
                        // before it to rate.
                        if (prevRampableNode != null)
                        {
                            // Arrival rays may run the check twice, once from this node's altitude
                            // and once from the previous node's altitude; departures run it once.
                            // smallestRampRatio keeps the gentler of the results.
                            bool checkNextRamps = IsDeparture == false;
                            Altitude checkFromAlt = rampFromNode.Altitude;
                            float smallestRampRatio = float.MaxValue;
                            while (true)
                            {
                                Altitude altDiff = checkFromAlt - rampFromAlt;
                                // No altitude change needs no ramp, which is the lowest ratio
                                // possible.
                                if (altDiff.Feet == 0)
                                {
                                    smallestRampRatio = 1f;
                                }
                                else if (fromNode != null && fromNode.LipAltitude.IsNull == true && fromNode.RampRatio <= 1f)
                                {
                                    // allows for defaulted 100:1 ramp
                                    smallestRampRatio = 1f;
                                }
                                else
                                {
                                    // For a departure a rise is a climb; an arrival is walked
                                    // backward, so the sign is flipped and a rise is rated with
                                    // the descent setting.
                                    bool isClimb = altDiff.Feet >= 0;
                                    if (IsDeparture == false)
                                    {
                                        isClimb = isClimb == false;
                                    }

                                    double ramp = isClimb ? pf.RP.RampFtPerClimbFt : pf.RP.RampFtPerDescentFt;
                                    int stackFeet = Math.Abs(altDiff.Feet);
                                    // Required run is ramp feet per altitude foot times the
                                    // altitude change, scaled by 0.77 and truncated to whole feet.
                                    // With 200 ft per climb foot and a 1,000 ft climb that is 0.77
                                    // * 200 * 1000 = 154,000 ft.
                                    Distance rampRequiredDist = Distance.FromFeet((int)(0.77 * ramp * stackFeet)); // cheat a little - Help performance by checking for real when closer
                                    Distance rampToCurNodeDist = rampFromNode.Location.FindDistance(rampToNode.Location);

                                    // Only a run shorter than required lifts the ratio above 1:
                                    // 154,000 ft required over an actual 77,000 ft gives 2.0. An
                                    // actual distance of zero is rated 999999 instead of dividing
                                    // by zero. A long enough run resets the ratio to 1, the
                                    // minimum.
                                    if (rampToCurNodeDist < rampRequiredDist)
                                    {
                                        float curRampRatio = rampToCurNodeDist.Feet == 0 ? 999999f : (float)rampRequiredDist.Feet / (float)rampToCurNodeDist.Feet;
                                        if (curRampRatio < smallestRampRatio)
                                        {
                                            smallestRampRatio = curRampRatio;
                                        }
                                    }
                                    else
                                    {
                                        smallestRampRatio = 1f;
                                    }
                                }

                                // On arrival rays, from the fourth walked node on, the second pass
                                // rechecks from prevRampableNode's altitude. The flag is cleared
                                // at the end of the loop body, so the loop ends after at most two
                                // passes.
                                if (checkNextRamps == true)
                                {
                                    if (rampIndex > 2)
                                    {
                                        checkFromAlt = prevRampableNode.Altitude;
                                    }
                                    else
                                    {
                                        checkNextRamps = false;
                                    }
                                }

                                if (checkNextRamps == false)
                                {
                                    break;
                                }

                                checkNextRamps = false;
                            }

                            // worstOverall is a running maximum, so each WorstRatio stored later
                            // is the worst step from the start of the walk up to that band.
                            if (smallestRampRatio > worstOverall)
                            {
                                worstOverall = smallestRampRatio;
                            }

                            // The per-band list is created only at the first step steeper than 1
                            // and back-filled with neutral pairs for every lower band. A ray that
                            // never exceeds 1 therefore keeps WorstRampRatios null.
                            if (smallestRampRatio > 1f && worstRatios == null)
                            {
                                worstRatios = new List<RampRatioPair>();
                                for (int i = 0; i < altIndex; i++)
                                {
                                    worstRatios.Add(RampRatioPair.One);
                                }
                            }
                            if (worstRatios != null)
                            {
                                // Bands between the last one recorded and this one are filled with
                                // the current pair. This band is then overwritten, so a later node
                                // counted in the same band replaces an earlier value.
                                while (worstRatios.Count <= altIndex)
                                {
                                    worstRatios.Add(new RampRatioPair(smallestRampRatio, worstOverall));
                                }
                                worstRatios[altIndex] = new RampRatioPair(smallestRampRatio, worstOverall);
                            }
                        }

                        // Below a shelf the anchor moves to this node and the reference altitude
                        // drops to 50 ft under the shelf. Later steps are then measured from the
                        // shelf rather than from the start of the walk.
                        if (fromNode != null && fromNode.IsBelowShelf == true)
                        {
                            rampToNode = rampFromNode;
                            rampFromAlt = fromNode.ShelfAltitude - Altitude.FromFeet(50);
                        }

                        prevRampableNode = rampFromNode;

                    }

                    // worstOverall starts at 1, so a ray with no steep step reports exactly 1.
                    WorstRampRatio = worstOverall;
                    WorstRampRatios = worstRatios != null ? worstRatios.ToArray() : null;


                    // The second stage classifies the ray's shape by following AA_NextNode from
                    // the start node, through UtilNode2 links only.
                    UtilNode2 lastStackNode = GetStartNode();
                {
                    altIndex = lastStackNode.AltitudeIndex;
                    bool hasSkipped = false;
                    bool isFullRay = false;
                    byte lastIndex = (byte)(pf._altitudes.Length - 1);
                    // An arrival counts as full when its start node already sits at the top
                    // altitude index.
                    if (IsDeparture == false)
                    {
                        isFullRay = lastStackNode.AltitudeIndex == lastIndex;
                    }

                    UtilNode2 curNode = lastStackNode;
                    while (curNode != null)
                    {
                        if (curNode.AA_NextNode != null)
                        {
                            // A link that jumps more than one altitude index, for example from
                            // index 2 to index 5, marks the ray as having skipped a band.
                            int diff = Math.Abs(curNode.AltitudeIndex - curNode.AA_NextNode.AltitudeIndex);
                            if (diff > 1)
                            {
                                hasSkipped = true;
                            }
                            // The walk stops before any next node of another type, so curNode is
                            // left at the last UtilNode2 in the chain.
                            if (curNode.AA_NextNode is UtilNode2)
                            {
                                curNode = curNode.AA_NextNode as UtilNode2;
                            }
                            else
                            {
                                break;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }

                    if (IsDeparture)
                    {
                        // A departure is full when its last utility node reaches at least
                        // pf.TargetMaxAltIndex.
                        isFullRay = curNode != null && curNode.AltitudeIndex >= pf.TargetMaxAltIndex;
                    }

                    // A skipped band always cancels a full rating.
                    if (isFullRay == true && hasSkipped == true)
                    {
                        isFullRay = false;
                    }

                    IsFullRay = isFullRay;
                    HasSkippedAltitude = hasSkipped;
                }
                }

                /// <summary>
                /// Yields nothing for an empty ray. For a departure, the start node's ParentNode is
                /// yielded first, so the ramp walk in Analyze begins at that parent.
                /// </summary>
                public IEnumerable<INode> GetAllNodes()
                {
                    if (Count > 0)
                    {
                        UtilNode2 node = GetStartNode();
                        INode firstDepartureNode = IsDeparture ? node.ParentNode : null;
                        foreach (INode n in GetAllNodes(firstDepartureNode, node))
                        {
                            yield return n;
                        }
                    }
                }

                /// <summary>
                /// Departure rays keep their start at index 0, the only node SetAsDeparture leaves
                /// in the list; arrival rays keep it at the end of the list.
                /// </summary>
                public UtilNode2 GetStartNode()
                {
                    return IsDeparture ? this[0] : this[Count - 1];
                }

                /// <summary>
                /// Follows AA_NextNode from the start node and returns the last node that is still
                /// a UtilNode2; a chain ending in another node type stops just before that node.
                /// </summary>
                public UtilNode2 GetFinalNode()
                {
                    {
                        UtilNode2 curNode = GetStartNode();
                        while (curNode != null)
                        {
                            UtilNode2 nextNode = curNode.AA_NextNode as UtilNode2;
                            if (nextNode == null)
                            {
                                return curNode;
                            }
                            curNode = nextNode;
                        }
                    }
                    return null;
                }

                /// <summary>
                /// Arrivals answer with the last list element directly; departures follow the chain
                /// from it to its last UtilNode2. this[Count - 1] is read, so the ray must not be
                /// empty.
                /// </summary>
                public UtilNode2 GetHighestNode()
                {
                    UtilNode2 curNode = this[Count - 1];
                    if (IsDeparture)
                    {
                        while (curNode.AA_NextNode is UtilNode2)
                        {
                            curNode = curNode.AA_NextNode as UtilNode2;
                        }
                    }

                    return curNode;
                }

                /// <summary>
                /// Yields the optional leading node, then the start node, then each AA_NextNode in
                /// turn. The first next node that is not a UtilNode2 is still yielded, and the walk
                /// ends with it.
                /// </summary>
                public IEnumerable<INode> GetAllNodes(INode firstDepartureNode, UtilNode2 startNode)
                {
                    if (startNode != null)
                    {
                        if (firstDepartureNode != null)
                        {
                            yield return firstDepartureNode;
                        }
                        yield return startNode;

                        UtilNode2 uNode = startNode;
                        while (uNode != null)
                        {
                            if (uNode.AA_NextNode == null)
                            {
                                break;
                            }
                            else
                            {
                                yield return uNode.AA_NextNode;

                                uNode = uNode.AA_NextNode as UtilNode2;
                            }
                        }
                    }
                }

                /// <summary>
                /// Reverses an arrival chain so it runs from its far end back to the node that was
                /// last in this list, and marks every node as a departure owned by parentNode.
                /// Afterwards the list holds only the new head, which GetStartNode returns as
                /// this[0].
                /// </summary>
                public void SetAsDeparture(Node parentNode)
                {
                    // The parent is switched to skip collisions with utility nodes even when the
                    // ray is empty and nothing else changes.
                    parentNode.NextIgnoreMode = IgnoreNextCollisionMode.IgnoreOnlyUtilNodes;

                    if (Count == 0)
                    {
                        return;
                    }

                    List<UtilNode2> allNodes = new List<UtilNode2>();
                    // Collects the chain starting at the last list element. It stops at a null
                    // link, at a next node that is not a UtilNode2, or at a node linked to itself.
                    UtilNode2 n = this[Count - 1];
                    while (n != null)
                    {
                        allNodes.Add(n);
                        if (n.AA_NextNode == null)
                        {
                            break;
                        }
                        UtilNode2 nextNode = n.AA_NextNode as UtilNode2;
                        if (nextNode == n)
                        {
                            break;
                        }

                        n = nextNode;
                    }

                    // The old start becomes the tail after the reversal, so its forward link is
                    // cut here; the loop below only sets links on the nodes before it.
                    allNodes[0].CanOnlyGoToUtilNode = false;
                    allNodes[0].AA_NextNode = null;

                    allNodes.Reverse();
                    UtilNode2 prevNode = null;
                    foreach (UtilNode2 node in allNodes)
                    {
                        node.IsDeparture = true;
                        node.NextIgnoreMode = IgnoreNextCollisionMode.IgnoreOnlyUtilNodes;
                        // Nodes that belong to this list may go on to the parent's other nodes,
                        // while nodes reached only through the chain are held to their next
                        // utility node, as _ProcessPaths checks. Contains runs before Clear, so it
                        // still sees the original members.
                        node.CanOnlyGoToUtilNode = Contains(node) == false; 
                        // Setting ParentNode also recomputes DistanceFromParentNode and may clear
                        // CanBeReachedFromNodeGraph.
                        node.ParentNode = parentNode;

                        if (prevNode != null)
                        {
                            prevNode.AA_NextNode = node;
                        }
                        prevNode = node;
                    }
                    // The tail stops ignoring collisions, so the path leaving it is checked in
                    // full.
                    allNodes[allNodes.Count - 1].NextIgnoreMode = IgnoreNextCollisionMode.NeverIgnore;

                    // Only the new head stays in the list; the other nodes are reached through
                    // AA_NextNode.
                    Clear();
                    Add(allNodes[0]);
                    return;


                }
            }

            /// <summary>
            /// A search node on a utility ray, with a fixed location and altitude band, a forward
            /// link to the next node on the ray and an owning parent Node. It always reports a
            /// clear shot and returns itself as its next clear shot. Movement out of it is driven
            /// by _ProcessPaths toward AA_NextNode and, for departures, toward the parent's next
            /// nodes.
            /// </summary>
            public class UtilNode2 : BaseNode
            {
                /// <summary>
                /// A valid value makes IsBelowShelf true, and Analyze then measures later ramps
                /// from 50 ft under it.
                /// </summary>
                public Altitude ShelfAltitude = Altitude.Null;
                /// <summary>
                /// A valid value makes the node special in IsNonSpecial. In Analyze it also keeps a
                /// RampRatio of 1 or less from counting the step as flat.
                /// </summary>
                public Altitude LipAltitude = Altitude.Null;
                /// <summary>
                /// Next node along the ray; at the end of a chain it may be a node of another type.
                /// </summary>
                public INode AA_NextNode;
                private Node _parentNode;
                public bool IsDeparture;
                public bool CollidedWithLowShape;
                /// <summary>
                /// The ParentNode setter only clears this. Cleared nodes are skipped for target
                /// processing in ProcessPaths, by GetPreviousMainNodes and as graft points in
                /// SetPreviousNode.
                /// </summary>
                public bool CanBeReachedFromNodeGraph = true;
                public bool IsCustomAltitude; 
                public bool CanOnlyGoToUtilNode;

                public Angle RayCourse;

                /// <summary>
                /// Read by Analyze: a value of 1 or less with no lip altitude rates the step as
                /// flat.
                /// </summary>
                public float RampRatio = 1f;


                public Node ParentNode
                {
                    get
                    {
                        return _parentNode;
                    }
                    // Assigning a parent records the distance to it. It lowers reachability when
                    // the node's altitude index is below the parent stack's
                    // LowestAccessibleTerrainIndex or the node has a custom altitude; the flag is
                    // never raised again here.
                    set
                    {
                        _parentNode = value;
                        DistanceFromParentNode = Location.FindDistance(_parentNode.Location);
                        if (_parentNode != null)
                        {
                            if (CanBeReachedFromNodeGraph == true)
                            {
                                if (AltitudeIndex < _parentNode.Stack.LowestAccessibleTerrainIndex)
                                {
                                    CanBeReachedFromNodeGraph = false;
                                }
                            }
                            if (IsCustomAltitude == true)
                            {
                                CanBeReachedFromNodeGraph = false;
                            }
                        }
                    }
                }

                public Distance DistanceFromParentNode { get; private set; }

                public bool IsBelowShelf
                {
                    get
                    {
                        return ShelfAltitude.IsValid;
                    }
                }

                public bool IsNonSpecial
                {
                    get
                    {
                        return IsBelowShelf == false && CollidedWithLowShape == false && IsCustomAltitude == false && LipAltitude.IsValid == false;
                    }
                }





                public Shape MinShape;

                public override INode PreviousNode { get { return _previousNode; } }

                private INode _previousNode;
                /// <summary>
                /// Records the predecessor and marks the node unprocessed. When the predecessor is
                /// a collision node, or this node has no ray course, it may also graft a nearby ray
                /// node into the search tree.
                /// </summary>
                public override void SetPreviousNode(PathFinding pf, INode prevNode)
                {
                    _previousNode = prevNode;
                    _hasBeenProcessed = false;
                    // the below code ensures that when you ray hits the ducky, the node will find the IMMEDIATELY clockwise or counterclockwise node.  
                    // Without this code nodes could be many spots down as long as they were in a straight line
                    if (prevNode != null)
                    {
                        // Reset passes null for both arguments, so the grafting runs only during a
                        // search that supplies a PathFinding instance.
                        if (prevNode is CollisionNode || RayCourse.IsNull)
                        {
                            if (pf != null)
                            {
                                // trueCourse points from the parent Node to the predecessor; diff
                                // stays null when this node has no ray course.
                                Angle trueCourse = Utilities.Geo.FindCourse(ParentNode.Location, prevNode.Location);

                                Angle diff = Angle.Null;
                                if (RayCourse.IsValid == true)
                                {
                                    diff = trueCourse - RayCourse;
                                }
                                // If this node's own ray already points within 5 degrees of the
                                // predecessor, nothing is grafted.
                                if (diff.IsNull == true || Math.Abs(diff.Degrees) > 5) // in case of rounding issue, don't skip out early
                                {
                                    // Tests the straight segment from the predecessor to the
                                    // parent against this altitude band's obstructions. A node
                                    // that has a ray course grafts only when that segment hits no
                                    // shape.
                                    CollisionResult res = pf.FindCollision(prevNode.Location, ParentNode.Location, pf.ObstructionDataSet[AltitudeIndex].Obstructions);
                                    if (RayCourse.IsValid == false || res == null || res.Shape == null)
                                    {
                                        Distance maxDist = ParentNode.UtilNodes._maxDist;
                                        // Asks the parent's utility node set for a ray near
                                        // trueCourse within its _maxDist at this altitude index;
                                        // the predecessor is then joined to that ray instead of
                                        // this one.
                                        UtilNodeRay ray = ParentNode.UtilNodes.GetClosestBestRay(pf, trueCourse, maxDist, false, AltitudeIndex);
                                        if (ray != null)
                                        {
                                            // see if ray contains node you're already in - this long line removes that possibility (during debug found that somehow the node had a ray course, then it could reverse itself coming back)
                                            if (ray.Contains(this) == false)
                                            {
                                                // in this section we're looking for an inner node to add, then we add the outer node(s) later.  This is a preference we added because it maintains stability in the pathfinding
                                                INode innerRayNode = null;
                                                INode outerRayNode = null;

                                                // find closest ray within 1 alt index that is clear
                                                long closestDist = prevNode.Location.FindDeltaSquared(ParentNode.Location);
                                                // Only nodes that are reachable or not below a shelf
                                                // count. The inner node is at this altitude index
                                                // and the outer node at the predecessor's; the first
                                                // match is always taken and later ones only when
                                                // closer.
                                                foreach (UtilNode2 uNode in ray)
                                                {
                                                    if (uNode.CanBeReachedFromNodeGraph == true || uNode.IsBelowShelf == false)
                                                    {
                                                        long rayNodeDist = uNode.Location.FindDeltaSquared(ParentNode.Location);
                                                        if (uNode.AltitudeIndex == AltitudeIndex)
                                                        {                                                            
                                                            if (innerRayNode == null || rayNodeDist < closestDist)
                                                            {
                                                                closestDist = rayNodeDist;
                                                                innerRayNode = uNode;
                                                            }
                                                        }
                                                        else if (uNode.AltitudeIndex == prevNode.AltitudeIndex)
                                                        {
                                                            if (outerRayNode == null || rayNodeDist < closestDist)
                                                            {
                                                                outerRayNode = uNode;
                                                            }
                                                        }
                                                    }
                                                }

                                                // if no inner node found, find one out of alt band specified by distance
                                                
                                                int altIndex = Math.Min(AltitudeIndex, prevNode.AltitudeIndex);

                                                // When neither was found, the squared-distance bar
                                                // doubles each round (100 to 200, about 1.41 times
                                                // the straight distance) while the index searched
                                                // steps down from the lower of the two indexes. Any
                                                // node within the bar is taken, the last in list
                                                // order winning, and the search ends once index 0
                                                // has been tried.
                                                while (innerRayNode == null && outerRayNode == null)
                                                {
                                                    closestDist *= 2;
                                                    foreach (UtilNode2 uNode in ray)
                                                    {
                                                        if (uNode.CanBeReachedFromNodeGraph == true || uNode.IsBelowShelf == false)
                                                        {
                                                            long rayNodeDist = uNode.Location.FindDeltaSquared(ParentNode.Location);
                                                            if (uNode.AltitudeIndex == altIndex)
                                                            {
                                                                if (rayNodeDist <= closestDist)
                                                                {
                                                                    innerRayNode = uNode;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    altIndex--;
                                                    if (altIndex < 0)
                                                    {
                                                        break;
                                                    }
                                                }

                                                // Falls back to the ray's first element when both
                                                // searches fail.
                                                UtilNode2 firstNode = (innerRayNode ?? outerRayNode ?? ray[0]) as UtilNode2;
                                                if (firstNode != null)
                                                {
                                                    Coordinate parentLoc = prevNode.Location;
                                                    Distance parentDist = parentLoc.FindDistance(ParentNode.Location);
                                                    
                                                    // check for angle being reversed, causing clockwise or counterclockwise shenanigans as the shape is navigated around
                                                    CollisionNode prevColNode = prevNode as CollisionNode;
                                                    // The turning direction starts from the predecessor
                                                    // collision node's side; it is false when the
                                                    // predecessor is not a collision node.
                                                    bool isClockwiseCourse = prevColNode != null ? prevColNode.IsClockwise : false;
                                                    INode lastAccessibleNode = null;
                                                    // Walks outward along the ray while the node is
                                                    // farther from the parent than the predecessor is.
                                                    // Each visited node gets this parent and the last
                                                    // reachable one is remembered. Running off the end
                                                    // of the chain flips the direction; otherwise the
                                                    // walk stops at the first node no farther than the
                                                    // predecessor.
                                                    while (firstNode != null)
                                                    {
                                                        firstNode.ParentNode = ParentNode; // sets the info necessary to build proper track
                                                        if (firstNode.CanBeReachedFromNodeGraph == true)
                                                        {
                                                            lastAccessibleNode = firstNode;
                                                        }

                                                        Coordinate nodeLoc = firstNode.Location;
                                                        if (nodeLoc.FindDistance(ParentNode.Location) > parentDist)
                                                        {
                                                            UtilNode2 next = firstNode.AA_NextNode as UtilNode2;
                                                            if (next == null)
                                                            {
                                                                isClockwiseCourse = isClockwiseCourse == false;
                                                                break;
                                                            }
                                                            else
                                                            {
                                                                firstNode = next;
                                                                continue;
                                                            }
                                                        }

                                                        break;
                                                    }

                                                    if (lastAccessibleNode != null)
                                                    {
                                                        // The predecessor gains the last reachable node as a
                                                        // new leaf, with the same direction for both
                                                        // clockwise flags. If no visited node was reachable,
                                                        // nothing is inserted.
                                                        pf.AllNodes.InsertLeafNode(prevNode, lastAccessibleNode, isClockwiseCourse, isClockwiseCourse);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }


                        }
                    }

                }


                /// <summary>
                /// Always reports a clear shot, because collisions out of a utility node are
                /// checked in _ProcessPaths through pf.AvoidCollisionsToNextNode.
                /// </summary>
                public override bool HasClearShotToTarget(Coordinate targetLoc, bool isClockwise)
                {
                    return true;
                }

                public override Vertex ObstacleVertex { get { return null; } }

                public override FuelingInfo FuelInfo { get{ return null; } set {} }

                public override bool IsFinalNode { get { return false; } }

                public override Coordinate Location { get { return _location; } }
                public override Vec2 LocationD { get { return _locationD; } }
                private Coordinate _location;
                private Vec2 _locationD;

                /// <summary>
                /// Keeps the coordinate and its Vec2 form in step with each other.
                /// </summary>
                public void SetLocation(Coordinate loc)
                {
                    _location = loc;
                    _locationD = Vec2.FromCoord(loc);
                }

                private uint _nodeID;
                public override uint NodeID { get { return _nodeID; } }
                public const uint NodeIdStart = 1000000;
                /// <summary>
                /// One static counter, shared by every UtilNode2 and starting at NodeIdStart,
                /// numbers each new node in order of construction, clones included.
                /// </summary>
                private static uint s_NextNodeID = NodeIdStart;
                #region Cloning

                /// <summary>
                /// HrsAhead and Priority start at double.MaxValue, so ToString shows MAX until the
                /// search times the node. Shelf, lip, parent and flag fields keep their field
                /// defaults.
                /// </summary>
                public UtilNode2(Coordinate loc, byte altIndex, Altitude altitude, byte maxPrevAltIndex, byte maxNextAltIndex, Angle rayCourse, INode nextNode)
                {
                    _nodeID = s_NextNodeID++;
                    _location = loc;
                    _locationD = Vec2.FromCoord(loc);
                    AltitudeIndex = altIndex;
                    Altitude = altitude;
                    _maxPrevAltIndex = maxPrevAltIndex;
                    _maxNextAltIndex = maxNextAltIndex;
                    AA_NextNode = nextNode;
                    NextIgnoreMode = IgnoreNextCollisionMode.IgnoreAll; // otherwise the UtilNode can go right back to where it came from
                    RayCourse = rayCourse;
                        
                    _ResetHrsAhead();
                    FuelRemaining = -99999f;
                }

                /// <summary>
                /// Copies only what the constructor takes: altitude band, altitude limits, ray
                /// course and next link. The clone gets a new ID and the default shelf, lip,
                /// parent, flags and RampRatio.
                /// </summary>
                public UtilNode2 Clone(Coordinate newLoc)
                {
                    return new UtilNode2(newLoc, AltitudeIndex, Altitude, MaxPrevAltitudeIndex, MaxNextAltitudeIndex, RayCourse, AA_NextNode);
                }

                #endregion

                public override string ToString()
                {
                    string targ = "";
                    if (Targets != null)
                    {
                        targ = " ==> " + Targets.ToString();
                    }

                    // Shows MAX while the node still holds the reset value.
                    string hAs = HrsAhead >= double.MaxValue ? "MAX" : HrsAhead.ToString("0.000");

                    return "UN[" + AltitudeIndex.ToString() + "][" + hAs + " hrs, " +
                        Location.ToString() + ", " + FuelRemaining.ToString("0.000") +
                        " gal, " + Altitude.ToString() + ", " + RayCourse.ToString() + "]" + targ;
                }

                /// <summary>
                /// Passes this node's targets to AA_NextNode before routing to it, so the next node
                /// keeps working toward the same goals. A departure node not limited to utility
                /// nodes is also routed to each node returned by
                /// ParentNode.GetNextNodesForFirstNode.
                /// </summary>
                protected override void _ProcessPaths(PathFinding pf, double nextHrsAhead)
                {
                    if (AA_NextNode != null)
                    {
                        double hrsAhead = HrsAhead;
                        if (Targets != null)
                        {
                            foreach (INodeTarget nodeTarget in Targets.GetNodeTargets(this))
                            {
                                AA_NextNode.AddTarget(nodeTarget.TargetNode, nodeTarget.IsClockwise, nodeTarget.IsPrevClockwise, nodeTarget.ParentTarget);
                            }
                        }
                        pf.AvoidCollisionsToNextNode(this, false, AA_NextNode, null, nextHrsAhead);
                    }

                    if (IsDeparture == true)
                    {
                        if (ParentNode != null)
                        {
                            if (CanOnlyGoToUtilNode == false)
                            {
                                var nodes = ParentNode.GetNextNodesForFirstNode(pf, false);
                                foreach (INode node in nodes)
                                {
                                    pf.AvoidCollisionsToNextNode(this, false, node, null, nextHrsAhead);
                                }
                            }
                        }
                    }
                }

                public override List<Shape> EncapsulatingShapes { get { return null; } }


                /// <summary>
                /// Returns itself as both the result and the new start; where the path goes next is
                /// decided in _ProcessPaths.
                /// </summary>
                public override INode FindNextClearShotToTarget(PathFinding pf, INode targetNode, bool isClockwise, bool moveClockwise, bool isPrevClockwise, double hrsAhead, double nextHrsAhead, bool forceNextNode, INodeTarget parentTarget, out INode newStartNode)
                {
                    newStartNode = this;
                    return this;
                }
            }

            #region BaseNode
            public abstract partial class BaseNode : INode, IComparable<INode>
            {
                public abstract bool HasClearShotToTarget(Coordinate targetLoc, bool isClockwise);

                public abstract Coordinate Location { get; }
                public abstract Vec2 LocationD { get; }
                public abstract List<Shape> EncapsulatingShapes { get; }
                public abstract uint NodeID { get; }

                public abstract INode PreviousNode { get; }
                public abstract void SetPreviousNode(PathFinding pf, INode prevNode);

                private double _hrsAhead;
                private double _priority;

                /// <summary>
                /// Total amount of time to reach this node
                /// </summary>
                public double HrsAhead { get { return _hrsAhead; } }

                /// <summary>
                /// Total amount of time used for priority - normally same as HrsAhead, unless custom cruise altitude to save time
                /// </summary>
                public double Priority { get { return _priority; } }

                public double HrsWasted { get { return _priority - _hrsAhead; } }

                /// <summary>
                /// A priority of zero or less means the time itself is used, so HrsWasted is zero.
                /// For example, SetHrsAhead(2.0, 2.5) gives HrsWasted 0.5, and SetHrsAhead(2.0, 0)
                /// gives 0.
                /// </summary>
                public void SetHrsAhead(double hrsAhead, double priority)
                {
                    _hrsAhead = hrsAhead;
                    _priority = priority > 0 ? priority : hrsAhead;
                }

                /// <summary>
                /// MaxValue marks the node as not yet reached and makes it lose any comparison by
                /// time.
                /// </summary>
                protected void _ResetHrsAhead()
                {
                    _hrsAhead = double.MaxValue;
                    _priority = double.MaxValue;

                }

                public bool IsLeaf { get; set; }

                public abstract FuelingInfo FuelInfo { get; set; }

                public byte MaxPrevAltitudeIndex
                {
                    get
                    {
                        return _maxPrevAltIndex;
                    }
                    set
                    {
                        _maxPrevAltIndex = value;
                    }
                }

                public byte MaxNextAltitudeIndex
                {
                    get
                    {
                        return _maxNextAltIndex;
                    }
                    set
                    {
                        _maxNextAltIndex = value;
                    }
                }

                public void SetAltitude(Altitude alt, byte altIndex)
                {
                    Altitude = alt;
                    AltitudeIndex = altIndex;
                }

                public byte AltitudeIndex { get; protected set; }
                public Altitude Altitude { get; protected set; }
                private float _fuelRemaining;
                public float FuelRemaining { get { return _fuelRemaining; } set { _fuelRemaining = value; } }

                /// <summary>
                /// To prevent oscillations from occuring when LowestAccessibleTerrainIndex
                /// is getting close to changing, it should ignore collisions it has with its child
                /// </summary>
                /// <param name="node"></param>
                /// <returns></returns>
                public bool IgnoreNextCollisions(INode node)
                {
                    // Depends on enum order: any mode above NeverIgnore enables ignoring.
                    // IgnoreAll skips every collision; other modes skip only collisions toward a
                    // UtilNode2, and when this node is one too, only toward a sibling with the
                    // same ParentNode.
                    if (NextIgnoreMode > IgnoreNextCollisionMode.NeverIgnore)
                    {
                        if (NextIgnoreMode == IgnoreNextCollisionMode.IgnoreAll)
                        {
                            return true;
                        }

                        if (node is UtilNode2)
                        {
                            // ignore only util node collisions
                            if (this is UtilNode2)
                            {
                                UtilNode2 childNode = node as UtilNode2;
                                UtilNode2 uNode = this as UtilNode2;
                                if (childNode.ParentNode == uNode.ParentNode)
                                {
                                    return true;
                                }
                            }
                            else
                            {
                                return true; // previous condition not sufficient since paths could lead it to being below the required
                            }
                        }

                    }
                    return false;
                }


                public abstract INode FindNextClearShotToTarget(PathFinding pf, INode targetNode, bool isClockwise, bool moveClockwise, bool isPrevClockwise, double hrsAhead, double nextHrsAhead, bool forceNextNode, INodeTarget parentTarget, out INode newStartNode);


                public abstract Vertex ObstacleVertex { get; }
                public IgnoreNextCollisionMode NextIgnoreMode { get; set; }
                public bool IsFuelStop { get { return FuelInfo != null; } }
                public String5 FuelStopCode
                {
                    get
                    {
                        if (FuelInfo == null) { return String5.Empty; }
                        return FuelInfo.AirportCode;
                    }
                }

                public bool IsPerimeterPathNode { get; set; }

                public int VertexIndex
                {
                    get
                    {
                        if (ObstacleVertex == null)
                        {
                            return -1;
                        }
                        return ObstacleVertex.Index;
                    }
                }

                private INodeTargetSet _targets;
                public INodeTargetSet Targets { get { return _targets; } }

                public abstract bool IsFinalNode { get;  }

                protected bool _hasBeenProcessed;

                /// <summary>
                /// Runs the node's own expansion once until _hasBeenProcessed is cleared. Pending
                /// targets are then processed unless this is an unreachable utility node.
                /// </summary>
                public void ProcessPaths(PathFinding pf, double nextHrsAhead)
                {
                    if (_hasBeenProcessed == false)
                    {
                        _hasBeenProcessed = true;
                        _ProcessPaths(pf, nextHrsAhead);
                    }

                    INodeTargetSet targets = Targets;
                    if (targets != null &&
                        (this is UtilNode2 == false || ((UtilNode2)this).CanBeReachedFromNodeGraph == true))
                    {
                        var ts = targets.GetNodeTargets(this);
                        // Targets move into the processed list, which also empties _targets,
                        // before pf.ProcessPath runs, so AddTarget rejects any of them offered
                        // again during processing. ts was read from the local set, so the loop
                        // still visits them.
                        _AddPrevTargets(targets.GetNodeTargets(this));
                        foreach (INodeTarget target in ts)
                        {
                            pf.ProcessPath(target, target.IsClockwise, target.IsPrevClockwise, this, nextHrsAhead);
                        }
                    }
                }

                protected abstract void _ProcessPaths(PathFinding pf, double nextHrsAhead);

                private INode _loopNode;
                public INode LoopNode
                {
                    get
                    {
                        return _loopNode;
                    }
                    set
                    {
                        if (_loopNode != value)
                        {
                            _loopNode = value;
                        }
                    }
                }

                /// <summary>
                /// the number of hours required to get to this node
                /// </summary>
                public float DurationHrs
                {
                    get
                    {
                        // Time for the last leg only: 1.75 hrs here and 1.5 at the predecessor
                        // gives 0.25.
                        if (PreviousNode == null) { return 0f; }
                        return (float)(HrsAhead - PreviousNode.HrsAhead);
                    }
                }
                
                /// <summary>
                /// the last node that is a Node not a UtilNode or CollisionNode
                /// </summary>
                public Node PreviousRealNode
                {
                    get
                    {
                        // Skips utility and collision nodes; returns null when the chain holds no
                        // Node.
                        INode node = PreviousNode;
                        while (node != null)
                        {
                            if (node is Node) { return node as Node; }
                            node = node.PreviousNode;
                        }
                        return null;
                    }
                }

                /// <summary>
                /// Size of the Node chain that has led to this node
                /// </summary>
                public int PathSize
                {
                    // Counts this node and its predecessors. It stops at a node that is its own
                    // predecessor or once the count passes 400, so a cycle cannot loop forever; a
                    // node with two predecessors gives 3.
                    get
                    {
                        int count = 1;
                        INode node = PreviousNode;
                        while (node != null)
                        {
                            count++;
                            if (node == node.PreviousNode)
                            {
                                break;
                            }

                            node = node.PreviousNode;
                            if (count > 400)
                            {
                                break;
                            }
                        }
                        return count;
                    }
                }

                private List<INodeTarget> _prevTargets;

                /// <summary>
                /// Adds each target not already present by _AreEqual, creating the list when the
                /// first target arrives, then empties the pending set.
                /// </summary>
                private void _AddPrevTargets(IEnumerable<INodeTarget> targets)
                {
                    foreach (INodeTarget target in targets)
                    {
                        if (_prevTargets == null)
                        {
                            _prevTargets = new List<INodeTarget>();
                        }

                        if (_GetPrevTarget(target) == null)
                        {
                            _prevTargets.Add(target);
                        }
                    }
                    _targets = null;
                }

                /// <summary>
                /// Matches loosely: a utility target without a ray course is compared as its parent
                /// Node. A Node matches a processed utility target whose parent it is, and a
                /// utility node matches a processed target equal to its own parent.
                /// </summary>
                public bool HasPrevTarget(INode targetNode)
                {
                    if (_prevTargets == null) { return false; }
                    if (targetNode is UtilNode2 && ((UtilNode2)targetNode).RayCourse.IsNull)
                    {
                        targetNode = ((UtilNode2)targetNode).ParentNode;
                    }
                    bool targetIsNode = targetNode is Node;
                    Node targetParent = targetNode is UtilNode2 ? ((UtilNode2)targetNode).ParentNode : null;

                    foreach (INodeTarget prevTarget in _prevTargets)
                    {
                        var t = prevTarget.GetNodeTargets(this);
                        foreach (INodeTarget prevNodeTarget in t)
                        {
                            INode prevTargetNode = prevNodeTarget.TargetNode;
                            if (prevTargetNode == targetNode)
                            {
                                return true;
                            }
                            else if (targetIsNode == true && prevTargetNode is UtilNode2)
                            {
                                if (targetNode == ((UtilNode2)prevTargetNode).ParentNode)
                                {
                                    return true;
                                }
                                continue;
                            }
                            else if (prevTargetNode == targetParent)
                            {
                                return true;
                            }
                        }
                    }
                    return false;
                }

                public bool HasPrevTarget(INodeTarget target)
                {
                    return _GetPrevTarget(target) != null;
                }

                private INodeTarget _GetPrevTarget(INodeTarget target)
                {

                    if (_prevTargets != null)
                    {
                        foreach (INodeTarget prevTarget in _prevTargets)
                        {
                            if (_AreEqual(target, prevTarget))
                            {
                                return prevTarget;
                            }
                        }
                    }

                    return null;
                }

                /// <summary>
                /// NodeTargets compare by target node alone and never equal the other kind. Other
                /// targets must share the target node and, recursively, an equal parent chain; two
                /// null parents count as equal.
                /// </summary>
                private bool _AreEqual(INodeTarget nt1, INodeTarget nt2)
                {
                    if (nt1 is NodeTarget)
                    {
                        return nt2 is NodeTarget && nt1.TargetNode == nt2.TargetNode;
                    }
                    else if (nt2 is NodeTarget)
                    {
                        return false;
                    }

                    if (nt1 == null || nt2 == null)
                    {
                        return nt1 == nt2;
                    }

                    if (nt1.TargetNode != nt2.TargetNode)
                    {
                        return false;
                    }

                    return _AreEqual(nt1.ParentTarget, nt2.ParentTarget);
                }

                /// <summary>
                /// Returns false when no target can be created or the target was already processed.
                /// A node that is not a leaf drops its pending targets first and so holds only the
                /// newest; a leaf accumulates them in its set.
                /// </summary>
                public bool AddTarget(INode targetNode, bool isClockwise, bool isPrevClockwise, INodeTarget parentTarget)
                {
                    INodeTarget target = ParentedTarget.Create(targetNode, isClockwise, isPrevClockwise, parentTarget);
                    if (target == null) { return false; }

                    if (HasPrevTarget(target))
                    {
                        return false;
                    }

                    if (IsLeaf == false)
                    {
                        _targets = null;
                    }

                    return _AddTarget(target, isClockwise, isPrevClockwise);
                }

                private bool _AddTarget(INodeTarget target, bool isClockwise, bool isPrevClockwise)
                {
                    // The first target serves as the set by itself; later ones are merged through
                    // AddTargetToSet, whose result replaces the stored set.
                    if (_targets == null)
                    {
                        _targets = target;
                    }
                    else
                    {
                        _targets = _targets.AddTargetToSet(target, isClockwise, isPrevClockwise);
                    }

                    return true;
                }

                /// <summary>
                /// Sets each node to a state as if it hasn't been processed
                /// </summary>
                public void Reset(bool fullReset)
                {
                    // A partial reset only lets _ProcessPaths run again. A full reset also forgets
                    // leaf state, predecessor, timing, targets and loop link;
                    // SetPreviousNode(null, null) does no grafting because there is no
                    // predecessor.
                    _hasBeenProcessed = false;

                    if (fullReset)
                    {
                        IsLeaf = false;
                        SetPreviousNode(null, null);
                        _ResetHrsAhead();
                        _targets = null;
                        _prevTargets = null;
                        _loopNode = null;
                    }
                    _OnReset(fullReset);
                }

                protected virtual void _OnReset(bool fullReset) { }

                /// <summary>
                /// Full reset first, then the subclass hook.
                /// </summary>
                public void Dispose()
                {
                    Reset(true);
                    _OnDispose();
                }

                protected virtual void _OnDispose() { }

                /// <summary>
                /// The work runs on first enumeration. A static list shared by every node is
                /// refilled with _GetPreviousMainNodes in reverse order, and unreachable utility
                /// nodes are left out. Finish one enumeration before starting another, because the
                /// next call clears that list.
                /// </summary>
                public IEnumerable<INode> GetPreviousMainNodes(Coordinate targetLoc)
                {
                    s_PrevMainNodes.Clear();
                    s_PrevMainNodes.AddRange(_GetPreviousMainNodes(targetLoc));
                    s_PrevMainNodes.Reverse();

                    foreach (INode node in s_PrevMainNodes)
                    {
                        if (node is UtilNode2 == false || ((UtilNode2)node).CanBeReachedFromNodeGraph == true)
                        {
                            yield return node;
                        }
                    }
                }

            }
            #endregion BaseNode
        }
    }
}
