/*
 * Builds an instanced triangle mesh for aircraft-style symbols and draws up to 256 instances of
 * it, at most 64 per draw call. CreateAircraftShape lists 12 base positions and 12 UV entries,
 * turns 13 triangles into per-vertex position indices, and hands them to Batch.Init, which scales
 * and stores them. On the first Render with instances, Initialize repeats the index and vertex
 * lists 64 times into static GPU buffers, where each vertex is only a pair of numbers (position
 * index, instance slot). It also copies the positions and UVs into native memory for uniform
 * upload. AddInstance fills AllInstancesPosYaw, and Render copies it to native memory when IsDirty
 * is set, then uploads it as the InstanceData uniform one pack at a time.
 */
using OpenTK;
using OpenTK.Graphics.ES20;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using OGL = lorriRo.Vision3D.OGL;

namespace lorriRo.Vision3D
{
    public class Shape3D
    {
        static public Batch CreateAircraftShape()
        {
            // Actual shape
            {
                // Dimensions in model units before Batch.Init multiplies every position by the
                // baseScale of 4, e.g. fuse_length 5 becomes 20.
                float fuse_length = 5.0f;
                float fuse_wing_width = 2.5f;
                float fuse_wing_height = 0.7f;
                float fuse_top_height = 2f;
                float fuse_bottom_height = 0.294f;

                // Position i is referenced by index i from the triangle list below and pairs with
                // entry i of baseVertexUV, so both lists must keep 12 entries in the same order.
                OpenTK.Vector3[] baseVertexPositions = new OpenTK.Vector3[] {
                    new OpenTK.Vector3 (0f,              0f,                0f), // 0
                    new OpenTK.Vector3 (0f,              fuse_top_height,  fuse_length), // 1
                    new OpenTK.Vector3 (fuse_wing_height,fuse_wing_height, fuse_length), // 2
                    new OpenTK.Vector3 (fuse_wing_width, 0f,               fuse_length), // 3
                    new OpenTK.Vector3 (0f,             -fuse_bottom_height, fuse_length), // 4
                    new OpenTK.Vector3 (-fuse_wing_width,0f,               fuse_length), // 5
                    new OpenTK.Vector3 (-fuse_wing_height,fuse_wing_height,fuse_length), // 6

                    new OpenTK.Vector3 ( 0.0f,   0.0f,   0.0f), // 7
                    new OpenTK.Vector3 ( 0.0f,   0.0f,   0.0f), // 8 - RIGHT - Trafic symbol / cube
                    new OpenTK.Vector3 ( 0.075f, 0.0f,   0.15f), // 9
                    new OpenTK.Vector3 (-0.075f, 0.0f,   0.15f), // 10
                    new OpenTK.Vector3 ( 0.0f,  -1000f,  0.0f) // VERY OFF TO DISABLE
                    // vertices used by Trafic Symbol but not Aircraft
                };

                List<UVMap> baseVertexUV = new List<UVMap>(baseVertexPositions.Length);
                // Each call adds one UV of (multiple*u/256, multiple*v/256). Here u = 20*6/256 =
                // 0.46875 and v = 20*1/256 = 0.078125.
                UVMap.AddUVMap(baseVertexUV, 20, 6, 1);
                UVMap.AddUVMap(baseVertexUV, 20, 6, 5);
                UVMap.AddUVMap(baseVertexUV, 20, 8, 7);
                UVMap.AddUVMap(baseVertexUV, 20, 11, 8);
                UVMap.AddUVMap(baseVertexUV, 20, 6, 9);
                UVMap.AddUVMap(baseVertexUV, 20, 1, 8);
                UVMap.AddUVMap(baseVertexUV, 20, 4, 7);
                UVMap.AddUVMap(baseVertexUV, 20, 6, 12);

                // The last four UV entries, for positions 8 to 11, all map to (32/256, 32/256) =
                // (0.125, 0.125).
                UVMap.AddUVMap(baseVertexUV, 1, 32, 32);
                UVMap.AddUVMap(baseVertexUV, 1, 32, 32);
                UVMap.AddUVMap(baseVertexUV, 1, 32, 32);
                UVMap.AddUVMap(baseVertexUV, 1, 32, 32);

                List<OpenTK.Vector3> positions = new List<OpenTK.Vector3>(10);

                // Receives three position indices per triangle, 39 for the 13 triangles. They are
                // stored as floats because they reach the GPU as a float attribute.
                List<float> vertData = new List<float>(30); // 12 x 3
                List<ushort> indices = new List<ushort>(30); // 12 x 3
                #region Vert-Indices Setup
                // Build this before instances
                _AddTriangle(vertData, indices, 6, 2, 1); // Top Wing Right of fuse
                _AddTriangle(vertData, indices, 6, 4, 2); // Bottom Wing Right of fuse

                _AddTriangle(vertData, indices, 4, 3, 2); // Fuse Right
                _AddTriangle(vertData, indices, 5, 4, 6); // Fuse Bottom

                _AddTriangle(vertData, indices, 7, 3, 4); // Bottom Wing Left of fuse
                _AddTriangle(vertData, indices, 5, 7, 4); // Top Wing Left of fuse

                _AddTriangle(vertData, indices, 2, 0, 1); // Fuse Top Right
                _AddTriangle(vertData, indices, 3, 0, 2); // FuseRight Tail

                _AddTriangle(vertData, indices, 0, 6, 1); // Fuse Top Left
                _AddTriangle(vertData, indices, 0, 5, 6); // Fuse Left Tail

                _AddTriangle(vertData, indices, 9, 11, 8); // ReverseTrail
                _AddTriangle(vertData, indices, 11, 10, 8); // ReverseTrail
                _AddTriangle(vertData, indices, 10, 11, 9); // ReverseTrail
                #endregion Vert-Indices Setup

                Batch mesh = new Batch();
                // Init scales baseVertexPositions in place by 4 and loads the shared "Shape"
                // shader and the skin texture. The GPU buffers are created later, on the first
                // Render.
                mesh.Init("Shape", "AircraftSkin.png", "TrafficDot.png", 4f, vertData.ToArray(), baseVertexPositions, baseVertexUV.ToArray(), indices.ToArray());
                return mesh;
            }
        }
        /// <summary>
        /// Every triangle gets three new vertices instead of sharing them, so indices simply count
        /// up: the first call adds 0,1,2 and the second adds 3,4,5. vertData gets the matching
        /// position indices, so both lists always stay the same length.
        /// </summary>
        static private void _AddTriangle(List<float> vertData, List<ushort> indices, int idx1, int idx2, int idx3)
        {
            vertData.Add(idx1);
            vertData.Add(idx2);
            vertData.Add(idx3);

            indices.Add((ushort)indices.Count);
            indices.Add((ushort)indices.Count);
            indices.Add((ushort)indices.Count);
        }
        
        public Shape3D()
        {

        }

        public class Batch
        {
            /// <summary>
            /// Number of live slots at the front of AllInstancesPosYaw. Clear resets it to 0
            /// without touching the arrays.
            /// </summary>
            public int InstanceCount;

            public OpenTK.Vector3[] AllInstancesVelocity; // Known locally for offset calcs
            public Time TimeOfLastUpdate; // For position offset to simulate movement

            // Vertex-specific data -- always the same order and matches BaseVertexPositions
            public OpenTK.Vector4[] AllInstancesPosYaw;
            /// <summary>
            /// Native copy of AllInstancesPosYaw, MaxInstances * 16 bytes. It stays zero until
            /// Initialize runs, and Render uses that to decide when to initialize.
            /// </summary>
            IntPtr _allInstancesPosYawPtr; // Life is easier for understanding code if we measure bytes for OpenTK.Matrix functions
            int _allInstancesPosYawByteSize; // Life is easier for understanding code if we measure bytes for OpenTK.Matrix functions
            
            // Base Vertex Data
            public OpenTK.Vector3[] BaseVertexPositions; // Set ONCE at beginning, specified
            IntPtr _baseVertexPositionsPtr;// Life is easier for understanding code if we measure bytes for OpenTK.Matrix functions
            int _baseVertexPositionsByteSize;// Life is easier for understanding code if we measure bytes for OpenTK.Matrix functions
          
            // Full Vertex Data, based on multiple
            public UVMap[] BaseVertexUV;
            IntPtr _baseVertexUVPtr; // Life is easier for understanding code if we measure bytes for OpenTK.Matrix functions
            int _baseVertexUVByteSize; // Life is easier for understanding code if we measure bytes for OpenTK.Matrix functions

            /// <summary>
            /// One float per vertex, holding a position index. Its length is the vertex count per
            /// shape, which Initialize uses as the per-instance index offset.
            /// </summary>
            public float[] BaseVertexData; // indices pointing to base vertex data
            public ushort[] BaseIndices; // indices pointing to vertex data

            // Full Vertex Data, based on multiple
            // This is exactly what the GPU needs.
            ushort[] _allIndices;
            IntPtr _allIndicesPtr; // Life is easier for understanding code if we measure bytes for OpenTK.Matrix functions
            int _allIndicesByteSize; // Life is easier for understanding code if we measure bytes for OpenTK.Matrix functions
            /// <summary>
            /// -1 until Initialize generates the buffer.
            /// </summary>
            int _allIndicesBufferID = -1;

            Vector2[] _allVertexData;
            IntPtr _allVertexDataPtr; // Life is easier for understanding code if we measure bytes for OpenTK.Matrix functions
            int _allVertexDataByteSize; // Life is easier for understanding code if we measure bytes for OpenTK.Matrix functions
            int _allVertexDataBufferID = -1;

            // GPU doesn't access all positions every frame, can be smart about updates
            public bool IsDirty;

            /// <summary>
            /// Static, so every Batch shares one program. The uniform location ids below are static
            /// too and refer to this program.
            /// </summary>
            static public ShaderProgram Shader;


            /// <summary>
            /// Capacity of AllInstancesPosYaw. Its 256 Vector4 values take 256*4 floats.
            /// </summary>
            public const int MaxInstances = 256;
            public const int MaxShaderInstances = 64; // Larger numbers move weirdly.  Some programs cap at 128

            iTexture _texture;
            Sprite.Batch _icons;

            /// <summary>
            /// Looked up once, while s_UniformProjectionShaderID is -1. OnDisposeAll resets that
            /// one id, so the next Initialize looks all of them up again.
            /// </summary>
            static int s_UniformInstancesPosYawID = -1;
            static int s_UniformVertexPositionsID = -1;
            static int s_UniformVertexUVID = -1;
            static int s_UniformProjectionShaderID = -1;
            static int s_UniformCamPosID = -1;
            static int s_UniformScalingID = -1;
            static int s_UniformColorScalingID = -1;

            /// <summary>
            /// Indexed by Size cast to int in Render, so Size must map to 0..4. The chosen pair is
            /// uploaded as the Scaling uniform.
            /// </summary>
            public Vector2[] Sizes = new Vector2[5] {
                new Vector2(0.002f,   125),
                new Vector2(0.003f,  200),
                new Vector2(0.005f,  300),
                new Vector2(0.0075f, 400),
                new Vector2(0.009f,  500),
            };
            public Settings3D.Size Size;

            /// <summary>
            /// Uploaded unchanged as the ColorScaling uniform on each Render.
            /// </summary>
            public float ThrobFactor = 1f;


            public Batch() {

            }
            /// <summary>
            /// Must run before Render, since it allocates the instance arrays and fetches the
            /// shader and texture. vertPositions is changed in place, so the caller's array ends up
            /// scaled, e.g. (2.5, 0, 5) times 4 becomes (10, 0, 20).
            /// </summary>
            public void Init(string shaderName, string texturePath, string iconPath, float baseScale, float[] vertData, Vector3[] vertPositions, UVMap[] vertUV, ushort[] indices)
            {
                for (int i = 0; i < vertPositions.Length; i++)
                {
                    vertPositions[i] *= baseScale;
                }
                BaseVertexData = vertData;
                BaseVertexPositions = vertPositions;
                BaseVertexUV = vertUV;
                BaseIndices = indices;

                AllInstancesPosYaw = new OpenTK.Vector4[MaxInstances];
                AllInstancesVelocity = new OpenTK.Vector3[MaxInstances];

                // Fills the static Shader only for the first Batch. Later calls return at once
                // because it is already set.
                ShaderProgram.GetOrCreate(shaderName, ref Shader);
                _texture = TextureManager.Instance.Get(texturePath, true);
            }
            /// <summary>
            /// Releases this batch's native memory and GL buffers. The shared Shader is released
            /// only by OnDisposeAll.
            /// </summary>
            public void Dispose()
            {
                OGL.ReleaseMemory(_allInstancesPosYawByteSize, ref _allInstancesPosYawPtr);
                OGL.ReleaseMemory(_baseVertexPositionsByteSize, ref _baseVertexPositionsPtr);
                OGL.ReleaseMemory(_baseVertexUVByteSize, ref _baseVertexUVPtr);

                OGL.ReleaseMemory(_allIndicesByteSize, ref _allIndicesPtr);
                OGL.DeleteBuffer(ref _allIndicesBufferID);
                OGL.ReleaseMemory(_allVertexDataByteSize, ref _allVertexDataPtr);
                OGL.DeleteBuffer(ref _allVertexDataBufferID);
            }
            static public void OnDisposeAll()
            {
                // Also clears the static Shader. Resetting the projection id makes the next
                // Initialize look up every uniform again against the new program.
                OGL.DeleteShader(ref Shader);
                s_UniformProjectionShaderID = -1;
            }
            /// <summary>
            /// Runs lazily from the first Render with instances, so a GL context and the compiled
            /// Shader must exist by then.
            /// </summary>
            private void Initialize()
            {
                // Assume OGL.BindAttributeLocationSafe was done (previously)

                //==================================
                _allInstancesPosYawByteSize = MaxInstances * 4 * sizeof(float); // local to GPU
                OGL.AllocateMemory("Shape3D.InstancesPosYaw", _allInstancesPosYawByteSize, ref _allInstancesPosYawPtr);

                //==================================
                #region INELEGANT?
                int indicesPerShape = BaseIndices.Length;
                // This is a vertex count, since _AddTriangle adds one vertData entry per vertex.
                int vertsPerShape = BaseVertexData.Length;

                _allIndices = new ushort[MaxShaderInstances * indicesPerShape];
                int allIndicesIdx = 0;
                int indexOffset = 0;
                // Copy i of the index list is offset by i * vertsPerShape. With 39 vertices, copy
                // 2 uses indices 78 to 116, and the largest index, 64*39-1 = 2495, fits in a
                // ushort.
                for (int i = 0; i < MaxShaderInstances; i++)
                {
                    for (int j = 0; j < indicesPerShape; j++)
                    {
                        _allIndices[allIndicesIdx++] = (ushort)(BaseIndices[j] + indexOffset);
                    }
                    indexOffset += vertsPerShape;
                }
                _allIndicesByteSize = _allIndices.Length * sizeof(ushort);
                OGL.AllocateMemory("Shape3D.Indices", _allIndicesByteSize, ref _allIndicesPtr);

                unsafe
                {
                    // Pins the managed array so its address stays fixed during the copy into
                    // native memory.
                    fixed (ushort* data = &_allIndices[0])
                    {
                        Platform.Instance.MemoryCopy(_allIndicesPtr, (IntPtr)data, (uint)_allIndicesByteSize);
                    }
                }

                //==================================
                _allVertexData = new Vector2[MaxShaderInstances * vertsPerShape];
                // Each vertex becomes (position index, instance slot i), with i from 0 to 63. That
                // matches the slot within the pack uploaded to InstanceData for each draw.
                allIndicesIdx = 0;
                for (int i = 0; i < MaxShaderInstances; i++)
                {
                    for (int j = 0; j < vertsPerShape; j++)
                    {
                        _allVertexData[allIndicesIdx++] = new Vertex(BaseVertexData[j], i).Value;
                    }
                }
                // Each Vector2 is two floats, 8 bytes, the same as Vertex.Stride.
                _allVertexDataByteSize = _allVertexData.Length * sizeof(float) * 2;
                OGL.AllocateMemory("Shape3D.Vertices", _allVertexDataByteSize, ref _allVertexDataPtr);

                unsafe
                {
                    fixed (Vector2* data0 = &_allVertexData[0])
                    {
                        Platform.Instance.MemoryCopy(_allVertexDataPtr, (IntPtr)data0, (uint)_allVertexDataByteSize);
                    }
                }

                //==================================
                _baseVertexPositionsByteSize = BaseVertexPositions.Length * 3 * sizeof(float);
                // 12 positions * 3 floats * 4 bytes = 144 bytes, later passed to GL.Uniform3 as a
                // float array.
                OGL.AllocateMemory("Shape3D.BaseVertPos", _baseVertexPositionsByteSize, ref _baseVertexPositionsPtr);

                unsafe
                {
                    fixed (OpenTK.Vector3* data2 = &BaseVertexPositions[0])
                    {
                        Platform.Instance.MemoryCopy(_baseVertexPositionsPtr, (IntPtr)data2, (uint)_baseVertexPositionsByteSize);
                    }
                }
                //==================================
                _baseVertexUVByteSize = BaseVertexUV.Length * 2 * sizeof(float);
                // Relies on UVMap's sequential Pack = 4 layout being exactly two floats, so 12
                // entries take 96 bytes.
                OGL.AllocateMemory("Shape3D.BaseVertUV", _baseVertexUVByteSize, ref _baseVertexUVPtr);

                unsafe
                {
                    fixed (UVMap* data3 = &BaseVertexUV[0])
                    {
                        Platform.Instance.MemoryCopy(_baseVertexUVPtr, (IntPtr)data3, (uint)_baseVertexUVByteSize);
                    }
                }
                #endregion INELEGANT?

                //==================================
                OGL.GenBuffers("ShapeI", 1, out _allIndicesBufferID);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, _allIndicesBufferID);
                // StaticDraw, because neither buffer changes after this; per-frame data goes
                // through uniforms instead.
                GL.BufferData(BufferTarget.ElementArrayBuffer, _allIndicesByteSize, _allIndicesPtr, BufferUsage.StaticDraw);

                OGL.GenBuffers("ShapeV", 1, out _allVertexDataBufferID);
                GL.BindBuffer(BufferTarget.ArrayBuffer, _allVertexDataBufferID);
                GL.BufferData(BufferTarget.ArrayBuffer, _allVertexDataByteSize, _allVertexDataPtr, BufferUsage.StaticDraw);

                // Uniform locations belong to the shared program, so they are fetched once for all
                // batches.
                if (s_UniformProjectionShaderID == -1)
                {
                    s_UniformProjectionShaderID = OGL.GetUniformLocation(Shape3D.Batch.Shader.Id, "MVP");
                    s_UniformCamPosID = OGL.GetUniformLocation(Shape3D.Batch.Shader.Id, "CamPosWorld");
                    s_UniformScalingID = OGL.GetUniformLocation(Shape3D.Batch.Shader.Id, "Scaling");
                    s_UniformColorScalingID = OGL.GetUniformLocation(Shape3D.Batch.Shader.Id, "ColorScaling");

                    s_UniformInstancesPosYawID = OGL.GetUniformLocation(Shape3D.Batch.Shader.Id, "InstanceData");
                    s_UniformVertexPositionsID = OGL.GetUniformLocation(Shape3D.Batch.Shader.Id, "VertexPositions");
                    s_UniformVertexUVID = OGL.GetUniformLocation(Shape3D.Batch.Shader.Id, "VertexUVs");
                }
            }

            private bool _UpdatePositions()
            {
                return false;
            }
            public void Render(OpenTK.Matrix4 mvp, OpenTK.Vector3 camLoc)
            {
                // Nothing to draw. This also defers Initialize until the first frame with at least
                // one instance.
                if (InstanceCount == 0)
                {
                    return;
                }
                if (_allInstancesPosYawPtr == IntPtr.Zero)
                {
                    Initialize();
                }
                // A negative texture ID means the texture has not been loaded yet.
                if(_texture.ID < 0) 
                {
                    _texture.EnsureLoaded();
                }
                // VVV VOLATILE VVV
                unsafe
                {
                    GL.UseProgram(Shape3D.Batch.Shader.Id);

                    // Vert-specific values
                    GL.BindBuffer(BufferTarget.ArrayBuffer, _allVertexDataBufferID);
                    // Attribute 0 is two floats per vertex, tightly packed (stride 0). It must be
                    // the location ShaderProgram bound for the first shader parameter.
                    GL.VertexAttribPointer(0, 2, OGL.VertexAttribPointerType.Float, false, 0, IntPtr.Zero);
                    GL.EnableVertexAttribArray(0);

                    // Memory block shifting for changing positions
                    if (_UpdatePositions() || IsDirty)
                    {
                        // Reached only when IsDirty is set, since _UpdatePositions returns false.
                        // AddInstance does not set IsDirty, so callers set it after changing
                        // instances, or the native copy keeps the old positions.
                        IsDirty = false;
                        // 16 bytes per instance, one Vector4 (x, y, z, yaw); 10 instances copy 160
                        // bytes.
                        uint rawPosByteLength = (uint)(InstanceCount * 16);

                        fixed (Vector4* data1 = &AllInstancesPosYaw[0])
                        {
                            Platform.Instance.MemoryCopy(_allInstancesPosYawPtr, (IntPtr)data1, rawPosByteLength);
                        }
                   }
                    // Everything else is static

                    OGL.UniformMatrix4(Shape3D.Batch.s_UniformProjectionShaderID, false, ref mvp);
                    OGL.Uniform3(Shape3D.Batch.s_UniformCamPosID, ref camLoc);
                    Vector2 scale = this.Sizes[(int)Size];
                    OGL.Uniform2(Shape3D.Batch.s_UniformScalingID, scale);
                    GL.Uniform1(Shape3D.Batch.s_UniformColorScalingID, ThrobFactor);

                    // Uploads all 12 base positions and UVs every frame from the native copies
                    // made in Initialize.
                    GL.Uniform3(s_UniformVertexPositionsID, BaseVertexPositions.Length, (float*)_baseVertexPositionsPtr);
                    GL.Uniform2(s_UniformVertexUVID, BaseVertexUV.Length, (float*)_baseVertexUVPtr);

                    GL.BindTexture(TextureTarget.Texture2D, _texture.ID);
                    
                    GL.BindBuffer(BufferTarget.ElementArrayBuffer, _allIndicesBufferID);

                    // Draws in packs of up to 64. InstanceCount 150 gives packs of 64, 64 and 22,
                    // with remaining going 150, 86, 22 and then -42, which ends the loop.
                    var remaining = InstanceCount;
                    var pP = (float*)_allInstancesPosYawPtr;
                    int d = Batch.MaxInstances;

                    while (true)
                    {
                        int instanceCountPack = remaining < Batch.MaxShaderInstances ? remaining : Batch.MaxShaderInstances;

                        GL.Uniform4(s_UniformInstancesPosYawID, instanceCountPack, pP);
                        // The index copies are laid out per instance, so drawing the first 39 *
                        // pack indices covers exactly that many instances.
                        int dataLength = BaseIndices.Length * instanceCountPack;
                        GL.DrawElements(BeginMode.Triangles, dataLength, DrawElementsType.UnsignedShort, IntPtr.Zero);

                        remaining -= Batch.MaxShaderInstances;
                        if (remaining <= 0)
                            break;

                        // d is 256 floats, which is 64 Vector4 values, so pP moves to the first
                        // instance of the next pack.
                        pP += d;
                    };
                }
                // ^^^ VOLATILE ^^^

                GL.UseProgram(Terrain3D.TileShader.Id);
            }

            /// <summary>
            /// Stores one instance and returns its slot. When all 256 slots are full, the count is
            /// stepped back so the new entry overwrites slot 255. The position is advanced along
            /// the velocity by msecAge and then kept at or above terrain height.
            /// </summary>
            public ushort AddInstance(Coordinate loc, Altitude msl, Angle yaw, Speed speed, VerticalSpeed vertSpeed, float msecAge)
            {
                int T = InstanceCount;
                if (InstanceCount >= MaxInstances)
                {
                    Log.WarnLimited("ShapeBatch array too small.  Shape Instance not added");
                    T--;
                    InstanceCount--;
                }

                // To Three.0 coordinates
                Terrain3D.Instance.GetPositionAndVelocity(loc, msl, yaw, speed, vertSpeed, out Vector3 pos3D, out Vector3 velocity);
                AllInstancesVelocity[T] = velocity;
                // Extrapolates the stored position as pos + msecAge * velocity.
                pos3D = pos3D + msecAge * velocity;

                // Safty for velocity.  Ex: A on ground moving away from E causes y value to drop over time
                float safetyY = Terrain3D.YScale * Terrain3D.GetElevation(loc).Feet;
                // Clamps Y to the terrain elevation at loc in feet times YScale, so the stored
                // position is never below that height.
                if (pos3D.Y < safetyY)
                {
                    pos3D.Y = safetyY;
                }

                // Yaw goes in W, in radians, completing the 16-byte record that Render copies.
                AllInstancesPosYaw[T] = new OpenTK.Vector4(pos3D, (float)yaw.InRadians());

                InstanceCount++;
                return (ushort)T;
            }
            /// <summary>
            /// Only the count is reset. Old values stay in the arrays until later AddInstance calls
            /// overwrite them.
            /// </summary>
            public void Clear()
            {
                InstanceCount = 0;
            }
        }


        /// <summary>
        /// Per-vertex attribute: two floats that the GPU receives as indices, not as coordinates.
        /// </summary>
        public struct Vertex
        {
            /// <summary>
            /// Casting the float back to int truncates it, which is exact for the small
            /// whole-number indices stored here.
            /// </summary>
            public int PosIndex { get { return (int)Value.X; } }
            public int InstanceIndex { get { return (int)Value.Y; } }

            public Vector2 Value; // X == PositionIndex, Y == InstanceIndex
            public const int Stride = 2 * sizeof(float);

            public Vertex(float posIndex, int instIndex)
            {
                Value = new Vector2(posIndex, instIndex);
            }
            public override string ToString()
            {
                string S = "Vert[";
                S += this.Value.ToString();
                S += "]";
                return S;
            }
        }

        /// <summary>
        /// Sequential layout with Pack = 4 keeps each entry as two consecutive floats, so an array
        /// can be copied byte for byte into the uniform upload buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct UVMap
        {
            /// <summary>
            /// UV inputs are counted in pixels of a 256-pixel image, and InvImageSize turns them
            /// into 0..1 texture coordinates.
            /// </summary>
            public const int ImageSize = 256;
            public const float InvImageSize = 1f / ImageSize;

            public Vector2 UV;
            public const int Stride = 2 * sizeof(float);

            static public void AddUVMap(List<UVMap> list, int multiple, int u, int v)
            {
                UVMap map = new UVMap(InvImageSize * (multiple * u), InvImageSize * (multiple * v));
                list.Add(map);
            }
            private UVMap(float u, float v)
            {
                UV = new Vector2(u, v);
            }
            public override string ToString()
            {
                string S = "UV[";
                S += this.UV.ToString();
                S += "]";
                return S;
            }
        }
    }
}
