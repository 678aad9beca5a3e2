using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OpenTK;
using OpenTK.Graphics.ES20;
using GL = OpenTK.Graphics.ES20.GL;

namespace lorriRo.Vision3D
{
    /// <summary>
    /// One road (or river) line laid on the terrain: the points of a shape part at ground level,
    /// drawn as a line strip from its batch's vertex buffer.
    /// </summary>
    public class Pathway3D : GeoShape.IRecyclableContent
    {
        public float LineThickness = 1f;
        public float OutlineThickness = 0f;

        internal GeoShape.Part Part;
        internal Batch Owner;
        internal Vector3[] Vertices;
        /// <summary>Index of the first vertex in the owner's buffer; -1 until uploaded.</summary>
        internal int FirstVertex = -1;
        internal bool IsCurrent;

        /// <summary>
        /// Builds the ground-level vertices from the part's points; points closer than 400 base
        /// units to the last kept one are skipped, as the route ribbon does.
        /// </summary>
        internal void BuildVertices()
        {
            var terrain = Terrain3D.Instance;
            var verts = new List<Vector3>(Part.Points.Length);
            Coordinate last = Coordinate.Null;
            for (int i = 0; i < Part.Points.Length; i++)
            {
                var loc = Part.Points[i];
                if (last.IsValid && i < Part.Points.Length - 1)
                {
                    long dLat = loc.Latitude.BaseUnits - last.Latitude.BaseUnits;
                    long dLong = loc.Longitude.BaseUnits - last.Longitude.BaseUnits;
                    if (dLat * dLat + dLong * dLong < 400L * 400L) continue;
                }
                verts.Add(terrain.GetPos3D_Ground(loc));
                last = loc;
            }
            Vertices = verts.ToArray();
            FirstVertex = -1;
        }

        /// <summary>
        /// Takes the path out of its batch and off its shape part, so the part builds a new one
        /// the next time it is shown.
        /// </summary>
        public void Recycle()
        {
            if (Owner != null)
            {
                Owner.CurrentPaths.Remove(this);
                Owner.IsBufferDirty = true;
                Owner = null;
            }
            if (Part != null && Part.Path3D == this)
            {
                Part.Path3D = null;
            }
            Part = null;
            Vertices = null;
        }

        public override string ToString()
        {
            return "Pathway3D[" + (Vertices?.Length ?? 0) + " verts, " + LineThickness + "/" + OutlineThickness + "]";
        }

        /// <summary>
        /// All paths of one kind (roads, rivers) in one vertex buffer and one shader: outlines in
        /// the border colour first, then the lines in the fill colour over them.
        /// </summary>
        public class Batch : IDisposable
        {
            private const int VertexByteSize = 12;
            private static readonly List<Batch> s_All = new List<Batch>();

            public readonly string Name;
            public readonly int MaxVertices;
            public Vector3 Color = OGL.SetColor(1f, 1f, 1f);
            public Vector3 BorderColor = OGL.SetColor(0f, 0f, 0f);
            public bool UsesOutlines = true;
            public readonly List<Pathway3D> CurrentPaths = new List<Pathway3D>();
            internal bool IsBufferDirty = true;

            protected ShaderProgram _shader;
            private readonly string _shaderName;
            private int _bufferID = -1;
            private IntPtr _vertexPtr;
            private int _vertexCount;
            private bool _isSetUp;
            protected int _mvpID = -1, _camPosID = -1, _biasID = -1, _fadeoutID = -1, _lineColorID = -1;

            public Batch(string name, int maxVertices) : this(name, maxVertices, "Pathway")
            {
            }

            protected Batch(string name, int maxVertices, string shaderName)
            {
                Name = name;
                MaxVertices = maxVertices;
                _shaderName = shaderName;
                lock (s_All) s_All.Add(this);
            }

            /// <summary>
            /// The path for the part: the one made before while it is still in this batch, else a
            /// new one built from the part's points.
            /// </summary>
            public Pathway3D GetOrCreate(GeoShape.Part part)
            {
                var path = part.Path3D as Pathway3D;
                if (path == null || path.Owner != this)
                {
                    path = _Create();
                    path.Part = part;
                    path.Owner = this;
                    path.BuildVertices();
                    part.Path3D = path;
                    CurrentPaths.Add(path);
                    IsBufferDirty = true;
                }
                path.IsCurrent = true;
                return path;
            }

            protected virtual Pathway3D _Create()
            {
                return new Pathway3D();
            }

            /// <summary>
            /// Drops the paths that the last update did not ask for, and marks the rest as not yet
            /// asked for by the next one.
            /// </summary>
            public void OnContentComplete()
            {
                for (int i = CurrentPaths.Count - 1; i >= 0; i--)
                {
                    var path = CurrentPaths[i];
                    if (!path.IsCurrent)
                    {
                        path.Recycle();
                    }
                    else
                    {
                        path.IsCurrent = false;
                    }
                }
            }

            public void Clear()
            {
                while (CurrentPaths.Count > 0)
                {
                    CurrentPaths[CurrentPaths.Count - 1].Recycle();
                }
                IsBufferDirty = true;
            }

            /// <summary>
            /// Rebuilds every path from its part, after the terrain or its vertical scale changed.
            /// </summary>
            public void SetAllDirty()
            {
                foreach (var path in CurrentPaths)
                {
                    path.BuildVertices();
                }
                IsBufferDirty = true;
            }

            public void SetupForRender(Matrix4 mvp, Vector3 camPos, Vector2 fadeOut)
            {
                if (_shader == null)
                {
                    ShaderProgram.GetOrCreate(_shaderName, ref _shader);
                    _GetUniforms();
                }
                GL.UseProgram(_shader.Id);
                OGL.EnableBlend();
                OGL.UniformMatrix4(_mvpID, false, ref mvp);
                OGL.Uniform3(_camPosID, ref camPos);
                OGL.Uniform2(_fadeoutID, fadeOut);
                _SetUniforms(mvp);
                _isSetUp = true;
            }

            protected virtual void _GetUniforms()
            {
                _mvpID = OGL.GetUniformLocation(_shader.Id, "MVP");
                _camPosID = OGL.GetUniformLocation(_shader.Id, "CamPosWorld");
                _biasID = OGL.GetUniformLocation(_shader.Id, "Bias");
                _fadeoutID = OGL.GetUniformLocation(_shader.Id, "Fadeout");
                _lineColorID = OGL.GetUniformLocation(_shader.Id, "LineColor");
            }

            protected virtual void _SetUniforms(Matrix4 mvp)
            {
            }

            protected virtual void _SetColor(bool isOutline)
            {
                var color = isOutline ? BorderColor : Color;
                OGL.Uniform3(_lineColorID, ref color);
            }

            public void Render()
            {
                if (!_isSetUp || CurrentPaths.Count == 0) return;
                _Upload();

                GL.BindBuffer(BufferTarget.ArrayBuffer, _bufferID);
                GL.VertexAttribPointer(0, 3, OGL.VertexAttribPointerType.Float, false, VertexByteSize, IntPtr.Zero);
                GL.EnableVertexAttribArray(0);

                // A negative outline thickness (small screens) leaves the outline pass out.
                if (UsesOutlines)
                {
                    _SetColor(true);
                    OGL.Uniform2(_biasID, new Vector2(1f, 0.002f));
                    _DrawPaths(true);
                }
                _SetColor(false);
                OGL.Uniform2(_biasID, new Vector2(3f, 0.017f));
                _DrawPaths(false);
            }

            private void _DrawPaths(bool isOutline)
            {
                foreach (var path in CurrentPaths)
                {
                    if (path.FirstVertex < 0 || path.Vertices.Length < 2) continue;
                    float width = isOutline ? path.OutlineThickness : path.LineThickness;
                    if (width <= 0) continue;
                    GL.LineWidth(width);
                    GL.DrawArrays(PrimitiveType.LineStrip, path.FirstVertex, path.Vertices.Length);
                }
            }

            /// <summary>
            /// Copies the paths into the vertex buffer after a change; paths past MaxVertices are
            /// not drawn.
            /// </summary>
            private unsafe void _Upload()
            {
                if (_bufferID == -1)
                {
                    OGL.GenBuffers("Pathway-" + Name, 1, out _bufferID);
                    OGL.AllocateMemory("Pathway-" + Name, MaxVertices * VertexByteSize, ref _vertexPtr);
                }
                if (!IsBufferDirty) return;
                IsBufferDirty = false;

                var dst = (Vector3*)_vertexPtr;
                _vertexCount = 0;
                foreach (var path in CurrentPaths)
                {
                    path.FirstVertex = -1;
                    if (_vertexCount + path.Vertices.Length > MaxVertices) continue;
                    path.FirstVertex = _vertexCount;
                    foreach (var v in path.Vertices)
                    {
                        dst[_vertexCount++] = v;
                    }
                }
                GL.BindBuffer(BufferTarget.ArrayBuffer, _bufferID);
                GL.BufferData(BufferTarget.ArrayBuffer, new IntPtr(_vertexCount * VertexByteSize), _vertexPtr, BufferUsage.DynamicDraw);
            }

            public void Cleanup()
            {
                _isSetUp = false;
                GL.DisableVertexAttribArray(0);
                OGL.DisableBlend();
                GL.UseProgram(Terrain3D.TileShader.Id);
            }

            public void Dispose()
            {
                Clear();
                OGL.DeleteBuffer(ref _bufferID);
                OGL.ReleaseMemory(MaxVertices * VertexByteSize, ref _vertexPtr);
                lock (s_All) s_All.Remove(this);
            }

            /// <summary>
            /// The GL context went away: every batch forgets its ids so they are made again in
            /// the next context.
            /// </summary>
            public static void OnDisposeAll()
            {
                lock (s_All)
                {
                    foreach (var batch in s_All)
                    {
                        batch._bufferID = -1;
                        batch._shader = null;
                        batch.IsBufferDirty = true;
                    }
                }
            }
        }
    }
}
