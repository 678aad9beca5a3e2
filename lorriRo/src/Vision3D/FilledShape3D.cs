/*
 * Turns polygon parts of a GeoShape into ground-level triangle lists and outlines, and draws many
 * of them from one shared GL vertex buffer. Build projects each point onto the terrain through
 * Terrain3D and cuts the ring into triangles. A Batch keeps one FilledShape3D per part, packs all
 * current ones into unmanaged memory and uploads that memory only when the set of shapes has
 * changed. Each update calls GetOrCreate for every part still wanted and then OnContentComplete,
 * which drops the rest. Each frame needs SetupForRender, then Render, then Cleanup: Render does
 * nothing until SetupForRender has run, and Cleanup clears that state again.
 */
using System;
using System.Collections.Generic;
using OpenTK;
using OpenTK.Graphics.ES20;
using GL = OpenTK.Graphics.ES20.GL;

namespace lorriRo.Vision3D
{
    /// <summary>
    /// One water area laid on the terrain: the polygon of a shape part cut into triangles, with
    /// its edge kept for the outline.
    /// </summary>
    public class FilledShape3D
    {
        /// <summary>
        /// Ground positions of the ring's corners, without a repeated closing point. It is drawn as
        /// a line loop, and the loop closes the ring by itself.
        /// </summary>
        internal Vector3[] Outline;
        /// <summary>
        /// Flat triangle list with three vertices per triangle. For a simple ring of n corners it
        /// holds 3·(n−2) vertices, for example 6 for a square.
        /// </summary>
        internal Vector3[] Triangles;
        /// <summary>
        /// Index of the first vertex of this shape's outline or triangles in the batch buffer, set
        /// by Batch._Upload. It is -1 until the shape is uploaded or when the shape did not fit,
        /// and Render skips the shape then.
        /// </summary>
        internal int FirstOutlineVertex = -1;
        internal int FirstTriangleVertex = -1;
        /// <summary>
        /// Set by Batch.GetOrCreate during an update and cleared by OnContentComplete. A shape that
        /// is still false when OnContentComplete runs is removed.
        /// </summary>
        internal bool IsCurrent;

        /// <summary>
        /// Rebuilds both arrays from the part's current points, so calling it again picks up
        /// changed terrain positions.
        /// </summary>
        internal void Build(GeoShape.Part part)
        {
            var terrain = Terrain3D.Instance;
            var points = part.Points;
            int count = points.Length;
            // A closed ring repeats its first point at the end; the triangles need it once.
            if (count > 1 && points[0].Latitude.BaseUnits == points[count - 1].Latitude.BaseUnits &&
                points[0].Longitude.BaseUnits == points[count - 1].Longitude.BaseUnits)
            {
                // Example: a part of 5 points whose last point equals the first gives an outline
                // of 4 corners. The test compares BaseUnits, so the two ends must match exactly.
                count--;
            }
            Outline = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                Outline[i] = terrain.GetPos3D_Ground(points[i]);
            }
            // Triangulate can return fewer triangles than the ring needs when it finds no ear.
            Triangles = Triangulate(Outline);
        }

        /// <summary>
        /// Ear clipping on the ground plane (X, Z): each corner whose triangle turns the ring's
        /// way and holds no other corner is cut off, until three corners are left.
        /// </summary>
        internal static Vector3[] Triangulate(Vector3[] ring)
        {
            // The result holds corner positions, not indices, so it can be copied straight into
            // the vertex buffer.
            var result = new List<Vector3>();
            int n = ring.Length;
            // Fewer than three corners make no triangle, so an empty array is returned.
            if (n < 3) return result.ToArray();

            // Indices of the corners still left in the ring; each cut ear removes one of them.
            var idx = new List<int>(n);
            for (int i = 0; i < n; i++) idx.Add(i);

            // Shoelace sum of twice the signed area in X and Z; its sign tells which way the ring
            // turns. Example: the corners (0,0), (1,0), (1,1), (0,1) as X, Z sum to 2, so turn is
            // 1.
            double area = 0;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                area += (double)ring[j].X * ring[i].Z - (double)ring[i].X * ring[j].Z;
            }
            // A zero area counts as turning the positive way.
            double turn = area >= 0 ? 1 : -1;

            int guard = 0;
            // Each pass removes one corner, so a simple ring is done after n−3 passes; the n·n
            // guard only caps the loop.
            while (idx.Count > 3 && guard++ < n * n)
            {
                bool cut = false;
                for (int k = 0; k < idx.Count; k++)
                {
                    // a, b and c are the previous, current and next remaining corners, wrapping
                    // around the ends of idx.
                    int a = idx[(k + idx.Count - 1) % idx.Count], b = idx[k], c = idx[(k + 1) % idx.Count];
                    // A corner that turns against the ring, or lies in line with its neighbours,
                    // is reflex or flat and cannot be an ear. With the square above, a=(0,1),
                    // b=(0,0), c=(1,0) gives a cross of 1, so that corner is kept as a candidate.
                    if (turn * _Cross(ring[a], ring[b], ring[c]) <= 0) continue;

                    bool holdsCorner = false;
                    foreach (int p in idx)
                    {
                        if (p == a || p == b || p == c) continue;
                        // _IsInside also counts points on an edge as inside, so a corner lying on
                        // the candidate triangle's border also blocks the cut.
                        if (_IsInside(ring[p], ring[a], ring[b], ring[c], turn)) { holdsCorner = true; break; }
                    }
                    if (holdsCorner) continue;

                    result.Add(ring[a]); result.Add(ring[b]); result.Add(ring[c]);
                    // Removing only b leaves a and c as neighbours, so the next pass sees the
                    // shortened ring. The break starts the search again from k = 0.
                    idx.RemoveAt(k);
                    cut = true;
                    break;
                }
                // A ring that crosses itself has no ear left: the rest is dropped.
                if (!cut) return result.ToArray();
            }
            // The last three corners form the final triangle. If the guard stopped the loop early,
            // more than three corners are left and nothing more is added.
            if (idx.Count == 3)
            {
                result.Add(ring[idx[0]]); result.Add(ring[idx[1]]); result.Add(ring[idx[2]]);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Twice the signed area of the triangle a, b, c on the X, Z plane, computed in double. Its
        /// sign tells which side of the line from a to b the point c lies on, and it is zero when
        /// the three points are in line.
        /// </summary>
        private static double _Cross(Vector3 a, Vector3 b, Vector3 c)
        {
            return ((double)b.X - a.X) * ((double)c.Z - a.Z) - ((double)b.Z - a.Z) * ((double)c.X - a.X);
        }

        private static bool _IsInside(Vector3 p, Vector3 a, Vector3 b, Vector3 c, double turn)
        {
            // p counts as inside, or on the border, when it lies on the ring's turning side of all
            // three edges. Multiplying by turn makes the same test work for both ring
            // orientations.
            return turn * _Cross(a, b, p) >= 0 && turn * _Cross(b, c, p) >= 0 && turn * _Cross(c, a, p) >= 0;
        }

        /// <summary>
        /// All water areas in one vertex buffer: the triangles, and the outlines when asked for.
        /// </summary>
        public class Batch : IDisposable
        {
            /// <summary>
            /// Three floats per vertex: a Vector3 position and nothing else.
            /// </summary>
            private const int VertexByteSize = 12;

            /// <summary>Outline width in pixels; 0 leaves the outlines out.</summary>
            public static float OutlineThickness = 3f;
            /// <summary>How much the forward fade is stretched across the screen's height.</summary>
            public static float GradientDistAmp = 2f;
            /// <summary>Set when the GL context was made again: every batch uploads again.</summary>
            public static bool RefreshAllBuffers;

            public readonly string Name;
            /// <summary>
            /// Capacity of the unmanaged buffer in vertices. Shapes that would overrun it are not
            /// drawn.
            /// </summary>
            public readonly int MaxVertices;
            /// <summary>
            /// Fill colour, sent through the LineColor uniform while the triangles are drawn.
            /// NearColor and ColorFadeDist go to the shader's uniforms of the same names.
            /// </summary>
            public Vector3 Color = OGL.SetColor(0.25f, 0.69f, 0.84f);
            public Vector3 NearColor = OGL.SetColor(0.25f, 0.69f, 0.84f);
            public Vector3 BorderColor = OGL.SetColor(0.3f, 0.42f, 0.6f);
            public Vector3 NearBorderColor = OGL.SetColor(0.3f, 0.42f, 0.6f);
            public Vector2 ColorFadeDist = new Vector2(100f, 1000f);
            /// <summary>
            /// Shapes in the order they were added. Upload and drawing follow this order, so an
            /// earlier shape takes buffer space first.
            /// </summary>
            public readonly List<FilledShape3D> CurrentShapes = new List<FilledShape3D>();

            private readonly bool _showOutlines;
            /// <summary>
            /// One shape per part, keyed by the part object passed to GetOrCreate.
            /// </summary>
            private readonly Dictionary<GeoShape.Part, FilledShape3D> _shapes = new Dictionary<GeoShape.Part, FilledShape3D>();
            /// <summary>
            /// The shader and its uniform locations are static, so all batches share one lookup.
            /// Setting s_mvpID to -1 forces the lookup to run again.
            /// </summary>
            private static ShaderProgram s_Shader;
            private static int s_mvpID = -1, s_camPosID, s_camForwardID, s_biasID, s_gradientDistAmpID,
                               s_lineColorID, s_fadeoutID, s_nearColorID, s_colorFadeDistID;
            /// <summary>
            /// -1 means there is no GL buffer yet; _Upload then creates one and allocates
            /// _vertexPtr along with it.
            /// </summary>
            private int _bufferID = -1;
            private IntPtr _vertexPtr;
            /// <summary>
            /// True when the packed vertices no longer match CurrentShapes. It starts true so that
            /// the first render uploads.
            /// </summary>
            private bool _isBufferDirty = true;
            /// <summary>
            /// Set by SetupForRender and cleared by Cleanup; Render draws only between the two.
            /// </summary>
            private bool _isSetUp;

            public Batch(string name, int maxVertices, bool showOutlines)
            {
                Name = name;
                MaxVertices = maxVertices;
                _showOutlines = showOutlines;
            }

            public FilledShape3D GetOrCreate(GeoShape.Part part)
            {
                // An existing shape is not rebuilt here; SetAllDirty does that.
                if (!_shapes.TryGetValue(part, out var shape))
                {
                    shape = new FilledShape3D();
                    shape.Build(part);
                    _shapes.Add(part, shape);
                    CurrentShapes.Add(shape);
                    _isBufferDirty = true;
                }
                shape.IsCurrent = true;
                return shape;
            }

            /// <summary>
            /// Drops the areas that the last update did not ask for.
            /// </summary>
            public void OnContentComplete()
            {
                // The parts are collected first because the dictionary cannot be changed while it
                // is being enumerated.
                var gone = new List<GeoShape.Part>();
                foreach (var entry in _shapes)
                {
                    if (!entry.Value.IsCurrent) gone.Add(entry.Key);
                    // Resetting every flag prepares the shapes for the next round of GetOrCreate
                    // calls.
                    entry.Value.IsCurrent = false;
                }
                foreach (var part in gone)
                {
                    CurrentShapes.Remove(_shapes[part]);
                    _shapes.Remove(part);
                    _isBufferDirty = true;
                }
            }

            public void Clear()
            {
                _shapes.Clear();
                CurrentShapes.Clear();
                _isBufferDirty = true;
            }

            public void SetAllDirty()
            {
                // Rebuilds every shape from its part through Terrain3D and marks the buffer for
                // upload.
                foreach (var entry in _shapes)
                {
                    entry.Value.Build(entry.Key);
                }
                _isBufferDirty = true;
            }

            /// <summary>
            /// The camera's forward direction on the ground plane, from the MVP's Z column.
            /// </summary>
            internal static Vector3 CameraForward(Matrix4 mvp)
            {
                // Uses the X and Z entries of the matrix's third column and drops Y, which keeps
                // the direction on the ground plane.
                var forward = new Vector3(mvp.Row0.Z, 0f, mvp.Row2.Z);
                // A zero vector is returned as it is instead of being normalized.
                if (forward.LengthSquared > 0) forward.Normalize();
                return forward;
            }

            public void SetupForRender(Matrix4 mvp, Vector3 camPos, Vector2 fadeOut)
            {
                // Runs on first use, and again after _Upload has reset s_mvpID for a new GL
                // context.
                if (s_Shader == null || s_mvpID == -1)
                {
                    ShaderProgram.GetOrCreate("FilledShape", ref s_Shader);
                    s_mvpID = OGL.GetUniformLocation(s_Shader.Id, "MVP");
                    s_camPosID = OGL.GetUniformLocation(s_Shader.Id, "CamPosWorld");
                    s_camForwardID = OGL.GetUniformLocation(s_Shader.Id, "CamForward");
                    s_biasID = OGL.GetUniformLocation(s_Shader.Id, "Bias");
                    s_gradientDistAmpID = GL.GetUniformLocation(s_Shader.Id, "GradientDistAmp");
                    s_lineColorID = OGL.GetUniformLocation(s_Shader.Id, "LineColor");
                    s_fadeoutID = OGL.GetUniformLocation(s_Shader.Id, "Fadeout");
                    s_nearColorID = OGL.GetUniformLocation(s_Shader.Id, "NearColor");
                    s_colorFadeDistID = OGL.GetUniformLocation(s_Shader.Id, "ColorFadeDist");
                }
                GL.UseProgram(s_Shader.Id);
                OGL.EnableBlend();
                var forward = CameraForward(mvp);
                OGL.UniformMatrix4(s_mvpID, false, ref mvp);
                OGL.Uniform3(s_camPosID, ref camPos);
                OGL.Uniform3(s_camForwardID, ref forward);
                OGL.Uniform2(s_fadeoutID, fadeOut);
                OGL.Uniform2(s_colorFadeDistID, ColorFadeDist);
                // This is the only location looked up without OGL's logging, so it can be -1; the
                // call is skipped in that case.
                if (s_gradientDistAmpID >= 0) GL.Uniform1(s_gradientDistAmpID, GradientDistAmp);
                _isSetUp = true;
            }

            public void Render()
            {
                // Without SetupForRender the shader and uniforms are not in place, so nothing is
                // drawn.
                if (!_isSetUp || CurrentShapes.Count == 0) return;
                // Uploads only when something has changed or the buffer must be created again.
                _Upload();

                GL.BindBuffer(BufferTarget.ArrayBuffer, _bufferID);
                GL.VertexAttribPointer(0, 3, OGL.VertexAttribPointerType.Float, false, VertexByteSize, IntPtr.Zero);
                GL.EnableVertexAttribArray(0);

                OGL.Uniform3(s_lineColorID, ref Color);
                OGL.Uniform3(s_nearColorID, ref NearColor);
                // The fill pass and the outline pass send different Bias values to the shader.
                OGL.Uniform2(s_biasID, new Vector2(1f, 0f));
                foreach (var shape in CurrentShapes)
                {
                    if (shape.FirstTriangleVertex < 0 || shape.Triangles.Length == 0) continue;
                    // The count is in vertices, three per triangle.
                    GL.DrawArrays(PrimitiveType.Triangles, shape.FirstTriangleVertex, shape.Triangles.Length);
                }

                if (_showOutlines && OutlineThickness > 0)
                {
                    OGL.Uniform3(s_lineColorID, ref BorderColor);
                    OGL.Uniform3(s_nearColorID, ref NearBorderColor);
                    OGL.Uniform2(s_biasID, new Vector2(3f, 0.002f));
                    // LineWidth is GL state and stays set after this call.
                    GL.LineWidth(OutlineThickness);
                    foreach (var shape in CurrentShapes)
                    {
                        if (shape.FirstOutlineVertex < 0 || shape.Outline.Length < 2) continue;
                        GL.DrawArrays(PrimitiveType.LineLoop, shape.FirstOutlineVertex, shape.Outline.Length);
                    }
                }
            }

            private unsafe void _Upload()
            {
                if (RefreshAllBuffers)
                {
                    RefreshAllBuffers = false;
                    // After a new GL context the old buffer id and uniform locations no longer
                    // mean anything. Forgetting them makes both be created again.
                    _bufferID = -1;
                    s_mvpID = -1;
                    _isBufferDirty = true;
                }
                if (_bufferID == -1)
                {
                    OGL.GenBuffers("FilledShape-" + Name, 1, out _bufferID);
                    // The memory covers MaxVertices vertices whether or not all of them are used.
                    // AllocateMemory first frees whatever _vertexPtr held before.
                    OGL.AllocateMemory("FilledShape-" + Name, MaxVertices * VertexByteSize, ref _vertexPtr);
                    _isBufferDirty = true;
                }
                if (!_isBufferDirty) return;
                _isBufferDirty = false;

                var dst = (Vector3*)_vertexPtr;
                int count = 0;
                foreach (var shape in CurrentShapes)
                {
                    // Every shape is reset first, so a shape that no longer fits ends at -1 and
                    // Render skips it.
                    shape.FirstTriangleVertex = shape.FirstOutlineVertex = -1;
                    // A shape that does not fit is skipped, but later, smaller shapes can still be
                    // placed. Example with MaxVertices 100: shape A with 60+20 vertices takes
                    // 0–79; shape B with 18+6 would reach 104 and is skipped; shape C with 12+4
                    // takes 80–95.
                    if (count + shape.Triangles.Length + shape.Outline.Length > MaxVertices) continue;
                    shape.FirstTriangleVertex = count;
                    foreach (var v in shape.Triangles) dst[count++] = v;
                    shape.FirstOutlineVertex = count;
                    foreach (var v in shape.Outline) dst[count++] = v;
                }
                GL.BindBuffer(BufferTarget.ArrayBuffer, _bufferID);
                // Only count vertices are sent, not the whole allocation.
                GL.BufferData(BufferTarget.ArrayBuffer, new IntPtr(count * VertexByteSize), _vertexPtr, BufferUsage.DynamicDraw);
            }

            public void Cleanup()
            {
                // Turns off attribute 0 and blending and makes the tile shader the active program
                // again.
                _isSetUp = false;
                GL.DisableVertexAttribArray(0);
                OGL.DisableBlend();
                GL.UseProgram(Terrain3D.TileShader.Id);
            }

            public void Dispose()
            {
                // Frees the GL buffer and the unmanaged memory. DeleteBuffer sets the id to -1 and
                // ReleaseMemory sets the pointer to zero.
                Clear();
                OGL.DeleteBuffer(ref _bufferID);
                OGL.ReleaseMemory(MaxVertices * VertexByteSize, ref _vertexPtr);
            }
        }
    }
}
