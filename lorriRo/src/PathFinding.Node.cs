/*
 * Produces the successor candidates for a path-finding node. It walks forward through the rows of
 * pf.AllNodes inside a lateral window that widens with each row. Any candidate that carries a
 * UtilNodes ray set is replaced by the utility nodes of the ray that best points at this node,
 * keeping only those reachable from the node graph. The fuel-stop variant adds the first stack of
 * the last row of this node's own set. CompareTo orders nodes by HrsAhead, largest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace lorriRo
{
	public partial class RealPlan
	{
		public partial class PathFinding
		{
			/// <summary>
			/// Represents a single Lat/Lon/Alt coordinate in space.
			/// </summary>
			public partial class Node : BaseNode
			{
				/// <summary>
				/// Yields successors over the full altitude range with no altitude widening, then
				/// every node of stack 0 in the last row of this node's own set (Stack.Row.Set),
				/// which is read separately from pf.AllNodes.
				/// </summary>
				public IEnumerable<INode> GetNextNodesForFuelNode(PathFinding pf)
				{
					// It needs to be able to consider going to the left or right of hotels, etc. so this causes that.
					// It gets more performant results and fewer fuel stops.
					foreach (INode node in this.GetNextNodes(pf, 0, pf.AllNodes.Altitudes.Length-1, altDeviation:0))
					{
						yield return node;
					}

					NodeSet allNodes = this.Stack.Row.Set;
					foreach (Node node in allNodes.Rows[allNodes.MaxRowIndex].NodeStacks[0].Nodes)
					{
						yield return node;
					}
				}

				/// <summary>
				/// Expands each node of the given stack: a node with a UtilNodes ray set is
				/// replaced by its reachable utility nodes, and any other node is yielded as is.
				/// </summary>
				IEnumerable<INode> _GetPerimeterNodes(PathFinding pf, NodeStack stack)
				{
					foreach (Node node in stack.Nodes)
					{
						if (node.UtilNodes != null)
						{
							foreach (INode utilNode in this._GetNextUtilNodes(pf, node))
							{
								yield return utilNode;
							}
						}
						else
						{
							yield return node;
						}
					}
				}

				/// <summary>
				/// Each loop pass reads one row, starting at the next row, and widens the window
				/// around CenterOffset by another 1024 units per side plus sideOffset. For example,
				/// with SideDeviationRatio 0.5, sideOffset is 512, so the first row spans ±1536
				/// units and the second ±2560. nodeCount adds up across rows, so the search can
				/// stop as soon as two nodes have been found from the second row on.
				/// </summary>
				public IEnumerable<INode> GetNextNodes(PathFinding pf, int minAltIndex, int maxAltIndex, int altDeviation)
				{
					NodeSet ns = pf.AllNodes;

					if (RowIndex < ns.MaxRowIndex)
					{
						// Scaled by 1024, the same unit step that nodeOffset adds per row.
						int sideOffset = (int)(SideDeviationRatio * 1024);

						int nextRowIndex = this.RowIndex + 1;
						// This bounds the loop to one pass per remaining row. The side-node jump
						// below can make the loop end sooner.
						int maxI = ns.MaxRowIndex - nextRowIndex; // Number of iterations.
						int nodeCount = 0;
						int nodeOffset = 0;
						for (int i = 0; i <= maxI; i++)
						{
							nodeOffset += 1024;
							IntegerFloats.Scalar10 leftOffset = new IntegerFloats.Scalar10(this.CenterOffset._Units - nodeOffset - sideOffset);
							IntegerFloats.Scalar10 rightOffset = new IntegerFloats.Scalar10(this.CenterOffset._Units + nodeOffset + sideOffset);

							NodeRow row = ns.Rows[nextRowIndex];
							bool isFinalRow = row.RowIndex == ns.MaxRowIndex;
							if (nextRowIndex == ns.MaxRowIndex)
							{
								// The final row ignores the lateral window and the lower altitude
								// limit, taking the fixed -999..999 range from altitude index 0.
								leftOffset = new IntegerFloats.Scalar10 { Value = -999 };
								rightOffset = new IntegerFloats.Scalar10 { Value = 999 };
								minAltIndex = 0;
							}
							foreach (Node node in row.GetNodes(leftOffset, rightOffset, minAltIndex, maxAltIndex))
							{
								nodeCount++;
								if (node.UtilNodes != null)
								{
									foreach (INode utilNode in this._GetNextUtilNodes(pf, node))
									{
										yield return utilNode;
									}
								}
								else
								{
									yield return node;
								}
							}

							// Stops on the final row, or from the second pass on once two or more
							// nodes have been collected. A side node is the exception: it jumps
							// ahead instead of stopping.
							if (isFinalRow || (i >= 1 && nodeCount >= 2))
							{
								if (IsSideNode && !isFinalRow)
								{
									// After the first row, some nodes can skip rows.
									nextRowIndex = ns.MaxRowIndex-1;
								}
								else
								{
									break;
								}
							}
							// After a side-node jump this increment lands exactly on MaxRowIndex,
							// so the next pass reads the final row.
							nextRowIndex++;

							// Each further row widens the altitude band by altDeviation on both
							// ends, clamped to the valid index range 0..Altitudes.Length-1.
							if (altDeviation > 0)
							{
								minAltIndex = Math.Max(0, minAltIndex - altDeviation);
								maxAltIndex = Math.Min(ns.Altitudes.Length - 1, maxAltIndex + altDeviation);
							}
						}
					}
				}

				/// <summary>
				/// Drops the utility nodes that are flagged as not reachable from the node graph.
				/// </summary>
				private IEnumerable<UtilNode2> _GetNextUtilNodes(PathFinding pf, Node nextNode)
				{
					foreach (UtilNode2 n in this.__GetNextUtilNodes(pf, nextNode))
					{
						if (n.CanBeReachedFromNodeGraph)
							yield return n;
					}
				}

				/// <summary>
				/// Picks from nextNode's ray set the ray closest to the course between the two
				/// nodes, aiming for this node's altitude index. When nextNode is in the final row
				/// and directly follows this node, nextNode's stack has a hydro index, and this
				/// node's stack is the first or last in its row, three more rays are taken at 90,
				/// 180 and 270 degrees from that course.
				/// </summary>
				private IEnumerable<UtilNode2> __GetNextUtilNodes(PathFinding pf, Node nextNode)
				{
					if (nextNode.UtilNodes != null)
					{
						Angle nextCourse = Utilities.Geo.FindCourse(nextNode.Location, this.Location);

						UtilNodeRay bestRay = nextNode.UtilNodes.GetClosestBestRay(pf, nextCourse, nextNode.UtilNodes._maxDist, true, this.AltitudeIndex);
						if (bestRay != null)
						{
							foreach (UtilNode2 n in bestRay)
							{
								yield return n;
							}
						}

						if (nextNode.Stack.Row.IsFinalRow && this.RowIndex == nextNode.RowIndex - 1)
						{
							if (nextNode.Stack.LowestHydroIndex > 0)
							{
								int index = this.Stack.Row.NodeStacks.IndexOf(this.Stack);

								if (index == 0 || index == this.Stack.Row.NodeStacks.Count - 1)
								{
									for (int i = 0; i < 3; i++)
									{
										// AddDegrees adds to the same variable, so the three
										// passes reach 90, 180 and 270 degrees from the first
										// course.
										nextCourse.AddDegrees(90);

										bestRay = nextNode.UtilNodes.GetClosestBestRay(pf, nextCourse, nextNode.UtilNodes._maxDist, true, this.AltitudeIndex);

										if (bestRay != null)
										{
											foreach (UtilNode2 n in bestRay)
											{
												yield return n;
											}
										}
									}
								}
							}
						}
					}

				}


				/// <summary>
				/// The arguments are reversed, so a node with more HrsAhead sorts before one with
				/// less.
				/// </summary>
				public int CompareTo(Node other)
				{
					return other.HrsAhead.CompareTo(HrsAhead);
				}
			}
		}
	}
}
