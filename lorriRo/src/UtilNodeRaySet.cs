/*
 * Lazily builds and caches up to one ray per 6-degree sector around the parent node of an end
 * stack. Initialize must run first. It chooses the lowest existing node as ParentNode, clears the
 * slots above it, links ParentNode.UtilNodes to this set, sorts the obstructions into shape lists,
 * sets the nearby bounds, and collects nearby obstructions per altitude. GetRay builds a missing
 * sector through _CreateRay and __CreateRay, which call pf._FindPathToUnderShelf and then refine
 * the result. GetClosestRay sweeps in 3-degree steps for any ray. GetClosestBestRays sweeps wider
 * and ranks the candidates, and GetClosestBestRay falls back to the best-ranked of the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static lorriRo.Utilities;

namespace lorriRo
{
	public partial class RealPlan
	{
		public partial class PathFinding
		{
			public class UtilNodeRaySet
			{
				/// <summary>
				/// 360 / 6 gives 60 sectors of 6 degrees each.
				/// </summary>
				public UtilNodeRay[] Rays = new UtilNodeRay[360 / 6];

				/// <summary>
				/// Bit i is set once sector i has been tried, even if the attempt cached null.
				/// Failed sectors are therefore not rebuilt later, except in the stack case handled
				/// in GetRay.
				/// </summary>
				long _raysTried = 0;
				public bool FailedToFindRays;

				public Angle BaseCourse;
				public Node ParentNode;
				GeoRectangle _nearbyBounds;

				bool _isDeparture;

				PathFinding.INode _nearNode;
				Altitude _nearAlt;
				List<Shape> _minShapes;
				List<Shape> _lowShapes;
				internal List<Shape> _otherShapes;
				List<Shape>[] _nearbyObstructions;

				NodeStack _endStack;


				public Distance _maxDist;
				bool _hasHadSuccess;

				byte _lowestIndex;

				byte _lowestTerrainIndex;

				Shape _minShape;
				Altitude _minMSLAspc;

				UtilNodeRay _singleRay;

				/// <summary>
				/// Gets the ray for a given direction, creating it if it does not exist.
				/// </summary>
				public UtilNodeRay GetRay(PathFinding pf, Angle course, Distance maxDist, bool allowStacks, byte minAltIndex)
				{
					// Integer sector index: for example, 45 degrees maps to 7 and 359 maps to 59.
					int i = ((course.Degrees360 % 360) / 6);
					UtilNodeRay ray = null;

					long iBits = ((1L << i));
					bool hadA = (_raysTried & iBits) != 0;
					if (hadA)
					{
						ray = Rays[i];
						// When stacks are not allowed, a cached stack ray (null Course) is treated
						// as untried and rebuilt, and the rebuilt ray replaces it in Rays[i].
						if (!allowStacks && ray != null)
						{
							if (ray.Course.IsNull)
							{
								hadA = false;
							}
						}
					}

					if (!hadA)
					{
						_raysTried |= iBits;
						// A failed build is logged and cached as null.
						try
						{
							ray = _CreateRay(pf, course, maxDist, allowStacks, minAltIndex);
						}
						catch (Exception ex)
						{
							Log.ErrorLimited("RealPlan() - CreateRay failed: {0}, {1}, {2}", ParentNode, course, ex);
							ray = null;
						}
						Rays[i] = ray;
					}

					return ray;
				}

				/// <summary>
				/// Initializes the reused information used when calculating all of the rays.
				/// </summary>
				public void Initialize(PathFinding pf, NodeStack endStack, Altitude elev, bool isDeparture, Angle awayCourse, Distance maxDist, List<Shape> ignoredShapes, Altitude minMSLAspc, Shape minShape)
				{
					_isDeparture = isDeparture;
					_endStack = endStack;
					_maxDist = maxDist;
					// This reduced copy is the distance that GetClosestBestRays passes on, in
					// place of the maxDist argument it receives itself.
					_maxDist.Feet -= 1200; // Allow for minimum.

					_minMSLAspc = minMSLAspc;
					_minShape = minShape;

					this.BaseCourse = awayCourse;
					_lowestIndex = 0;
					// The deeper of the local-terrain and hydro indexes, which is passed on to
					// _FindPathToUnderShelf as the lowest terrain index.
					_lowestTerrainIndex = Math.Max(_endStack.LowestLocalTerrainIndex, _endStack.LowestHydroIndex);

					// Finds the lowest occupied slot. If every slot is empty, the index settles on
					// the top slot, StackSize - 1.
					while (_endStack.GetNode(_lowestIndex) == null)
					{
						_lowestIndex++;
						if (_lowestIndex >= _endStack.StackSize)
						{
							_lowestIndex--;
							break;
						}
					}


					this.ParentNode = _endStack.GetNode(_lowestIndex);

					this.ParentNode.UtilNodes = this;

					// After this the stack keeps only ParentNode, and higher altitudes are reached
					// through this set's rays.
					for (int i = _lowestIndex + 1; i < _endStack.StackSize; i++)
					{
						_endStack.SetNode(i, null);
					}

					List<Shape> encShapes = _endStack.EncapsulatingShapes;
					int capacity = encShapes == null ? 0 : encShapes.Count;

					this._minShapes = new List<Shape>(capacity);
					this._lowShapes = new List<Shape>(capacity);

					this._nearbyBounds = new GeoRectangle(_endStack.Location, _endStack.Location);

					if (_endStack.EncapsulatingShapes != null)
					{

						foreach (Shape shape in _endStack.EncapsulatingShapes)
						{
							foreach (Shape nearShape in shape.GetSourceObstructions())
							{
								// A shape equivalent to _minShape is left out. An ignorable shape
								// whose minimum MSL at elev is at least _minMSLAspc goes into
								// _minShapes. Every other shape, including all shapes when
								// _minShape is null, goes into _lowShapes.
								if (_minShape != null)
								{
									// See if it matches minimum shape. Must do this first so if it isn't the min shape it is kept elsewhere.
									if (pf._AreEquiv(nearShape, _minShape))
									{
										// Just ignore it. We will handle it specifically in _FindPathToUnderShelf.
										continue; 
									}

									// Otherwise see if it is lower MSL/AGL than min spacing before preventing it from descending.


									if (nearShape.CanBeIgnored)
									{
										Altitude alt = nearShape.GetMinMSL(elev);
										if (alt.IsValid && alt >= _minMSLAspc)
										{
											pf._AddUniqueShape(nearShape, _minShapes);
											continue;
										}
									}
								}

								pf._AddUniqueShape(nearShape, _lowShapes);
							}
						}
					}

					_nearNode = this.ParentNode;
					_nearAlt = s_elev0.GetElevation(ParentNode.Location);

					// Ramp length per foot of altitude change, using climb for departure and
					// descent for arrival.
					double ratio = isDeparture ? pf.RP.RampFtPerClimbFt : pf.RP.RampFtPerDescentFt;


					// Altitude two indices above the lowest slot, clamped to the top index,
					// measured above elev.
					int altIndex = Math.Min(_lowestIndex + 2, pf._altitudes.Length - 1);
					Altitude nearAlt = pf._altitudes[altIndex] - elev;

					pf._ExtendBoundsForRamp(nearAlt, new GeoRectangle(_endStack.Location, _endStack.Location), ratio, ref _nearbyBounds);


					if (!_endStack.EncapsulationArea.IsZeroSize())
					{
						_nearbyBounds.ExtendIfNeeded(_endStack.EncapsulationArea);
					}

					Altitude endElev = s_elev0.GetElevation(_endStack.Location);
					// The top altitude above the end stack's ground, plus 1000 ft, extends a 3000
					// ft box around the end stack.
					Altitude endAlt = pf._altitudes[pf._altitudes.Length - 1] - endElev;

					endAlt.Feet += 1000;

					GeoRectangle endBounds;
					endBounds = new GeoRectangle(_endStack.Location, Distance.FromFeet(3000));
					pf._ExtendBoundsForRamp(endAlt, endBounds, ratio, ref endBounds);

					_nearbyBounds.ExtendIfNeeded(endBounds);

					if (pf.ComplexityLevel > 0)
					{
						Altitude clAlt = Altitude.FromFeet(3000);
						pf._ExtendBoundsForRamp(clAlt, _nearbyBounds, ratio, ref _nearbyBounds);
					}


					_otherShapes = pf._FindNearbyShapes(_nearbyBounds, _endStack.Location, elev, pf._altitudes[0]);

					Altitude maxAlt = pf._altitudes[pf._altitudes.Length - 1];
					// Adds to _minShapes, with no duplicates, each nearby shape whose minimum MSL
					// is above zero and below the top altitude. This runs before the ignored
					// shapes are removed, so it also sees them.
					foreach (Shape shape in _otherShapes)
					{
						if (shape.GetMinMSL(Altitude.Zero) >= maxAlt)
						{
							continue;
						}

						if (shape.GetMinMSL(Altitude.Zero).Feet <= 0)
						{
							// It is AGL.  Not sure if we need to check this here.
							continue;
						}

						{
							bool isEquiv = false;
							foreach (Shape min in _minShapes)
							{
								if (min.IsEquivalentTo(shape))
								{
									isEquiv = true;
									break;
								}
							}
							if (!isEquiv)
							{
								_minShapes.Add(shape);
							}
						}

					}

					// Remove ignored shapes.
					foreach (Shape shape in ignoredShapes)
					{
						// Removes at most one equivalent shape for each ignored shape.
						for (int i = _otherShapes.Count - 1; i >= 0; i--)
						{
							Shape s2 = _otherShapes[i];
							if (shape.IsEquivalentTo(s2))
							{
								_otherShapes.RemoveAt(i);
								break;
							}
						}
					}


					// One entry per altitude index. An entry stays null, not empty, when no
					// obstruction at that index intersects the nearby bounds.
					_nearbyObstructions = new List<Shape>[pf._altitudes.Length];

					for (int i = 0; i < _nearbyObstructions.Length; i++)
					{
						List<Shape> shapes = pf.ObstructionDataSet[i].Obstructions;

						List<Shape> nearbyShapes = null;

						foreach (Shape shape in shapes)
						{
							if (_nearbyBounds.Intersects(shape.Bounds))
							{
								if (nearbyShapes == null)
								{
									nearbyShapes = new List<Shape>();
								}
								nearbyShapes.Add(shape);
							}
						}

						_nearbyObstructions[i] = nearbyShapes;
					}
				}

				/// <summary>
				/// Attaches ParentNode to the new ray: departure rays go through SetAsDeparture,
				/// and arrival rays set ParentNode on each UtilNode2. When the ray starts above
				/// index 0 and the parent stack has a hydro index, the ray's nodes get the
				/// IgnoreOnlyUtilNodes mode, and for arrival the first node gets IgnoreAll. Analyze
				/// then runs on the finished ray.
				/// </summary>
				private UtilNodeRay _CreateRay(PathFinding pf, Angle course, Distance maxDist, bool allowStacks, byte minAltIndex)
				{

					UtilNodeRay node = __CreateRay(pf, course, maxDist, allowStacks, minAltIndex);
					if (node != null)
					{
						if (_isDeparture)
						{
							node.SetAsDeparture(ParentNode);
						}
						else
						{
							foreach (INode n in node.GetAllNodes())
							{
								UtilNode2 node2 = n as UtilNode2;
								if (node2 != null)
								{
									node2.ParentNode = this.ParentNode;
								}
							}
						}

						if (node.LowestAltIndex > 0 && this.ParentNode.Stack.LowestHydroIndex > 0)
						{
							foreach (UtilNode2 n in node)
							{
								n.NextIgnoreMode = PathFinding.IgnoreNextCollisionMode.IgnoreOnlyUtilNodes;
							}

							if (!_isDeparture)
							{
								node[0].NextIgnoreMode = PathFinding.IgnoreNextCollisionMode.IgnoreAll;
							}
						}


						node.Analyze(pf);

					}

					return node;
				}

				/// <summary>
				/// Builds once and reuses a vertical ray at the end stack's location, with one node
				/// per altitude index from _lowestIndex to the top. Its null Course makes CalcRank
				/// score it 1.
				/// </summary>
				private UtilNodeRay _CreateSingleStackRay()
				{
					if (_singleRay == null)
					{
						Coordinate loc = _endStack.Location;
						Altitude[] altList = _endStack.Row.Set.Altitudes;
						UtilNodeRay ray = new UtilNodeRay(altList.Length - _lowestIndex, Angle.Null, _isDeparture);
						{
							ray.IsSimpleStack = true;
							ray.LowestAltIndex = _lowestIndex;
							for (byte i = _lowestIndex; i < altList.Length; i++)
							{
								Altitude alt = altList[i];
								UtilNode2 n = new UtilNode2(loc, i, alt, 0xFF, 0xFF, Angle.Null, null);
								n.ParentNode = this.ParentNode;
								ray.Add(n);
							}
						}
						_singleRay = ray;
					}
					return _singleRay;
				}

				private UtilNodeRay __CreateRay(PathFinding pf, Angle course, Distance maxDist, bool allowStacks, byte minAltIndex)
				{
					// An arrival with no minimum shape and stacks allowed always gets the shared
					// stack ray, whatever the course.
					if (!_isDeparture && _minShape == null && allowStacks)
					{
						return _CreateSingleStackRay();
					}

					List<UtilNode2> listOfNodes = null;

					byte nextAltIndex = _lowestIndex;

					// Copies are passed, so whatever the path search does to these lists stays
					// within this ray.
					List<Shape> minShapesThisRow = new List<Shape>(_minShapes);
					List<Shape> lowShapesThisRow = new List<Shape>(_lowShapes);

					bool isLanding = _isDeparture ? pf.IsStartLanding : pf.IsEndLanding;

					pf._FindPathToUnderShelf(ParentNode.Location, _isDeparture, isLanding, _nearNode, _nearAlt, course, _lowestTerrainIndex, _minShape, _minShape, _minMSLAspc, minShapesThisRow, lowShapesThisRow, _otherShapes, _nearbyObstructions, ref listOfNodes, ref nextAltIndex, maxDist);

					if (listOfNodes != null)
					{
						bool isGood = false;
						foreach (UtilNode2 n in listOfNodes)
						{
							// The node list counts if any node is above its shelf, or, when a
							// minimum shape exists, sits at or above minAltIndex.
							if (!n.IsBelowShelf || n.Altitude > n.ShelfAltitude || ((_minShape != null) && (n.AltitudeIndex >= minAltIndex)))
							{
								// If it is below the shelf, then it must be lower than the height of the NFZ/PUA, under an airway (LowestLocalTerrainIndex).
								isGood = true;
							}
						}

						if (isGood)
						{
							_hasHadSuccess = true;
							List<Coordinate> listDbg = null;
							if (Visualizer.s_StaySlow)
							{
								listDbg = new List<Coordinate>();
							}

							// Walks the AA_NextNode chain from the ray's start: the first node for
							// departure, the last for arrival. Reachable nodes below _lowestIndex
							// are marked unreachable and have their max next/prev altitude indices
							// raised to _lowestIndex. The walk ends with lowest set to the last
							// UtilNode2 in the chain.
							UtilNode2 best = _isDeparture ? listOfNodes[0] : listOfNodes[listOfNodes.Count - 1];

							UtilNode2 lowest = null;
							while (best != null)
							{

								if (best.AltitudeIndex < _lowestIndex &&
									best.CanBeReachedFromNodeGraph)
								{
									best.CanBeReachedFromNodeGraph = false;
									if (best.MaxNextAltitudeIndex < _lowestIndex)
									{
										best.MaxNextAltitudeIndex = _lowestIndex;
									}
									if (best.MaxPrevAltitudeIndex < _lowestIndex)
									{
										best.MaxPrevAltitudeIndex = _lowestIndex;
									}
								}
								lowest = best;

								if (Visualizer.s_StaySlow)
								{
									listDbg.Add(best.Location);
								}

								best = best.AA_NextNode as UtilNode2;
							}

							// Add another node if there is a good vertical space between the last node and the existing node.
							// We put it between the last node and an area between us and the deepest node (hydro/terrain ignoring airways).

							Altitude[] altitudes = _endStack.Row.Set.Altitudes;
							Altitude alt = altitudes[_lowestIndex];
							if (lowest != null)
							{
								if (lowest.Altitude > alt)
								{
									// Moves up to the highest altitude index that is still below
									// lowest's altitude, starting from _lowestIndex.
									int lowestAltiudeIndex = _lowestIndex;

									while (true)
									{
										int tmp = lowestAltiudeIndex + 1;
										if (tmp >= altitudes.Length || altitudes[tmp] >= lowest.Altitude)
										{
											break;
										}
										lowestAltiudeIndex = tmp;
										alt = altitudes[lowestAltiudeIndex];
									}

									Altitude hydroTerrainIndex = s_elev3.GetElevation(ParentNode.Location);

									// Steps down one index at a time, stopping below nextAltIndex
									// or at _lowestIndex. Each step places a node part of the way
									// from lowest toward the parent and links it into the chain in
									// front of lowest's old next node. For example, lowest at 5000
									// ft, step altitude 4000 ft and ground 1000 ft give ratio
									// 1000/4000 = 0.25. The ratio is capped at 0.7, and no node is
									// added when it is 0.1 or less.
									while (lowest != null && lowest.Altitude >= alt)
									{
										if (lowestAltiudeIndex < nextAltIndex)
										{
											break;
										}

										Altitude diff = lowest.Altitude - alt;

										if (diff.Feet <= 0)
											break;

										Altitude localDiff = lowest.Altitude - hydroTerrainIndex;
										double ratio = diff.Feet / (double)localDiff.Feet;
										if (ratio > 0.7)
										{
											ratio = 0.7;
										}

										if (ratio > 0.1)
										{
											Coordinate newLoc = Coordinate.Lerp(lowest.Location, ParentNode.Location, ratio);

											INode oldNext = lowest.AA_NextNode;
											UtilNode2 newNode = new UtilNode2(newLoc, (byte)lowestAltiudeIndex, alt, (byte)lowestAltiudeIndex, (byte)lowestAltiudeIndex, course, oldNext);
											lowest.AA_NextNode = newNode;
											listOfNodes.Insert(0, newNode);
											lowest = newNode;
										}

										if (lowestAltiudeIndex <= _lowestIndex)
										{
											break;
										}

										lowestAltiudeIndex--;
										alt = altitudes[lowestAltiudeIndex];
									}
								}
							}


							UtilNodeRay ray = new UtilNodeRay(listOfNodes.Count, course, _isDeparture);
							// Runs backward so that RemoveAt does not shift the indexes still to
							// be visited. A reachable node inside the nearby bounds whose ground
							// is higher than its altitude minus MinAGL is marked unreachable and
							// dropped.
							for (int n = listOfNodes.Count - 1; n >= 0; n--)
							{
								UtilNode2 node2 = listOfNodes[n];

								if (_nearbyBounds.ContainsCoord(node2.Location) && node2.CanBeReachedFromNodeGraph)
								{
									// If it is red/yellow by the end, we need to cancel it.
									Altitude elev2 = s_elev0.GetElevation(node2.Location);
									Altitude minAGL = pf.MinAGL;
									Altitude normAlt = node2.Altitude - minAGL;
									if (elev2 > normAlt)
									{
										node2.CanBeReachedFromNodeGraph = false;
										listOfNodes.RemoveAt(n);
									}
								}
							}

							ray.AddRange(listOfNodes);


							// This is the index left by _FindPathToUnderShelf through the ref
							// argument.
							ray.LowestAltIndex = nextAltIndex;


							if (ray.Count <= 0)
								return null;

							return ray;
						}
					}

					return null;
				}

				/// <summary>
				/// Searches with complexity level 0. When no best ray is found, it returns the
				/// first of the other rays, which is the lowest ranked when more than one was
				/// sorted.
				/// </summary>
				public UtilNodeRay GetClosestBestRay(PathFinding pf, Angle baseCourse, Distance maxDist, bool allowStacks, byte bestAltIndex)
				{
					List<UtilNodeRay> otherRays;
					UtilNodeRay ret = GetClosestBestRays(pf, baseCourse, maxDist, allowStacks, 0, bestAltIndex, out otherRays);

					if (ret != null)
					{
						return ret;
					}

					// There is no way to get there using a best ray. Maybe it was under a shelf.  Use a non-good ray.
					if (otherRays != null)
					{
						return otherRays[0];
					}

					return null;
				}

				/// <summary>
				/// Sorts by Rank in ascending order only. The stored altitude index and course are
				/// not used in the comparison.
				/// </summary>
				internal class _CompareRays: IComparer<UtilNodeRay>
				{
					public byte BestAltitudeIndex;
					public Angle BestCourse;

					public _CompareRays(byte bestAltIndex, Angle bestCourse)
					{
						this.BestAltitudeIndex = bestAltIndex;
						this.BestCourse = bestCourse;
					}

					public int Compare(UtilNodeRay x, UtilNodeRay y)
					{
						return x.Rank.CompareTo(y.Rank);
					}
				}

				/// <summary>
				/// Sweeps outward from baseCourse. course is added to cumulatively, so the tried
				/// offsets go 0, -6, +6, -12, +12 and so on, with the step widening to 12 and then
				/// 20 once rays are found. GetClosestRay can return the same ray for nearby
				/// courses, which is why rays already seen are skipped. A stack ray (when stacks
				/// are allowed), or a good ray at complexity 0, is returned at once with otherRays
				/// null.
				/// </summary>
				public UtilNodeRay GetClosestBestRays(PathFinding pf, Angle baseCourse, Distance maxDist, bool allowStacks, int complexityLevel, byte bestAltIndex, out List<UtilNodeRay> otherRays)
				{
					// Loops through and gives spots of possible next spot.
					int dir = 0;
					int degreesPerRay = 6;
					Angle course = baseCourse;
					List<UtilNodeRay> rays = new List<UtilNodeRay>();

					int visistedCount = 0;

					bool isFullyHydro = ParentNode.Stack.LowestHydroIndex > 0;

					bool hadBestRay = false;
					UtilNodeRay ret = null;
					UtilNodeRay goodRay = null;
					byte goodRayAltIndex = 0;

					// Starts the rank limits very high so that the first ray always qualifies.
					// Afterwards a candidate must rank within twice the best rank so far.
					float lowestRank = (1000f * 1000 * 1000 * 1000);
					float allowedRank = 2 * lowestRank;

					while (true)
					{
						course.AddDegrees(dir);

						UtilNodeRay ray = this.GetClosestRay(pf, course, _maxDist, allowStacks, bestAltIndex);
						if (ray != null &&
							!rays.Contains(ray) &&
							ray != goodRay)
						{
							ray.CalcRank(this.ParentNode.Location, baseCourse, bestAltIndex);

							if (ray != null)
							{
								if ((allowStacks && ray.Course.IsNull) ||
									(ray.IsGoodRay && complexityLevel == 0))
								{
									otherRays = null;
									return ray;
								}
							}


							if (ray.Rank <= allowedRank)
							{
								UtilNode2 rayHighestNode = ray.GetHighestNode();

								if (rayHighestNode.AltitudeIndex >= ray.LowestAltIndex)
								{
									hadBestRay |= ray.IsGoodRay;

									bool isBest = false;
									// A ray becomes the best if it ranks lower, or if it reaches
									// at least as high as the current best while the best is still
									// below bestAltIndex.
									if (ray.Rank < lowestRank || (rayHighestNode.AltitudeIndex > goodRayAltIndex && goodRayAltIndex < bestAltIndex))
									{
										isBest = true;
									}
									else
									{
										if (rayHighestNode.AltitudeIndex >= goodRayAltIndex && goodRayAltIndex < bestAltIndex)
										{
											isBest = true;
										}
									}
									if (isBest)
									{
										lowestRank = ray.Rank;
										allowedRank = 2 * ray.Rank;
										goodRayAltIndex = rayHighestNode.AltitudeIndex;
										goodRay = ray;
										hadBestRay |= ray.IsGoodRay;
									}
									rays.Add(ray);
								}
							}
						}

						int dirDelta = (dir < 0 ? -1 : 1);
						dir += (dirDelta * degreesPerRay);
						dir = -dir;
						if (Math.Abs(dir) >= 360)
						{
							break;
						}
						visistedCount++;

						// The sweep keeps going until it has a good ray or a rank below 1.5. At
						// complexity 0 it then stops on a stack ray or a ray within 15 degrees of
						// baseCourse. After three kept rays it stops unless the parent stack has a
						// hydro index.
						if (!hadBestRay)
						{
							if (rays.Count <= 0)
							{
								continue;
							}
						}

						if (!hadBestRay)
						{
							if (!(lowestRank < 1.5))
							{
								continue;
							}
						}

						if (pf.ComplexityLevel == 0)
						{
							if (goodRay.Course.IsNull)
							{
								break;
							}
							if (goodRay.Course.CalcDegreeDiffAbs(baseCourse) <= 15)
							{
								break;
							}

						}
						if (rays.Count >= 1)
						{
							degreesPerRay = 12;
							if (rays.Count >= 3)
							{
								degreesPerRay = 20;
								if (!isFullyHydro)
								{
									break;
								}
							}
						}
					}


					if (rays.Count > 1)
					{
						_CompareRays comp = new _CompareRays(bestAltIndex, baseCourse);
						rays.Sort(comp);
					}

					// The chosen ray is removed so that otherRays holds only the alternatives, in
					// ascending rank order when there are several.
					rays.Remove(goodRay);
					otherRays = rays.Count == 0 ? null : rays;
					ret = goodRay;

					return ret;
				}

				/// <summary>
				/// Tries offsets 0, +3, -3, +6, -6 and so on up to ±180 degrees, and returns the
				/// first non-null ray. Since GetRay caches per 6-degree sector, neighbouring
				/// offsets often hit the same cached entry, including cached nulls.
				/// </summary>
				public UtilNodeRay GetClosestRay(PathFinding pf, Angle baseCourse, Distance maxDist, bool allowStacks, byte minAltIndex)
				{
					// Loops through and gives spots of possible next spot.
					int dir = 0;
					while (true)
					{
						Angle course = baseCourse;
						course.AddDegrees(dir);
						UtilNodeRay ray = this.GetRay(pf, course, maxDist, allowStacks, minAltIndex);
						if (ray != null)
						{
							PathFinding.UtilNode2 end = ray[ray.Count - 1];
							if (this._isDeparture)
							{
								// For departure the end is the last UtilNode2 along the
								// AA_NextNode chain, not just the last list entry.
								while (end.AA_NextNode != null && end.AA_NextNode is PathFinding.UtilNode2)
								{
									end = end.AA_NextNode as PathFinding.UtilNode2;
								}
							}

							NodeSet allSets = pf.AllNodes;

							if (!allSets.IsInBounds(end.Location))
							{
								// An end point outside the node set enlarges the first bounds
								// entry for departure, or the last for arrival, by a 5 NM box
								// around it, and the enlarged rectangle is stored back into the
								// list.
								GeoRectangle bounds = new GeoRectangle(end.Location, Distance.FromNauticalMiles(5));

								int boundsIndex = ray.IsDeparture ? 0 : allSets.BoundsList.Count - 1;
								GeoRectangle oldBounds = allSets.BoundsList[boundsIndex];
								oldBounds.ExtendIfNeeded(bounds);
								allSets.BoundsList[boundsIndex] = oldBounds;
							}

							return ray;
						}

						dir = -dir;
						if (dir >= 0)
						{
							dir += 3;
							if (dir > 180)
							{
								break;
							}
						}
					}

					Log.WarnLimited("UtilNode.GetClosestRay() - found nothing: {0}", baseCourse);
					// Marks the set so that callers can see that a full sweep found no ray.
					this.FailedToFindRays = true;
					return null;
				}

				public bool HasAnyRays()
				{
					foreach (UtilNodeRay ray in Rays)
					{
						if (ray != null)
						{
							return true;
						}
					}
					return false;
				}

				/// <summary>
				/// Yields only the cached non-null rays. This neither builds missing sectors nor
				/// includes cached failures.
				/// </summary>
				public IEnumerable<UtilNodeRay> GetExistingRays()
				{
					foreach (UtilNodeRay ray in Rays)
					{
						if (ray != null)
						{
							yield return ray;
						}
					}
				}

			}
		}
	}
}
