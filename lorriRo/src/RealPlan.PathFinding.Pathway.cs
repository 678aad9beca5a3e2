using System;
using System.Collections.Generic;

namespace lorriRo
{
    public partial class RealPlan
    {
        public partial class PathFinding
        {
            /// <summary>
            /// A route found by the path finder, as a list of snapshots of the nodes it passes, from
            /// the start to the final node. The snapshots carry their own time, fuel and altitude, so
            /// a path can be recalculated, cloned, shifted in time and spliced without touching the
            /// node graph; ApplyToNodes writes them back.
            /// </summary>
            public partial class Pathway
            {
                /// <summary> A path never holds more nodes than this; a longer chain of previous nodes is a loop. </summary>
                private const int MaxNodes = 10000;

                /// <summary>
                /// Builds the path that ends at finalNode by following the previous nodes back to the
                /// start; an end the search never reached (no time yet) gives no path.
                /// </summary>
                public Pathway(INode finalNode)
                {
                    Nodes = new List<PathNode>();
                    for (INode node = finalNode?.HrsAhead < double.MaxValue ? finalNode : null; node != null; node = node.PreviousNode)
                    {
                        if (Nodes.Count >= MaxNodes)
                        {
                            Log.WarnLimited("Pathway - previous nodes loop, the path is cut: {0}", finalNode);
                            break;
                        }
                        Nodes.Add(new PathNode(node));
                    }
                    Nodes.Reverse();
                }

                public PathNode FirstNode
                {
                    get { return Nodes.Count > 0 ? Nodes[0] : null; }
                }

                /// <summary> Null when no path was found. </summary>
                public PathNode FinalNode
                {
                    get { return Nodes.Count > 0 ? Nodes[Nodes.Count - 1] : null; }
                }

                public INode FinalSourceNode
                {
                    get { return FinalNode?.SourceNode; }
                }

                /// <summary> The position of the node in the path, or -1. </summary>
                public int IndexOf(INode node)
                {
                    for (int i = 0; i < Nodes.Count; i++)
                    {
                        if (ReferenceEquals(Nodes[i].SourceNode, node))
                            return i;
                    }
                    return -1;
                }

                /// <summary> A copy whose nodes can be changed without changing this path. </summary>
                public Pathway Clone()
                {
                    var copy = (Pathway)MemberwiseClone();
                    copy.Nodes = new List<PathNode>(Nodes.Count);
                    foreach (var node in Nodes)
                        copy.Nodes.Add(node.Clone());
                    return copy;
                }

                /// <summary> Moves the whole path in time so that it starts at hrsAhead. </summary>
                public void Adjust(double hrsAhead)
                {
                    if (Nodes.Count == 0)
                        return;
                    double shift = hrsAhead - Nodes[0].HrsAhead;
                    foreach (var node in Nodes)
                    {
                        node.HrsAhead += shift;
                        node.Priority += shift;
                    }
                }

                /// <summary>
                /// The same nodes in the same order at the same altitudes; a null path is never
                /// equivalent.
                /// </summary>
                public bool IsEquivalentTo(Pathway other)
                {
                    if (other == null || other.Nodes.Count != Nodes.Count)
                        return false;
                    for (int i = 0; i < Nodes.Count; i++)
                    {
                        if (!ReferenceEquals(Nodes[i].SourceNode, other.Nodes[i].SourceNode) || Nodes[i].AltitudeIndex != other.Nodes[i].AltitudeIndex)
                            return false;
                    }
                    return true;
                }

                public bool IsCheaperThan(Pathway other)
                {
                    return other == null || TotalCost < other.TotalCost;
                }

                /// <summary>
                /// Writes the times, fuel, altitudes and fuel stops of the path back to its nodes, and
                /// links each node to the one before it in the path.
                /// </summary>
                public void ApplyToNodes(PathFinding pf)
                {
                    for (int i = 0; i < Nodes.Count; i++)
                    {
                        var pn = Nodes[i];
                        var node = pn.SourceNode;
                        if (i > 0 && !ReferenceEquals(node.PreviousNode, Nodes[i - 1].SourceNode))
                            node.SetPreviousNode(pf, Nodes[i - 1].SourceNode);
                        node.SetHrsAhead(pn.HrsAhead, pn.Priority);
                        node.FuelRemaining = pn.FuelRemaining;
                        node.SetAltitude(pn.Altitude, pn.AltitudeIndex);
                        node.FuelInfo = pn.FuelInfo;
                    }
                }

                /// <summary>
                /// Prices the path after its times and fuel are calculated: maintenance for the
                /// hours flown, the fuel bought at every stop, less the value of the fuel on board at
                /// the end above what was on board at the start (at the last price paid).
                /// </summary>
                public void _CalculateCosts(PathFinding pf)
                {
                    MaintCost = 0;
                    TotalCost = 0;
                    NetFuelGained = 0;
                    NetFuelValue = 0;
                    FuelPriceLastFuelStop = 0;
                    if (Nodes.Count == 0)
                        return;

                    double hours = FinalNode.HrsAhead - FirstNode.HrsAhead;
                    MaintCost = (float)(hours * Settings.Current.MaintCostCentsHr * 0.01);

                    float fuelCost = 0;
                    for (int i = 1; i < Nodes.Count; i++)
                    {
                        var info = Nodes[i].FuelInfo;
                        if (info == null || !info.IsValid)
                            continue;
                        fuelCost += info.FuelCost;
                        FuelPriceLastFuelStop = info.FuelPrice;
                    }

                    NetFuelGained = FinalNode.FuelRemaining - FirstNode.FuelRemaining;
                    NetFuelValue = NetFuelGained * FuelPriceLastFuelStop;
                    TotalCost = MaintCost + fuelCost - NetFuelValue;
                }

                /// <summary>
                /// One node of a path: the node passed, and the time, fuel and altitude with which
                /// the path passes it.
                /// </summary>
                public class PathNode
                {
                    public INode SourceNode { get; private set; }
                    public Coordinate Location { get; private set; }
                    public byte AltitudeIndex { get; private set; }
                    public Altitude Altitude { get; private set; }
                    public double HrsAhead { get; set; }
                    public double Priority { get; set; }
                    public float FuelRemaining { get; private set; }

                    /// <summary> Set where the path lands for fuel. </summary>
                    public FuelingInfo FuelInfo { get; set; }

                    public bool IsFuelStop
                    {
                        get { return FuelInfo != null; }
                    }

                    public PathNode(INode source)
                    {
                        SourceNode = source;
                        Location = source.Location;
                        AltitudeIndex = source.AltitudeIndex;
                        Altitude = source.Altitude;
                        HrsAhead = source.HrsAhead;
                        Priority = source.Priority;
                        FuelRemaining = source.FuelRemaining;
                        FuelInfo = source.FuelInfo?.Clone();
                    }

                    public PathNode Clone()
                    {
                        var copy = (PathNode)MemberwiseClone();
                        copy.FuelInfo = FuelInfo?.Clone();
                        return copy;
                    }

                    public void SetAltitude(Altitude alt, byte altIndex)
                    {
                        Altitude = alt;
                        AltitudeIndex = altIndex;
                    }

                    /// <summary>
                    /// Stores the arrival time and fuel. At a fuel stop fuelRemaining is the fuel after
                    /// the fill-up and fuelOnArrival what was left on landing; the difference is what
                    /// was bought.
                    /// </summary>
                    public void SetTimeAndFuel(double hrsAhead, double priority, float fuelRemaining, float fuelOnArrival)
                    {
                        HrsAhead = hrsAhead;
                        Priority = priority;
                        FuelRemaining = fuelRemaining;
                        if (FuelInfo != null)
                        {
                            FuelInfo.FuelRemainingBeforeFillup = fuelOnArrival;
                            FuelInfo.FuelPurchased = Math.Max(0, fuelRemaining - fuelOnArrival);
                        }
                    }

                    public override string ToString()
                    {
                        return "PathNode[" + Location + ", " + HrsAhead.ToString("0.000") + " hrs, " + FuelRemaining.ToString("0.0") + " gal, #" + AltitudeIndex + "]";
                    }
                }
            }
        }
    }
}
