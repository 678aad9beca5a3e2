using System;

namespace lorriRo
{
    /// <summary>
    /// Flags of one elevation block: which sides border unsafe terrain (North, East, South, West)
    /// and whether the block is unsafe and not yet traced into an outline.
    /// </summary>
    [Flags]
    public enum Edges : byte
    {
        _None = 0,
        North = 1,
        East = 2,
        South = 4,
        West = 8,
        AllDirections = North | East | South | West,
        UnsafeUnprocessed = 16,
    }
}
