/*
 * Finds and removes retracing in a shape's outline, meaning vertices that double back on or barely
 * deviate from the segment before them. _EliminateRetracing calls _DetectRetracing repeatedly and
 * deletes the vertex it names until it returns -1, drawing each removed location with the debug
 * helpers. The static fields hold debug-drawing switches and counters shared across calls. The
 * enums label route kinds, intersection direction and polarity.
 */
using System;
using System.Collections.Generic;

#nullable enable

namespace lorriRo
{
    public partial class RealPlan
    {

        /// <summary>
        /// Baseline and Original are aliases, so they share the numeric values of Shortest and
        /// Fastest and compare equal to them.
        /// </summary>
        public enum RouteType : byte
        {
            Fastest = 0,
            Cheapest = 1,
            Shortest = 2,
            Custom = 3,
            // The slot the route as it stood before optimizing is kept in, when it is kept.
            Baseline = Shortest,
            // The route the others are compared with when no baseline is kept.
            Original = Fastest
        }
        public static partial class Stitching
        {
            private static bool _IsShapeInsideOtherShape(Shape inner, Shape outer)
            {
                foreach (Vertex v in inner.Points)
                {
                    // Shared vertices are not tested, so a shape counts as inside even if its
                    // shared vertices lie outside.
                    if (!v.IsShared && !Shape.IsPointInsideShape(v.Location, outer))
                        return false;
                }
                return true;
            }
            private static bool _EliminateRetracing(Shape s)
            {
                bool eliminated = false;
                // Each pass removes one vertex and rescans from the start, because removing a
                // vertex changes its neighbours' segments.
                while (true)
                {
                    int index = _DetectRetracing(s);
                    if (index == -1)
                        return eliminated;
                    _DebugDraw(s.Points[index].Location);
                    s.RemovePoint(index);
                    _DebugDraw();
                    eliminated = true;
                }
            }
            private static int _DetectRetracing(Shape s)
            {
                if (s.PointCount == 0)
                    return -1;
                // Starting from the last vertex makes the first vertex compare against the closing
                // segment, treating the shape as a closed ring.
                Vertex lastPt = s._Points[s.PointCount - 1];
                int index = -1;
                foreach (Vertex pt in s.Points)
                {
                    index++;
                    if (pt.Length.Feet < 1200)
                    {
                        // if this segment is really short, then it'll by definition be removed, so merge with the prior segement
                        Coordinate1 diff = pt.Normal - lastPt.Normal;
                        double sine = diff.SinOf();
                        // The product approximates the sideways offset in feet: a 1000 ft segment
                        // with sine 0.1 gives 100, under 120, so it is merged. The int cast
                        // truncates toward zero before the comparison.
                        if (Math.Abs((int)(pt.Length.Feet * sine)) < 120)
                            return index;
                    }
                    if (pt.IsOppositeDirection180(lastPt))
                        return index;
                    lastPt = pt;
                }
                if (_DetectRepeatPoints(s, out int startIndex, out int endIndex))
                {
                    // Removes vertices from endIndex backwards, wrapping past index 0 to the end,
                    // until it reaches the vertex after startIndex, which is returned for removal
                    // by the caller.
                    int next = endIndex;
                    int prev = (startIndex + 1) % s.PointCount;
                    while (next != prev)
                    {
                        s.RemovePoint(next);
                        next--;
                        if (next < 0)
                            next = s.PointCount - 1;
                    }

                    return prev;
                }
                else
                    return -1;

            }

            private static readonly iPen ResultPen = new iPen(iColors.BlueGreen_Lightest, 8f);
            private static bool _DetectRepeatPoints(Shape s, out int startIndex, out int endIndex)
            {
                startIndex = -1;
                endIndex = -1;
                return false;
            }
            public static bool DrawNormals = false;
            static Dictionary<string, int> s_SaveCounts = new Dictionary<string, int>();
            static int s_LastIndex = -1;
            static bool s_WasImageSaved = false;
            public static string? Altitude = null;

            private static readonly iPen[] s_CirclePens = new iPen[] { iPens.Red_Dim_Width2, iPens.Green_Width2, iPens.Blue_Width2, iPens.Magenta_Width2 };
            static readonly iPen s_NormalsPen = new iPen(iColors.Black, 1f);
            public static long VertsCompared = 0;
            public static string DebugDrawName = "Dbg";
            public static bool IsDebugDrawing = false;
            public static int s_DbgDrawCount = 0;
            public static GeoRectangle? DebugBounds = null;
            public static bool IsDebuggingEnabled = false; // globally disable debugging
            public static bool IsDebuggingDisabled = true;
            public static string LastDebugType = "";
            static int s_CompareCount = 0;
            public static int StitchShapeCount = 0;
        }

        /// <summary>
        /// Both equals Entry | Exit, so a flag test for either bit matches it.
        /// </summary>
        [Flags]
        public enum IntersectionType : byte
        {
            _None = 0,
            Entry = 1,
            Exit = 2,
            Both = 3

        }

        public enum Polarity : byte
        {
            Positive = 0,
            Negative = 1,
            Same = 2
        }
    }
}

#nullable restore
