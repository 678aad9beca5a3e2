/*
 * Builds and draws a textured 3D runway for an airport with OpenGL ES 2.0. The runway is a centre
 * strip plus a shoulder strip on each side, 12 vertices in all. Vertex positions come from the
 * runway's two end points, placed in the scene by Terrain3D. The index buffer, texture, shader and
 * uniform locations are static and shared by every instance. Each instance owns only its vertex
 * buffer. Instances come from GetOrCreate and go back to a reuse queue through Recycle. Per frame
 * the caller runs SetupForRender once, then Render for each runway, then CleanupRender.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using OpenTK;
using OpenTK.Graphics.ES20;

namespace lorriRo.Vision3D
{
    /// <summary>
    /// Holds one runway's geometry and GPU vertex buffer; the constructor is private, so instances
    /// are obtained only through GetOrCreate.
    /// </summary>
    public class Runway3D
    {
        /// <summary>
        /// Obtained by name ("Runway") in GetOrCreate and deleted in OnDisposeAll; uniform
        /// locations below are looked up against its Id.
        /// </summary>
        public static ShaderProgram Shader;
        private static int s_ProjectionShaderID = -1;
        private static int s_CamPosShaderID = -1;

        #region Models and Textures

        /// <summary>
        /// Loaded in _Configure from "runways.png" and loaded again when it is null or disposed;
        /// the UVs in _UpdateRunway index into regions of this one image.
        /// </summary>
        private static iTexture s_Texture;

        /// <summary>
        /// GL buffer holding the 18 shared indices; -1 means _InitOnce has not run yet, which
        /// SetupForRender checks.
        /// </summary>
        private static int s_IndicesID = -1;
        private static int s_NumIndices = 0;

        //! Single copy unique to all runways. ONLY created once
        //! for a runway will be shared by all runways.
        private static ushort[] s_IndicesAry;

        //! Holds s_IndicesAry on the heap where it can't be moved by GC
        private static IntPtr s_IndicesDataPtr;

        #endregion

        /// <summary>
        /// Must match the highest index in s_IndicesAry plus one (indices go up to 11) and sets the
        /// vertex byte size computed in _InitOnce.
        /// </summary>
        public static int VertexCount = 12;
        /// <summary>
        /// Sequential layout with no padding gives 12+8+8+12 = 40 bytes, matching Stride and the
        /// attribute offsets 0, 12, 20 and 28 used by VertexAttribPointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct Vertex
        {
            public const int Stride = 40;
            public Vector3 VertexPos;
            public Vector2 UV;

            //! The XZ coordinates in the horizontal plane indicating the direction
            //! that is considered the "across the runway" direction and the normal for the
            //! lighting. Depending on the type of vertex, the direction could vary
            //! However the lighting normal will always be perpendicular to this
            //! direction. For edge vertices, they are sideways (normal = (0,1,0))
            public Vector2 SidewaysXZ;

            //! Y is height above ground. X and Z are at the center of the runway at the
            //! intersection of the runway and the runway's centerline. This allows the shader to
            //! calculate the distance to the centerline.
            public Vector3 RunwayCenter;

            /// <summary>
            /// Only v is multiplied by vScale; for example v = 0.25 with vScale = 40 stores UV.Y =
            /// 10.
            /// </summary>
            public Vertex(Vector3 pos, Vector2 sidwaysXZ, Vector3 runwayCenter, //< XZ is at the centerline, always at height above terrain
                          float u, float v, float vScale)
            {
                VertexPos = pos;
                SidewaysXZ = sidwaysXZ;
                RunwayCenter = runwayCenter;
                UV = new Vector2(u, vScale * v);
            }

            public override string ToString()
            {
                return "Vert[" + VertexPos + " : " + UV + "]";
            }
        };

        /// <summary>
        /// Managed copy of the 12 vertices, rebuilt by _UpdateRunway and copied to _vertexDataPtr
        /// before each upload.
        /// </summary>
        Vertex[] _verticesAry;
        //! System heap allocation referenced by _vertexDataPtr
        IntPtr _vertexDataPtr;

        /// <summary>
        /// -1 until the first Render calls Initialize; a recycled instance keeps its buffer, so
        /// later reuse only re-uploads data.
        /// </summary>
        int _vertexBufferID = -1;
        public Airport.Header Airport;
        public AirportRunway Runway;

        /// <summary>
        /// Reuses a queued instance when one is available, otherwise creates one; either way
        /// _Configure marks it dirty so the next Render rebuilds the geometry for the new runway.
        /// </summary>
        public static Runway3D GetOrCreate(Airport.Header apt, AirportRunway rw)
        {
            ShaderProgram.GetOrCreate("Runway", ref Shader);
            Runway3D o = s_Cache.Count > 0 ? s_Cache.Dequeue() : new Runway3D();
            o._Configure(apt, rw);

            return o;
        }

        private Runway3D() { }
        bool _isDirty = true;
        private void _Configure(Airport.Header apt, AirportRunway runway)
        {
            _isDirty = true;
            Airport = apt;
            Runway = runway;
            if( s_Texture == null ||
                s_Texture.IsDisposed )
            {
                s_Texture = TextureManager.Instance.Get("runways.png", false);
            }
        }

        /// <summary>
        /// Queues the instance for reuse without freeing its GPU buffer or unmanaged memory; those
        /// are freed only by Dispose.
        /// </summary>
        public void Recycle()
        {
            s_Cache.Enqueue(this);
        }
        /// <summary>
        /// Frees this instance's vertex buffer and its unmanaged vertex copy, whose size is the
        /// shared s_VertexArrayByteSize.
        /// </summary>
        public void Dispose()
        {
            OGL.DeleteBuffer(ref _vertexBufferID);
            OGL.ReleaseMemory(s_VertexArrayByteSize, ref _vertexDataPtr);
        }
        /// <summary>
        /// Disposes only the instances sitting in the reuse queue, then releases the shared shader,
        /// index buffer and texture reference.
        /// </summary>
        public static void OnDisposeAll()
        {
            while( s_Cache.Count > 0 )
                s_Cache.Dequeue().Dispose();

            // Could try to pool these, but IMO,
            // very unlikely as runways require new geometry anyway
            OGL.DeleteShader(ref Shader);
            OGL.DeleteBuffer(ref s_IndicesID);
            s_Texture = null;
        }

        /**
         * Len = ~270
         alt = 120
         
         Triangle Verts:

         4 (1 is base P)
         | \
         |  \
         |   \
         | [P11]9
         |     .      
         |      .      |
         |       .     |  |HdngV ~4000
         L[P5]2...[P3]0-----.V
         |       '     |  |HdngV
         |      '      
         | [P10]8      
         |   / 
         |  /
         | /
         6 (7 is recip P)

        **/

        void _UpdateRunway()
        {
            // Both runway ends are converted to scene coordinates, and the runway elevation from
            // the data is passed in feet.
            Vector3 p0 = Terrain3D.Instance.GetPos3D(Runway.BaseEnd.Location, Altitude.FromFeet(Runway.BaseEnd.Elevation));
            Vector3 p1 = Terrain3D.Instance.GetPos3D(Runway.ReciprocalEnd.Location, Altitude.FromFeet(Runway.ReciprocalEnd.Elevation));

            // An elevation of 0 is treated as unknown, so that end is placed at the airport
            // elevation scaled by Terrain3D.YScale.
            if( Runway.BaseEnd.Elevation == 0 )
                p0.Y = Terrain3D.YScale * Airport.MoreInfo.Elevation;
            if( Runway.ReciprocalEnd.Elevation == 0 )
                p1.Y = Terrain3D.YScale * Airport.MoreInfo.Elevation;

            // Vert Info
            float elevationScale = 1;

            // center becomes RunwayCenter for every vertex; eastwest is flattened to XZ so that
            // its length is the horizontal runway length.
            Vector3 center = 0.5f * (p0+p1);
            Vector3 eastwest = p1 - p0;
            eastwest.Y = 0;

            float hdngV = eastwest.Length / elevationScale;
            eastwest.Normalize();

            // Adding pi/2 to the heading angle gives (sin,0,cos) perpendicular to the runway in
            // the XZ plane. With heading (sin t, cos t), the result is (cos t, -sin t), whose dot
            // product with the heading is 0.
            double angRad = Math.Atan2(eastwest.X, eastwest.Z) + Math.PI/2;
            float sin = (float)Math.Sin(angRad);
            float cos = (float)Math.Cos(angRad);

            // Half the width, using an integer shift; for example 150 ft gives 75 and 151 ft also
            // gives 75. v2 reaches 25 units further out for the shoulder edge.
            Vector3 v1 = elevationScale * (Runway.Width.Feet >> 1) * new Vector3(sin,0,cos);
            Vector3 v1_norm = v1;
            v1_norm.NormalizeFast();
            Vector3 v2 = v1 + 25 * v1_norm;

            Vector3 p0_a = (p0 + v1);
            Vector3 p0_b = (p0 - v1);
            Vector3 p1_a = (p1 + v1);
            Vector3 p1_b = (p1 - v1);

            Vector3 p0_a2 = (p0 + v2);
            Vector3 p0_b2 = (p0 - v2);
            Vector3 p1_a2 = (p1 + v2);
            Vector3 p1_b2 = (p1 - v2);

            Vector2 sideway = new Vector2(v1.X, v1.Z);
            Vector2 sideway_inv = -sideway;

            // The shoulder's outer SidewaysXZ is 1.12 times the edge value, and elevScale further
            // multiplies it at the outer shoulder vertices.
            Vector2 sideway2 = 1.12f * sideway;
            Vector2 sideway_inv2 = -sideway2;

            // Length divided by width repeats the surface texture along the runway. For example,
            // 4000 long and 100 wide gives 40, so the far end gets v = 0.25 * 40 = 10, while the
            // near end stays at 0.
            float hdngV2 = (hdngV / Runway.Width.Feet);
            float elevScale = 4.2f;

            // Vertices 0 to 3 are the runway surface between the two ends, using the 0 to 0.25 u
            // range of the texture.
            _verticesAry[0] = new Vertex(p1_b, sideway_inv, center, 0.00f, 0.25f, hdngV2);
            _verticesAry[1] = new Vertex(p1_a, sideway, center,     0.25f, 0.25f, hdngV2);
            _verticesAry[2] = new Vertex(p0_b, sideway_inv, center, 0.00f, 0.00f, 1);
            _verticesAry[3] = new Vertex(p0_a, sideway, center,     0.25f, 0.00f, 1);

            // Vertices 4 to 7 form the shoulder on the minus side; the inner pair reuses the
            // runway edge positions and the outer pair lies at p -/+ v2.
            _verticesAry[4] = new Vertex(p1_b2, elevScale * sideway_inv2, center, 0.3f, 0.2f, 1);
            _verticesAry[5] = new Vertex(p1_b, sideway_inv, center, 0.45f, 0.2f, 1);
            _verticesAry[6] = new Vertex(p0_b2, elevScale * sideway_inv2, center, 0.30f, 0.05f, 1);
            _verticesAry[7] = new Vertex(p0_b, sideway_inv, center, 0.45f, 0.05f, 1);

            // Vertices 8 to 11 mirror the shoulder on the plus side with the same texture
            // rectangle (u 0.30 to 0.45, v 0.05 to 0.20).
            _verticesAry[8] = new Vertex(p1_a, sideway, center, 0.30f, 0.20f, 1);
            _verticesAry[9] = new Vertex(p1_a2, elevScale * sideway2, center, 0.45f, 0.2f, 1);
            _verticesAry[10] = new Vertex(p0_a, sideway, center, 0.30f, 0.05f, 1);
            _verticesAry[11] = new Vertex(p0_a2, elevScale * sideway2, center, 0.45f, 0.05f, 1);
        }

        static void _InitOnce()
        {
            // The index array and vertex byte size are created once per process, but the GL index
            // buffer is regenerated each time this runs.
            if( s_IndicesAry == null )
            {
                s_VertexArrayByteSize = Vertex.Stride * VertexCount;
                s_IndicesAry = new UInt16[]
                    {
                        2,0,1,
                        1,3,2,

                        6,4,5,
                        5,7,6,

                        10,8,9,
                        9,11,10
                    };
            }

            // 18 indices times 2 bytes gives 36 bytes.
            int indByteCount = s_IndicesAry.Count() * sizeof(UInt16);

            // The index buffer is shared by all runways; its data is uploaded here and in Initialize.
            OGL.GenBuffers("RunwayI", 1, out s_IndicesID);
            s_NumIndices = s_IndicesAry.Length;

            // Allocate and transfer to GPU
            OGL.AllocateMemory("RunwayIndices", indByteCount, ref s_IndicesDataPtr);
            unsafe
            {
                // fixed pins the managed array so its address stays valid during the copy into
                // unmanaged memory.
                fixed( ushort* pointerToStart = &s_IndicesAry[0] )
                {
                    Platform.Instance.MemoryCopy(s_IndicesDataPtr, (IntPtr)pointerToStart, (uint)indByteCount);
                }
            }

            // Leaves the index buffer bound to ElementArrayBuffer.
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, s_IndicesID);
            GL.BufferData(BufferTarget.ElementArrayBuffer,
                new System.IntPtr(indByteCount), s_IndicesDataPtr, BufferUsage.DynamicDraw);
        }

        static int s_VertexArrayByteSize;
        /// <summary>
        /// Allocates and uploads this instance's vertex data; it relies on s_VertexArrayByteSize
        /// and s_IndicesID from _InitOnce, so SetupForRender must run before the first Render.
        /// </summary>
        public void Initialize()
        {
            _verticesAry = new Vertex[VertexCount];
            _UpdateRunway();

            OGL.AllocateMemory("RunwayVerts", s_VertexArrayByteSize, ref _vertexDataPtr);
            unsafe
            {
                fixed( Vertex* pointerToStart = &_verticesAry[0] )
                {
                    Platform.Instance.MemoryCopy(_vertexDataPtr, (IntPtr)pointerToStart, (uint)s_VertexArrayByteSize);
                }
            }

            // Uploads the shared index data again from s_IndicesDataPtr into the shared index
            // buffer.
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, s_IndicesID);
            GL.BufferData(BufferTarget.ElementArrayBuffer,
                new System.IntPtr(sizeof(ushort) * s_NumIndices), s_IndicesDataPtr, BufferUsage.DynamicDraw);

            OGL.GenBuffers("RunwayV", 1, out _vertexBufferID);
            GL.BindBuffer(BufferTarget.ArrayBuffer, _vertexBufferID);
            GL.BufferData(BufferTarget.ArrayBuffer,
                new System.IntPtr(s_VertexArrayByteSize), _vertexDataPtr, BufferUsage.StaticDraw);
        }

        /// <summary>
        /// Must run once before any Render in a frame; it lazily creates shared resources and sets
        /// program, uniforms, texture and attribute layout.
        /// </summary>
        public static void SetupForRender(Matrix4 mvp, Vector3 camLoc)
        {
            if( s_IndicesID == -1 )
                _InitOnce();
            // Uniform locations are looked up once and kept in statics.
            if( s_ProjectionShaderID == -1 )
            {
                s_ProjectionShaderID = OGL.GetUniformLocation(Shader.Id, "MVP");
                s_CamPosShaderID = OGL.GetUniformLocation(Shader.Id, "CamPosWorld");
            }

            if( s_Texture.ID < 0 )
                s_Texture.EnsureLoaded();

            GL.UseProgram(Shader.Id);
            // Depth testing is off while runways draw, so they draw over terrain regardless of
            // depth; CleanupRender turns it back on.
            GL.Disable(OGL.EnableCap.DepthTest);

            OGL.UniformMatrix4(s_ProjectionShaderID, false, ref mvp);
            OGL.Uniform3(s_CamPosShaderID, ref camLoc);

            GL.BindTexture(TextureTarget.Texture2D, s_Texture.ID);

            // These are for the verts
            GL.VertexAttribPointer((int)TileSurface3D.Attributes.VertexPos, 3,
                                OGL.VertexAttribPointerType.Float, false,
                                Vertex.Stride, System.IntPtr.Zero);
            GL.EnableVertexAttribArray((int)TileSurface3D.Attributes.VertexPos); // Vertex XYZ

            GL.VertexAttribPointer((int)TileSurface3D.Attributes.VertexUV, 2,
                                OGL.VertexAttribPointerType.Float, false,
                                Vertex.Stride, new System.IntPtr(0 + sizeof(float)*3));
            GL.EnableVertexAttribArray((int)TileSurface3D.Attributes.VertexUV); // Vertex UV

            GL.VertexAttribPointer((int)TileSurface3D.Attributes.SideWaysXZ, 2,
                                OGL.VertexAttribPointerType.Float, false,
                                Vertex.Stride, new System.IntPtr(0 + sizeof(float) * 5));
            GL.EnableVertexAttribArray((int)TileSurface3D.Attributes.SideWaysXZ); // Vertex X-Axis XZ

            GL.VertexAttribPointer((int)TileSurface3D.Attributes.RunwayCenter, 3,
                                OGL.VertexAttribPointerType.Float, false,
                                Vertex.Stride, new System.IntPtr(0 + sizeof(float) * 7));
            GL.EnableVertexAttribArray((int)TileSurface3D.Attributes.RunwayCenter); // Runway center
        }
        /// <summary>
        /// Reverses SetupForRender for the next pass by disabling three of the runway attributes,
        /// switching back to the terrain tile shader and re-enabling depth testing.
        /// </summary>
        public static void CleanupRender()
        {
            GL.DisableVertexAttribArray((int)TileSurface3D.Attributes.VertexUV);
            GL.DisableVertexAttribArray((int)TileSurface3D.Attributes.SideWaysXZ);
            GL.DisableVertexAttribArray((int)TileSurface3D.Attributes.RunwayCenter);

            GL.UseProgram(Terrain3D.TileShader.Id);
            GL.Enable(OGL.EnableCap.DepthTest);
        }

        /// <summary>
        /// Draws one runway and expects SetupForRender to have run earlier in the frame.
        /// </summary>
        public void Render()
        {
            // On the first call Initialize builds and uploads the geometry. Because _isDirty
            // starts true, the dirty branch below then rebuilds and uploads it once more.
            if( _vertexBufferID == -1 )
            {
                Initialize();
            }

            GL.BindBuffer(BufferTarget.ArrayBuffer, _vertexBufferID);

            // Attribute pointers record the buffer bound to ArrayBuffer when they are set, so they
            // are set again here after binding this runway's buffer.
            GL.VertexAttribPointer((int)TileSurface3D.Attributes.VertexPos, 3,
                                OGL.VertexAttribPointerType.Float, false,
                                Vertex.Stride, System.IntPtr.Zero);
            GL.VertexAttribPointer((int)TileSurface3D.Attributes.VertexUV, 2,
                                OGL.VertexAttribPointerType.Float, false,
                                Vertex.Stride, new System.IntPtr(0 + sizeof(float) * 3));
            GL.VertexAttribPointer((int)TileSurface3D.Attributes.SideWaysXZ, 2,
                                OGL.VertexAttribPointerType.Float, false,
                                Vertex.Stride, new System.IntPtr(0 + sizeof(float) * 5));
            GL.VertexAttribPointer((int)TileSurface3D.Attributes.RunwayCenter, 3,
                                OGL.VertexAttribPointerType.Float, false,
                                Vertex.Stride, new System.IntPtr(0 + sizeof(float) * 7));

            // Set by _Configure, so a recycled instance reconfigured for another runway rebuilds
            // its vertices here into its existing buffer.
            if( _isDirty )
            {
                _isDirty = false;
                _UpdateRunway();
                unsafe
                {
                    // Copy the vertex data to the heap for GC
                    fixed( Vertex* pointerToStart = &_verticesAry[0] )
                    {
                        Platform.Instance.MemoryCopy(_vertexDataPtr, (IntPtr)pointerToStart, (uint)s_VertexArrayByteSize);
                    }
                }

                // Uses the ArrayBuffer bound above, replacing the whole 480-byte vertex buffer (12
                // vertices of 40 bytes).
                GL.BufferData(BufferTarget.ArrayBuffer,
                    new System.IntPtr(s_VertexArrayByteSize), _vertexDataPtr, BufferUsage.StaticDraw);
            }

            // Draws six triangles from 18 shared indices, forming three quads: the runway surface
            // and the two shoulders.
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, s_IndicesID);
            GL.DrawElements(
                    BeginMode.Triangles, s_NumIndices,
                    DrawElementsType.UnsignedShort, System.IntPtr.Zero);
        }

        /// <summary>
        /// Holds recycled instances for GetOrCreate; OnDisposeAll empties it.
        /// </summary>
        static Queue<Runway3D> s_Cache = new Queue<Runway3D>();
    }
}
