/*
 * Searches for flight routes around obstruction shapes and times the legs of those routes.
 * _FindPathToTarget tests a leg from a node toward a target vertex. If the leg is clear, it adds a
 * leaf node and tries to reconnect that node to an earlier node through FindFasterRoute. If the
 * leg is blocked, it adds a loop node and walks the colliding shape's vertices in one or both
 * directions. The collision helpers test straight lines against shape edges and against the climb
 * or descent ramp needed to change altitude level. CalcETE turns each leg into hours, builds up
 * the shared hrsAhead and priority totals, and applies wind, low-altitude and minimum-time rules.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using static lorriRo.Utilities;
using static lorriRo.MathUtil;
using System.Linq;

namespace lorriRo
{
	public partial class RealPlan
	{
		public partial class PathFinding
		{
			/// <summary>
			/// Returns true only when a node is added for this leg. A collision object with no
			/// Vertex counts as failure at once; _FindCollision builds such an object when the next
			/// altitude index is not allowed. A clear leg becomes a leaf node. A blocked leg
			/// becomes a loop node, and the search for tangent vertices goes one level deeper from
			/// it.
			/// </summary>
			private bool _FindPathToTarget(
				CollisionResult collision, bool isClockwise, bool isPrevClockwise,
				INode prevNode, Vertex targetVtx, INode targetNode,
				INodeTarget parentTarget,
				byte altIndex, double hrsAhead, double priority,
				double nextHrsAhead, int depth, List<Shape> obstructions)
			{
				if(collision != null && collision.Vertex == null)
				{
					return false;
				}

				var prevLoc = prevNode.Location;

				if(collision != null)
				{
					// Going clockwise, the edge that ends at targetVtx starts at targetVtx.Prev,
					// so that is the vertex a collision on the target's own edge reports.
					var tvtx = isClockwise ? targetVtx.Prev : targetVtx;
					if (collision.Vertex == tvtx)
					{
						// The tolerance is the straight distance from prevLoc to the target, in
						// base units, shifted right by 10, which is about 1/1024 of it. For
						// example, a distance of 2,048,000 units gives a tolerance of 2000 units.
						var d = Coordinate1.FromBaseUnits(Coordinate1.FromBaseUnits((int)Math.Sqrt(prevLoc.FindDeltaSquared(targetVtx.Location))).BaseUnits >> 10);
						if(collision.Intersection.IsNearTo(targetVtx.Location, d.BaseUnits))
						{
							// A hit this close to the target vertex is taken as reaching the
							// target, so the leg is handled as clear.
							collision = null;
						}
					}
				}
				if (collision == null)
				{
					var candidateNode = CollisionNode.AddCollisionNode(this, prevLoc, prevNode, altIndex, hrsAhead, priority, isClockwise, isPrevClockwise, targetVtx, targetNode, parentTarget, prevNode);
					if (candidateNode != null)
					{
						// If the leaf cannot be linked under targetNode, the new node is not used
						// and the leg fails.
						if (!AllNodes.InsertLeafNode(candidateNode, targetNode, isClockwise, isPrevClockwise, parentTarget))
						{
							return false;
						}

						// Looks for an earlier main node that can reach the candidate directly in
						// fewer hours. If it finds one, the candidate is re-parented to it with
						// the new hours, no turn, and fuel equal to that node's fuel minus burn
						// rate times leg duration.
						var fasterRoute = FindFasterRoute(candidateNode.PreviousNode, candidateNode, out var dur, out var hrsA, out var pri);
						if(fasterRoute != null)
						{
							candidateNode.SetHrsAhead(hrsA, pri);
							candidateNode.SetPreviousNode(this, fasterRoute);
							candidateNode.TurnAmout = Coordinate1.Zero;
							var fbr = Aircraft.FuelBurnRate * dur;
							candidateNode.FuelRemaining = (float)(fasterRoute.FuelRemaining - fbr);
						}

						return true;
					}
					return false;
				}

				// Depth is raised before the loop node and both tangent searches are made, so
				// every search started from this blocked leg sees the deeper level.
				depth += 1;
				// The loop node starts at double.MaxValue hours and priority, so any real route
				// found through it will be cheaper.
				var candidateLoopNode = CollisionNode.AddCollisionNode(this, Coordinate.Null, null, prevNode, altIndex, double.MaxValue, double.MaxValue, isClockwise, isPrevClockwise, targetVtx, targetNode, parentTarget, prevNode.LoopNode);
				if (candidateLoopNode != null)
				{
					candidateLoopNode.LoopNode = prevNode;

					// When prevNode already sits on the shape that was hit, only the direction the
					// walk was already going is tried. Trying the reverse would walk back across
					// that same shape.
					var IsPrevObstructionLoop = prevNode.ObstacleVertex != null && prevNode.ObstacleVertex.Owner == collision.Vertex.Owner;
					// If no target wrapper can be created for the first direction, the whole
					// attempt fails before any tangent search runs.
					var t = ParentedTarget.Create(targetNode, isPrevClockwise, isPrevClockwise, parentTarget);
					if (t == null)
					{
						return false;
					}
					var found = _FindFirstTangentVertex(isPrevClockwise, isPrevClockwise, prevNode, collision.Vertex, candidateLoopNode, t, altIndex, hrsAhead, priority, nextHrsAhead, depth);

					if(!IsPrevObstructionLoop)
					{
						t = ParentedTarget.Create(targetNode, !isPrevClockwise, isPrevClockwise, parentTarget);
						if (t != null)
						{
							// found is OR-ed, so success in either direction makes the method
							// return true.
							found |= _FindFirstTangentVertex(!isPrevClockwise, isPrevClockwise, prevNode, collision.Vertex, candidateLoopNode, t, altIndex, hrsAhead, priority, nextHrsAhead, depth);
						}
					}
					return found;
				}
				return false;
			}

			/// <summary>
			/// Walks the shape's vertices one at a time in the given direction, using the edge
			/// normal that belongs to each vertex. It returns the first vertex whose course from
			/// prevLoc is at least 90 degrees off that normal. It returns null as soon as the
			/// course from a vertex to the target is within 90 degrees of the normal. No other exit
			/// exists, so every call relies on one of these two tests being met.
			/// </summary>
			private Vertex _CurvesTowardTarget(bool isClockwise, Coordinate prevLoc, INode prevNode, Vertex vertex, INodeTarget target)
			{
				var tloc = target.TargetNode.Location;
				while(true)
				{
					var _v = isClockwise ? vertex : vertex.Prev;
					var c1 = Vertex.FindCourse(prevLoc, vertex.Location) - _v.Normal;
					c1.Normalize();
					var a = Math.Abs(c1.Degrees);
					if(a >= 90)
					{
						return vertex;
					}

					var c2 = Vertex.FindCourse(vertex.Location, tloc) - _v.Normal;
					c2.Normalize();
					if(Math.Abs(c2.Degrees) < 90)
					{
						return null;
					}

					vertex = isClockwise ? vertex.Next : vertex.Prev;
				}
			}

			/// <summary>
			/// Walks the shape from vertex in the given direction until it finds a vertex where the
			/// course from prevLoc comes within 90 degrees of the edge normal. It then either links
			/// a collision node at that vertex or reports the collision that blocks it. It returns
			/// that vertex, or null when the walk reaches the start, returns to prevNode's own
			/// obstacle vertex, meets a cheaper existing node, or cannot add a needed node.
			/// </summary>
			private Vertex __FindFirstTangentVertex(
				bool isClockwise, bool isPrevClockwise,
				Coordinate prevLoc,
				INode prevNode, Vertex vertex, double hrsAhead, double priority,
				byte altIndex,
				INode targetNode,
				INodeTarget parentTarget,
				out CollisionResult collision)
			{
				collision = null;
				//--Start the search at the next shape vertex from prevLoc
				if(isClockwise)
				{
					// Going clockwise, the walk starts one vertex later, so the first edge tested
					// is the one that leaves the given vertex.
					vertex = vertex.Next;
				}
				var ovtx = prevNode?.ObstacleVertex;
				var v0 = vertex;
				var cumulativeLooping = Coordinate1.Zero;
				var pNormal = v0.Normal;
				var lastCourseToTarget = Vertex.FindCourse(prevLoc, vertex.Location);
				var prevCourseToTarget = lastCourseToTarget;
				while (true)
				{
					var cvtx = isClockwise ? vertex : vertex.Prev;
					// cumulativeLooping adds up each change of edge normal in base units, which
					// gives the net turn made so far while going around the shape.
					var tmpCourse = Coordinate1.FromBaseUnits(cvtx.Normal.BaseUnits - pNormal.BaseUnits);
					cumulativeLooping.BaseUnits += tmpCourse.BaseUnits;
					pNormal = cvtx.Normal;
					var c = lastCourseToTarget - cvtx.Normal;
					c.Normalize();
					if (Math.Abs(c.Degrees) < 90) //--Exit at the first unfavorable vertex
						{
						CollisionNode.AdjustTurnAmount(ref cumulativeLooping, lastCourseToTarget, ref prevCourseToTarget);
						// A vertex is used only when the net turn has the sign this test accepts
						// for the walk direction. Otherwise the walk moves on to the next vertex.
						if ((isClockwise && cumulativeLooping.BaseUnits >= 0) ||
							(!isClockwise && cumulativeLooping.BaseUnits <= 0))  //--Wrong direction
								{
							var node = vertex.GetCollisionNode(targetNode.AltitudeIndex);
							if (node == null)
							{
								node = CollisionNode.AddCollisionNode(this, Coordinate.Null, (INode)null, prevNode, altIndex, double.MaxValue, double.MaxValue, isClockwise, isPrevClockwise, vertex, targetNode,
									parentTarget, prevNode.LoopNode);
							}
							// Ramp collisions are checked unless prevNode is set to ignore ramping
							// for its next leg.
							var isRamping = (prevNode.NextIgnoreMode != RealPlan.PathFinding.IgnoreNextCollisionMode.IgnoreRamping);
							collision = _FindCollision(prevNode, vertex.Location, node, targetNode.AltitudeIndex, isRamping, ObstructionDataSet[altIndex].Obstructions);
							if (collision != null)
							{
								var node2 = CollisionNode.AddCollisionNode(this, Coordinate.Null, (INode)null, prevNode, altIndex, double.MaxValue, double.MaxValue, isClockwise, isPrevClockwise, vertex, targetNode,
									parentTarget, prevNode.LoopNode);

								// If a second node cannot be added at a blocked vertex, vertex is
								// set to null, which makes the method return null.
								if (node2 == null)
								{
									vertex = null;
								}
							}
							else if(node != null) //--Path around is faster and clear of obstructions
							{
								// Skipped when node is already prevNode's predecessor, because
								// linking them again would form a two-node cycle.
								if(prevNode.PreviousNode != node)
								{
									var altitude = _altitudes[altIndex];
									var newHrsAhead = prevNode.HrsAhead;
									var newPriority = prevNode.Priority;
									var minHrs = GetMinHrs(prevNode.Altitude, node.Altitude);
									// A positive minimum time means the altitude levels differ.
									// The level-change cost is added to both totals and taken off
									// the minimum, so CalcETE only enforces the part of the
									// minimum that is left.
									if(minHrs > 0)
									{
										var cost = ObstructionDataSet[node.AltitudeIndex].ChangeCosts[prevNode.AltitudeIndex];
										newHrsAhead += cost.TimeCost;
										newPriority += cost.TimeCost;
										minHrs -= cost.TimeCost;
									}

									var hrs = _CalcETE(prevNode.Location, node.Location, altitude, prevNode.IsFuelStop, minHrs, ref newHrsAhead, ref newPriority, true, true);
									var node2HrsAhead = node.HrsAhead;

									// A further change cost is charged from altIndex when prevNode
									// flies a different level, but only while the route still
									// looks faster.
									if (prevNode.AltitudeIndex != altIndex && newHrsAhead < node2HrsAhead)
									{
										var cost = ObstructionDataSet[altIndex].ChangeCosts[prevNode.AltitudeIndex];
										newHrsAhead += cost.TimeCost;
										newPriority += cost.TimeCost;
									}
									if (newHrsAhead < node2HrsAhead)
									{
										// idx keeps the level the ETE was computed at, and that
										// level goes to SetAltitude. altIndex then takes the
										// node's level.
										var idx = altIndex;
										altIndex = node.AltitudeIndex;
										node.SetHrsAhead(newHrsAhead, newPriority);
										node.SetPreviousNode(this, prevNode);
										node.SetAltitude(altitude, idx);
									}
									else if(!node.AddTarget(targetNode, isClockwise, isPrevClockwise, parentTarget))
									{
										return null;
									}
								}
							}
							else //--Add a node that is the line segment between the start loc and this vertex
							{
								var candidateLoopNode = CollisionNode.AddCollisionNode(this,
									prevNode.Location, prevNode,
									altIndex, hrsAhead, priority, isClockwise, isPrevClockwise,
									vertex, targetNode, parentTarget, prevNode.LoopNode);
							}
							return vertex;
						}
					}
					vertex = isClockwise ? vertex.Next : vertex.Prev;
					// With a previous node, reaching its own obstacle vertex would mean going
					// around to the far side of the shape it came from.
					if (prevNode != null)   //--Avoid moving across the obstruction to the other side
					{
						if (vertex == ovtx)
						{
							return null; 
						}
					}
					if (vertex == v0)   //--Loop detected, no path found in this direction
					{
						return null;
					}
					var existingNode = vertex.GetCollisionNode(targetNode.AltitudeIndex);
					if (existingNode != null)
					{
						// An existing node at this vertex that was reached earlier in time is
						// cheaper. It is linked under the target and this walk stops.
						if (existingNode.HrsAhead < hrsAhead)
						{
							AllNodes.InsertLeafNode(existingNode, targetNode, isClockwise, isPrevClockwise, parentTarget);
							return null;
						}
					}
					lastCourseToTarget = Vertex.FindCourse(prevLoc, vertex.Location);
				}
			}



			/// <summary>
			/// Adds an altitude-ramp check to the plain line test. A next level above startNode's
			/// allowed maximum yields a result with no Vertex, located at the start and flagged as
			/// from inside. Otherwise the nearer of the line hit and the ramp hit, measured from
			/// the start, is kept.
			/// </summary>
			private CollisionResult _FindCollision(INode startNode, Coordinate endLoc, INode endNode, byte nextAltIndex, bool checkRamp, List<Shape> obstructions)
			{
				var result = FindCollision(startNode.Location, endLoc, obstructions);

				if (checkRamp && startNode.AltitudeIndex != nextAltIndex)
				{
					if(nextAltIndex > startNode.MaxNextAltitudeIndex)
					{
						result = new CollisionResult();
						result.Intersection = startNode.Location;
						result.IsFromInside = true;
					}
					else
					{
						var rampCollision = _FindRampCollisions(startNode.PreviousNode, startNode.Location, startNode, endNode, nextAltIndex);
						if (result is null)
						{
							result = rampCollision;
						}
						else if (rampCollision != null)
						{
							var d1 = result.Intersection.FindDeltaSquared(startNode.Location);
							var d2 = rampCollision.Intersection.FindDeltaSquared(startNode.Location);
							if (d2 < d1)
							{
								result = rampCollision;
							}
						}
					}
				}
				return result;
			}


			/// <summary>
			/// Returns null if no collision, or the first shape and vertex colliding, going CW
			/// </summary>
			public CollisionResult FindCollision(Coordinate startLoc, Coordinate endLoc, List<Shape> obstructions)
			{
				// A null list means there is nothing to test, so the result is no collision.
				if (obstructions is null) return null;
				var CollisionRect = GeoRectangle.FromTwoPointsPositive(startLoc, endLoc);
				var minResDist = Coordinate1.FromMinutes(1);
				var lineCalcs = new LineDistanceCalc(Vec2.FromCoord(startLoc), Vec2.FromCoord(endLoc));
				var result = new CollisionResult();
				var candidateMinDist = long.MaxValue;

				foreach (var obst in obstructions)
				{
					// The bounds test against the line's rectangle is only a quick filter. The
					// edge test in the static FindCollision decides whether a hit is real.
					if (obst.Bounds.Intersects(CollisionRect))
					{
						// result and candidateMinDist carry across shapes, so each shape can only
						// replace the closest hit found so far.
						FindCollision(lineCalcs, startLoc, endLoc, obst, ref candidateMinDist, ref result);
					}
				}
				if(result.Vertex != null)
				{
					return result;
				}
				return null;
			}


			/// <summary>
			/// Finds the nearest obstruction whose height band overlaps mslLow to mslHi at the
			/// point where the line reaches it. It also counts a shape that contains or nearly
			/// contains endLoc, taken as a hit at distance 0 placed at startLoc. Hits that start
			/// from inside a shape are not taken, and neither are lines that cross nothing. filter
			/// can veto a shape, and a distance-0 hit on a shape that is not terrain-only ends the
			/// search early.
			/// </summary>
			private CollisionResult __FindCollisionAtMSL(Altitude mslLow, Altitude mslHi, Coordinate startLoc, Coordinate endLoc, IEnumerable<Shape> obstructions, Func<Coordinate, Shape, bool> filter)
			{
				var CollisionRect = GeoRectangle.FromTwoPointsPositive(startLoc, endLoc);
				var minResDist = Coordinate1.FromMinutes(1);
				var lineCalcs = new LineDistanceCalc(Vec2.FromCoord(startLoc), Vec2.FromCoord(endLoc));
				var result = new CollisionResult();
				var sharedMinDist = long.MaxValue;
				var tmpMinDist = long.MaxValue;
				var tmpResult = new CollisionResult();

				foreach (var obst in obstructions)
				{
					if (obst.Bounds.Intersects(CollisionRect))
					{
						// Only the distance and the intersection are reset for each shape, because
						// the static FindCollision writes its result into the object it is handed.
						tmpMinDist = long.MaxValue;
						tmpResult.Intersection = Coordinate.Null;
						FindCollision(lineCalcs, startLoc, endLoc, obst, ref tmpMinDist, ref tmpResult);
						var isCollision = tmpResult.Intersection.IsNull || tmpResult.IsFromInside;
						if (tmpResult.Intersection.IsNull && Shape.IsPointInsideOrTooNearShape(endLoc, obst))
						{
							isCollision = false;
							tmpMinDist = 0;
							tmpResult.Intersection = startLoc;
							tmpResult.Shape = obst;
							tmpResult.Vertex = obst.Points[0];
							tmpResult.IsFromInside = Shape.IsPointInsideOrTooNearShape(startLoc, obst);
                        }
						if (tmpMinDist <= sharedMinDist && !isCollision)
						{
							var elev = s_elev0.GetElevation(tmpResult.Intersection);
							var minMSL = obst.GetMinMSL(elev);
							var maxMSL = obst.GetMaxMSL(elev);
							if (minMSL < mslHi && maxMSL > mslLow)
							{
								if (filter is null || filter(startLoc, obst))
								{
									sharedMinDist = tmpMinDist;
									result = tmpResult;
									if (tmpMinDist == 0 && !obst.IsTerrainOnly)
									{
										break;
									}
									// A new object is made after a shape is accepted, so testing
									// the next shapes cannot overwrite the accepted result.
									tmpResult = new CollisionResult();
								}
							}
						}
					}
				}
				if (result.Vertex != null)
				{
					return result;
				}
				return null;
			}


			/// <summary>
			/// First tests the incoming leg, from startNode to endLoc, with the ramp at its end,
			/// and flags any hit as from inside. It skips that test when both nodes are UtilNode2
			/// with the same parent. It then tests the outgoing leg, from altStartNode to nextNode,
			/// with the ramp at its start. Without both of those nodes, the second test is skipped.
			/// </summary>
			private CollisionResult _FindRampCollisions(INode startNode, Coordinate endLoc, INode altStartNode, INode nextNode, byte nextAltIndex)
			{
				CollisionResult result = null;
				if (startNode != null)
				{
					if(!(startNode is UtilNode2 &&
					   altStartNode is UtilNode2 && 
					   ((UtilNode2)startNode).ParentNode == ((UtilNode2)altStartNode).ParentNode))
					{
						result = __FindRampCollisions(startNode, endLoc, nextAltIndex, false);
					}
					if (result != null)
					{
						result.IsFromInside = true;
						return result;
					}
				}
				if (nextNode is null || altStartNode is null)
				{
					return null;
				}
				endLoc = nextNode.Location;
				startNode = altStartNode;
				return __FindRampCollisions(altStartNode, nextNode.Location, nextAltIndex, true);
			}


			/// <summary>
			/// Tests the ramp line against every altitude level from startNode's level to
			/// nextAltIndex, including both ends. altIndex starts one step back because the loop
			/// moves it before using it. The ramp length is the climb or descent in feet times the
			/// ramp feet per foot. For example, a 2000 ft climb with a ratio of 10 gives 20,000 ft.
			/// </summary>
			private CollisionResult __FindRampCollisions(INode startNode, Coordinate endLoc, byte nextAltIndex, bool isRampAtStart)
			{
				if (nextAltIndex == startNode.AltitudeIndex) return null;
				var dir = Math.Sign(nextAltIndex - startNode.AltitudeIndex);
				var altIndex = startNode.AltitudeIndex - dir;
				var altitude = _altitudes[nextAltIndex];
				var altDelta = altitude - startNode.Altitude;
				var linSpeed = altDelta.Feet >= 0 ? RP.RampFtPerClimbFt : RP.RampFtPerDescentFt;
				var rampLen = Distance.FromFeet((int)(Math.Abs(altDelta.Feet) * linSpeed));
				var mainLoc = isRampAtStart ? startNode.Location : endLoc;
				var altLoc = isRampAtStart ? endLoc : startNode.Location;
				Altitude mainAlt = isRampAtStart ? startNode.Altitude : altitude;
				var found_TerrainCollision = false;
				var checkTerrain = false;

				do
				{
					altIndex += dir;
					var data = RP.ObstructionDataSet[altIndex];
					var coll = FindCollision(mainLoc, altLoc, data.Obstructions);
					if (coll == null)
					{
						// If no edge is crossed, a start point inside any shape at this level
						// still counts as a hit. When several shapes contain it, the last one
						// wins.
						foreach (var obst in data.Obstructions)
						{
							if (Shape.IsPointInsideShape(startNode.Location, obst))
							{
								coll = new CollisionResult();
								coll.Intersection = startNode.Location;
								coll.Shape = obst;
								coll.IsFromInside = true;
								coll.Vertex = obst.Points[0];
							}
						}
					}
					else if (!(coll.IsFromInside))//Terrain inside shape may indicate terrain had a dent that was adjusted
					{
						if(coll.Vertex.IsTerrain)
						{
							found_TerrainCollision = true;
						}
						else
						{
							// For a shape that is not terrain, the ramp distance is how far the
							// ramp runs before reaching this level from mainAlt. A hit at or
							// beyond that distance from mainLoc is dropped.
							var altDelta2 = mainAlt - data.Altitude;
							var dist2 = coll.Intersection.FindDistance(mainLoc);
							var dist = Distance.FromFeet((int)(Math.Abs(altDelta2.Feet) * linSpeed));
							if (dist <= dist2)
							{
								coll = null;
							}
						}
					}
					// The terrain profile check runs at most once per call, starting from the
					// first level where a terrain vertex was hit.
					if (found_TerrainCollision && !checkTerrain)
					{
						checkTerrain = true;
						var myMainAlt = isRampAtStart ? altitude : startNode.Altitude;
						var testALtitude = Altitude.Null;
						var altCostVar = 1.0;
						var terrCollision = FindTerrainCollision(rampLen, Coordinate.Null, mainLoc, altLoc, mainAlt, myMainAlt,
							false, ref testALtitude, ref altCostVar);
							if(terrCollision != null)
						{
							coll = terrCollision;
						}
					}

					if (coll != null)
					{
						return coll;
					}
				} while (altIndex != nextAltIndex);
				return null;
			}


			/// <summary>
			/// Returns interior points along the great circle path, with its first and last points
			/// removed. The list is a shared field that is cleared on every call, so each call
			/// overwrites the previous result.
			/// </summary>
			private List<Coordinate> _GetGreatCirclePoints(Coordinate startLoc, Coordinate endLoc, int pathSteps)
			{
				var path = new Map.GreatCirclePath(startLoc, endLoc);
				_lastGreatCirclePoints.Clear();
				foreach (var pt in path.FindPoints(pathSteps, true))
				{
					_lastGreatCirclePoints.Add(pt);
				}
				_lastGreatCirclePoints.RemoveAt(_lastGreatCirclePoints.Count - 1);
				_lastGreatCirclePoints.RemoveAt(0);
				return _lastGreatCirclePoints;
			}
			/// <summary>
			/// Found faster route if not null
			/// </summary>
			public INode FindFasterRoute(INode prevNode, INode endNode, out double hrsDuration, out double fasterHrsAhead, out double fasterPriority)
			{
				var doStep = 0;
				INode fastestNode = null;
				hrsDuration = double.MaxValue;
				fasterHrsAhead = double.MaxValue;
				fasterPriority = double.MaxValue;
				// Nodes with no predecessor, or UtilNode2 predecessors, are never shortcut.
				if (prevNode is null || prevNode is UtilNode2)
				{
					return null;
				}
				// Returns the first earlier node that fits both altitude index limits, stays clear
				// of obstructions, and reaches endNode in fewer hours ahead than endNode now has.
				// It does not look for the best such node.
				foreach (var fasterPrevNode in prevNode.GetPreviousMainNodes(endNode.Location))
				{
					if (fasterPrevNode.AltitudeIndex <= endNode.MaxPrevAltitudeIndex && endNode.AltitudeIndex <= fasterPrevNode.MaxNextAltitudeIndex)
					{
						// When endNode sits on an obstacle vertex, a candidate whose line crosses
						// that same shape is skipped before any wider test is run.
						CollisionResult hardDistCollision = endNode.ObstacleVertex == null ? null : _FindCollision(fasterPrevNode, endNode, endNode.ObstacleVertex.Owner);
						if (hardDistCollision is null)//This rule allows us to look at going "way out there" and the go around
														// away from a direct shot if the deviation would be extreme.
						{
							doStep += 1;
							var checkRamping = (fasterPrevNode.NextIgnoreMode != RealPlan.PathFinding.IgnoreNextCollisionMode.IgnoreRamping);
							var obstructions = ObstructionDataSet[endNode.AltitudeIndex].Obstructions;
							var collidedNodes = _FindCollision(fasterPrevNode, endNode.Location, endNode, endNode.AltitudeIndex, checkRamping, obstructions);
							if (collidedNodes is null)
							{
								var d2 = fasterPrevNode.Location.FindDeltaSquared(endNode.Location);
								if (d2 > 966367641600) //--30NM is 30x32768 == 983040, squared; over longer distances the direct line
														// is also checked along the great circle path for obstacles.
								{
									var gcPath = new Map.GreatCirclePath(fasterPrevNode.Location, endNode.Location);
									// The step count is the whole number of 30 NM pieces in the
									// distance. For example, 3,276,800 units gives 3 steps. Only
									// counts above 2 sample the great circle, and the segments
									// tested are those between consecutive interior points.
									int pathSteps = (int)Math.Sqrt(d2) / (30 << 15);
									if (pathSteps > 2)
									{
										var points = _GetGreatCirclePoints(fasterPrevNode.Location, endNode.Location, pathSteps);
										var p0 = Coordinate.Null;
										foreach (var pt in points)
										{
											if (p0.IsValid)
											{
												collidedNodes = FindCollision(p0, pt, obstructions);
												if (collidedNodes != null)
												{
													break;
												}
											}
											p0 = pt;
										}
									}
								}
							}

							if (collidedNodes is null)
							{
								fasterHrsAhead = fasterPrevNode.HrsAhead;
								fasterPriority = fasterPrevNode.Priority;
								var minHrs = GetMinHrs(fasterPrevNode.Altitude, endNode.Altitude);
								if(minHrs > 0)
								{
									var cost = ObstructionDataSet[endNode.AltitudeIndex].ChangeCosts[fasterPrevNode.AltitudeIndex];
									fasterHrsAhead += cost.TimeCost;
									fasterPriority += cost.TimeCost;
									minHrs -= cost.TimeCost;
								}
								hrsDuration = _CalcETE(fasterPrevNode.Location, endNode.Location, _altitudes[endNode.AltitudeIndex], fasterPrevNode.IsFuelStop, minHrs, ref fasterHrsAhead, ref fasterPriority, true, true);
								// Same pricing as when a node is re-parented during the vertex
								// walk: the level-change cost counts toward the minimum time and
								// is charged again while the route still looks faster.
								if (fasterPrevNode.AltitudeIndex != endNode.AltitudeIndex && fasterHrsAhead < endNode.HrsAhead)
								{
									var cost = ObstructionDataSet[endNode.AltitudeIndex].ChangeCosts[fasterPrevNode.AltitudeIndex];
									fasterHrsAhead += cost.TimeCost;
									fasterPriority += cost.TimeCost;
								}

								if (fasterHrsAhead < endNode.HrsAhead)
								{
									fastestNode = fasterPrevNode;
									return fastestNode;
								}
							}
						}
					}
				}
				return fastestNode;
			}

			/// <summary>
			/// Returns null if no collision, or the first shape and vertex colliding, going CW
			/// </summary>
			private CollisionResult _FindCollision(INode startNode, INode endNode, Shape obst)
			{
				// Tests one shape only. This is used to keep a shortcut from crossing the shape
				// its end node is attached to.
				var lineCalcs = new LineDistanceCalc(startNode.LocationD, endNode.LocationD);
				var result = new CollisionResult();
				var candidateMinDist = long.MaxValue;

				FindCollision(lineCalcs, startNode.Location, endNode.Location, obst, ref candidateMinDist, ref result);
				if(result.Vertex == null)
				{
					return null;
				}
				return result;
			}


			/// <summary>
			/// Walks the shape's edges that fall inside the line's rectangle, and tracks which side
			/// of the line each vertex lies on. Each edge that crosses the line is tested. A hit is
			/// kept when it lies within the line's length, up to a 1e-5 margin. It must also be
			/// closer to lineStart than the shared best, and farther than 512 units from both ends
			/// of the line. For shapes without ignored parts, the shared result object itself is
			/// changed in place.
			/// </summary>
			public static void FindCollision(LineDistanceCalc ldc, Coordinate lineStart, Coordinate lineEnd, Shape obst, ref long sharedClosestD2, ref CollisionResult sharedClosestCollision)
			{
				var lastShapeClosestD2 = sharedClosestD2;
				var shapeClosestCollision = obst.HasIgnoredShape ? null : sharedClosestCollision;
				var sharedCollided = false;
				Vertex p0 = null;
				var collisionRect = GeoRectangle.FromTwoPointsPositive(lineStart, lineEnd);
				Polarity shapePolarity = Polarity.Same;
				foreach (var v0 in obst.GetPoints(collisionRect))
				{
					var new_p0 = v0.Prev;
					// When the edges come in broken runs, the side tracker is seeded again from
					// the new run's first vertex, so the side changes it finds belong to this
					// edge.
					if (new_p0 != p0)
					{
						p0 = new_p0;
						ldc.IsLineIntersection(p0.LocationD, ref shapePolarity, out var changed);
					}
					if (ldc.IsLineIntersection(v0.LocationD, ref shapePolarity, out var changed2))
					{
						var slineratio = ldc.FindIntersectionWithLineSegment(p0.LocationD, v0.LocationD, out var collisionLineRatio);
						if (slineratio > -0.00001 && slineratio <= 1.00001)
						{
							var coll = Coordinate.Lerp(p0.Location, v0.Location, collisionLineRatio);
							var d2 = coll.FindDeltaSquared(lineStart);
							if (d2 < lastShapeClosestD2)
							{
								if (!(coll.IsNearTo(lineStart, 1 << 9) || coll.IsNearTo(lineEnd, 1 << 9)))
								{
									sharedCollided = true;
									if (shapeClosestCollision is null)
									{
										shapeClosestCollision = new CollisionResult();
									}
									shapeClosestCollision.Shape = obst;
									shapeClosestCollision.Vertex = p0;
									shapeClosestCollision.Intersection = coll;
									// Whether the line enters from inside depends on which side
									// counts as right for the line, compared with the shape's
									// winding polarity.
									shapeClosestCollision.IsFromInside = ldc.IsRightSideNegative == (shapePolarity == Polarity.Negative);
									lastShapeClosestD2 = d2;
								}
							}
						}
					}
					p0 = v0;
				}
				if (sharedCollided)
				{
					if (obst.HasIgnoredShape)
					{
						// A hit on an ignored point puts back the shared distance and result, so
						// this shape leaves no mark.
						if(_CheckIgnored(obst, shapeClosestCollision.Vertex.Location))
						{
							lastShapeClosestD2 = sharedClosestD2;
							shapeClosestCollision = sharedClosestCollision;
						}
					}
				}
				sharedClosestD2 = lastShapeClosestD2;

				if(shapeClosestCollision?.Shape != null)
				{
					sharedClosestCollision = shapeClosestCollision;
				}
			}

			/// <summary>
			/// Reports whether loc matches a point of a shape marked as having an ignored shape.
			/// For combined shapes it recurses into their marked sources instead of looking at
			/// their own points.
			/// </summary>
			private static bool _CheckIgnored(Shape obst, Coordinate loc)
			{
				if (obst.HasIgnoredShape)
				{
					if (obst.AA_SourceObstructions is null)
					{
						var ls = obst.Points;
						foreach (var v in ls)
						{
							if (v.Location == loc)
							{
								return true;
							}
						}
					}
					else
					{
						foreach (var src in obst.AA_SourceObstructions)
						{
							if (src.HasIgnoredShape)
							{
								if (_CheckIgnored(src, loc))
								{
									return true;
								}
							}
						}
					}
				}
				return false;
			}

			/// <summary>
			/// returns travel duration in hours
			/// </summary>
			private double _CalcETE(Coordinate loc, Coordinate nextLoc, Altitude alt, bool isFuelStop, double minHrs, ref double hrsAhead, ref double priority, bool allowLowAltPenalty, bool allowRampPenalty)
			{
				// Fills in the plan, the aircraft's speed and the wind setting for the static
				// CalcETE.
				return CalcETE(RP, loc, nextLoc, alt, AircraftSpeed.Knots, minHrs, ref hrsAhead, ref priority, UseWinds, isFuelStop, allowLowAltPenalty, allowRampPenalty);
			}
			/// <summary>
			/// returns travel duration in hours
			/// </summary>
			public static double CalcETE(RealPlan br, Coordinate startLoc, Coordinate nextLoc, Altitude alt, int acSpeed, 
				double minHrs, ref double hrsAhead, ref double priority, bool useWinds, bool isFuelStop, bool allowLowAltPenalty, bool allowRampPenalty)
			{
				int knots;
				Distance len;
				Angle routeCourse;
				// routeCourse is the leg's course and is used for the wind. courseToTarget
				// measures how far the leg turns away from the end waypoint.
				Utilities.Geo.FindDistanceCourse(startLoc, nextLoc, out len, out routeCourse);

				var hrs = 0.0;
				var courseToTarget = Utilities.Geo.FindCourse(startLoc, br._endWP.Location);
				var deltaAngle = Utilities.Geo.FindCourse(startLoc, nextLoc) - courseToTarget;
				var cos = deltaAngle.CosOf();
				// The weight only scales priority. It is 1 when the leg points straight at the end
				// waypoint and 3 when it points straight away from it.
				var weight = 2.0 - cos;

				if (!useWinds || alt.IsNull)
				{
					//--weighted by heading distance to the end wp
					//--Thus, we get a birds-eye type of routing
					knots = acSpeed;
					hrs = (double)len.InNauticalMiles / acSpeed;
					hrs = _GetHrs(hrs, minHrs, allowRampPenalty);
				}
				else
				{
					//--Calc tail or head wind

					var sampleCount = 2 + len.Feet / 60000;
					var stepCount = sampleCount - 1;
					var coordDelta = nextLoc - startLoc;
					coordDelta.Longitude.BaseUnits /= stepCount;
					coordDelta.Latitude.BaseUnits /= stepCount;
					var sampleDist = Distance.FromQuarterFeet(len.QuarterFeet / sampleCount);

					var loc = startLoc;
					var stdAlt = false;
					lock (Winds.Database.DataLock)
					{
						for (int i = 0; i < sampleCount; i += 1)
						{
							// Every sample uses the wind hour rounded from hrsAhead at the start
							// of the leg, because hrsAhead is only updated after the loop.
							var dith = (int)Math.Round(hrsAhead);
							var wind = s_WindsDB.GetData(dith, alt, loc);
							if (wind.IsNull && !stdAlt)
							{
								// Raising the altitude by 2000 ft happens at most once per leg.
								// The raised altitude stays in use for the rest of the samples and
								// for the low-altitude check.
								stdAlt = true;
								alt.Feet += 2000;
								wind = s_WindsDB.GetData(dith, alt, loc);
							}
							if (wind.IsNull)
							{
								wind = s_WindsDB.GetNearData(dith, alt, loc);
								if (wind.IsNull)
								{
									if (allowLowAltPenalty)
									{
										hrsAhead += 9999; //--9999 hrs ahead if no wind data near the enroute alt (non realistic)
										priority += weight * 9999;
										// With no wind data anywhere near, the leg is priced at
										// 9999 hours, so routes at this altitude are heavily
										// penalised but still possible.
										return 9999;
									}
									else
									{
										wind = Winds.Wind.Zero;
									}
								}
							}
							CalculateTailWind(wind, 0, acSpeed, routeCourse, out var tailwind);
							knots = acSpeed + tailwind;
							if (knots <= 0)
							{
								// A headwind that reaches the airspeed makes the leg effectively
								// impassable. The totals are not updated in this case.
								return 99999;
							}
							var hrsi = sampleDist.InNauticalMiles / knots;
							loc += coordDelta;
							hrs += hrsi;
						}
					}
				}
				if (alt.IsValid && allowLowAltPenalty)
				{
					var isLow = alt.Feet <= br._minAGL.Feet;
					if (!isLow)
					{
						var elev0 = s_elev0.GetElevation(startLoc);
						var elev1 = s_elev0.GetElevation(nextLoc);
						var maxElev = Math.Max(elev0.Feet, elev1.Feet);
						// The leg counts as low when the altitude minus the higher of the two end
						// elevations is at or below the minimum AGL.
						if (alt.Feet - maxElev <= br._minAGL.Feet)
						{
							isLow = true;
						}
					}
					if (isLow || alt > br._maxFrMSL)
					{
						//--10x time penalty if the alt is too low
						hrs *= 10;
					}
				}
				if (hrs < minHrs)
				{
					// Only the wind branch can still be below the minimum here, since the branch
					// without winds has already passed through _GetHrs.
					hrs = _GetHrs(hrs, minHrs, allowRampPenalty);
				}
				priority += hrs * weight;
				hrsAhead += hrs;
				return hrs;
			}

			/// <summary>
			/// Raises a time that is below the minimum. Without the ramp penalty it returns the
			/// minimum. With it, the minimum is scaled by minHrs/hrs, capped at 100. For example,
			/// hrs 0.1 with minHrs 0.5 gives a scale of 5 and returns 2.5.
			/// </summary>
			private static double _GetHrs(double hrs, double minHrs, bool allowRampPenalty)
			{
				if (hrs >= minHrs)
				{
					return hrs;
				}
				if (!allowRampPenalty)
				{
					return minHrs;
				}
				var mul = minHrs / hrs;
				if (mul > 100)
				{
					mul = 100;
				}
				return minHrs * mul;
			}

			private static void CalculateTailWind(Winds.Wind wind, int altDeltaFt, int knots, Angle routeCourse, out int tailWind)
			{
				tailWind = 0;
				var windSpeed = wind.EncodedSpeed;
				if (altDeltaFt >= 0)
				{
					// Shifting right by 12 scales the altitude difference per 4096 ft. The only
					// caller here passes 0, so no adjustment is made.
					windSpeed += (altDeltaFt * wind.SpeedDeltaUp_per4Kft) >> 12;
				}
				else
				{
					windSpeed += (altDeltaFt * wind.SpeedDeltaDown_per4Kft) >> 12;
				}
				if (wind.IsNull) return;

				// The wind is capped at one knot below airspeed, which keeps the arcsine argument
				// and the ground speed in range.
				if (windSpeed >= knots) //--Max windspeed not faster than TAS
				{
					windSpeed = knots - 1;
				}
				if (windSpeed >= 2)
				{
					//--Calc tail or head wind

					var dir = Angle.FromBaseUnits(wind.Direction.BaseUnits + 2880);
					var diff = routeCourse - dir;
					// The crosswind share of the wind sets the correction angle. The ground speed
					// is the airspeed's along-course part plus the wind's along-course part, and
					// the tailwind is how much that exceeds the airspeed.
					var wca = Angle.FromDegrees(MathUtil.TrigMath.FastArcSinDegrees((diff.SinOf_s25() >> 13) * windSpeed / knots));
					var sin = wca.CosOf_s25() >> 13;
					var x = (knots * sin) >> 12;
					var cos = diff.CosOf_s25() >> 13;
					var tw = (windSpeed * cos) >> 12;
					var gs = x + tw;
					tailWind = gs - knots;
				}
			}

			public void SimplifyPath(ref PathFinding.Pathway path)
			{
				if(path == null)
				{
					return;
				}
				// The path is calculated before the ignore modes are reset, and both happen before
				// _SimplifyPath runs. This makes collision checks during simplification include
				// ramps for every node.
				CalculatePath(path);
				foreach(var node in path.Nodes)
				{
					node.SourceNode.NextIgnoreMode = PathFinding.IgnoreNextCollisionMode.NeverIgnore;
				}
				_SimplifyPath(ref path);
			}

			private void _SimplifyPath2(ref PathFinding.Pathway path)
			{
			}
		}
	}
}
