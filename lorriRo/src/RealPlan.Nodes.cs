/*
 * Finds detours around obstacle polygons for a time-ordered route search, and expands ordinary
 * grid nodes toward their next candidates. A CollisionNode sits at an offset point beside one
 * obstacle vertex for one altitude index, and is registered on that vertex by AddCollisionNode and
 * removed again by _OnDispose. When a leg is blocked, FindNextClearShotToTarget walks the obstacle
 * perimeter vertex by vertex. It creates or reuses a collision node at each step and chains it to
 * the step before through SetPreviousNode, until the target is in view and unobstructed, another
 * route is found, or the walk comes back around. GetCollisionPath later reads that backward chain
 * in forward order. Node belongs to a NodeStack: its _ProcessPaths chooses candidates by mode,
 * drops those failing the altitude, terrain or blocking-shape tests, and passes each remaining one
 * to pf.AvoidCollisionsToNextNode.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.Concurrent;

using lorriRo.Elevations;

using Microsoft.Maui.Graphics;

using static lorriRo.IntegerFloats;



namespace lorriRo
{
    public partial class RealPlan
    {
        #region PathFinding

        public partial class PathFinding
        {
            #region CollisionNode

            public partial class CollisionNode : BaseNode
            {
                #region Overrides


                /// <summary>
                /// Location is the offset point that _GetLocation gave at creation. LocationD is
                /// the same point as a Vec2, computed once in the constructor so the two forms
                /// always agree.
                /// </summary>
                public override Coordinate Location { get { return _location; } }
                public override Vec2 LocationD { get { return _locationD; } }

                /// <summary>
                /// The ID comes from the obstacle vertex, so it can only be read while the node is
                /// still attached; _OnDispose sets _obstacleVertex to null.
                /// </summary>
                public override uint NodeID { get{ return ObstacleVertex.ID; } }


                public override Vertex ObstacleVertex { get { return _obstacleVertex; } }

                /// <summary>
                /// Collision nodes carry no fueling info: the getter returns null and anything
                /// assigned through the setter is discarded.
                /// </summary>
                public override FuelingInfo FuelInfo { get { return null; } set{} }

                /// <summary>
                /// Unlike Node, which forwards to its stack's shapes, a collision node reports no
                /// encapsulating shapes.
                /// </summary>
                public override List<Shape> EncapsulatingShapes { get { return null; } }


                /// <summary>
                /// Adds the signed difference initCourse minus currentCourse to turnAmt, after one
                /// fold into the band -353894400..353894400 base units by adding or subtracting
                /// 707788800. Example: init 700000000 and current 10000000 give diff 690000000,
                /// which is above the band, so 707788800 is subtracted and -17788800 is added to
                /// turnAmt. initCourse is passed by ref but left unchanged.
                /// </summary>
                public static void AdjustTurnAmount(ref Coordinate1 turnAmt, Coordinate1 currentCourse, ref Coordinate1 initCourse)
                {
                    int diff = initCourse.BaseUnits - currentCourse.BaseUnits;
                    if (diff < -353894400) diff += 707788800;
                    if (diff >  353894400) diff -= 707788800;
                    turnAmt.BaseUnits += diff;
                }


                #region Overrides

                /// <summary>
                /// A collision node is never the final node; only Node derives that from its row.
                /// </summary>
                public override bool IsFinalNode { get { return false; } }

                /// <summary>
                /// A partial reset clears only the duplicate counter that AddCollisionNode uses to
                /// stop runaway re-visits. A full reset also detaches the node from its vertex.
                /// </summary>
                protected override void _OnReset(bool fullReset)
                {
                    DuplicateCount = 0;
                    if (fullReset)
                    {
                        _OnDispose();
                    }
                }

                protected override void _OnDispose()
                {
                    // After the first call _obstacleVertex is null, so a repeated dispose or full
                    // reset does nothing.
                    if (ObstacleVertex != null)
                    {
                        // Takes this node out of the vertex's registry, where AddCollisionNode
                        // placed it.
                        ObstacleVertex.RemoveCollisionNode(this);
                        _obstacleVertex = null;
                    }
                }


                public override INode PreviousNode { get { return _previousNode; } }



                /// <summary>
                /// A null prevNode only clears the link. If the new predecessor is a UtilNode2 and
                /// this node has not yet been re-routed, the method checks whether the util node's
                /// ray still points at this node. If the ray is off, it hooks this node onto a
                /// better ray from the same parent. _hasRefiguredUtilPath limits this to one
                /// successful re-route per node. The link is then stored, and dropped again if the
                /// path has grown too long.
                /// </summary>
                public override void SetPreviousNode(PathFinding pf, INode prevNode)
                {
                    if (prevNode == null)
                    {
                        _previousNode = null;
                        return;
                    }
                    // Re-routing needs pf to query rays and queue leaves, so calls that pass a
                    // null pf only set the link.
                    if (_hasRefiguredUtilPath == false && prevNode != null && prevNode is UtilNode2 && pf != null)
                    {
                        UtilNode2 utilNode = (prevNode as UtilNode2);
                        Node parentNode = utilNode.ParentNode;
                        Angle courseFromParentToSelf = Utilities.Geo.FindCourse(parentNode.Location, this.Location);

                        // Angle.Null is kept when the ray has no valid course. The test below
                        // treats that like a large deviation, so a new ray is looked up.
                        Angle diffFromCourse = Angle.Null;
                        if (utilNode.RayCourse.IsValid)
                        {
                            diffFromCourse = courseFromParentToSelf - utilNode.RayCourse;
                        }
                        if (diffFromCourse.IsNull || Math.Abs(diffFromCourse.Degrees) > 5.0)  // only change if off by more than 5 degrees
                        {
                            // ok, we changed our course => Re-Get his utilNode ray
                            Distance dist = prevNode.Location.FindDistance(parentNode.Location);
                            // The replacement ray is searched along the course from the parent to
                            // this node, at the util node's current distance from its parent and
                            // at its altitude index.
                            UtilNodeRay ray = parentNode.UtilNodes.GetClosestBestRay(pf, courseFromParentToSelf,
                                                                                     dist, false,
                                                                                     prevNode.AltitudeIndex);
                            // update the relationships
                            if (ray != null && ray.Contains(utilNode) == false)
                            {
                                // ray[0] is the ray's first util node; its predecessor decides
                                // which of the two attachment paths is taken.
                                UtilNode2 leafUtilNode = ray[0];
                                // An unattached leaf is wired as a new chain: parent to leaf to
                                // this node, with this node's clockwise flag. The parent is queued
                                // as a leaf so the new chain gets expanded.
                                if (leafUtilNode.PreviousNode == null)
                                {
                                    NodeTarget nt = new NodeTarget(this, this.IsClockwise, false);
                                    INodeTarget parentTarget = ParentedTarget.Create(leafUtilNode, false, false, nt);
                                    
                                    parentNode.AddTarget(leafUtilNode, IsClockwise, IsClockwise, parentTarget);
                                    _hasRefiguredUtilPath = true;
                                    pf.AllNodes.InsertLeafNode(parentNode);
                                }
                                else
                                {
                                    // the ray is already in place => see if we can add outselves anywhere else
                                    UtilNode2 newChildUtilNode = null;
                                    // Walks the ray through AA_NextNode and remembers the last
                                    // node that CanBeReachedFromNodeGraph. The walk stops when the
                                    // chain ends, leaves UtilNode2, or reaches a node higher than
                                    // this node's altitude.
                                    while (true)
                                    {
                                        if (leafUtilNode.CanBeReachedFromNodeGraph)
                                        {
                                            newChildUtilNode = leafUtilNode;
                                        }

                                        UtilNode2 uNode = leafUtilNode.AA_NextNode as UtilNode2;
                                        if (uNode == null || uNode.Altitude > this.Altitude)
                                            break;
                                        leafUtilNode = uNode;
                                    }
                                    // If no reachable util node was seen, nothing is attached and
                                    // _hasRefiguredUtilPath stays false, so a later call can try
                                    // again.
                                    if (newChildUtilNode != null)
                                    {
                                        newChildUtilNode.AddTarget(this, IsClockwise, IsClockwise, null);
                                        _hasRefiguredUtilPath = true;
                                        pf.AllNodes.InsertLeafNode(newChildUtilNode);
                                    }
                                }
                            }
                        }
                    }
                    // The link is stored whatever the re-routing did.
                    _previousNode = prevNode;

                    // A path size of 400 or more is taken as a cycle. The warning goes through the
                    // rate-limited logger and the link just set is removed, which leaves this node
                    // with no predecessor.
                    if (this.PathSize >= 400)
                    {
                        Log.WarnLimited("CollisionNode.PreviousNode - caused infinite loop.  Breaking the loop!: {0} => {1}", this, _previousNode);
                        _previousNode = null;
                    }
                }

                #endregion


                #endregion



                /// <summary>
                /// Stores the location in both forms, plus the vertex, timing and altitude. It does
                /// not register with the vertex; AddCollisionNode does that after linking the
                /// predecessor.
                /// </summary>
                public CollisionNode(Coordinate loc, Vertex obstacleVertex, double hrsAhead, double priority, byte altIndex, Altitude alt)
                {
                    _location = loc;
                    _locationD = Vec2.FromCoord(loc);
                    _obstacleVertex = obstacleVertex;
                    this.SetHrsAhead(hrsAhead, priority);
                    this.AltitudeIndex = altIndex;
                    this.Altitude = alt;
                    // Collision nodes start out marked processed, because their _ProcessPaths has
                    // nothing to expand.
                    _hasBeenProcessed = true;
                }


                /// <summary>
                /// Reads ObstacleVertex and its Owner, so it only works on an attached node. The
                /// output shows vertex index, hours, fuel, location, owner name and point count,
                /// then path size and altitude index.
                /// </summary>
                public override string ToString()
                {
                    return "CN["+
                            "#" + ObstacleVertex.Index.ToString() + ", " +
                            HrsAhead.ToString() + ", " + FuelRemaining.ToString() + " gal, " + 
                            Location.ToString() + ", " + 
                            ObstacleVertex.Owner.Name + "(" + ObstacleVertex.Owner.PointCount.ToString() + ")]" +
                            "[" + PathSize.ToString() + ":" + AltitudeIndex.ToString() + "]";
                }





                #region Process Paths

                protected override void _ProcessPaths(PathFinding pf, double nextHrsAhead)
                {
                    // it has no next nodes=> hence no process of paths
                }


                /// <summary>
                /// Uses the second method from the note. The reference normal is the vertex itself
                /// when going clockwise, or its previous vertex when going counter-clockwise. The
                /// method returns true when the normalized course to the target is within 90
                /// degrees of that normal on either side. Example: normal 0° and course 60° give a
                /// difference of 60, so true; a course of 120° gives false.
                /// </summary>
                public override bool HasClearShotToTarget(Coordinate targetLoc, bool isClockwise)
                {
                    // NOTE: 3 ways to calc this, here are two:
                    //  1) is the cross product for the turn > 90?  In other words, are we NOT curving around the vertex?
                    //  2) if we dont curve around the vertex, is the course-to-target within +/- 90 from the vertex normal?


                    Vertex vt = ObstacleVertex;
                    Vertex destV = isClockwise ? vt : vt.Prev;

                    Coordinate1 dcToTarget = Vertex.FindCourse(this.Location, targetLoc) - destV.Normal;
                    dcToTarget.Normalize();
                    if (Math.Abs(dcToTarget.Degrees) < 90.0)
                    {
                        return true; //=> there is already a clear shot from the collision node to the target
                    }

                    return false;
                }



                /// <summary>
                /// Returns non-null only from the clear-shot check inside the walk, and then the
                /// result is the collision node from which the target can be reached. Every other
                /// exit returns null: abort, a failed AddCollisionNode, a target at another
                /// altitude, a detected loop, a full circuit, a found route, a time-horizon guess,
                /// or a leaf that took the target. newStartNode reports where the walk began: this
                /// node, or the node forced one vertex ahead.
                /// </summary>
                public override INode FindNextClearShotToTarget(PathFinding pf,
                                                                INode targetNode, bool isClockwise, bool moveClockwise, bool isPrevClockwise,
                                                                double hrsAhead, double nextHrsAhead, bool forceNextNode,
                                                                INodeTarget parentTarget, out INode newStartNode)
                {
                    // The flag is stored on this node because SetPreviousNode reads IsClockwise
                    // when it attaches this node to a util ray.
                    this.IsClockwise = isClockwise;


                    Coordinate targetLoc = targetNode.Location;
                    Vertex ptBeingChecked = this.ObstacleVertex;

                    newStartNode = this;
                    // The start node's loop node is carried by every node this walk creates. If
                    // any visited vertex already holds it at the target altitude, the walk stops.
                    INode loopNode = newStartNode.LoopNode;
                 
                    // A global abort ends the walk with null, the same result as a failure.
                    if (RealPlan.s_AbortNow) return null; // for multi-thread performance reasons

                    Vertex detourPt = ptBeingChecked;

                    // START normal checks
                    Coordinate1 totalTurnAmt = this.TurnAmout;
                    // detourNormal follows the normal of the last vertex visited, so each step
                    // adds only the change in normal to totalTurnAmt.
                    Coordinate1 detourNormal = detourPt.Normal;
                    Coordinate1 dcToTarget = Vertex.FindCourse(ptBeingChecked.Location, targetLoc);
                    // The course at the start is kept so AdjustTurnAmount can fold the course
                    // change since then into the turn total.
                    Coordinate1 intialDcToTarget = dcToTarget;
                    // END normal checks



                    CollisionNode collisionNode = ptBeingChecked.GetCollisionNode(targetNode.AltitudeIndex);
                    // With no node at the target's altitude index here, the node at this node's
                    // own index is reused when the target index is below this node's and either
                    // the vertex is hydro or the target is a util node whose parent stack has
                    // LowestHydroIndex above zero. Failing that, a node is built from this node's
                    // predecessor.
                    if (collisionNode == null)
                    {
                        bool isHydroChange = false;
                        if (targetNode.AltitudeIndex < this.AltitudeIndex)
                        {
                            if (ptBeingChecked.IsHydro)
                            {
                                isHydroChange = true;
                            }
                            else if (targetNode is UtilNode2)
                            {
                                UtilNode2 uTarget = (UtilNode2)targetNode;
                                if (uTarget.ParentNode.Stack.LowestHydroIndex > 0)
                                {
                                    isHydroChange = true;
                                }
                            }
                        }
                        if (isHydroChange)
                        {
                            collisionNode = ptBeingChecked.GetCollisionNode(this.AltitudeIndex);
                        }

                        if (collisionNode == null)
                        {
                            // This branch reads this.PreviousNode, so a collision node reaching it
                            // must already have a predecessor.
                            double minHrs = pf.GetMinHrs(this.PreviousNode.Altitude, targetNode.Altitude);
                            double hrs = this.PreviousNode.HrsAhead;

                            double priority = this.PreviousNode.Priority;
                            // The altitude-change time is added to hrs and priority and taken off
                            // minHrs, so the floor given to _CalcETE covers only the leg. Example:
                            // minHrs 0.5 and TimeCost 0.1 give hrs +0.1, priority +0.1 and minHrs
                            // 0.4.
                            if (minHrs > 0)
                            {
                                //NOTE: because the row.Hours is NO LONGER the aggregring value of all the hours of the rows before it,
                                // that is no longer the minimum.  The new minimum needs to take into account the cost of the altitude change

                                AltitudeChangeCost cost = pf.ObstructionDataSet[targetNode.AltitudeIndex].ChangeCosts[this.PreviousNode.AltitudeIndex];

                                hrs += cost.TimeCost;
                                priority += cost.TimeCost;
                                minHrs -= cost.TimeCost;
                            }

                            // _CalcETE updates hrs and priority by ref for the leg from the
                            // predecessor to this location at the target's altitude.
                            pf._CalcETE(this.PreviousNode.Location, this.Location, targetNode.Altitude, false, 
                                         minHrs, ref hrs, ref priority, true, true);

                            // Creates or reuses the node at this vertex for the target's altitude
                            // index, linked to this node's predecessor. A null result comes from
                            // the duplicate guard or from an existing node that is at least as
                            // fast; the walk ends there.
                            collisionNode = CollisionNode.AddCollisionNode(pf,
                                                                           this.PreviousNode.Location, this.PreviousNode,
                                                                           targetNode.AltitudeIndex, hrs, priority, isClockwise, isPrevClockwise,
                                                                           ptBeingChecked, targetNode, parentTarget, loopNode);

                            if (collisionNode == null)
                            {
                                return null;
                            }
                        }
                    }


                    // A forced step moves one vertex in the isClockwise direction, not
                    // moveClockwise, and recomputes the course from there. It adds a node at that
                    // vertex unless the current node is at a hydro vertex with an altitude index
                    // above the target's; in that case newStartNode stays this node.
                    if (forceNextNode)
                    {
                        ptBeingChecked = isClockwise ? ptBeingChecked.Next : ptBeingChecked.Prev;
                        dcToTarget = Vertex.FindCourse(ptBeingChecked.Location, targetLoc);


                        if (collisionNode.AltitudeIndex <= targetNode.AltitudeIndex || !collisionNode.ObstacleVertex.IsHydro)
                        {
                            newStartNode = CollisionNode.AddCollisionNode(pf, collisionNode.Location, collisionNode,
                                                                          targetNode.AltitudeIndex, collisionNode.HrsAhead, collisionNode.Priority, isClockwise, isPrevClockwise,
                                                                          ptBeingChecked, targetNode, parentTarget, loopNode);

                            if (newStartNode == null)
                            {
                                return null;
                            }
                        }

                        // The walk continues from newStartNode, which inherits the loop node.
                        collisionNode = newStartNode as CollisionNode;
                        collisionNode.LoopNode = loopNode;
                    }



                    // its 3D possible that I dont need to continue down the "perimeter" (but just check the target alt)
                    if (targetNode.AltitudeIndex != this.ObstacleVertex.Owner.AltitudeIndex)
                    {
                        // For a target at a different altitude index than the obstacle's owner,
                        // the perimeter is not walked. If this location lies inside any
                        // obstruction at the target altitude, the method gives up. Otherwise the
                        // collision node is queued as a leaf toward the target.
                        foreach (Shape shape in pf.ObstructionDataSet[targetNode.AltitudeIndex].Obstructions)
                        {
                            if (Shape.IsPointInsideShape(this.Location, shape))
                            {
                                // found at least one shape that is containing or intersecting the starting point
                                // => the node is hit by the shape at this altitude => dont bother checking!
                                return null;
                            }
                        }

                        // ok, we cant goto the target from here

                        // lets lock this in and dont check any furtherw
                        pf.AllNodes.InsertLeafNode(collisionNode, targetNode, isClockwise, isPrevClockwise, parentTarget);

                        // we're done - new nodes will need to be made thats all
                        return null;
                    }



                    // IF we get here - its a valid route -> and we're checking
                    while (true)
                    {
                        // Each visited node is first marked as a perimeter node. The flag is
                        // cleared only on a node that passes both facing tests below.
                        collisionNode.IsPerimeterPathNode = true;

                        // Uses the same reference-vertex choice as HasClearShotToTarget.
                        Vertex vt = isClockwise ? ptBeingChecked : ptBeingChecked.Prev;
                        // Reaching a vertex whose collision node at the target altitude is the
                        // loop node means this detour is already being traced, so the walk stops.
                        if (loopNode != null && vt.GetCollisionNode(targetNode.AltitudeIndex) == loopNode)
                        {
                            return null; // we're already in a looping cycle.  abort                  
                        }

                        // The turn is summed from raw base-unit differences between neighbouring
                        // normals without wrapping. Example: normals of 100 and then 250 base
                        // units add 150.
                        Coordinate1 turnAmtForNormal = Coordinate1.FromBaseUnits(vt.Normal.BaseUnits - detourNormal.BaseUnits);
                        totalTurnAmt.BaseUnits += turnAmtForNormal.BaseUnits;
                        detourNormal = vt.Normal;
                      
                       

                        // ok, check from the vertex to the target
                        Coordinate1 course = dcToTarget - vt.Normal;
                        course.Normalize();
                        // First test: the course to the target must face out from this vertex's
                        // normal.
                        if (Math.Abs(course.Degrees) < 90.0)  // if the degree difference isnt within +/-90 => then we're falling away from this vertex and its not a next candidate
                        {
                            // Second test: when going clockwise the offset from the normal must be
                            // zero or positive, and when going counter-clockwise zero or negative.
                            // The starting vertex is exempt.
                            if ((isClockwise && course.BaseUnits >= 0) || (isClockwise == false && course.BaseUnits <= 0) ||
                                 ptBeingChecked == detourPt)
                            {
                                // the +90 to +180 represents a right turn or a left turn => such that we could also be at +/- 360 degrees => really, its the whole vertex
                                CollisionNode.AdjustTurnAmount(ref totalTurnAmt, dcToTarget, ref intialDcToTarget);

                                // After the course change since the start is folded in, the
                                // accumulated turn must fall on the same side, again with the
                                // starting vertex exempt.
                                if ((isClockwise && totalTurnAmt.BaseUnits >= 0) || (isClockwise == false && totalTurnAmt.BaseUnits <= 0) ||
                                     ptBeingChecked == detourPt)
                                {
                                    // have to do a final check - to make sure there is no intervening obstacle that would intercept once we get there
                                    collisionNode.IsPerimeterPathNode = false;

                                    // maybe we need to continue the stackset, because its NOT actually clear to the target

                                    Vec2 currLoc = Vec2.FromCoord(collisionNode.Location);
                                    Vec2 targetLocD = Vec2.FromCoord(targetNode.Location);
                                    LineDistanceCalc calc = new LineDistanceCalc(currLoc, targetLocD);

                                    // The search starts from long.MaxValue so that FindCollision
                                    // can record any hit on the leg from this node to the target.
                                    long distToTargetOrIntersect = long.MaxValue;
                                    CollisionResult resultToTargetNode_Or_Boundry = new CollisionResult();
                                    PathFinding.FindCollision(calc, collisionNode.Location, targetNode.Location, collisionNode.ObstacleVertex.Owner, ref distToTargetOrIntersect, ref resultToTargetNode_Or_Boundry);

                                    bool isClearShot = true;
                                    // Only two kinds of hit count as blocking: a hit on this
                                    // node's own vertex, or a hit vertex whose collision node at
                                    // this altitude already has the target as a previous target.
                                    // Any other hit still counts as a clear shot.
                                    if (resultToTargetNode_Or_Boundry.Shape != null) // ie, NOT against a vertex of the target node
                                    {
                                        if (resultToTargetNode_Or_Boundry.Vertex == this.ObstacleVertex)
                                        {
                                            // dont bother + we want to ignore this check anyway!
                                            isClearShot = false;
                                        }
                                        else
                                        {
                                            CollisionNode collisionNodeAtTarget = resultToTargetNode_Or_Boundry.Vertex.GetCollisionNode(this.AltitudeIndex);
                                            if (collisionNodeAtTarget != null &&
                                                collisionNodeAtTarget != null &&
                                                collisionNodeAtTarget.HasPrevTarget(targetNode))
                                            {
                                                isClearShot = false;
                                            }
                                        }
                                    }
                                    // A node that fails this check stays unmarked as a perimeter
                                    // node, and the walk moves on.
                                    if (isClearShot)
                                    {
                                        return collisionNode;
                                    }
                                }
                            }
                        }



                        // Steps in the moveClockwise direction, which can differ from the
                        // isClockwise side used by the tests above.
                        ptBeingChecked = moveClockwise ? ptBeingChecked.Next : ptBeingChecked.Prev;
                        // Coming back to the detour start means every vertex was tried without
                        // success.
                        if (ptBeingChecked == detourPt)
                        {
                            // INFINITE LOOP => it scanned the entire perimeter and found no destinations
                            return null;
                        }


                        // The next node is chained to the current one with the same hours and
                        // priority; AddCollisionNode adds the leg time between them.
                        CollisionNode tmpCN = CollisionNode.AddCollisionNode(pf,
                                                                             collisionNode.Location, collisionNode,
                                                                             targetNode.AltitudeIndex,
                                                                             collisionNode.HrsAhead, collisionNode.Priority, isClockwise, isPrevClockwise,
                                                                             ptBeingChecked, targetNode, parentTarget, loopNode);
                        if (tmpCN == null)
                        {
                            return null;
                        }

                        collisionNode = tmpCN;

                        // also, for pathfinding integration
                        collisionNode.LoopNode = loopNode;



                        // see if we can find a route to go from our CN to the next CN
                        double hrsToNextCN;
                        double priceToNextCN;
                        double prioToNextCN;
                        // Asks pf for a faster route from the new node's predecessor to the new
                        // node, returning its price, hours and priority.
                        INode nextNode = pf.FindFasterRoute(collisionNode.PreviousNode, collisionNode,
                                                            out priceToNextCN, out hrsToNextCN, out prioToNextCN);

                        // The walk stops here either when a route was found or when this node
                        // already lies past the time horizon nextHrsAhead.
                        if (nextNode != null || collisionNode.HrsAhead > nextHrsAhead)
                        {
                            // NOTE: this is either we have found that we HAVE a route (nextNode), or that we're taking a guess (collisionNode.HrsAhead > nextHrsAhead)
                            if (nextNode != null) // <<<<  WE FOUND A ROUTE
                            {
                                // ok, we can tag this CN for removal as soon as we want
                                collisionNode.SetHrsAhead(hrsToNextCN, prioToNextCN);
                                // The found route replaces the perimeter predecessor, and the turn
                                // total resets because the path no longer follows the perimeter.
                                collisionNode.SetPreviousNode(pf, nextNode);
                                collisionNode.TurnAmout = Coordinate1.Zero;
                                // Fuel used is price times burn rate, plus the altitude-change
                                // fuel cost when the indices differ. Example: price 0.5 and burn
                                // 10 give 5, plus a change cost of 1.2 gives 6.2; with 40
                                // remaining at nextNode, this node gets 33.8.
                                float fuelCost = (float)(priceToNextCN * pf.Aircraft.FuelBurnRate);

                                if (nextNode.AltitudeIndex != collisionNode.AltitudeIndex)
                                {
                                    AltitudeChangeCost acc = pf.ObstructionDataSet[nextNode.AltitudeIndex].ChangeCosts[collisionNode.AltitudeIndex];
                                    float f = acc.FuelCost;

                                    fuelCost += f;
                                }

                                collisionNode.FuelRemaining = nextNode.FuelRemaining - fuelCost;
                            }
                            else // <<< WE ARE TAKING A GUESS
                            {
                                // because we are going to force adjust the nextNode = target
                                CollisionNode.AdjustTurnAmount(ref totalTurnAmt, dcToTarget, ref intialDcToTarget);
                                // For a guess, the node keeps the turn accumulated up to now,
                                // including the course change since the start.
                                collisionNode.TurnAmout = totalTurnAmt;
                            }

                            // yes, it already has the clear shot to the target => so we're done!
                            if (collisionNode.IsLeaf)
                            {
                                collisionNode.AddTarget(targetNode, isClockwise, isPrevClockwise, parentTarget);
                            }
                            else
                            {
                                pf.AllNodes.InsertLeafNode(collisionNode, targetNode, isClockwise, isPrevClockwise, parentTarget);
                            }

                            // we're done - new nodes will need to be made thats all
                            return null;
                        }



                        // A node that is already a leaf takes the target, and the walk ends.
                        if (collisionNode.IsLeaf)
                        {
                            // it is a clear shot to the target => so we're done!
                            collisionNode.AddTarget(targetNode, isClockwise, isPrevClockwise, parentTarget);
                            return null;
                        }

                        // refigure theDC
                        dcToTarget = Vertex.FindCourse(ptBeingChecked.Location, targetLoc);
                    }
                }

                #endregion



                /// <summary>
                /// Clears the caller's list, then follows PreviousNode from this node until a node
                /// that is not a collision node, and reverses the list into forward order. The loop
                /// stops after PathSize + 1 entries to guard against cycles. Example: if this node
                /// is C, C's predecessor is B, B's is A, and A's is a Node, the result is [A, B,
                /// C].
                /// </summary>
                public void GetCollisionPath(List<INode> nodes)
                {
                    nodes.Clear();

                    INode node = this;
                    int maxPath = PathSize;

                    while (node is CollisionNode)
                    {
                        nodes.Add(node);
                        
                        if (nodes.Count > maxPath)
                        {
                            break;
                        }

                        node = node.PreviousNode;
                    }
                    nodes.Reverse();
                }



                #region Add Methods

                /// <summary>
                /// An existing node's location is reused, so each vertex has one point per altitude
                /// index. Otherwise the point is offset by CollisionOffset along the average of two
                /// neighbouring normals.
                /// </summary>
                private static Coordinate _GetLocation(Vertex vertex, bool isClockwise, byte altIndex)
                {
                    CollisionNode cn = vertex.GetCollisionNode(altIndex);
                    if (cn != null)
                    {
                        return cn.Location;
                    }

                    Vertex curVertex  = isClockwise ? vertex  : vertex.Prev;
                    // In both directions the pair is {vertex, vertex.Prev}; only which of them is
                    // the reference normal changes.
                    Vertex nextVertex = isClockwise ? curVertex.Prev : curVertex.Next;
                    Coordinate1 normal = Coordinate1.FromBaseUnits((curVertex.Normal.BaseUnits + nextVertex.Normal.BaseUnits)/2);

                    Coordinate1 diff = normal - curVertex.Normal;
                    diff.Normalize();
                    // Averaging base units can give a direction pointing away from the reference
                    // normal. If it is more than 90 degrees off, it is turned by 353894400 base
                    // units and normalized. Example: normals of 100 and 300 average to 200, which
                    // is close to 100 and so is kept.
                    if (Math.Abs(diff.Degrees) > 90.0)  // if its greater than 90 => we have to invert it (the way we "figure" the bisect is normap)
                    {
                        normal.BaseUnits += 353894400;
                        normal.Normalize();
                    }

                    // Sine gives the y offset and cosine the x offset, each scaled by
                    // CollisionOffset and truncated to int.
                    Coordinate1 y = Coordinate1.FromBaseUnits((int)(normal.SinOf() * CollisionOffset.BaseUnits));
                    Coordinate1 x = Coordinate1.FromBaseUnits((int)(normal.CosOf() * CollisionOffset.BaseUnits));
                    Coordinate c = new Coordinate(x, y);

                    return vertex.Location + c;
                }



                /// <summary>
                /// Passes prevNode as the source node as well.
                /// </summary>
                public static CollisionNode AddCollisionNode(PathFinding pf, Coordinate prevLoc, INode prevNode, 
                                                             byte altIndex, double hrsAhead, double priority,
                                                             bool isClockwise, bool isPrevClockwise, Vertex vertex, 
                                                             INode targetNode, INodeTarget parentTarget, INode loopNode)
                {
                    return CollisionNode.AddCollisionNode(pf, prevLoc, prevNode, prevNode,
                                                          altIndex, hrsAhead, priority,
                                                          isClockwise, isPrevClockwise, vertex,
                                                          targetNode, parentTarget, loopNode);
                }

                /// <summary>
                /// Looks up and places the node by the target's altitude index, while a new node
                /// takes its altitude from altIndex. With a null prevLoc no leg is timed: an
                /// existing node is returned, or a new one is created with the given hours.
                /// Otherwise the leg is timed and fuelled, and an existing node is kept, updated,
                /// rewired or rejected based on its predecessor and hours.
                /// </summary>
                public static CollisionNode AddCollisionNode(PathFinding pf, Coordinate prevLoc, INode prevNode, INode srcNode,
                                                             byte altIndex, double hrsAhead, double priority,
                                                             bool isClockwise, bool isPrevClockwise, Vertex vertex, 
                                                             INode targetNode, INodeTarget parentTarget, INode loopNode)
                {

                    #region get CN and encapsulating nodes

                    CollisionNode cn = vertex.GetCollisionNode(targetNode.AltitudeIndex);

                    #endregion


                    Coordinate loc = _GetLocation(vertex, isClockwise, targetNode.AltitudeIndex);




                    CollisionNode retVal;
                    // With no previous location an existing node is returned as it is, with its
                    // duplicate count raised, unless the guard below stops it.
                    if (prevLoc.IsNull)
                    {
                        // check first if we already have a node aleady ?.. we might loop like this a long time...

                        if (cn != null)
                        {
                            cn.DuplicateCount++;
                            // From the 70th duplicate on, the node is refused with null. The
                            // warning is logged on every tenth count (70, 80 and so on), not on
                            // every refusal.
                            if (cn.DuplicateCount >= 70)
                            {
                                // the max duplicates needed is really determined by the height of the collied obstacle
                                // BUG FIX, added a MOD to the log on the WARN which was spawning a lot of entries

                                if ((cn.DuplicateCount % 10) == 0)
                                {
                                    RealPlan.Warn("Collision Node Looping Detected and stopped.");
                                }

                                // this means there are related collisions in progress -> and we have some duplicates
                                return null;
                            }

                            return cn;
                        }


                        // ok, create a new CollisionNode
                        retVal = new CollisionNode(loc, vertex, hrsAhead, priority, altIndex, pf._altitudes[altIndex]);
                        retVal.SetPreviousNode(pf, prevNode);
                        vertex.AddCollisionNode(retVal);  // sets the main, one changed to support 3D
                        return retVal;
                    }



                    Altitude altitude = pf.RP.ObstructionDataSet[altIndex].Altitude;
                    double minHrs = pf.GetMinHrs(prevNode.Altitude, altitude);
                    // CalcETE adds the leg time into hrsAhead and priority by ref. Its return
                    // value is the cost that is multiplied by the burn rate.
                    double totalCost = PathFinding.CalcETE(pf.RP, prevLoc, loc, altitude, pf.AircraftSpeed.Knots, minHrs, ref hrsAhead, ref priority, pf.UseWinds, prevNode.IsFuelStop, true, true);

                    float expectedBurnRate = (float)pf.Aircraft.FuelBurnRate;
                    // Example: 50 remaining at prevNode, a cost of 0.4 and a burn of 10 leave 46.
                    float newRemaining = prevNode.FuelRemaining - (float)(totalCost * expectedBurnRate);



                    if (cn != null)
                    {
                        #region Already Exists
                        
                        cn.DuplicateCount++;
                        if (cn.DuplicateCount >= 70)
                        {
                            // the max duplicates needed is really determined by the height of the collied obstacle
                            // BUG FIX, added a MOD to the log on the WARN which was spawning a lot of entries
                            
                            if ((cn.DuplicateCount % 10) == 0)
                            {
                                RealPlan.Warn("Collision Node Looping #2 Detected and stopped.");
                            }
                            
                            // this means there are related collisions in progress -> and we have some duplicates
                            return null;
                        }

                        // Same predecessor: a slower arrival is refused. An equal or faster one
                        // overwrites time and fuel, re-sorts the leaves if this node is one, and
                        // gives a leaf the target.
                        if (cn.PreviousNode == prevNode)
                        {
                            // The test is strict, so an arrival with equal hours still updates the
                            // node.
                            if (cn.HrsAhead < hrsAhead)
                            {
                                return null;
                            }


                            // OR, we found a faster way to goto this collision node
                            cn.SetHrsAhead(hrsAhead, priority);
                            cn.FuelRemaining = newRemaining;

                            if (cn.IsLeaf)
                            {
                                // LEAF!
                                pf.AllNodes.LeafNodes.Sort(pf.NodeSorter);  // since we changed the priority - we need to resort
                            }


                            if (targetNode != null)
                            {
                                if (cn.IsLeaf)
                                {
                                    // it is a clear shot to the target => so we're done!
                                    cn.AddTarget(targetNode, isClockwise, isPrevClockwise, parentTarget);
                                }
                            }


                            return cn;
                        }

                        // Different predecessor, but the existing node is no slower: the existing
                        // route is kept, the node takes the loop node and is queued as a leaf
                        // toward the target, and the caller gets null.
                        if (cn.HrsAhead <= hrsAhead)
                        {
                            // we dont need to representation this "better" route since there is already an equally ...
                            // but we have to point the new node to the better one
                            cn.LoopNode = loopNode;

                            // we know that this particular blocking node
                            pf.AllNodes.InsertLeafNode(cn, targetNode, isClockwise, isPrevClockwise, parentTarget);

                            return null; // already done!
                        }


                        // redo an existing one
                        retVal = cn;
                        #endregion
                    }
                    else
                    {
                        // grab new if not there
                        retVal = new CollisionNode(loc, vertex, hrsAhead, priority, altIndex, pf._altitudes[altIndex]);
                    }


                    // A node is never linked to itself. If prevNode already points back at retVal,
                    // that link is cleared first so the two do not form a two-node cycle.
                    if (retVal != prevNode)
                    {
                        if (prevNode != null)
                        {
                            if (prevNode.PreviousNode == retVal)
                            {
                                prevNode.SetPreviousNode(pf, null);
                            }
                        }
                        retVal.SetPreviousNode(pf, prevNode);
                    }



                    // Sets time and fuel last, so that the values win over anything
                    // SetPreviousNode did. Then the node is registered with the vertex, which also
                    // happens for a reused node.
                    retVal.FuelRemaining = newRemaining;
                    retVal.SetHrsAhead(hrsAhead, priority);
                    vertex.AddCollisionNode(retVal);  // sets the main, one changed to support 3D

                    return retVal;
                }

                #endregion


                #region CollisionNodeContext

                /// <summary>
                /// Holds a predecessor, a target, a direction, a duplicate count and whether there
                /// is a parent target, and links to another context through NextContext.
                /// </summary>
                public class CollisionNodeContext
                {
                    public INode PrevNode;
                    public INode TargetNode;
                    public bool IsClockwise;
                    public ushort Duplicates;
                    public bool HasParentTarget;

                    /// <summary>
                    /// Points to the next context, forming a singly linked chain.
                    /// </summary>
                    public CollisionNodeContext NextContext;



                    /// <summary>
                    /// The null-conditional calls let a context with no nodes still print.
                    /// </summary>
                    public override string ToString()
                    {
                        return "CNC[" + Duplicates.ToString() + ", " +
                            IsClockwise.ToString() + ", " + HasParentTarget.ToString() + ", " +
                            PrevNode?.ToString() + ", " + TargetNode?.ToString() + "]";
                    }
                }

                #endregion
            }

            #endregion



            #region Node

            public partial class Node : BaseNode
            {
                /// <summary>
                /// Location, row, altitudes and encapsulating shapes are all read through Stack, so
                /// a node needs one; the constructor sets it.
                /// </summary>
                public NodeStack Stack;


                #region Overrides

                /// <summary>
                /// Hours since the start node of this node's set. Example: 3.5 hours ahead with a
                /// start at 1.0 gives 2.5.
                /// </summary>
                public float TotalHours { get { return (float)(this.HrsAhead - this.Stack.Row.Set.StartNode.HrsAhead); } }

                public override FuelingInfo FuelInfo { get; set; }

                private INode _previousNode;

                public override INode PreviousNode { get { return _previousNode; } }
                /// <summary>
                /// Unlike CollisionNode, this only stores the link, with no ray re-routing and no
                /// loop check.
                /// </summary>
                public override void SetPreviousNode(PathFinding pf, INode prevNode)
                {
                    _previousNode = prevNode;
                }

                /// <summary>
                /// A grid node reports a clear shot for any target.
                /// </summary>
                public override bool HasClearShotToTarget(Coordinate targetLoc, bool isClockwise)
                {
                    return true;
                }

                public override Vertex ObstacleVertex { get { return null; } }

                public override Coordinate Location { get { return Stack.Location; } }
                public override Vec2 LocationD { get { return Stack.LocationD; } }

                /// <summary>
                /// A node is final when its row is the final row.
                /// </summary>
                public override bool IsFinalNode { get { return (this.Stack.Row.IsFinalRow); } }
                #endregion

                public bool IsLeafNode;
                public bool WasInsideObstruction;
                public bool IsSideNode;
                public bool IsLanding;

                public int RowIndex { get { return Stack.Row.RowIndex; } }


                public IntegerFloats.Scalar10 CenterOffset { get { return this.Stack.CenterOffset; } }

                /// <summary>
                /// The ray set used by GetNextNodesForFirstNode; CollisionNode.SetPreviousNode also
                /// reaches it through a util node's ParentNode.
                /// </summary>
                public UtilNodeRaySet UtilNodes;



                public override INode FindNextClearShotToTarget(PathFinding pf,
                                                                INode targetNode, bool isClockwise, bool moveClockwise, bool isPrevClockwise,
                                                                double hrsAhead, double nextHrsAhead, bool forceNextNode,
                                                                INodeTarget parentTarget, out INode newStartNode)
                {
                    // A grid node needs no detour, so it is both the start and the result.
                    newStartNode = this;
                    return this;
                }



                #region NodeID

                public override uint NodeID { get { return _nodeID; } }

                private uint _nodeID;

                #endregion



                /// <summary>
                /// The three constants agree: 4096 is 1 shifted left by 12, and 4095 is 4096 − 1,
                /// the mask for the low 12 bits.
                /// </summary>
                public const int MaxNodesPerStack_BitShifts = 12;
                public const int MaxNodesPerStack = 4096;
                public const int MaxNodesPerStack_Mask = 4095;



                /// <summary>
                /// The ID is taken from the stack's row before Stack is assigned, so it relies on
                /// the stack parameter. The altitude is then looked up by index in the set, and
                /// hours are reset.
                /// </summary>
                public Node(NodeStack stack, byte altIndex)
                {
                    _nodeID = stack.Row.GetNextNodeID(this);

                    this.Stack = stack;
                    this.AltitudeIndex = altIndex;
                    this.Altitude = this.Stack.Row.Set.Altitudes[AltitudeIndex];

                    this._ResetHrsAhead();
                    this.FuelRemaining = -99999f;
                }



                /// <summary>
                /// Fuel stops get a ** prefix and show FuelStopCode in place of location. Unset
                /// hours (double.MaxValue) print as MAX, and any targets are appended.
                /// </summary>
                public override string ToString()
                {
                    string extra = "";
                    if (Targets != null)
                    {
                        extra = " ==> " + Targets.ToString();
                    }

                    string hrsStr = this.HrsAhead >= double.MaxValue ? "MAX" : this.HrsAhead.ToString("0.000");

                    if (this.IsFuelStop)
                    {
                        return "**Node[" +
                                RowIndex.ToString() + ", " +
                                AltitudeIndex.ToString() + "]" +
                                "[" + CenterOffset.ToString() + ", " +
                                hrsStr + " hrs, " +
                                FuelStopCode + ", " +
                                FuelRemaining.ToString("0.000") + " gal, " + Altitude.ToString() + "]" +
                                extra;
                    }


                    return "Node[" +
                            RowIndex.ToString() + ", " +
                            AltitudeIndex.ToString() + "]" +
                            "[" + CenterOffset.ToString() + ", " +
                            hrsStr + " hrs, " + Location.ToString() + ", " +
                            FuelRemaining.ToString("0.000") + " gal, " + Altitude.ToString() + "]" +
                            extra;
                }



                #region Process Paths

                /// <summary>
                /// Does nothing past the last row. Otherwise it picks the candidate source by mode:
                /// simplify mode first, then row 0, then fuel stops, and otherwise the altitude
                /// window limited by AltitudeStepMax. Each candidate that survives the filters is
                /// handed to AvoidCollisionsToNextNode.
                /// </summary>
                protected override void _ProcessPaths(PathFinding pf, double nextHrsAhead)
                {
                    if (RowIndex >= pf.AllNodes.Rows.Count)
                    {
                        return; // ok, at the end
                    }



                    IEnumerable<INode> nextNodes;
                    if (pf.AllNodes.IsSimplifyMode)
                    {
                        nextNodes = GetNextNodesForSimplifyMode(pf);
                    }
                    else if (RowIndex == 0)
                    {
                        nextNodes = GetNextNodesForFirstNode(pf);
                    }
                    else if (IsFuelStop)
                    {
                        nextNodes = GetNextNodesForFuelNode(pf);
                    }
                    else
                    {
                        nextNodes = GetNextNodes(pf, pf.AltitudeStepMax);
                    }



                    int nodesFound = 0;

                    // One elevation map is fetched before the loop and used for the terrain checks
                    // of every candidate.
                    ElevationMap elevMap = ElevationService.Instance.GetOrCreateMap(0, false);
                    foreach (INode toNode in nextNodes)
                    {
                        #region Find Next Node

                        bool isUtilNodeToParent = false;
                        // A util node whose parent is this node skips every filter below, as the
                        // comment on the next check explains.
                        if (toNode is UtilNode2 && ((UtilNode2)toNode).ParentNode == this)
                        {
                            isUtilNodeToParent = true;
                        }


                        if (!isUtilNodeToParent)  // if direct to the parent, it doesnt matter if the altitude is too high or low on the final node
                        {
                            // The move must fit both windows: this node's index within the
                            // candidate's MaxPrevAltitudeIndex, and the candidate's index within
                            // this node's MaxNextAltitudeIndex.
                            if (AltitudeIndex > toNode.MaxPrevAltitudeIndex || toNode.AltitudeIndex > this.MaxNextAltitudeIndex)
                            {
                                continue;  // this means the toNode is TOO FAR UP or DOWN to attack from its "connecting" alt
                            }

                            Altitude nodeAlt = Stack.Row.Set.Altitudes[toNode.AltitudeIndex];

                            // not so much... if its the final node since that is the destination
                            if (!(toNode is Node && ((Node)toNode).Stack.Row.IsFinalRow))
                            {
                                // Terrain check for nodes not in the final row and not util nodes.
                                // The candidate altitude must be at least the higher terrain of
                                // the two ends plus MinAbsAGL plus 50 ft. Example: terrain of 1200
                                // and 900 with MinAbsAGL 1000 needs 2250, so a 2000 ft candidate
                                // is skipped.
                                if (!(toNode is UtilNode2))
                                {
                                    Altitude absAgl = pf.MinAbsAGL + Altitude.FromFeet(50);

                                    Altitude fromElevMSL = elevMap.GetElevation(toNode.Location);
                                    int fromAglWithClearance = fromElevMSL.Feet + absAgl.Feet;

                                    Altitude thisElevMSL = elevMap.GetElevation(this.Location);
                                    int thisAglWithClearance = thisElevMSL.Feet + absAgl.Feet;

                                    int maxElevation = Math.Max(fromAglWithClearance, thisAglWithClearance);

                                    if (nodeAlt.Feet < maxElevation)
                                    {
                                        continue;
                                    }
                                }
                            }

                            // additional altitude change check
                            if (toNode.AltitudeIndex != this.AltitudeIndex &&
                                !_IsAltitudeChangeAllowed(toNode.AltitudeIndex, nodeAlt))
                            {
                                // Any change of index must also get past the blocking-shape test.
                                continue;
                            }
                        }

                        #endregion


                        // The count goes up only for candidates that passed every filter.
                        nodesFound++;


                        // if its AT the target => ProcessNode will call this on the "target" => so we dont need to do it here
                        pf.AvoidCollisionsToNextNode(this, false, toNode, null, nextHrsAhead);
                    }
                }


                /// <summary>
                /// With no encapsulating shapes every change is allowed. Otherwise the index is
                /// stepped one at a time toward the target. At each step the shapes at that index
                /// are checked, and the change is refused when one of them blocks the target
                /// altitude. With equal indices incr is zero and the loop runs once, at the current
                /// index.
                /// </summary>
                private bool _IsAltitudeChangeAllowed(int targetAltIndex, Altitude targetAlt)
                {
                    if (this.Stack.EncapsulatingShapes == null)
                    {
                        return true;
                    }

                    int curAltIndex = this.AltitudeIndex;
                    int incr = Math.Sign(targetAltIndex - curAltIndex);
                    // The branch is chosen by index direction: isGoingUp is true when the target
                    // index is lower than the current one.
                    bool isGoingUp = (targetAltIndex < this.AltitudeIndex);

                    // The ground elevation at the stack is the reference passed to the shape's
                    // GetMinMSL and GetMaxMSL.
                    Altitude altMSL = RealPlan.s_elev3.GetElevation(this.Stack.Location);

                    do
                    {
                        curAltIndex += incr;

                        foreach (Shape shape in this.Stack.EncapsulatingShapes)
                        {
                            if (shape.AltitudeIndex == curAltIndex) // can use ==, since altitudIndex are always selected from the asme set
                            {
                                Altitude minMSL;
                                // Going up, a shape blocks when the target altitude lies between
                                // its minimum and maximum.
                                if (isGoingUp)
                                {
                                    minMSL = shape.GetMaxMSL(altMSL);
                                    if (!(minMSL >= targetAlt && shape.GetMinMSL(altMSL) <= targetAlt))
                                    {
                                        continue;
                                    }

                                    // ok, found blocking!
                                }
                                else
                                {
                                    // Otherwise, a shape blocks only when it also covers the
                                    // target altitude and its minimum is above the ground
                                    // elevation.
                                    minMSL = shape.GetMinMSL(altMSL);
                                    if (!(minMSL <= targetAlt && shape.GetMaxMSL(altMSL) >= targetAlt && minMSL > altMSL))
                                    {
                                        continue;
                                    }

                                    // ok, found blocking!
                                }


                                return false;
                            }
                        }
                    } while (curAltIndex != targetAltIndex);


                    return true;
                }


                public override List<Shape> EncapsulatingShapes { get { return this.Stack.EncapsulatingShapes; } }


                /// <summary>
                /// Clamps the window to the valid indices. Example: index 1, deviation 3 and 8
                /// altitudes give indices 0..4.
                /// </summary>
                public IEnumerable<INode> GetNextNodes(PathFinding pf, int maxDeviation)
                {
                    int minIndex = Math.Max(0, AltitudeIndex - maxDeviation);
                    int maxIndex = Math.Min(pf._altitudes.Length - 1, AltitudeIndex + maxDeviation);

                    return GetNextNodes(pf, minIndex, maxIndex, maxDeviation);
                }

                /// <summary>
                /// Yields the node's cached list from SimplifyNextNodes, or nothing when the node
                /// has no entry. It runs lazily, when the caller enumerates.
                /// </summary>
                public IEnumerable<INode> GetNextNodesForSimplifyMode(PathFinding pf)
                {
                    List<INode> nextNodes;

                    if (pf.AllNodes.SimplifyNextNodes.TryGetValue(this, out nextNodes))
                    {
                        foreach (INode toNode in nextNodes)
                        {
                            yield return toNode;
                        }
                    }
                }


                public IEnumerable<INode> GetNextNodesForFirstNode(PathFinding pf)
                {
                    return GetNextNodesForFirstNode(pf, true);
                }
                
                /// <summary>
                /// A lazy iterator with two separate branches. When util nodes are present and
                /// allowed, it yields only ray heads. Otherwise it yields direct targets and then
                /// perimeter nodes of edge stacks, and nodesFound keeps any node from being yielded
                /// twice in that branch.
                /// </summary>
                public IEnumerable<INode> GetNextNodesForFirstNode(PathFinding pf, bool allowUtilNodes)
                {
                    List<INode> nodesFound = new List<INode>();

                    #region Special Path-Assist: Direct-To Catchup-Assist (DirectToUtilNodes)

                    if (this.UtilNodes != null && allowUtilNodes)
                    {
                        // this is where we overlay specified direct-to-util nodes on to the graph => to make completing pathfinding faster
                        // NOTE: there are multiple CopyUtilNode2's because they are NOT directly relationed since there are separate starting points

                        Angle baseCourse = this.UtilNodes.BaseCourse;

                        //NOTE: I want to laverage MY special construction such that I know that my FIRST ray is the one that leads to its climb altitude.  thats the exact direct one!

                        List<UtilNodeRay> altChangeRays;

                        // Looks up rays around the base course at _maxDist. The best ray comes
                        // back first, and the altitude-change rays come back through the out list.
                        UtilNodeRay rayAfterBaseCourse = UtilNodes.GetClosestBestRays(pf, baseCourse, UtilNodes._maxDist, false,
                                                                                      pf.ComplexityLevel, pf.TargetMaxAltIndex,
                                                                                      out altChangeRays);
                        if (rayAfterBaseCourse != null)
                        {
                            yield return rayAfterBaseCourse[0];
                        }



                        if (altChangeRays != null)
                        {
                            // Complexity level 0 yields at most 3 altitude-change rays; higher
                            // levels allow up to MaxNodesPerStack_BitShifts (12).
                            int maxRays = (pf.ComplexityLevel == 0 ? 3 : Node.MaxNodesPerStack_BitShifts);
                            int rayCount = 0;

                            foreach (UtilNodeRay ray in altChangeRays)
                            {
                                yield return ray[0];

                                rayCount++;
                                if (rayCount >= maxRays)
                                {
                                    break;  // just limit the number of rays
                                }
                            }
                        }
                    }
                    #endregion
                    else
                    {
                        #region Regular Nodes

                        #region Direct Target

                        // even though this IS a target node (otherwise it wouldnt include it) -> it treats it special in that its not really min-HRS
                        // through GetNextNodes
                        foreach (INode node in GetNextNodes(pf, 0, pf.AllNodes.Altitudes.Length - 1, 0))
                        {
                            // Recorded so that perimeter nodes found later are not yielded again.
                            nodesFound.Add(node);
                            yield return node;
                        }
                        #endregion

                        #region Encapsulating Nodes

                        NodeSet allRows = Stack.Row.Set;

                        // Above level 0, the leftmost and rightmost stacks of every row except row
                        // 0 are scanned. At level 0 only the first stack of the row at MaxRowIndex
                        // is scanned.
                        if (pf.ComplexityLevel > 0)
                        {
                            // 'PATTERN RESEARCH RESULT: Turns out you dont need to worry about this extra complexity of getting left/right of the center because its built-in to the systems fatigue for multiple passes (re-evaluation)
                            
                            foreach (NodeRow row in allRows.Rows)
                            {
                                if (row.NodeStacks.Count > 0 && row.RowIndex != 0)  // when we get back to the closest row => its the same center-node
                                {
                                    NodeStack leftStack = row.NodeStacks[0];
                                    foreach (INode node in _GetPerimeterNodes(pf, leftStack))
                                    {
                                        if (!nodesFound.Contains(node))
                                        {
                                            nodesFound.Add(node);
                                            yield return node;
                                        }
                                    }

                                    NodeStack rightStack = row.NodeStacks[row.NodeStacks.Count - 1];
                                    // A row with a single stack would otherwise be scanned twice.
                                    if (rightStack != leftStack)  // if they are the same, it doesnt need to be done again , this is for pass-1 where no obstcles have been found
                                    {
                                        foreach (INode node in _GetPerimeterNodes(pf, rightStack))
                                        {
                                            if (!nodesFound.Contains(node))
                                            {
                                                nodesFound.Add(node);
                                                yield return node;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // check first row - just the center-points to goto the target at higher altitudes
                            NodeStack firstStack = allRows.Rows[allRows.MaxRowIndex].NodeStacks[0];

                            // The same de-duplication applies to the single-stack scan.
                            foreach (INode node in _GetPerimeterNodes(pf, firstStack))
                            {
                                if (!nodesFound.Contains(node))
                                {
                                    nodesFound.Add(node);
                                    yield return node;
                                }
                            }
                        }

                        #endregion


                        #endregion
                    }
                }


                #endregion
            }

            #endregion

        }

        #endregion

    }
}
