/*
 * Holds the utility nodes laid along one course from a ray set's parent node, together with
 * ramp-ratio data for each altitude index. A ray with a null Course is a vertical stack at the
 * parent's location. CalcRank stores a score in Rank, where lower is better, and the ray set uses
 * that score to choose and sort rays.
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
			public partial class UtilNodeRay: List<UtilNode2>
			{
				public Angle Course { get; set; }

				public bool IsSimpleStack;
				public byte LowestAltIndex { get; set; }

				public bool IsDeparture { get; private set; }

				public bool HasSkippedAltitude;
				public bool IsFullRay;
				public float WorstRampRatio;
				public RampRatioPair[] WorstRampRatios;

				public bool IsOverTopParent
				{
					get
					{
						return this.Course.IsNull;
					}
				}

				/// <summary>
				/// A ray is good only when it is full and its single worst ramp ratio is exactly 1.
				/// </summary>
				public bool IsGoodRay
				{
					get
					{
						return IsFullRay && this.WorstRampRatio == 1;
					}
				}

				/// <summary>
				/// With no per-altitude table it returns RampRatioPair.One. An index past the end
				/// of the table is clamped to the last entry.
				/// </summary>
				public RampRatioPair GetWorstRampRatio(int altIndex)
				{
					if (this.WorstRampRatios == null)
					{
						return RampRatioPair.One;
					}

					if (altIndex >= this.WorstRampRatios.Length)
					{
						altIndex = this.WorstRampRatios.Length - 1;
					}

					return this.WorstRampRatios[altIndex];
				}

				public override string ToString()
				{
					return "Ray[" + Count.ToString() + ", " + IsDeparture.ToString() + ", " + LowestAltIndex.ToString() + ", " + Course.ToString() + "]";
				}

				public float Rank = 1f;

				public UtilNodeRay(int capacity, Angle course, bool isDeparture)
					: base(capacity)
				{
					this.Course = course;
					this.IsDeparture = isDeparture;
				}

				public float CalcRank(Coordinate parentLoc, Angle bestCourse, int bestAltIndex)
				{
					this.Rank = this._CalcRank(parentLoc, bestCourse, bestAltIndex);
					return this.Rank;
				}

				/// <summary>
				/// Ranks the ray: a stack ray scores 1, and a ray that cannot reach down to
				/// bestAltIndex scores 999999. The score comes from the ramp ratios at bestAltIndex
				/// and can then be raised for a course far from bestCourse.
				/// </summary>
				private float _CalcRank(Coordinate parentLoc, Angle bestCourse, int bestAltIndex)
				{
					if (Course.IsNull)
					{
						return 1f;
					}

					if (bestAltIndex < this.LowestAltIndex)
					{
						return 999999f;
					}

					// Arrival rays are reversed so the walk below runs in the same direction as
					// for departure rays.
					List<INode> routeList = new List<INode>(this.GetAllNodes());
					if (!IsDeparture)
					{
						routeList.Reverse();
					}

					PathFinding.UtilNode2 highestNode = routeList[0] as PathFinding.UtilNode2;
					// Finds the last node at or below bestAltIndex that is a UtilNode2 without a
					// custom altitude. The starting value, routeList[0], is kept only if no later
					// node qualifies.
					foreach (INode n in routeList)
					{
						if (n.AltitudeIndex > bestAltIndex)
						{
							break;
						}

						if (n is PathFinding.UtilNode2)
						{
							if (!((UtilNode2)n).IsCustomAltitude)
							{
								highestNode = n as PathFinding.UtilNode2;
							}
						}
					}

					if (highestNode == null)
					{
						return 999999f;
					}

					RampRatioPair worst = GetWorstRampRatio(bestAltIndex);
					float baseRank = worst.RampRatio;
					float worstRank = worst.WorstRatio;

					// A ray whose highest usable node stays below the wanted altitude gets a large
					// base score of 88888, which the branch below then uses unchanged.
					if (highestNode.AltitudeIndex < bestAltIndex)
					{
						baseRank = 88888f;
					}

					double rankPow;
					if (worstRank <= 1 || highestNode.AltitudeIndex < bestAltIndex)
					{
						rankPow = baseRank;
					}
					else
					{
						// Averages the RampRatio over indices LowestAltIndex..bestAltIndex and
						// combines it with the worst ratio. For example, worst 2 and average 1.5
						// give 2^1.5 × 1.5^1.5 ≈ 2.83 × 1.84 ≈ 5.2.
						float avgRatio = 0f;
						for (int i = this.LowestAltIndex; i <= bestAltIndex; i++)
						{
							avgRatio += GetWorstRampRatio(i).RampRatio;
						}
						avgRatio /= 1 + bestAltIndex - this.LowestAltIndex;

						// Note: Some 16 and 17 ranked rays are not as good as 8 ranked rays which impacts the
						// # of fuel stops.

						double worstRatioPow = Math.Pow(worstRank, 1.5);
						double ratioPow = Math.Pow(avgRatio, 1.5);
						rankPow = worstRatioPow * ratioPow;
					}

					if (bestCourse.IsNull)
						return (float)rankPow;

					// A course more than about 21.6 degrees off (cos ≤ 0.93) is scaled by 1 +
					// (distance ft / 18000) × (1 − cos). For example, 90 degrees off with the node
					// 9000 ft away gives a factor of 1.5.
					Angle diff = this.Course - bestCourse;
					double diffCos = diff.CosOf();
					if (diffCos <= 0.93)// Approx 20 degrees.
					{
						const double onlyOverThisMuchDist = 18000;
						Distance dist = parentLoc.FindDistance(highestNode.Location);
						double onlyScale = dist.Feet / onlyOverThisMuchDist;
						double diffCosPow = 1 - diffCos;
						double cosScale = onlyScale * diffCosPow;
						double finalMult = 1 + cosScale;

						rankPow *= finalMult;
					}

					return (float)rankPow;
				}
			}
		}
	}
}
