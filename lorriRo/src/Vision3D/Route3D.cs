/*
 * Builds and draws a 3D ribbon for a flight plan's route over the terrain, through one shared
 * instance. Configure turns the plan's waypoints into nodes of four vertices each: a centre at
 * altitude, two side offsets and a bottom point. It also trims corners and stores the vertices in
 * a fixed-size array that is flagged for upload. When the instance is created, Initialize
 * allocates native memory and GL buffers at full capacity and fills the index buffers for the two
 * edge line strips, the sticks and the side triangles; these indices never change afterwards. Each
 * frame, SetupForRender makes the route shader current and sets the shared uniforms, the draw
 * methods bind and upload vertices through _OnRender and issue draws, and Cleanup restores the
 * terrain shader.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OpenTK;
using OpenTK.Graphics.ES20;
using lorriRo.Vision3D;
using GL = OpenTK.Graphics.ES20.GL;

namespace lorriRo.Vision3D
{
    public class Route3D
    {
        private const int MaxSize = 2048;        // max size of points
        /// <summary>
        /// Node layout is centre at altitude (0), one side offset (1), the opposite side offset (2)
        /// and a bottom point (3); every index buffer relies on this order.
        /// </summary>
        private const int VertsPerNode = 4;
        /// <summary>
        /// Capacity per point: both the vertex array and the truncation in Configure use
        /// VertsPerWaypoint * MaxPoints, which is 16384 vertices with MaxSize 2048.
        /// </summary>
        private const int VertsPerWaypoint = 8;
        /// <summary>
        /// The single shared instance, created by _GetOrCreate and cleared by Dispose or
        /// OnDisposeAll.
        /// </summary>
        private static Route3D s_Instance;
        public static ShaderProgram Shader;
        /// <summary>
        /// Set by Configure and cleared by _OnRender once the vertices have been copied into the GL
        /// buffer.
        /// </summary>
        private bool _isBufferDirty;
        private int _verticesCount;
        private Vertex[] _vertices;
        private IntPtr _verticesPtr;
        /// <summary>
        /// Bytes actually uploaded (Stride times _verticesCount), while _verticesMaxByteSize is the
        /// full capacity allocated.
        /// </summary>
        private int _verticesByteSize;
        private int _verticesMaxByteSize;
        private int _verticesBufID = -1;
        /// <summary>
        /// Number of nodes; each top strip draws one index per node.
        /// </summary>
        private int _topIndicesCount;
        private int _topIndicesMaxByteSize;
        private IntPtr _topIndicesRPtr;
        private IntPtr _topIndicesLPtr;
        private int _topIndicesRBufID = -1;
        private int _topIndicesLBufID = -1;
        private int _stickIndicesCount;
        private int _stickIndicesMaxByteSize;
        private IntPtr _stickIndicesPtr;
        private int _stickIndicesBufID = -1;
        private int _sideIndicesCount;
        private ushort[] _sideIndices;
        private IntPtr _sideIndicesPtr;
        private int _sideIndicesBufID = -1;
        private int _sideIndicesByteSize;
        private int _sideIndicesMaxByteSize;
        public FlightPlan Plan;
        public readonly int MaxPoints;
        /// <summary>
        /// True when the plan's first waypoint has no target altitude. Vertices then sit at terrain
        /// elevation with zero width, and drop lines and sides are skipped.
        /// </summary>
        private bool _missingAltitudes;
        public bool IsValid;
        public Altitude IndicatedAltOffset = Altitude.Zero;     // for splits

        /// <summary>
        /// Cleared by Configure; separate from _isBufferDirty, which only tracks the GPU upload.
        /// </summary>
        public bool IsDirty = true;

        /// <summary>
        /// -1 means the uniform locations have not been fetched; Initialize checks it and
        /// OnDisposeAll resets it.
        /// </summary>
        private static int s_ProjectionShaderID = -1;
        private static int s_CamPosShaderID = -1;
        private static int s_CamForwardShaderID = -1;
        private static int s_LineColorID = -1;
        private static int s_BiasShaderID = -1;
        private static int s_FadeoutID = -1;
        public Vector4 Color = OGL.SetColor4(1, 0, 1, 1);
        public Vector4 BorderColor = OGL.SetColor4(0.1f, 0.1f, 0.1f, 1);
        public Vector4 LegColor = OGL.SetColor4(.9f, .7f, .9f, 1f);
        public Vector4 SideColor = OGL.SetColor4(.01f, .01f, .01f, .2f);

        /// <summary>
        /// The base values come from GetOrCreate; the non-base values are the per-frame scaled
        /// widths set by SetupForRender.
        /// </summary>
        public static float BaseLineThickness = 2;
        public static float LineThickness = 2;
        public static float BaseOutlineThickness = 0;
        public static float OutlineThickness = 0;

        // Private Methods -------------------------------------------------------------------------
        private Route3D(int maxPoints)
        {
            MaxPoints = maxPoints;
        }
        /// <summary>
        /// Creates the shader and the instance only on the first call, so later calls reuse the
        /// same GL buffers.
        /// </summary>
        private static Route3D _GetOrCreate()
        {
            if (s_Instance == null)
            {
                ShaderProgram.GetOrCreate("Route", ref Shader);
                s_Instance = new Route3D(MaxSize);
                s_Instance.Initialize();
            }
            return s_Instance;
        }

        public static Route3D GetOrCreate()
        {
            Route3D instance = _GetOrCreate();
            var lineColor = OGL.SetColor4(1, .42f, 1, 1);
            var borderColor = OGL.SetColor4(.42f, 0, .42f, 1);
            float outlineThickness = 2f;
            var sizeFactor = Renderer3D.Instance.SizeFactor;
            if (sizeFactor <= 0.69f)
                outlineThickness = -999f;
            instance.Color = lineColor;
            var baseLineThickness = sizeFactor * 2.5f;
            var baseOutlineThickness = baseLineThickness + outlineThickness;
            Route3D.BaseLineThickness = baseLineThickness;
            Route3D.BaseOutlineThickness = baseOutlineThickness;
            instance.BorderColor = borderColor;
            return instance;
        }

        /// <summary>
        /// Each waypoint emits the node for its predecessor, oriented by the direction toward the
        /// next point. A predecessor with RouteLines emits one node per line instead, plus a
        /// joining node when a previous location exists. _AddVert appends four vertices or none, so
        /// the list length stays a multiple of VertsPerNode.
        /// </summary>
        private List<Vector3> _GetVertices(FlightPlan fp)
        {
            var setTerrain = Terrain3D.Instance;
            var list = new List<Vector3>();
            fp.Route.UpdateRouteData(true, false);
            Waypoint prev = null;
            Coordinate delta = Coordinate.Null;
            Coordinate prevLoc = Coordinate.Null;
            // Width is zero when altitudes are missing, so both side vertices coincide with the
            // centre.
            float halfWidthFt = _missingAltitudes ? 0f : Settings3D.GetHalfWidthFt(Settings3D.Instance.RouteWidthCruise);
            foreach (Waypoint w in fp.Route)
            {
                if (prev != null)
                {
                    if (prev.RouteLines != null && prev.RouteLines.Count > 0)
                    {
                        foreach (WaypointList.RouteLine line in prev.RouteLines)
                        {
                            if (prevLoc.IsValid)
                            {
                                delta = line.StartLocation - prevLoc;
                                _AddVert(line.StartLocation, line.StartAltitude, delta, list, halfWidthFt);
                            }
                            delta = line.EndLocation - line.StartLocation;
                            _AddVert(line.StartLocation, line.StartAltitude, delta, list, halfWidthFt);
                            prevLoc = line.StartLocation;
                        }
                        // Skips the straight-line node for prev, since its RouteLines already
                        // produced nodes for that leg.
                        prev = w;
                        continue;
                    }
                    delta = w.Location - prev.Location;
                    _AddVert(prev.Location, prev.ExpectedAltitude, delta, list, halfWidthFt);
                    prevLoc = prev.Location;
                }
                prev = w;
            }
            // The last waypoint has no following point to aim at, so it reuses the previous leg's
            // delta for its side offsets.
            if (prev != null)
            {
                // Back-Fill 1 more time for final location
                _AddVert(prev.Location, prev.ExpectedAltitude, delta, list, halfWidthFt);
            }

            // The corner-trimming pass covers the node count minus two, so every node read below,
            // up to i+2, exists. Example: 5 nodes (20 vertices) give quadCount 3, so only i = 1 is
            // visited, and the reads reach node 3.
            var quadCount = (list.Count / VertsPerNode) - 2;
            if (quadCount > 0)
            {
                var start1 = list[0];
                var start2 = list[1];
                // Steps two nodes at a time. idx is the offset-1 vertex of node i and idx+1 its
                // offset-2 vertex; end1B and end2B are the same slots on node i+1.
                for (var i = 1; i < quadCount; i += 2)
                {
                    var idx = i * VertsPerNode + 1;
                    var end1 = list[idx];
                    var end2 = list[idx + 1];

                    var offset1 = end1 - start1;
                    var offset2 = end2 - start2;

                    var end1B = list[idx + 0 + VertsPerNode];
                    var end2B = list[idx + 1 + VertsPerNode];

                    var offset1B = end1B - start1;
                    var offset2B = end2B - start2;

                    var nextDelta = list[idx + 0 + VertsPerNode * 2] - end1B;
                    nextDelta.NormalizeFast();

                    // Trims only when the next leg does not fold back sharply: the dot of offset1
                    // with the unit next direction must be at least -0.7 times offset1's length,
                    // which means a cosine of -0.7 or more.
                    var d1 = offset1.LengthFast;
                    var dot = Vector3.Dot(offset1, nextDelta);
                    var minDot = -.7f* d1;
                    if (dot >= minDot)
                    {
                        var d1B = offset1B.LengthFast;
                        // If node i+1's edge vertex lies closer to start than node i's, node i's
                        // vertex is pulled in to that distance. The first edge is tried first, and
                        // the second only when the first needs no change.
                        if (d1B < d1)
                        {
                            _SetIntersection(idx, start1, offset1, d1B, list);
                        }
                        else
                        {
                            var d2 = offset2.LengthFast;
                            var d2B = offset2B.LengthFast;
                            if (d2B < d2)
                            {
                                _SetIntersection(idx + 1, start2, offset2, d2B, list);
                            }
                        }
                    }

                    // The next pair measures from node i+1's edge vertices as they were read
                    // before any _SetIntersection call moved them.
                    start1 = end1B;
                    start2 = end2B;
                }
            }

            return list;
        }

        /// <summary>
        /// Moves the vertex at index1 to the point distance along offset from start, and copies it
        /// into the same slot of the next node so both nodes share one corner. Example: start
        /// (0,0,0), offset (10,0,0) and distance 6 give (6,0,0) in both slots.
        /// </summary>
        private void _SetIntersection(int index1, Vector3 start, Vector3 offset, float distance, List<Vector3> verts)
        {
            offset.NormalizeFast();
            offset *= distance;
            var vertLoc = start + offset;
            verts[index1] = vertLoc;
            verts[index1 + VertsPerNode] = vertLoc;
        }

        /// <summary>
        /// Appends one node: the centre at altitude, the centre plus and minus a horizontal
        /// perpendicular of halfWidthFt, and a bottom point. For a leg due north with latitude
        /// delta 1000 and longitude delta 0: mult = halfWidthFt/1000, dy = halfWidthFt and dx = 0,
        /// so the side vertices sit ±halfWidthFt away on X.
        /// </summary>
        private void _AddVert(Coordinate loc, Altitude alt, Coordinate locDelta, List<Vector3> verts, float halfWidthFt)
        {
            // Without plan altitudes, vertices follow terrain elevation.
            if (_missingAltitudes)
            {
                alt = Terrain3D.GetElevation(loc);
            }
            // IndicatedAltOffset applies to every vertex altitude, terrain-derived ones included.
            if (IndicatedAltOffset.Feet != 0)
                alt.Feet += IndicatedAltOffset.Feet;
            var xlong =  -locDelta.Longitude.BaseUnits;
            var ylat = locDelta.Latitude.BaseUnits;
            // Length of the delta in base units. A node under 400 is dropped whole, which also
            // keeps the division by delta below away from zero.
            var delta = (float)Math.Sqrt(ylat * ylat + xlong * xlong);
            // Filter so no points are too close
            if (delta < 400)
            {
                return;
            }

            // Normalized
            var mult = halfWidthFt / delta;
            var dx = -mult * xlong;
            var dy = mult * ylat;
            
            var pos = Terrain3D.Instance.GetPos3D(loc, alt);
            verts.Add(pos);
            // Add Offset for top and bottom
            var pos2 = pos;

            pos2.X += dy;
            pos2.Z += dx;

            verts.Add(pos2);
            pos2 = pos;
            pos2.X -= dy;
            pos2.Z -= dx;
            verts.Add(pos2);
            // With altitudes, the bottom vertex drops to a fixed low Y of YScale * -20000 for the
            // stick and the side triangles; without them it stays at the centre.
            if (!_missingAltitudes)
            {
                pos.Y = Terrain3D.YScale * -20000f;
            }

            verts.Add(pos);
        }

        /// <summary>
        /// Rebuilds the vertex data for fp. _missingAltitudes must be set before _GetVertices
        /// because _AddVert reads it, and the instance must come from GetOrCreate so that
        /// Initialize has allocated _vertices. Nothing is sent to GL here; _isBufferDirty defers
        /// the upload to the next _OnRender.
        /// </summary>
        public void Configure(FlightPlan fp, Altitude indicatedAltOffset)
        {
            IndicatedAltOffset = indicatedAltOffset;
            _missingAltitudes = fp.Route.Count == 0 || fp.Route[0]._TargetAltitudeSet.IsNull;
            var vertsList = _GetVertices(fp);
            // Fewer than two waypoints marks the route invalid, but vertices are still built.
            IsValid = fp.Route.Count >= 2;
            // Capacity check: 8 * 2048 = 16384 vertices. Any extra vertices are removed from the
            // end, with a rate-limited warning.
            var max = VertsPerWaypoint * MaxPoints;
            var extra = vertsList.Count - max;
            if (extra > 0)
            {
                Log.WarnLimited("Route3D - too many points!: {0}", vertsList.Count);
                vertsList.RemoveRange(max, extra);
            }

            IsDirty = false;
            Plan = fp;
            _isBufferDirty = true;
            _verticesCount = vertsList.Count;
            _verticesByteSize = Vertex.Stride * _verticesCount;

            // N nodes give N indices per top strip, 2N stick indices and 12 side indices per gap
            // between neighbouring nodes. Example: 40 vertices give 10 nodes, 20 stick indices and
            // 108 side indices, which take 216 bytes at two bytes each.
            _topIndicesCount = _verticesCount / VertsPerNode;
            _stickIndicesCount = _topIndicesCount * 2;
            _sideIndicesCount = 12 * (_topIndicesCount - 1);
            _sideIndicesByteSize = 2 * _sideIndicesCount;

            var index = 0;
            var setTerrain = Terrain3D.Instance;
            // Fills the preallocated array from the start; entries past _verticesCount keep older
            // data but are not uploaded, because only _verticesByteSize bytes are copied.
            foreach (var vert in vertsList)
            {
                var vertex = new Vertex(vert);
                vertex.VertexPos.Y -= Terrain3D.YScale * 250;        // bump it down so stick is below illuminations
                _vertices[index++] = vertex;
            }
        }

        /// <summary>
        /// Clears the singleton only if it is this instance, then deletes each GL buffer and
        /// releases its native block.
        /// </summary>
        public void Dispose()
        {
            if (ReferenceEquals(s_Instance, this))
            {
                s_Instance = null;
            }
            OGL.DeleteBuffer(ref _verticesBufID);
            OGL.ReleaseMemory(_verticesMaxByteSize, ref _verticesPtr);
            OGL.DeleteBuffer(ref _topIndicesRBufID);
            OGL.ReleaseMemory(_topIndicesMaxByteSize, ref _topIndicesRPtr);
            OGL.DeleteBuffer(ref _topIndicesLBufID);
            OGL.ReleaseMemory(_topIndicesMaxByteSize, ref _topIndicesLPtr);
            OGL.DeleteBuffer(ref _stickIndicesBufID);
            OGL.ReleaseMemory(_stickIndicesMaxByteSize, ref _stickIndicesPtr);
            OGL.DeleteBuffer(ref _sideIndicesBufID);
            OGL.ReleaseMemory(_topIndicesMaxByteSize, ref _sideIndicesPtr);
        }

        /// <summary>
        /// Drops the singleton reference and deletes the shader. Resetting s_ProjectionShaderID
        /// makes the next Initialize fetch uniform locations again for the new shader.
        /// </summary>
        public static void OnDisposeAll()
        {
            s_Instance = null;
            OGL.DeleteShader(ref Shader);
            s_ProjectionShaderID = -1;
        }

        /// <summary>
        /// Looks up uniform locations in the shared shader; they are static, so all instances share
        /// them.
        /// </summary>
        private void _InitOnce()
        {
            s_ProjectionShaderID = OGL.GetUniformLocation(Shader.Id, "MVP");
            s_CamPosShaderID = OGL.GetUniformLocation(Shader.Id, "CamPosWorld");
            s_CamForwardShaderID = OGL.GetUniformLocation(Shader.Id, "CamForward");
            s_LineColorID = OGL.GetUniformLocation(Shader.Id, "LineColor");
            s_BiasShaderID = OGL.GetUniformLocation(Shader.Id, "Bias");
            s_FadeoutID = OGL.GetUniformLocation(Shader.Id, "Fadeout");
        }

        /// <summary>
        /// Allocates vertex storage at capacity and builds the fixed index buffers. The indices
        /// depend only on MaxPoints and the node layout, so they are uploaded once with StaticDraw,
        /// and later draws use the counts set by Configure.
        /// </summary>
        private void Initialize()
        {
            if (s_ProjectionShaderID == -1)
            {
                _InitOnce();
            }

            // Two top indices per point: 2048 * 2 = 4096 entries, the highest being vertex
            // 4*4095+1 = 16381, which fits within both the vertex array and the ushort range.
            int maxIndices = MaxPoints * (VertsPerNode/2);

            _vertices = new Vertex[VertsPerWaypoint * MaxPoints];
            _verticesMaxByteSize = Vertex.Stride * _vertices.Length;

            var indicesR = new ushort[maxIndices];
            var indicesL = new ushort[maxIndices];
            _topIndicesMaxByteSize = 2 * indicesR.Length;

            var indicesStick = new ushort[MaxPoints * 2];

            _stickIndicesMaxByteSize = 2 * indicesStick.Length;
            _sideIndices = new ushort[12 * (maxIndices - 1)];
            _sideIndicesMaxByteSize = 2 * _sideIndices.Length;

            // Sides
            // Pattern = {0,1,2} + n*4
            // Segment: 1,7,5 : 7,1,3 : 6,3,2 : 3,6,7
            // Pattern:   1,7,5,7,1,3,6,3,2,3,6,7
            var sidePattern = new[] {1, 7, 5, 7, 1, 3, 6, 3, 2, 3, 6, 7};
            // The four triangles form two quads per gap. Quad 1,5,7,3 joins the offset-1 edge of a
            // node and of the next node down to their bottom points; quad 2,6,7,3 does the same
            // for the offset-2 edge.
            var iSide = 0;
            int iStick = 0;
            for (var i = 0; i < MaxPoints; ++i)
            {
                // Sticks are spaced VertsPerNode apart, so every node gets a drop line.
                var ii = (ushort) (i * VertsPerNode);
                // Each stick joins a node's centre (offset 0) to its bottom point (offset 3).
                var ii2 = (ushort)(ii + VertsPerNode - 1);
                indicesStick[iStick++] = ii;
                indicesStick[iStick++] = ii2;
            }
            // indicesR walks the offset-1 vertices and indicesL the offset-2 ones, one per node,
            // for the two line strips. Every index after the first also emits a side group for the
            // gap to its predecessor; for example, i = 1 gives offset 0 and the indices
            // 1,7,5,7,1,3,6,3,2,3,6,7.
            for (int i = 0; i < maxIndices; i++)
            {
                var ii = (ushort) (i * (VertsPerNode) + 1);       // +1 because 0-0 edge is the site edge
                var ii2 = (ushort)(ii + 1);
                indicesR[i] = ii;
                indicesL[i] = ii2;
                if (i > 0)
                {
                    var offset = 4 * (i - 1);        // the last index of the previous patch, pattern is start 1 after
                    var start = offset;
                    for (int j = 0; j < 12; ++j)
                    {
                        var ii3 = start + sidePattern[j];
                        _sideIndices[iSide++] = (ushort) ii3;
                    }
                }
            }

            // Vertex Buffers
            {
                OGL.AllocateMemory("PathVerts", _verticesMaxByteSize, ref _verticesPtr);
                OGL.GenBuffers("RouteV", 1, out _verticesBufID);
                GL.BindBuffer(BufferTarget.ArrayBuffer, _verticesBufID);
                // Reserves full capacity here; the real vertices arrive later through
                // BufferSubData in _OnRender.
                GL.BufferData(BufferTarget.ArrayBuffer, new IntPtr(_verticesMaxByteSize), _verticesPtr, BufferUsage.StaticDraw);
            }
            // Element Buffers
            {
                OGL.GenBuffers("RouteTopR", 1, out _topIndicesRBufID);
                OGL.AllocateMemory("RouteTopRightIndices", _topIndicesMaxByteSize, ref _topIndicesRPtr);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, _topIndicesRBufID);
                // Pins the managed array so its bytes can be copied into the native block passed
                // to BufferData.
                unsafe
                {
                    fixed (ushort *ptr = &indicesR[0])
                    {
                        Platform.Instance.MemoryCopy(_topIndicesRPtr, (IntPtr)ptr, (uint)_topIndicesMaxByteSize);
                    }
                }
                GL.BufferData(BufferTarget.ElementArrayBuffer, _topIndicesMaxByteSize, _topIndicesRPtr, BufferUsage.StaticDraw);
                OGL.GenBuffers("RouteTopL", 1, out _topIndicesLBufID);
                OGL.AllocateMemory("RouteTopLeftIndices", _topIndicesMaxByteSize, ref _topIndicesLPtr);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, _topIndicesLBufID);
                unsafe
                {
                    fixed (ushort *ptr = &indicesL[0])
                    {
                        Platform.Instance.MemoryCopy(_topIndicesLPtr, (IntPtr)ptr, (uint)_topIndicesMaxByteSize);
                    }
                }
                GL.BufferData(BufferTarget.ElementArrayBuffer, _topIndicesMaxByteSize, _topIndicesLPtr, BufferUsage.StaticDraw);
            }
            {
                OGL.GenBuffers("RunwayStick", 1, out _stickIndicesBufID);
                OGL.AllocateMemory("RouteTopLeftIndices", _stickIndicesMaxByteSize, ref _stickIndicesPtr);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, _stickIndicesBufID);
                unsafe
                {
                    fixed (ushort *ptr = &indicesStick[0])
                    {
                        Platform.Instance.MemoryCopy(_stickIndicesPtr, (IntPtr)ptr, (uint)_stickIndicesMaxByteSize);
                    }
                }

                GL.BufferData(BufferTarget.ElementArrayBuffer, _stickIndicesMaxByteSize, _stickIndicesPtr, BufferUsage.StaticDraw);
            }
            {
                OGL.GenBuffers("RunwaySide", 1, out _sideIndicesBufID);
                OGL.AllocateMemory("RouteSideIndices", _sideIndicesMaxByteSize, ref _sideIndicesPtr);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, _sideIndicesBufID);
                unsafe
                {
                    fixed (ushort *ptr = &_sideIndices[0])
                    {
                        Platform.Instance.MemoryCopy(_sideIndicesPtr, (IntPtr)ptr, (uint)_sideIndicesMaxByteSize);
                    }
                }
                GL.BufferData(BufferTarget.ElementArrayBuffer, _sideIndicesMaxByteSize, _sideIndicesPtr, BufferUsage.StaticDraw);
            }
        }

        public static void SetupForRender(Matrix4 mvp, Vector3 camLoc, Vector2 fadeOut, float thicknessFactor)
        {
            LineThickness = thicknessFactor * BaseLineThickness;
            OutlineThickness = thicknessFactor * BaseOutlineThickness;
            if (OutlineThickness > 10)
            {
                OutlineThickness = 10;
                LineThickness = 6;
            }

            GL.UseProgram(Shader.Id);
            fadeOut *= 1.2f;
            OGL.Uniform2(s_FadeoutID, fadeOut);
            OGL.EnableBlend();    // for alpha
            OGL.UniformMatrix4(s_ProjectionShaderID, false, ref mvp);
            OGL.Uniform3(s_CamPosShaderID, ref camLoc);
            // CamForward is the normalised pair of the MVP's Z entries in rows 0 and 2.
            var v2 = new Vector2(mvp.Row0.Z, mvp.Row2.Z);
            v2.Normalize();
            OGL.Uniform2(s_CamForwardShaderID, v2);
        }

        /// <summary>
        /// Undoes the blending enabled by SetupForRender and switches back to the terrain tile
        /// shader.
        /// </summary>
        public static void Cleanup()
        {
            OGL.DisableBlend();
            GL.UseProgram(Terrain3D.TileShader.Id);
        }

        /// <summary>
        /// Binds the vertex buffer as attribute 0 (three floats, 12-byte stride). Only after a
        /// Configure does it copy _verticesByteSize bytes into native memory and update the buffer.
        /// If the buffer has been deleted, it runs Initialize again first.
        /// </summary>
        private void _OnRender()
        {
            if (_verticesBufID == -1)
            {
                Initialize();
            }

            GL.BindBuffer(BufferTarget.ArrayBuffer, _verticesBufID);
            GL.VertexAttribPointer(0, 3, OGL.VertexAttribPointerType.Float, false, Vertex.Stride, IntPtr.Zero);
            GL.EnableVertexAttribArray(0);
            if (_isBufferDirty)
            {
                _isBufferDirty = false;
                unsafe
                {
                    fixed (Vertex *ptr = &_vertices[0])
                    {
                        Platform.Instance.MemoryCopy(_verticesPtr, (IntPtr)ptr, (uint)_verticesByteSize);
                    }
                }
                GL.BufferSubData(BufferTarget.ArrayBuffer, IntPtr.Zero, new IntPtr(_verticesByteSize), _verticesPtr);
            }
        }

        /// <summary>
        /// Draws the two edge line strips: first as a wider border when BaseOutlineThickness is
        /// positive, then in Color at LineThickness, so the main line lies over its outline. Depth
        /// testing is off while a terrain-following route is drawn and is restored afterwards.
        /// </summary>
        public void RenderLines()
        {
            _OnRender();
            if (_missingAltitudes)
            {
                GL.Disable(OGL.EnableCap.DepthTest);
            }
            // Outline
            if (BaseOutlineThickness > 0)
            {
                OGL.Uniform4(s_LineColorID, ref BorderColor);
                OGL.Uniform2(s_BiasShaderID, new Vector2(1f, 0.002f));
                GL.LineWidth(OutlineThickness);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, _topIndicesRBufID);
                GL.DrawElements(BeginMode.LineStrip, _topIndicesCount, DrawElementsType.UnsignedShort, IntPtr.Zero);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, _topIndicesLBufID);
                GL.DrawElements(BeginMode.LineStrip, _topIndicesCount, DrawElementsType.UnsignedShort, IntPtr.Zero);
            }

            // Draw the Lines
            OGL.Uniform2(s_BiasShaderID, new Vector2(3f, 0.017f));
            OGL.Uniform4(s_LineColorID, ref Color);
            GL.LineWidth(LineThickness);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, _topIndicesRBufID);
            GL.DrawElements(BeginMode.LineStrip, _topIndicesCount, DrawElementsType.UnsignedShort, IntPtr.Zero);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, _topIndicesLBufID);
            GL.DrawElements(BeginMode.LineStrip, _topIndicesCount, DrawElementsType.UnsignedShort, IntPtr.Zero);
            if (_missingAltitudes)
            {
                GL.Enable(OGL.EnableCap.DepthTest);
            }
        }

        /// <summary>
        /// Draws one line per node from centre to bottom in LegColor, only when altitudes exist and
        /// drop lines are enabled. When rails are shown, the bind and upload are skipped, leaving
        /// the vertex buffer as bound by the earlier draw.
        /// </summary>
        public void RenderDropLines(bool areRailsShown)
        {
            if (!areRailsShown)
            {
                _OnRender();
            }

            if (!_missingAltitudes && Settings3D.Instance.ShowRouteDropLines > Settings3D.DropLinesMode.None)
            {
                Vector4 color = LegColor;
                OGL.Uniform4(s_LineColorID, ref color);
                GL.LineWidth(1.2f);
                OGL.Uniform2(s_BiasShaderID, new Vector2(3f, 0.0f));
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, _stickIndicesBufID);
                GL.DrawElements(BeginMode.Lines, _stickIndicesCount, DrawElementsType.UnsignedShort, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Draws translucent triangles between the edges and the bottom points, only in Shadows
        /// mode. It does not bind the vertex buffer itself, so an earlier RenderLines or
        /// RenderDropLines call in the frame must have done so.
        /// </summary>
        public void RenderSides()
        {
            if (!_missingAltitudes && Settings3D.Instance.ShowRouteDropLines == Settings3D.DropLinesMode.Shadows)
            {
                OGL.Uniform4(s_LineColorID, ref SideColor);
                OGL.Uniform2(s_BiasShaderID, new Vector2(1f, -0.004f));
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, _sideIndicesBufID);
                GL.DrawElements(BeginMode.Triangles, _sideIndicesCount, DrawElementsType.UnsignedShort, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Position-only vertex. Stride 12 matches one Vector3 of three floats and is used for the
        /// attribute stride and for every byte size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct Vertex
        {
            public const int Stride = 12;
            public Vector3 VertexPos;

            public Vertex(Vector3 pos)
            {
                VertexPos = pos;
            }

            public override string ToString()
            {
                return "Vert[" + VertexPos + "]";
            }
        }
    }
}
