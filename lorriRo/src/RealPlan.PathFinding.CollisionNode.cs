using System;

namespace lorriRo
{
    public partial class RealPlan
    {
        public partial class PathFinding
        {
            public partial class CollisionNode
            {
                #region State

                private Coordinate _location;
                private Vec2 _locationD;
                private Vertex _obstacleVertex;
                private INode _previousNode;

                /// <summary> Set once the utility-node path leading here has been re-hung onto this node. </summary>
                private bool _hasRefiguredUtilPath;

                /// <summary> How often this corner was asked for again while it was being expanded; 70 stops the loop. </summary>
                public int DuplicateCount;

                /// <summary> The direction in which the obstruction perimeter is walked from this corner. </summary>
                public bool IsClockwise;

                /// <summary> The turn accumulated while walking the perimeter, in course base units. </summary>
                public Coordinate1 TurnAmout;

                /// <summary> The next collision node of the vertex's chain (one node per altitude). </summary>
                public CollisionNode _Next;

                #endregion
            }
        }
    }
}
