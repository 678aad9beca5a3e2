/*
 * Builds and maintains a layered search lattice for route finding between two coordinates: rows
 * laid out along the great-circle path, each holding stacks of candidate nodes, one slot per
 * altitude level. The NodeSet constructor places the rows and stacks, raises each stack's terrain
 * floor, and strips or relocates nodes that hit terrain or obstructions, one altitude level at a
 * time. It then reduces the start stack, and the end stack when an end altitude is valid, to a
 * single best node. During the search, SetBoundsForNodes must run before InsertLeafNode, since
 * bounds checks use BoundsList. LeafNodes is kept as an open list sorted by descending Priority.
 * NodeRow and NodeStack keep stacks ordered by CenterOffset so that offset-range queries and side
 * insertions stay consistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lorriRo.Elevations;

namespace lorriRo {
using Scalar10 = lorriRo.IntegerFloats.Scalar10;
using DistanceFromLineCalculator = lorriRo.MathUtil.DistanceFromLineCalculator;

#region RealPlan class *

public partial class RealPlan {

public partial class PathFinding {
#region Internal classes *

public partial class NodeSet {
	/// <summary>
	/// Open list of frontier nodes, kept in descending Priority order by InsertLeafNode; seeded
	/// with StartNode at the end of the constructor.
	/// </summary>
	public readonly List<INode> LeafNodes = new();
	/// <summary>
	/// Corridor rectangles built by SetBoundsForNodes; empty until that call, and while empty
	/// IsInBounds rejects every location.
	/// </summary>
	public List<GeoRectangle> BoundsList = new();

	public NodeSet(
			RealPlan br, Coordinate startLoc, Coordinate endLoc, Altitude takeOffAlt,
			Altitude[] alts, ObstructionData[] obstructionData, double startingHrs, float startingFuel, Pathway origPath, double maxPathHrs,
				int complexityLevel, Altitude endAlt) {
		StartLoc = startLoc;
		EndLoc = endLoc;
		Altitudes = alts;

		Map.GreatCirclePath gcPath = new Map.GreatCirclePath(startLoc, endLoc);
		Distance totalDist = startLoc.FindDistance(endLoc);
		RowSpacing = Distance.FromNauticalMiles(10);
		// Integer division, so a 35 nm route with 10 nm spacing gives 3 rows and a route under 10
		// nm gives 0.
		int rowCount = totalDist.Feet / RowSpacing.Feet;

		//  MaxRowCount can be modified here to generate pathways across
		//  a range of complexity levels.  Note that keeping this as low
		//  as possible is desireable to reduce search complexity and
		//  thus avoid possibility of lag on the client device.
		int maxRowCount;
		switch (complexityLevel) {
			case 0: maxRowCount = 6; break;
			case 1: maxRowCount = 9; break;
			default: maxRowCount = 11; break;
		}
		// Caps the row count by widening the spacing instead. For example, a 150 nm route at
		// complexity 0 gives 15 rows; the ratio 2.5 stretches the spacing to 25 nm and the count
		// drops to 6.
		if (rowCount > maxRowCount) {
			double ratio = ((double)rowCount / maxRowCount);
			RowSpacing.Feet = (int)(RowSpacing.Feet * ratio);
			rowCount = maxRowCount;
		}

		// Extending an existing path searches only its tail, so half as many rows are used.
		if (origPath != null) {
			rowCount /= 2;
		}
		// Short routes that rounded to zero rows still get one row spanning the whole distance;
		// routes of 1000 ft or less keep 0 rows.
		if (rowCount < 1 && totalDist.Feet > 1000) {
			RowSpacing = totalDist;
			rowCount = 1;
		}

		int rowTotal = rowCount + 1;
		// Must be set before any NodeRow is built, because the NodeRow constructor compares
		// against it to mark the final row.
		MaxRowIndex = rowCount;			//  Save this for later
		// With more than four rows, the first and the next-to-last steps are half-sized (see the
		// loop below), so the remaining steps use rowCount - 1. If rowCount is 0, this is
		// infinity, which is clamped to 1.0 later.
		double rowStep = 1.0 / rowCount;
		if (rowTotal > 3) {
			rowStep = 1.0 / (rowCount - 1);
		}
		double gcPctStep = 0;
		Coordinate rowIncr = endLoc - startLoc;

		Rows = new List<NodeRow>(rowTotal);
		NodeStack endStack = null;
		List<NodeStack> checkStackList = new();

        if (origPath != null) {
			//  We are expanding on an existing path, so we'll search in the last
			//  section of it rather than from the origin point.

			INode nextTargetOutOfBounds = null;
			double currentHrsAhead = startingHrs;
			// Spreads maxPathHrs evenly over the gaps between rows; each middle row looks up the
			// original path at its accumulated hours.
			double stepHrs = (maxPathHrs + startingHrs - startingHrs) / (rowTotal - 1);
			int lastRowIndex = rowTotal - 1;
			int altCount = alts.Length;

			for (int rowIndex = 0; rowIndex <= lastRowIndex; rowIndex++) {
                Coordinate searchLoc;
                if (rowIndex == 0) {
                    searchLoc = startLoc;
                }
                else if (rowIndex == lastRowIndex) {
                    searchLoc = endLoc;
                }
                else {
                    // Middle rows sit at the point the original path is expected to reach at
                    // currentHrsAhead, found through the shared ref state filled by
                    // GetNodesFromHrsAhead.
                    INode lastKnownTargetWas = origPath.FinalSourceNode;
                    bool nextTargetWasOutOfBounds = false;
                    GetNodesFromHrsAhead(
                        currentHrsAhead, origPath, true, ref nextTargetWasOutOfBounds,
                            ref nextTargetOutOfBounds, ref lastKnownTargetWas);
                    searchLoc = GetNextSearchPoint(lastKnownTargetWas, nextTargetOutOfBounds, currentHrsAhead);
				}

				NodeRow row = new NodeRow(this, rowIndex, searchLoc,
                    Distance.FromFeet(6000), Coordinate.Null, Coordinate.Null);
				Rows.Add(row);

				// Each row here gets a single populated stack at centre offset 0, and the last one
				// built becomes the end stack.
				endStack = new NodeStack(row, searchLoc, rowIndex, new Scalar10(0), altCount, true, false);
                checkStackList.Add(endStack);
                row.NodeStacks.Add(endStack);

				currentHrsAhead += stepHrs;
			}

		}
		else {
			//  This is the first path.
			Coordinate prevLoc = StartLoc;
			// Controls the diamond shape of the lattice: stacks widen for the first halfCount rows
			// and narrow from thirdStart on. For rowTotal 7 at step 1, baseOffset per row is
			// 0,1,2,2,2,1,0, giving 1,3,5,5,5,3,1 stacks.
			int halfCount = rowTotal / 3;
			int thirdStart = rowCount - halfCount;
            int baseOffset = 0;
            double offsetStep;
            switch (complexityLevel) {
                case 0: offsetStep = 0.42; break;
                case 1: offsetStep = 0.77; break;
                default: offsetStep = 0.6; break;
            }
            int offsetPctStep = (complexityLevel < 2) ? 1 : 2;

			// Each row's stacks are placed at prevLoc, the previous row's centre. With rowCount 6
			// and rowStep 0.2, centres fall at fractions 0.1, 0.3, 0.5, 0.7, 0.9, 1.0, 1.2, so the
			// rows sit at the start, 0.1, 0.3, 0.5, 0.7, 0.9 and exactly 1.0, the end point.
			for (int rowIndex = 0; rowIndex < rowTotal; rowIndex++) {
				if ((rowIndex == 0 || rowIndex == rowCount - 1) && rowTotal > 3) {
					gcPctStep += 0.5 * rowStep;
				}
				else {
					gcPctStep += rowStep;
				}
				if (double.IsInfinity(gcPctStep)) {
					gcPctStep = 1.0;
				}
				Coordinate center = gcPath.FindPoint(gcPctStep);

                Angle bearing;
				Distance distance;
				Utilities.Geo.FindDistanceCourse(prevLoc, center, out distance, out bearing);

				// Side spacing is a fraction of the forward step to the next centre, and that
				// fraction depends on complexity.
				distance._QuarterFeet = (int)(distance._QuarterFeet * offsetStep);
				// Rotates the course by a fixed base-unit amount; delta is the resulting
				// single-step displacement used to fan stacks out sideways.
				Angle forwardBearing = Angle.FromBaseUnits(bearing.BaseUnits + 1440);
                Coordinate delta = Utilities.Geo.FindCoordinateAtDistanceAndBearing(prevLoc, distance, forwardBearing) - prevLoc;
				Coordinate incr = center - prevLoc;
                Coordinate forwardIncr = Coordinate.FromBaseUnits(delta.Latitude.BaseUnits, delta.Longitude.BaseUnits);
                // Stored as the row's forward increment; NodeRow scales it to three quarters.
                Coordinate delta2 = center - prevLoc;

				NodeRow row = new(this, rowIndex, prevLoc, distance, forwardIncr, delta2);
				Rows.Add(row);

				int numAlts = alts.Length;

				for (int side = -baseOffset; side <= baseOffset; side++) {
					Coordinate sideIncr = Coordinate.FromBaseUnits(delta.Latitude.BaseUnits * side, delta.Longitude.BaseUnits * side);
					Coordinate stackLoc = prevLoc + sideIncr;

                    // Side index becomes the Scalar10 centre offset by shifting left ten bits, so
                    // side -2 gives -2048 units. Only the outermost stacks on each side, or the
                    // lone stack when baseOffset is 0, are flagged as side nodes.
                    NodeStack stack = new NodeStack(row, stackLoc, rowIndex, new Scalar10(side << 10), numAlts, true, (Math.Abs(side) == baseOffset));
                    endStack = stack;
                    checkStackList.Add(stack);
                    row.NodeStacks.Add(stack);
				}

				if (rowIndex < halfCount) {
					baseOffset += offsetPctStep;
				}
				else if (rowIndex >= thirdStart) {
					baseOffset -= offsetPctStep;
				}
				prevLoc = center;
			}
		}

		EndStack = endStack;
		// The first stack built is always the row-0 stack at the start location, in either branch.
		StartStack = checkStackList[0];

        // Raises each stack's terrain floor until the level minus the minimum AGL clears the
        // terrain, stopping at the top level. For levels 1000/2000/3000 ft, 500 ft AGL and terrain
        // at 1800 ft, the checks are 500 and 1500 (too low) and then 2500, so the index ends at 2.
        foreach (NodeStack stack in checkStackList) {
			Altitude val = s_elev0.GetElevation(stack.Location);
			while (true) {
				Altitude altitude = Altitudes[stack.LowestLocalTerrainIndex] - br._minAbsAGL;
				if ((val > altitude) && (stack.LowestLocalTerrainIndex < Altitudes.Length - 1)) {
					stack.LowestLocalTerrainIndex++;
				}
				else {
					break;
				}
			}
		}

        //  Mitigate obstructions at each of the altitude levels
        for (int altIndex = 0; altIndex < Altitudes.Length; altIndex++) {
			Altitude altitude = Altitudes[altIndex];
			List<Shape> obstructions = obstructionData[altIndex].Obstructions;

			_MitigateObstructions(br, altIndex, altitude, obstructions, obstructionData);
		}

		// Collapses the start stack to the level nearest take-off altitude. The climb or descent
		// to it is then charged as both time and fuel.
		StartNode = _OnlyKeepBestNode(StartStack, takeOffAlt);
		if (StartNode != null) {
			AltitudeChangeCost cost = br.CalcAltChangeCost(takeOffAlt.Feet, StartNode.Altitude.Feet);
			StartNode.SetHrsAhead(startingHrs + cost.TimeCost, 0);
			StartNode.FuelRemaining = startingFuel - cost.FuelCost;
		}

		if (endAlt.IsValid) {
            _OnlyKeepBestNode(EndStack, endAlt);
        }

        LeafNodes.Add(StartNode);

        //  This path is solvable only if we have a start and end point at the altitude level (no obstructions)
        IsSolvable = (StartStack.NodeCount > 0 && EndStack.NodeCount > 0);
        // A hydro floor past the top level means every level at that endpoint is over water.
        if (StartStack.LowestHydroIndex >= Altitudes.Length || EndStack.LowestHydroIndex >= Altitudes.Length) {
			IsBlockedByWater = true;
            IsSolvable = false;
        }

		if (!IsSolvable) {
			Log.Warn("Unsolvable RealPlan detected");
		}
    }

	/// <summary>
	/// Picks the level that sits at or above both the hydro floor and the local terrain floor and
	/// is closest in feet to bestAlt, then clears every other slot. Ties keep the lower level
	/// because the comparison is strict, so with levels 3000 and 5000 and a target of 4000, the
	/// 3000 node wins. If nothing qualifies, it returns null and leaves the stack unchanged.
	/// </summary>
	private Node _OnlyKeepBestNode(NodeStack stack, Altitude bestAlt) {
		int bestAltDistDiff = int.MaxValue;
		Node bestNode = null;
		foreach (Node node in stack.Nodes) {
            if (node.AltitudeIndex >= stack.LowestHydroIndex && node.AltitudeIndex >= stack.LowestLocalTerrainIndex) {
				Altitude thisAlt = Altitudes[node.AltitudeIndex];
                int altDistDiff = Math.Abs(thisAlt.Feet - bestAlt.Feet);
				if (altDistDiff < bestAltDistDiff) {
					bestAltDistDiff = altDistDiff;
					bestNode = node;
				}
			}
		}
		if (bestNode != null) {
			for (int j = stack.StackSize - 1; j >= 0; j--) {
				Node node = stack.GetNode(j);
				if (node != null && node != bestNode) {
					stack.SetNode(j, null);
				}
            }
		}
		return bestNode;
	}

	/// <summary>
	/// Resets every node still held in any stack so the same lattice can be searched again.
	/// </summary>
	public void FullReset() {
		foreach (var row in Rows) {
			foreach (var stack in row.NodeStacks) {
				foreach (var node in stack.Nodes) {
					node.Reset(true);
				}
			}
		}
	}

	/// <summary>
	/// Chains rectangles between consecutive stack locations in row order, then in stack order
	/// within a row. The last stack of one row therefore links to the first stack of the next row.
	/// Each rectangle is padded by 40 minutes of latitude and longitude to form the search
	/// corridor.
	/// </summary>
	public void SetBoundsForNodes() {
		//  Calculate the bounds to test that we do not search outside
		//  the target bounds.
		BoundsList.Clear();

		Coordinate prevLoc = Coordinate.Null;
		var offset = Coordinate1.FromMinutes(40);
		Coordinate locOffset = new Coordinate(offset, offset);
		
		foreach (var row in Rows) {
			foreach (var stack in row.NodeStacks) {
				Coordinate loc = stack.Location;
				if (prevLoc.IsValid) {
					GeoRectangle rect = GeoRectangle.FromPoints(new Coordinate[] {prevLoc, loc});
					rect.Expand(locOffset);
					BoundsList.Add(rect);
                }
				prevLoc = loc;
            }
        }
	}

	public bool IsInBounds(Coordinate loc) {
		foreach (var bb in BoundsList) {
			if (bb.ContainsCoord(loc))
				return true;
		}
        return false;
	}

	/// <summary>
	/// Accepts a new frontier node only if it has a predecessor and lies in the corridor. A target
	/// outside the corridor is dropped, and the leaf is rejected if that leaves it with no targets
	/// and no parent target. Otherwise, a failed AddTarget also rejects it.
	/// </summary>
	public bool InsertLeafNode(INode newLeaf, INode targetNode, bool isClockwise, bool isPrevClockwise, INodeTarget parentTarget = null) {
		if (newLeaf.PreviousNode == null) {
			//  Never insert a node that does not come from a leaf.
			return false;
		}
		if (!IsInBounds(newLeaf.Location)) {
			return false;
		}
		if (targetNode != null && !IsInBounds(targetNode.Location)) {
			targetNode = null;
			if (newLeaf.Targets == null && parentTarget == null) {
				return false;
			}
        }
		if (targetNode != null && !newLeaf.AddTarget(targetNode, isClockwise, isPrevClockwise, parentTarget)) {
			return false;
		}
        return InsertLeafNode(newLeaf);
    }

	/// <summary>
	/// Keeps LeafNodes sorted by descending Priority. A new leaf goes in front of the first entry
	/// whose priority is not higher, so among equal priorities the newest comes first. Re-inserting
	/// a node already marked IsLeaf does nothing and reports success.
	/// </summary>
	public bool InsertLeafNode(INode newLeaf) {
        if (newLeaf.IsLeaf) {
			//  This leaf has already been inserted
			return true;
		}

        double hrsAhead = newLeaf.HrsAhead;
        double priority = newLeaf.Priority;
        newLeaf.IsLeaf = true;
        for (int leafIndex = 0; leafIndex < LeafNodes.Count; leafIndex++) {
			INode leaf = LeafNodes[leafIndex];
			if (priority >= leaf.Priority) {
				if (leaf != newLeaf) {
					//  By including a check for the node already being in the list,
					//  we can increase efficiency by allowing the IsLeaf status to be
					//  checked only here instead of both here and in the calling method
					LeafNodes.Insert(leafIndex, newLeaf);
				}
				return true;
			}
		}
		LeafNodes.Add(newLeaf);
		return true;
	}

	/// <summary>
	/// Clears levels of the stack covered by its encapsulating shapes, matched by AltitudeIndex.
	/// gotIt is never cleared inside the loop, so once one level matches, every level above it is
	/// cleared as well.
	/// </summary>
	private void _ProcessObstructionForStartEnd(RealPlan br, NodeStack stack) {
		if (stack.EncapsulatingShapes == null) {
			return;
		}
		bool gotIt = false;
		for (int altIndex = 0; altIndex < stack.StackSize; altIndex++) {
			Node node = stack.GetNode(altIndex);
			foreach (Shape obstr in stack.EncapsulatingShapes) {
                if (obstr.AltitudeIndex == altIndex) {
					gotIt = true;
					break;
				}
			}
			if (gotIt) {
                stack.SetNode(altIndex, null);
			}
		}
	}

	private void _MitigateObstructions(RealPlan br, int altIndex, Altitude altitude, List<Shape> obstructions, ObstructionData[] obstructionData) {
		// Counts up from 0 per row despite the name, so it equals the row index.
		int rowsRemaining = -1;
		int lastRow = Rows.Count - 1;
		bool isFirstOrLast = false;

		lorriRo.Elevations.ElevationMap map = lorriRo.Elevations.ElevationService.Instance.GetOrCreateMap(0, false);

		foreach (NodeRow row in Rows) {
			rowsRemaining++;

			// End rows only need to clear terrain, while middle rows must also keep the minimum
			// AGL. End rows also keep their enclosing shapes instead of being moved aside.
			isFirstOrLast = (rowsRemaining == 0) || (rowsRemaining == lastRow);

			// Iterates a copy because removing nodes can delete stacks from row.NodeStacks, and
			// moving nodes can insert new ones. Stacks added during this pass are not visited
			// again in it.
			List<NodeStack> foundStacks = new List<NodeStack>(row.NodeStacks);
			for (int i = 0; i < foundStacks.Count; i++) {
				Node node = foundStacks[i].GetNode(altIndex);
				if (node == null)
					continue;
				Altitude nodeTerrain = map.GetElevation(node.Location);
				Altitude distAbove = nodeTerrain + ((isFirstOrLast) ? Altitude.FromFeet(0) : br._minAbsAGL);
				if (altitude < distAbove) {
					_RemoveNodeFromStack(node);
					continue;
				}

                List<Shape> extraObstr = null;
				// At the lowest level of the end rows, shapes within 3 nm of the node are also
				// queried. Only those actually containing the node are kept.
				if (altIndex == 0 && isFirstOrLast) {
					//  Expand obstruction list with obstructions directly at the node
					GeoRectangle area = new GeoRectangle(node.Location, Distance.FromNauticalMiles(3));
					List<Shape> extraObstrs = br.QueryShapesAtAltitude(nodeTerrain, altitude, altIndex, area);
					Shape topShape = null;
					// Walking backwards leaves topShape as the lowest-index shape whose base is at
					// or below the terrain. Every shape sharing its name is then discarded.
					for (int es = extraObstrs.Count - 1; es >= 0; es--) {
						Shape possExtra = extraObstrs[es];
						if (!Shape.IsPointInsideShape(node.Location, possExtra)) {
							extraObstrs.RemoveAt(es);
						}
						else if (possExtra.GetMinMSL(nodeTerrain) <= nodeTerrain) {
							topShape = possExtra;
						}
					}
					if (topShape != null) {
						for (int es = extraObstrs.Count - 1; es >= 0; es--) {
							if (extraObstrs[es].Name == topShape.Name) {
								extraObstrs.RemoveAt(es);
							}
						}
					}
					// The level's list is swapped for a widened copy holding extras not already
					// represented by any source obstruction. It is restored after this node at the
					// end of the loop body, so other nodes see the original list.
					extraObstr = obstructions;
					obstructions = new List<Shape>(extraObstr);
					foreach (Shape extra in extraObstrs) {
						bool gotIt = false;
						foreach (Shape obstr in extraObstr) {
							foreach (Shape sourceObstr in obstr.GetSourceObstructions()) {
								if (sourceObstr.IsEquivalentTo(extra)) {
									gotIt = true;
									break;
								}
							}
						}
						if (!gotIt) {
							obstructions.Add(extra);
                        }
					}
				}

				foreach (Shape obstr in obstructions) {
					if (Shape.IsPointInsideOrTooNearShape(node.Location, obstr)) {
						if (isFirstOrLast) {
                            //  These may be necessary for going around water

                            if (node.Stack.GetNode(altIndex) == null) {
								//  If we've already removed this node, there's no need to check further
								break;
							}
							if (node.Stack.EncapsulatingShapes == null) {
								node.Stack.EncapsulatingShapes = new List<Shape>();
							}
							// Shapes are treated as the same when they have equal point counts and
							// matching point locations index by index.
							bool gotDuplicate = false;
							foreach (Shape item in node.Stack.EncapsulatingShapes) {
								if (item.PointCount == obstr.PointCount) {
									gotDuplicate = true;
									for (int k = item.PointCount - 1; k >= 0; k--) {
										if (item.Points[k].Location != obstr.Points[k].Location) {
											gotDuplicate = false;
											break;
										}
									}
								}
							}
							if (!gotDuplicate) {
								//  Check for water overrule
								bool isBlocked = false;
								// Being inside hydro-only water removes the node and lifts the
								// hydro floor above this level. Being inside terrain-only ground
								// lifts the accessible-terrain floor, except at the top level.
								foreach (var sourceObstr in obstr.GetSourceObstructions()) {
									if (sourceObstr.IsHydroOnly && Shape.IsPointInsideShape(node.Location, sourceObstr)) {
										//  Water overrule - remove this node since it is now a dup
										//  on a higher node stack level
										gotDuplicate = true;
										node.Stack.SetNode(altIndex, null);
                                        if (node.Stack.LowestHydroIndex <= altIndex) {
											node.Stack.LowestHydroIndex = (byte)(altIndex + 1);
										}
										break;
									}
                                    if (sourceObstr.IsTerrainOnly && Shape.IsPointInsideShape(node.Location, sourceObstr)) {
										//  If this node is inside a source terrain obstruction,
                                        //  no lower path altitude should go to or underneath it.
										isBlocked = true;
                                    }
                                }
								if (isBlocked && altIndex < obstructionData.Length - 1 && node.Stack.LowestAccessibleTerrainIndex <= altIndex) {
									//  In this context, isBlocked means inside a pure terrain-only obstruction
									node.Stack.LowestAccessibleTerrainIndex = (byte)(altIndex + 1);
								}
							}
							if (!gotDuplicate) {
								node.Stack.EncapsulatingShapes.Add(obstr);
							}
						}
						else if (!node.WasInsideObstruction) {
							//  Find points outside the obstruction in the reversed directions
							//  at both the altitude currently being considered and at the lowest altitude
							//  (regardless of whether it is an actual search level).  This enables diverting
							//  around the water regardless of the search level, e.g. if we're always searching
							//  at 1000 or above, but there is water at 500.
							Shape obstrToAvoid = obstr;
							// For hydro shapes above the lowest level, the level-0 hydro shape
							// containing the node is avoided instead, so diversion also clears
							// water that lies below the search levels.
							if (obstr.HasHydro && altIndex > 0) {
								foreach (Shape check in obstructionData[0].Obstructions) {
									if (check.HasHydro) {
										if (Shape.IsPointInsideShape(node.Location, check)) {
											obstrToAvoid = check;
											break;
										}
									}
								}
							}
							// The original node is removed and up to four replacement nodes are
							// placed outside the shape. Any replacement that still lands inside
							// one of this level's obstructions is removed again.
							foreach (Node outsideNode in _FindLocationOutside(row, node, altIndex, node.Location, row.OffsetIncrement,
                                    row.ForwardIncrement, obstrToAvoid))
                            {
                                foreach (Shape oo in obstructions) {
                                    if (Shape.IsPointInsideShape(outsideNode.Location, oo)) {
                                        _RemoveNodeFromStack(outsideNode);
                                        break;
                                    }
                                }
                            }
						}
					}
				}

				if (extraObstr != null) {
					obstructions = extraObstr;
					extraObstr = null;
				}
			}
		}
	}

	/// <summary>
	/// Returns true when the stack became empty and was removed from its row, which also hides it
	/// from later offset lookups.
	/// </summary>
	private bool _RemoveNodeFromStack(Node node) {
        NodeStack stack = node.Stack;
        stack.SetNode(node.AltitudeIndex, null);
        if (stack.NodeCount == 0) {
			stack.Row.NodeStacks.Remove(stack);
			return true;
		}
		return false;
	}

	private Node _GetNode(NodeRow row, int stackIndex, int altIndex) {
		return row.NodeStacks[stackIndex].GetNode(altIndex);
	}

	/// <summary>
	/// Probes four directions from the node against the edges of obstr: left (minus side offset),
	/// start minus forward offset, start plus forward offset only if the previous probe found
	/// nothing, and right (plus side offset). The right offset is negated so left and right land on
	/// opposite sides of the original centre offset.
	/// </summary>
	private List<Node> _FindLocationOutside(NodeRow row, Node node, int altIndex,
			Coordinate startLoc, Coordinate sideOffset, Coordinate fwdOffset, Shape obstr) {
		List<Node> movedNodes = new List<Node>();

		if (node == null) {
			return movedNodes;
		}

		_RemoveNodeFromStack(node);
		Scalar10 origCtrOffset = node.CenterOffset;

        //  Process the left side point
        Coordinate leftLoc = startLoc - sideOffset;
        Scalar10 leftCtrOffset;
        Coordinate leftFoundLoc = __FindLocationOutside(startLoc, leftLoc, obstr, true, out leftCtrOffset);
		_MoveNodeToSide(movedNodes, leftFoundLoc, row, node, altIndex, origCtrOffset, leftCtrOffset);

		//  Process the forward heading point
		Coordinate fwdLoc = startLoc - fwdOffset;
		Scalar10 fwdCtrOffset;
		Coordinate fwdFoundLoc = __FindLocationOutside(startLoc, fwdLoc, obstr, false, out fwdCtrOffset);
        _MoveNodeToSide(movedNodes, fwdFoundLoc, row, node, altIndex, origCtrOffset, fwdCtrOffset);

        //  Special processing for rearward point if forward point is inside an obstruction
        if (fwdFoundLoc.IsNull) {
            Coordinate rearLoc = startLoc + fwdOffset;
            Scalar10 rearCtrOffset;
            Coordinate rearFoundLoc = __FindLocationOutside(startLoc, rearLoc, obstr, false, out rearCtrOffset);
            _MoveNodeToSide(movedNodes, rearFoundLoc, row, node, altIndex, origCtrOffset, rearCtrOffset);
        }

        //  Process the right side point
        Coordinate rightLoc = startLoc + sideOffset;
        Scalar10 rightCtrOffset;
        Coordinate rightFoundLoc = __FindLocationOutside(startLoc, rightLoc, obstr, true, out rightCtrOffset);
        _MoveNodeToSide(movedNodes, rightFoundLoc, row, node, altIndex, origCtrOffset, new Scalar10(-rightCtrOffset._Units));
        return movedNodes;
	}

	private bool _MoveNodeToSide(List<Node> movedNodes, Coordinate sideLoc, NodeRow row, Node node, int altIndex,
			Scalar10 origCtrOffset, Scalar10 ctrOffset) {
		if (sideLoc.IsNull) {
			return false;
		}

		// Moves the node's centre offset by the crossing fraction found by a sideways probe. From
		// offset 0, a left fraction of 0.5 gives -0.5 and the negated right fraction gives +0.5.
		// Forward and rear probes leave the fraction at zero and keep the original offset.
		Scalar10 NewCtrOffset = new Scalar10(origCtrOffset._Units - ctrOffset._Units);
		NodeStack stack = null;
		// If a stack already has this exact offset, the node joins it at that stack's location and
		// sideLoc is discarded. Only a newly created stack uses sideLoc.
		foreach (var item in row.NodeStacks) {
			if (item.CenterOffset._Units == NewCtrOffset._Units) {
				stack = item;
				break;
			}
		}

		bool isNew = false;
		if (stack == null) {
			isNew = true;
			// Created unpopulated, so it holds only the moved node; it is inserted in ascending
			// offset order to keep GetNodes ranges valid.
			stack = new NodeStack(row, sideLoc, row.RowIndex, NewCtrOffset, row.Set.Altitudes.Length, false, node.IsSideNode);
			bool inserted = false;
			for (int stackIndex = 0; stackIndex < row.NodeStacks.Count; stackIndex++) {
				if (NewCtrOffset._Units <= row.NodeStacks[stackIndex].CenterOffset._Units) {
					row.NodeStacks.Insert(stackIndex, stack);
					inserted = true;
					break;
				}
			}
			if (!inserted) {
				row.NodeStacks.Add(stack);
			}
		}

		node = new Node(stack, (byte)altIndex);
		// Flags the node so _MitigateObstructions does not try to relocate it a second time.
		node.WasInsideObstruction = true;
		node.Stack = stack;
		stack.SetNode(altIndex, node);
		movedNodes.Add(node);
		return isNew;
	}

	/// <summary>
	/// Intersects the segment from startLoc to offsetTarget with each edge of the shape. A crossing
	/// counts only if it falls within both segments and passes the side test. Each crossing is
	/// nudged along the edge normal by 1 &lt;&lt; 11 base units so the result sits just outside,
	/// and the one farthest from startLoc is kept. Returns Coordinate.Null when nothing qualifies.
	/// </summary>
	private Coordinate __FindLocationOutside(Coordinate startLoc, Coordinate offsetTarget, Shape obstr, bool isSideways,
			out Scalar10 ctrOffset) {
		long foundDistSquared = -1L;
		bool foundIt = false;
		Coordinate foundLoc = Coordinate.Null;
		ctrOffset = default;

        Vec2 v1 = Vec2.FromCoord(startLoc);
        Vec2 v2 = Vec2.FromCoord(offsetTarget);
        Polarity polarity = Polarity.Same;
		bool dummy;

        foreach (Vertex v in obstr.Points) {
			LineDistanceCalc dfl = v.GetLDC();
			// The first call records which side the start point is on in polarity. The second call
			// then reports whether the target point lies on the other side.
			dfl.IsLineIntersection(v1, ref polarity, out dummy);
			if (dfl.IsLineIntersection(v2, ref polarity, out dummy)) {
				double intersected = dfl.FindIntersectionWithLineSegment(v1, v2, out double offsetDelta);
				if ((offsetDelta >= 0) && (offsetDelta <= 1) && (intersected >= 0) && (intersected <= 1)) {
					Coordinate searchLoc = Coordinate.Lerp(startLoc, offsetTarget, offsetDelta);

                    Coordinate1 adjAmt = Coordinate1.FromBaseUnits(1 << 11);
					Coordinate1 normal = v.Normal;
                    Coordinate1 adjLattDelta = Coordinate1.FromBaseUnits((int)(normal.SinOf() * adjAmt.BaseUnits));
                    Coordinate1 adjLongDelta = Coordinate1.FromBaseUnits((int)(normal.CosOf() * adjAmt.BaseUnits));
                    Coordinate adjCoord = new Coordinate(adjLongDelta, adjLattDelta);
					searchLoc += adjCoord;

					//  If offsetTarget is a leftward-slewed point, we want the leftmost point found.
					//  If it is a rightward-slewed point, we want the rightmost point found.
					long foundDistSq = startLoc.FindDeltaSquared(searchLoc);
					//  Since this is line segment intersection rather than line intersection, IsRightSideNegative must differ from Polarity.Negative
					//  to ensure this actually IS the correct item.
					bool gotIt = (dfl.IsRightSideNegative != (polarity == Polarity.Negative));
					if (foundDistSq > foundDistSquared && gotIt) {
						if (isSideways)
							ctrOffset.Value = offsetDelta;
						foundDistSquared = foundDistSq;
						foundLoc = searchLoc;
						foundIt = true;
					}
				}
			}
		}

		if (!foundIt) {
			ctrOffset = default;
			return Coordinate.Null;
		}

		return foundLoc;
	}

	/// <summary>
	/// Casts a ray east from the node by 1.25 times each shape's diagonal; for an 800-unit diagonal
	/// the ray is 1000 units. It returns the index of the first shape after which the nearest
	/// crossing seen so far is on the right side, or -1. The closest distance is carried across
	/// shapes and is not reset between them.
	/// </summary>
	private int _FindShapeCollision(Node node, List<List<DistanceFromLineCalculator>> dflSet, List<Shape> obstructions) {
		Coordinate prevLocation = node.Location;
		bool dummy = false;
		int shapeIndex = -1;
		long closestDistSq = long.MaxValue;
		bool closestIsRight = false;
		foreach (List<DistanceFromLineCalculator> dfList in dflSet) {
			shapeIndex++;
			Coordinate1 longDist = obstructions[shapeIndex].Bounds.GetDiagonalLength();
			Coordinate location = prevLocation;
			location.Longitude.BaseUnits += (longDist.BaseUnits * 5) >> 2;		//  Go a little longer than the diagonal length
            foreach (DistanceFromLineCalculator dfl in dfList) {
				//  Isolate the intersections to this one line entry of the DFL
				dfl.IsLineIntersection(prevLocation, ref dummy);

				if (dfl.IsLineIntersection(location, ref dummy)) {
					Scalar10 intersected = dfl.FindIntersectionWithLineSegment(prevLocation, location, out Scalar10 offsetDelta);
					// Scalar10 uses 1024 units for 1.0, so this keeps crossings within both
					// segments.
					if ((offsetDelta._Units >= 0) && (offsetDelta._Units <= 1024) && (intersected._Units >= 0) && (intersected._Units <= 1024)) {
						Coordinate intersection = Coordinate.Lerp(dfl.LineStart, dfl.LineEnd, intersected.Value);
						long distSq = prevLocation.FindDeltaSquared(intersection);
						if (distSq < closestDistSq) {
							closestDistSq = distSq;
							closestIsRight = (dfl.IsRightSideNegative != dummy);
						}
					}
				}
			}
			if (closestIsRight) {
				return shapeIndex;
			}
		}
		return -1;
	}
}

#region NodeRow & NodeStack classes *

/// <summary>
/// One cross-section of the lattice, holding stacks sorted by ascending CenterOffset.
/// </summary>
public class NodeRow {
	public NodeSet Set;
	public Coordinate RowCenter;
	public int RowIndex;
	public Distance RightSpacing;
	/// <summary>
	/// Single sideways step between stack positions; _FindLocationOutside uses it as the side probe
	/// distance.
	/// </summary>
	public Coordinate OffsetIncrement;
	public Coordinate ForwardIncrement;
	private uint _nextNodeID = 0;
	public List<NodeStack> NodeStacks = new List<NodeStack>();
	public bool IsFinalRow = false;

	public NodeRow(NodeSet set, int rowIndex, Coordinate center, Distance rightSpacing,
				Coordinate offsetIncrement, Coordinate forwardIncr) {
		Set = set;
		RowIndex = rowIndex;
		RowCenter = center;
		RightSpacing = rightSpacing;
		OffsetIncrement = offsetIncrement;
		// Stored at three quarters of the given value, so a 400-unit step becomes 300; it is used
		// as the forward probe distance.
		ForwardIncrement = Coordinate.FromBaseUnits(forwardIncr.Latitude.BaseUnits * 3 / 4,
				forwardIncr.Longitude.BaseUnits * 3 / 4);

		if (rowIndex == set.MaxRowIndex) {
			IsFinalRow = true;
		}
		// IDs start at RowIndex * 4096, so row 2 begins at 8192. IDs stay unique across rows only
		// while each row issues fewer than 4096.
		_nextNodeID = (uint)(RowIndex * 4096);			//  Need to leave room for 4096 nodes
	}

	public override string ToString() {
		return "Row[" + RowIndex.ToString() + ", #" + NodeStacks.Count.ToString() + "]";
	}

	public uint GetNextNodeID(Node node) {
		return _nextNodeID++;
	}

	/// <summary>
	/// Inserts before the first stack whose offset is not smaller, so a stack with an equal offset
	/// goes ahead of the existing one.
	/// </summary>
	public void InsertNodeStack(NodeStack stack) {
		if (NodeStacks.Count == 0) {
			NodeStacks.Add(stack);
			return;
		}
		int index = 0;
		while (stack.CenterOffset._Units > NodeStacks[index].CenterOffset._Units) {
			index++;
			if (index >= NodeStacks.Count) {
				NodeStacks.Add(stack);
				return;
			}
		}
		NodeStacks.Insert(index, stack);
	}

    /// <summary>
    /// Relies on NodeStacks being sorted. It skips to the first stack at or above minOffset, then
    /// yields non-null nodes in the inclusive altitude range until the offsets pass maxOffset.
    /// maxAltIndex must be below StackSize.
    /// </summary>
    public IEnumerable<Node> GetNodes(Scalar10 minOffset, Scalar10 maxOffset, int minAltIndex, int maxAltIndex) {
		int index = 0;
		foreach (var stack in NodeStacks) {
			if (stack.CenterOffset._Units >= minOffset._Units)
				break;
			index++;
		}
		int count = NodeStacks.Count;
		while (index < count) {
            var stack = NodeStacks[index];
			if (stack.CenterOffset._Units > maxOffset._Units)
				break;
			for (int altIndex = minAltIndex; altIndex <= maxAltIndex; altIndex++) {
				var node = stack.GetNode(altIndex);
				if (node != null)
					yield return node;
			}
			index++;
		}
    }
}

/// <summary>
/// A column of nodes at one lattice position, indexed by altitude level; empty slots are null.
/// </summary>
public class NodeStack {
	public NodeRow Row;

	private Coordinate _location;
	public Vec2 LocationD;
	public Coordinate Location => _location;
	public int RowIndex => Row.RowIndex;
	public Scalar10 CenterOffset;
	private Node[] _nodes;
	public List<Shape> EncapsulatingShapes;
	/// <summary>
	/// Floors below which a level is unusable at this position; they are raised by water,
	/// terrain-only obstructions and local terrain respectively.
	/// </summary>
	public byte LowestHydroIndex = 0;
	public byte LowestAccessibleTerrainIndex;
	public byte LowestLocalTerrainIndex = 0;
	public GeoRectangle EncapsulationArea;

	/// <summary>
	/// Yields non-null nodes from the lowest level upward.
	/// </summary>
	public IEnumerable<Node> Nodes {
		get {
			foreach (var node in _nodes) {
				if (node != null) {
					yield return node;
				}
			}     
		}
	}

	public Node GetNode(int altIndex) {
		return _nodes[altIndex];
	}

	public void SetNode(int altIndex, Node node) {
		_nodes[altIndex] = node;
	}

	/// <summary>
	/// Counted by scanning all slots on each call.
	/// </summary>
	public int NodeCount {
		get {
			int ct = 0;
			foreach (var node in _nodes) {
				if (node != null) {
					ct++;
				}
			}
			return ct;
		}
	}

	public int StackSize {
		get {
			return _nodes.Length;
		}
	}

	public NodeStack(NodeRow row, Coordinate loc, int rowIndex, Scalar10 centerOffset,
				int stackSize, bool populate, bool isSideNode) {
		Row = row;
		_location = loc;
		LocationD = Vec2.FromCoord(loc);
		CenterOffset = centerOffset;
		_nodes = new Node[stackSize];

		// Lattice stacks are filled with one node per level. Stacks created for moved nodes start
		// empty and receive nodes individually.
		if (populate) {
			for (int index = 0; index < stackSize; index++) {
				_nodes[index] = new(this, (byte)index) { IsSideNode = isSideNode };
			}
		}
	}

	public override string ToString() {
		return "Stack[" + RowIndex.ToString() + "][" + CenterOffset.ToString() + ", #" + NodeCount.ToString() + "]";
	}
}
#endregion

#region PathwayPair and Pathway classes *

public class PathwayPair {
	public Pathway FastestPath;
	public Pathway CheapestPath;

	public override string ToString() {
		if (FastestPath == null) {
			return "PathPair[<NULL>]";
		}
		// Assumes CheapestPath is set whenever FastestPath is.
		return "PathPair[" + FastestPath.TotalCost.ToString() + " vs. " + CheapestPath.TotalCost.ToString() + ", " +
				FastestPath?.ToString() + "]";
	}
}

public partial class Pathway {
	public List<PathNode> Nodes;
    public String5 StartCode;
    public String5 EndCode;
    public bool IsStartLanding;
    public float MaintCost;
    public float TotalCost;
    public float NetFuelValue;
	public float NetFuelGained;
	public float FuelPriceLastFuelStop;

	/// <summary>
	/// Returns null when there is no final node, so callers must check the result.
	/// </summary>
	public static Pathway Create(Node finalNode) {
		if (finalNode == null) {
			return null;
		}

		return new Pathway(finalNode);
	}

	public Pathway(int capacity) {
		Nodes = new List<PathNode>(capacity);
	}
}

#endregion

#endregion Internal classes
}

}

#endregion RealPlan class
}
