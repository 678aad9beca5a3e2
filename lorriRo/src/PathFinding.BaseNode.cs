/*
 * Declares the contracts of the route search graph. INode covers a node's time ahead, altitude,
 * fuel, predecessor links and the targets it aims at; INodeTargetSet and INodeTarget hold those
 * targets. BaseNode adds helpers that walk backward along PreviousNode links. One collects a
 * bounded run of recent nodes near a target location, and two others step through chains of
 * CollisionNode predecessors. BaseNode also orders nodes by HrsAhead, largest first.
 */
using System.Diagnostics.Contracts;

namespace lorriRo {
    public partial class RealPlan {
        public partial class PathFinding {
            public enum IgnoreNextCollisionMode {
                NeverIgnore,
                IgnoreRamping,
                IgnoreAll,
                IgnoreOnlyUtilNodes,
            }

            public interface INode {
                IgnoreNextCollisionMode NextIgnoreMode { get; set; }
                byte MaxPrevAltitudeIndex { get; }
                byte MaxNextAltitudeIndex { get; }
                
                bool IgnoreNextCollisions(INode node);

                uint NodeID { get; }
                Coordinate Location { get; }
                Vec2 LocationD { get; }
                double HrsAhead { get; }
                void SetHrsAhead( double hrsAhead, double waste );
                double Priority { get; }
                double HrsWasted { get; }
                byte AltitudeIndex { get; }
                Altitude Altitude { get; }
                void SetAltitude( Altitude alt, byte altIndex );

                float FuelRemaining { get; set; }
                
                INode FindNextClearShotToTarget( PathFinding pf, INode targetNode, bool isClockwise, bool moveClockwise,
                    bool isPrevClockwise, double hrsAhead, double nextHrsAhead, bool forceNextNode,
                    INodeTarget parentTarget, out INode newStartNode );

                bool HasClearShotToTarget( Coordinate targetLoc, bool isClockwise );

                INodeTargetSet Targets { get; }
                INode PreviousNode { get; }
                void SetPreviousNode( PathFinding pf, INode prevNode );
                Node PreviousRealNode { get; }
                int PathSize { get; }
                
                String5 FuelStopCode { get; }
                bool IsFuelStop { get; }
                FuelingInfo FuelInfo { get; set; }

                Vertex ObstacleVertex { get; }

                IEnumerable<INode> GetPreviousMainNodes( Coordinate targetLoc );
                bool IsFinalNode { get; }

                void ProcessPaths( PathFinding pf, double nextHrsAhead );

                bool AddTarget( INode targetNode, bool isClockwise, bool isPrevClockwise, INodeTarget parentTarget );

                bool HasPrevTarget( INodeTarget target );

                bool IsLeaf { get; set; }
                bool IsPerimeterPathNode { get; set; }

                void Reset( bool fullReset );
                INode LoopNode { get; set; }

                List<Shape> EncapsulatingShapes { get; }

                void Dispose();
            }
            
            /// <summary>
            /// One target or several. AddTargetToSet may return a different object than the one it
            /// was called on, so callers must keep the returned set.
            /// </summary>
            public interface INodeTargetSet {
                INode GetFirstTargetNode();
                IEnumerable<INodeTarget> GetNodeTargets( INode prevNode );
                INodeTargetSet AddTargetToSet( INodeTarget target, bool isClockwise, bool isPrevClockwise );
            }
            
            public interface INodeTarget : INodeTargetSet {
                INode TargetNode { get; }
                bool IsClockwise { get; set; }
                bool IsPrevClockwise { get; set; }
                INodeTarget ParentTarget { get; }    // or null
                IEnumerable<INodeTarget> GetTargetChain();
            }
            
            public abstract partial class BaseNode : INode, IComparable<INode> {
                /// <summary>
                /// Both start at 0xFF, the largest byte value.
                /// </summary>
                protected byte _maxPrevAltIndex = 0xFF;
                protected byte _maxNextAltIndex = 0xFF;

                private static List<INode> s_PrevMainNodes = new();

                /// <summary>
                /// Lazily yields up to 12 predecessors, nearest first, without yielding the node
                /// itself.
                /// </summary>
                private IEnumerable<INode> _GetPreviousMainNodes( Coordinate targetLoc ) {
                    int nodeCount = 0;
                    INode nextStart = this;
                    bool foundUtilNode = false;

                    do {
                        // The check runs before stepping back, so a fuel stop ends the walk after
                        // it has been yielded. If this node is a fuel stop, nothing is yielded.
                        if ( nextStart.IsFuelStop ) {
                            break;
                        }
                        nextStart = nextStart.PreviousNode;
                        if ( nextStart == null ) {
                            break;
                        }

                        // Once a UtilNode2 has been seen, the first following non-util node stops
                        // the walk. For predecessors A, U1, U2, B, the walk yields A, U1 and U2,
                        // then stops at B.
                        bool isUtil = nextStart is UtilNode2;
                        if ( foundUtilNode ) {
                            if ( !isUtil ) {
                                break;
                            }
                        } else {
                            foundUtilNode = isUtil;
                        }

                        // After at least three nodes have been yielded, a node beyond the fixed
                        // squared-distance threshold from targetLoc stops the walk before it is
                        // yielded.
                        if ( nextStart.Location.FindDeltaSquared( targetLoc ) > 15461882265600 && nodeCount >= 3 ) {
                            break;
                        }
                        nodeCount++;
                        yield return nextStart;
                    } while ( nodeCount < 12 );

                    yield break;
                }

                /// <summary>
                /// Walks back from lastStart until it reaches prevStart or runs out of
                /// CollisionNode predecessors. Returns the last node visited before that point: the
                /// node just after prevStart in the chain. Returns null when lastStart is prevStart
                /// or is null.
                /// </summary>
                private CollisionNode _FindNextStartingNode( CollisionNode lastStart, CollisionNode prevStart ) {
                    CollisionNode prevRead = lastStart;
                    CollisionNode next = null;
                    while ( prevRead != null ) {
                        if ( prevRead == prevStart ) {
                            break;
                        }

                        next = prevRead;
                        prevRead = prevRead._FindLastStartingNode();
                    }

                    return next;
                }

                /// <summary>
                /// Returns PreviousNode when it is a CollisionNode, otherwise null.
                /// </summary>
                private CollisionNode _FindLastStartingNode() {
                    CollisionNode prev = PreviousNode as CollisionNode;
                    while ( prev != null ) {
                        return prev;
                    }

                    return null;
                }

                /// <summary>
                /// Reversed comparison, so larger HrsAhead sorts first. With 3.0 against 1.5,
                /// 1.5.CompareTo(3.0) is -1 and the 3.0 node comes first.
                /// </summary>
                public int CompareTo( INode other ) {
                    return other.HrsAhead.CompareTo( HrsAhead );
                }

            }
        }
    }
}
