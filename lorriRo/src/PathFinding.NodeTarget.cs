/*
 * Implements three kinds of INodeTargetSet: a single NodeTarget, a NodeTargetSet holding several
 * targets, and a ParentedTarget that links a target to the parent target it was reached through.
 * Adding to a single NodeTarget or a ParentedTarget returns a new two-item NodeTargetSet, while a
 * NodeTargetSet grows in place and returns itself. Callers must therefore keep the returned set.
 * ParentedTarget.Create builds parent chains and returns null for a target that would turn
 * straight back to its grandparent's node.
 */
using System.Diagnostics.Contracts;
using System.Text;

namespace lorriRo {
    public partial class RealPlan {
        public partial class PathFinding {
            
            /// <summary>
            /// Starts with two targets and only grows.
            /// </summary>
            public class NodeTargetSet : INodeTargetSet {
                private List<INodeTarget> Targets;

                public NodeTargetSet( INodeTarget target1, INodeTarget target2 ) {
                    Targets = new();
                    Targets.Add( target1 );
                    Targets.Add( target2 );
                }

                public INode GetFirstTargetNode() {
                    if ( Targets.Count <= 0 ) {
                        return null;
                    }

                    return Targets[0].TargetNode;
                }

                public override string ToString() {
                    return "NTS[" + Targets.Count.ToString() + ", " + Targets[0]?.ToString() + "]";
                }

                public INodeTargetSet AddTargetToSet( INodeTarget target, bool isClockwise, bool isPrevClockwise ) {
                    // see if already in set
                    foreach ( INodeTarget prevTarget in Targets ) {
                        // A match means the same target node with a stored direction equal to
                        // isClockwise; isPrevClockwise is not compared.
                        if ( prevTarget.TargetNode == target.TargetNode && prevTarget.IsClockwise == isClockwise ) {
                            return this;
                        }
                    }

                    // A target that is also an INode is stored as a new NodeTarget built from its
                    // TargetNode and the passed direction flags.
                    if ( target is INode inode ) {
                        target = new NodeTarget( target.TargetNode, isClockwise, isPrevClockwise );
                    }

                    Targets.Add( target );

                    return this;
                }

                public IEnumerable<INodeTarget> GetNodeTargets( INode prevNode ) {
                    // Returns an array copy, so targets added during an enumeration do not affect
                    // it.
                    return Targets.ToArray();
                }
            }
            
            public class NodeTarget : INodeTarget {
                public INode TargetNode { get; set; }
                public bool IsClockwise { get; set; }
                public bool IsPrevClockwise { get; set; }

                public INodeTarget ParentTarget {
                    // A plain target never has a parent.
                    get { return null; }
                }

                public NodeTarget( INode targetNode, bool isClockwise, bool isPrevClockwise ) {
                    TargetNode = targetNode;
                    IsClockwise = isClockwise;
                    IsPrevClockwise = isPrevClockwise;
                }

                public override string ToString() {
                    return "NT" + (IsClockwise ? "+" : "-") + "[" + TargetNode?.ToString() + "]";
                }

                public INode GetFirstTargetNode() {
                    return TargetNode;
                }

                public INodeTargetSet AddTargetToSet( INodeTarget target, bool isClockwise, bool isPrevClockwise ) {
                    // This check compares the incoming target's own direction, not the isClockwise
                    // argument.
                    if ( target.TargetNode == TargetNode && target.IsClockwise == IsClockwise ) {
                        return this;
                    }

                    if ( target is INode inode ) {
                        target = new NodeTarget( target.TargetNode, isClockwise, isPrevClockwise );
                    }

                    // Promotes the single target to a set holding this target and the new one.
                    return new NodeTargetSet( this, target );
                }

                public IEnumerable<INodeTarget> GetNodeTargets( INode prevNode ) {
                    yield return this;
                }

                public IEnumerable<INodeTarget> GetTargetChain() {
                    yield return this;
                }
            }

            public class ParentedTarget : INodeTarget {
                public readonly INodeTarget Target;
                public INodeTarget ParentTarget { get; private set; }

                public INode TargetNode {
                    get { return Target.TargetNode; }
                }

                public bool IsClockwise { get; set; }
                public bool IsPrevClockwise { get; set; }

                public static INodeTarget Create( INode targetNode, bool isClockwise, bool isPrevClockwise, INodeTarget parentTarget ) {
                    // Without a parent, the result is a plain NodeTarget.
                    if ( parentTarget == null ) {
                        return new NodeTarget( targetNode, isClockwise, isPrevClockwise );
                    }

                    // A parent that targets the same node is replaced by a target rebuilt from the
                    // grandparent. This repeats until the parent's node differs. If no grandparent
                    // remains, a plain NodeTarget is returned instead.
                    while ( parentTarget.TargetNode == targetNode ) {
                        if ( parentTarget.ParentTarget != null ) {
                            var oPtr = parentTarget.ParentTarget;
                            parentTarget = Create( oPtr.TargetNode, oPtr.IsClockwise, oPtr.IsPrevClockwise, oPtr.ParentTarget );
                        } else {
                            return new NodeTarget( targetNode, isClockwise, isPrevClockwise );
                        }
                    }

                    // Target X under parent Y whose own parent targets X would form X → Y → X.
                    // Null tells the caller not to create it.
                    if ( parentTarget != null && parentTarget.ParentTarget != null && parentTarget.ParentTarget.TargetNode == targetNode ) {
                        return null;
                    }

                    return new ParentedTarget( targetNode, isClockwise, isPrevClockwise, parentTarget );
                }

                private ParentedTarget( INode targetNode, bool isClockwise, bool isPrevClockwise, INodeTarget parentTarget ) {
                    // The inner Target gets the same flags. Setting IsClockwise or IsPrevClockwise
                    // later changes only this wrapper.
                    Target = new NodeTarget( targetNode, isClockwise, isPrevClockwise );
                    IsClockwise = isClockwise;
                    IsPrevClockwise = isPrevClockwise;
                    ParentTarget = parentTarget;
                }

                public int Depth {
                    get {
                        // Counts parent links, stopping at 999.
                        int depth = 0;
                        INodeTarget p = ParentTarget;
                        while ( p != null ) {
                            depth++;
                            if ( depth >= 999 ) {
                                break;
                            }

                            p = p.ParentTarget;
                        }

                        return depth;
                    }
                }

                public INode GetFirstTargetNode() {
                    return TargetNode;
                }

                public int ParentCount {
                    get {
                        // Stops counting at 41.
                        int count = 0;
                        INodeTarget pNode = ParentTarget;

                        while ( pNode != null ) {
                            count++;
                            if ( count > 40 ) {
                                break;
                            }

                            pNode = pNode.ParentTarget;
                        }

                        return count;
                    }
                }

                public IEnumerable<INodeTarget> GetTargetChain() {
                    // Yields Target, then the parents nearest first, at most 41 of them.
                    yield return Target;

                    int count = 0;
                    INodeTarget parent = ParentTarget;
                    while ( parent != null ) {
                        yield return parent;
                        count++;
                        if ( count > 40 ) {
                            break;
                        }
                        parent = parent.ParentTarget;
                    }
                }

                public override string ToString() {
                    return DisplayString;
                }

                public string DisplayString {
                    get {
                        // Renders the depth and the target, then one line per ancestor with its
                        // direction sign.
                        StringBuilder sb = new StringBuilder();
                        sb.Append( "PT#" + Depth.ToString() + "[" );
                        sb.Append( Target.ToString() );

                        INodeTarget node;
                        for ( node = ParentTarget; node != null; node = node.ParentTarget ) {
                            sb.AppendLine();
                            sb.Append( "  => " );
                            sb.Append( node.IsClockwise ? "+" : "-" );
                            sb.Append( node.TargetNode.ToString() );
                        }

                        sb.Append( "]" );
                        return sb.ToString();
                    }
                }

                INodeTargetSet INodeTargetSet.AddTargetToSet( INodeTarget target, bool isClockwise, bool isPrevClockwise ) {
                    // Only the same object counts as a duplicate here. Anything else forms a new
                    // two-item set.
                    if ( target == this ) {
                        return this;
                    }

                    if ( target is INode inode ) {
                        target = new NodeTarget( target.TargetNode, isClockwise, isPrevClockwise );
                    }

                    return new NodeTargetSet( this, target );
                }

                IEnumerable<INodeTarget> INodeTargetSet.GetNodeTargets( INode prevNode ) {
                    yield return this;
                }
            }
        }
    }
}
