/*
 * Draws many textured quads from one sprite sheet with OpenGL ES 2.0 by packing each quad's
 * position, size and image number into shader uniform arrays. Shared static data built by
 * _InitOnce holds an index buffer and a vertex buffer for 64 quads, whose vertices carry only a
 * corner number and an instance slot. Each Batch collects instances through AddSprite and prepares
 * its shader, uniform locations and unmanaged copies in Initialize, which runs on the first
 * Render. Render then uploads the instance arrays and draws them in chunks of 64. UVMap turns
 * pixel rectangles of the sheet into four UV entries per image, which the shader picks using the
 * image entry stored with each instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace lorriRo.Vision3D
{
    /// <summary>
    /// Holds the shared geometry, byte sizes and unmanaged pointers used by every Batch; the
    /// statics at the end are filled by _InitialStaticArrays and _InitOnce.
    /// </summary>
    public class Sprite
    {
        /// <summary>
        /// Per-batch capacity; the instance byte sizes are computed for this many instances, e.g.
        /// 12 * 1024 = 12288 bytes of positions.
        /// </summary>
        public const int MaxInstances = 1024; // total number of instances supported

        // ----------------------------------------------------------------------#
        // Sprite UVMaps :                                                       #
        //                                                                       #
        //                                                                       #
        // UVMap specifies the UV for starting point and dimensions for          #
        //   drawing the instances                                               #
        // u, v are normalized coordinates into sprite bitmap                    #
        //                                                                       #
        // Sprite bitmap needs to be 512x512 pixels                              #
        // ----------------------------------------------------------------------#
        static void _InitOnce()
        {
            // Builds the CPU arrays if needed, copies them into unmanaged memory, then creates
            // both GL buffers and uploads them; Initialize calls this only while s_IndicesBufferID
            // is still -1.
            if (s_IndicesAry == null)
            {
                _InitialStaticArrays();
            }

            unsafe
            {
                // The index pointer serves as the flag for all three allocations, so they are made
                // and filled together; the vertex definition block is filled later, by Initialize.
                if (s_IndicesPtr == IntPtr.Zero)
                {
                    OGL.AllocateMemory("SpriteBatch.Indices", s_IndicesAryByteSize, ref s_IndicesPtr);
                    OGL.AllocateMemory("SpriteBatch.Vertices", s_VerticesAryByteSize, ref s_VerticesPtr);
                    OGL.AllocateMemory("SpriteBatch.VertexDef", s_VertexDefByteSize, ref s_VertexDefPtr);

                    // fixed pins the managed array so its address stays valid during the raw copy.
                    fixed (ushort* pDataAry = &s_IndicesAry[0])
                    {
                        Platform.Instance.MemoryCopy(s_IndicesPtr, (IntPtr)pDataAry, (uint)s_IndicesAryByteSize);
                    }

                    fixed (OpenTK.Vector2* pDataAry = &s_VerticesAry[0])
                    {
                        Platform.Instance.MemoryCopy(s_VerticesPtr, (IntPtr)pDataAry, (uint)s_VerticesAryByteSize);
                    }
                }
            }

            // Uploaded with StaticDraw because this geometry never changes after setup; per-sprite
            // data travels in uniforms instead.
            OGL.GenBuffers("SpriteI", 1, out s_IndicesBufferID);
            OpenTK.Graphics.ES20.GL.BindBuffer(OpenTK.Graphics.ES20.BufferTarget.ElementArrayBuffer, s_IndicesBufferID);
            OpenTK.Graphics.ES20.GL.BufferData(OpenTK.Graphics.ES20.BufferTarget.ElementArrayBuffer, s_IndicesAryByteSize, s_IndicesPtr, OpenTK.Graphics.ES20.BufferUsage.StaticDraw);

            OGL.GenBuffers("SpriteV", 1, out s_VerticesBufferID);
            OpenTK.Graphics.ES20.GL.BindBuffer(OpenTK.Graphics.ES20.BufferTarget.ArrayBuffer, s_VerticesBufferID);
            OpenTK.Graphics.ES20.GL.BufferData(OpenTK.Graphics.ES20.BufferTarget.ArrayBuffer, s_VerticesAryByteSize, s_VerticesPtr, OpenTK.Graphics.ES20.BufferUsage.StaticDraw);
        }


        /// <summary>
        /// One quad has four corners and two triangles of three indices each.
        /// </summary>
        public const int BaseVertexCount = 4;
        public const int BaseIndexCount = 6;

        /// <summary>
        /// Quads drawn by one DrawElements call; it also sets how much geometry is prebuilt,
        /// because each vertex stores an instance slot below this value.
        /// </summary>
        public const int MaxShaderInstances = 64;

        static void _InitialStaticArrays()
        {
            // Triangles (0,1,2) and (3,2,1) share the edge 1-2; with corners ordered bottom-left,
            // bottom-right, top-left, top-right, together they cover the quad.
            ushort[] baseIndices = { 0, 1, 2, 3, 2, 1 };//6

            s_IndicesAry = new ushort[BaseIndexCount * MaxShaderInstances]; // starting size
            int iIndex = 0, iAdd = 0;
            for (int j = 0; j < MaxShaderInstances; j++)
            {
                for (ushort i = 0; i < (ushort)BaseIndexCount; i++)
                {
                    // Each quad's indices are shifted by four vertices, e.g. quad 1 gets
                    // 4,5,6,7,6,5; the highest index, 255, fits in a ushort.
                    s_IndicesAry[iIndex] = (ushort)(baseIndices[i] + iAdd);
                    iIndex++;
                }
                iAdd += BaseVertexCount;
            }


            // local cache defines vertex positions for base shape
            s_VerticesAry = new OpenTK.Vector2[MaxShaderInstances * BaseVertexCount];
            iIndex = 0;
            // Vertices hold no position: each stores its corner number and instance slot as
            // floats, e.g. the sixth vertex is (1, 1), and the shader looks up offsets and
            // instance data with them.
            for (int instance = 0; instance < MaxShaderInstances; instance++)
            {
                for (int j = 0; j < 4; j++)
                {
                    s_VerticesAry[iIndex++] = new Vertex(j, instance).Value;
                }
            }

            // 64 * 4 vertices of 8 bytes give 2048 bytes; the index array is 384 ushorts, or 768
            // bytes.
            s_VerticesAryByteSize = s_VerticesAry.Length * Sprite.Vertex.Stride; // in bytes

            // Room for four corner offsets of two floats each, 32 bytes.
            s_VertexDefByteSize = Sprite.VertexDef.Stride * 4; // 4 vertex array

            s_IndicesAryByteSize = s_IndicesAry.Length * sizeof(ushort); // in bytes

            // Sized for all 1024 instances rather than the 64 one draw uses, because each batch
            // keeps every instance and Render walks through them in chunks.
            s_MaxInstancesPosByteSize = Sprite.InstanceData.PosStride * MaxInstances; // 3 * 4bytes 
            s_MaxInstancesScaleImgByteSize = Sprite.InstanceData.ScaleImgStride * MaxInstances; // 2 * 4bytes 
        }

        /// <summary>
        /// Collects up to 1024 sprite instances for one texture and draws them; its constants
        /// repeat the outer ones, and Render and AddSprite use these copies.
        /// </summary>
        public class Batch
        {
            public const int MaxInstances = 1024; // total number of instances supported
            public const int MaxShaderInstances = 64;
            public const int BaseVertexCount = 4;
            public const int BaseIndexCount = 6;


            /// <summary>
            /// Uniform locations are static, so all batches share them and each Initialize call
            /// looks them up again from the shared Shader.
            /// </summary>
            static int s_ProjectionShaderID = -1;
            static int s_UniformUVMapID = -1;
            static int s_UniformVertexDefID = -1;
            static int s_UniformInstancesPosID = -1;
            static int s_UniformInstancesScaleImgID = -1;

            /// <summary>
            /// Number of filled instances; only this many entries of the arrays below are uploaded
            /// and drawn.
            /// </summary>
            public int InstanceCount;

            public float[] InstancesPos; //3 * MaxInstances
            public OpenTK.Vector2[] InstancesScaleImg; //MaxInstances
            public UVMap[] UVMaps; // Texture UV mapping instance image references

            public static ShaderProgram Shader;

            /// <summary>
            /// Unmanaged copies of the instance arrays and UV map that Render passes to the uniform
            /// calls; allocated once per batch in Initialize and freed in Dispose.
            /// </summary>
            nint _instancesPosPtr;
            nint _instancesScaleImgPtr;
            nint _uvMapDataPtr;

            iTexture _texture;
            int _uvMapByteSize;
            float _widthRatio;
            public readonly string ShaderName;
            /// <summary>
            /// Starts true so the first Render uploads the instance data; AddSprite and Clear leave
            /// it unchanged, so callers set it after changing instances.
            /// </summary>
            public bool IsDirty = true;  // Rest of data needs copies to gpu


            float[] _vertexDefAry;
            bool _isFirstRender = true;

            /// <summary>
            /// The texture is requested here but may be loaded only when Render calls EnsureLoaded;
            /// uvMaps is kept by reference and must not be empty when Initialize copies it.
            /// </summary>
            public Batch(string shaderName, UVMap[] uvMaps, float widhtRatio, string texturePath)
            {
                ShaderName = shaderName;
                UVMaps = uvMaps;
                InstancesPos = new float[3 * Sprite.MaxInstances];
                InstancesScaleImg = new OpenTK.Vector2[Sprite.MaxInstances];
                _widthRatio = widhtRatio;
                _texture = TextureManager.Instance.Get(texturePath, true);
            }

            /// <summary>
            /// Frees only this batch's unmanaged blocks; the shared shader and index buffer are
            /// released by OnDisposeAll.
            /// </summary>
            public void Dispose()
            {
                OGL.ReleaseMemory(s_MaxInstancesPosByteSize, ref _instancesPosPtr);
                OGL.ReleaseMemory(s_MaxInstancesScaleImgByteSize, ref _instancesScaleImgPtr);
                OGL.ReleaseMemory(_uvMapByteSize, ref _uvMapDataPtr);
            }

            static public void OnDisposeAll()
            {
                OGL.DeleteShader(ref Shader);
                OGL.DeleteBuffer(ref s_IndicesBufferID);
                s_ProjectionShaderID = -1;
            }

            /// <summary>
            /// Writes the corners one after another into _vertexDefAry, two floats each, so four
            /// defs fill all eight slots.
            /// </summary>
            void _AddVertDefs(params Sprite.VertexDef[] defs)
            {
                int i = 0;
                foreach (var def in defs)
                {
                    def.Append(_vertexDefAry, ref i);
                }
            }

            public void Initialize()
            {
                // Shader is shared by all batches and created only while null, so the ShaderName
                // of the first batch to initialize decides which program every batch uses.
                if (Shader == null)
                {
                    ShaderProgram.GetOrCreate(ShaderName, ref Shader);
                }

                if (s_IndicesBufferID == -1)
                {
                    _InitOnce();
                }
               
                // Corner offsets are scaled by the width ratio on x and span -1..1 on y. With
                // ratio 0.5 the quad is 1 unit wide and 2 units tall before per-instance scaling.
                // Each batch keeps its own offsets in _vertexDefAry, which Render sends.
                if (_vertexDefAry == null)
                {
                    // mapping from 
                    //  vertex(0,1,2,3)
                    //   to x, y
                    _vertexDefAry = new float[8];
                    _AddVertDefs(
                        new Sprite.VertexDef(-_widthRatio, -1),
                        new Sprite.VertexDef(+_widthRatio, -1),
                        new Sprite.VertexDef(-_widthRatio, 1),
                        new Sprite.VertexDef(+_widthRatio, 1)
                    );

                    unsafe
                    {
                        fixed (float* pdefs = &_vertexDefAry[0])
                        {
                            // Each batch writes its offsets into the shared 32-byte block once, so
                            // the block holds the offsets of the most recent batch to initialize.
                            Platform.Instance.MemoryCopy(s_VertexDefPtr, (IntPtr)pdefs, (uint)s_VertexDefByteSize);
                        }
                    }
                }

                // Names must match the uniforms declared in the shader program.
                s_ProjectionShaderID = OGL.GetUniformLocation(Shader.Id, "MVP");
                s_UniformVertexDefID = OGL.GetUniformLocation(Shader.Id, "VertexData");
                s_UniformInstancesPosID = OGL.GetUniformLocation(Shader.Id, "InstancesPos");
                s_UniformInstancesScaleImgID = OGL.GetUniformLocation(Shader.Id, "InstancesScaleImg");
                s_UniformUVMapID = OGL.GetUniformLocation(Shader.Id, "UVMap");

                unsafe
                {
                    // The position pointer guards all three allocations, so they happen once per
                    // batch; UV data is copied only here, so later edits to UVMaps do not reach
                    // the uniforms.
                    if (_instancesPosPtr == IntPtr.Zero)
                    {
                        // e.g. six images give 24 entries, or 192 bytes.
                        _uvMapByteSize = UVMaps.Length * UVMap.Stride;
                        OGL.AllocateMemory("Sprite3D.UvMaps", _uvMapByteSize, ref _uvMapDataPtr);
                        fixed (Sprite.UVMap* pDataAry = &UVMaps[0])
                        {
                            Platform.Instance.MemoryCopy(_uvMapDataPtr, (IntPtr)pDataAry, (uint)_uvMapByteSize);
                        }

                        OGL.AllocateMemory("Sprite3D.InstancesPos", s_MaxInstancesPosByteSize, ref _instancesPosPtr);
                        OGL.AllocateMemory("Sprite3D.InstancesScaleImg", s_MaxInstancesScaleImgByteSize, ref _instancesScaleImgPtr);
                    }
                }
            }

            /// <summary>
            /// Sets up on the first call, uploads instance data when IsDirty, sets the shared
            /// uniforms, draws chunks of up to 64 quads, and finishes with the terrain tile program
            /// in use.
            /// </summary>
            unsafe public void Render(OpenTK.Matrix4 mvp, OpenTK.Vector3 camLoc)
            {
                // An empty batch returns before any setup, so it does not initialize until it
                // holds instances.
                if (InstanceCount == 0) return;

                if (_isFirstRender)
                {
                    Initialize();
                    _isFirstRender = false;
                }

                // A negative ID means the texture has not been loaded yet.
                if (_texture.ID < 0)
                {
                    _texture.EnsureLoaded();
                }

                OpenTK.Graphics.ES20.GL.UseProgram(Shader.Id);

                OGL.EnableBlend();

                OpenTK.Graphics.ES20.GL.BindBuffer(OpenTK.Graphics.ES20.BufferTarget.ArrayBuffer, s_VerticesBufferID);
                // Attribute 0 reads two floats per vertex, the corner number and the instance
                // slot; BaseVertexCount/2 evaluates to that 2.
                OpenTK.Graphics.ES20.GL.VertexAttribPointer(0, BaseVertexCount/2, OGL.VertexAttribPointerType.Float, false, 0, IntPtr.Zero);
                OpenTK.Graphics.ES20.GL.EnableVertexAttribArray(0);


                {
                    if (IsDirty)
                    {
                        IsDirty = false;
                        // Copy sizes are in bytes: InstanceCount * 12 for positions and
                        // InstanceCount * 8 for scale and image, e.g. 10 sprites copy 120 and 80
                        // bytes.
                        uint insts = (uint)(InstanceCount * Sprite.InstanceData.PosStride);
                        fixed (float* pdefs = &InstancesPos[0])
                        {
                            Platform.Instance.MemoryCopy(_instancesPosPtr, (IntPtr)pdefs, insts);
                        }

                        insts = (uint)(InstanceCount * Sprite.InstanceData.ScaleImgStride);
                        fixed (OpenTK.Vector2* pdefs = &InstancesScaleImg[0])
                        {
                            Platform.Instance.MemoryCopy(_instancesScaleImgPtr, (IntPtr)pdefs, insts);
                        }
                    }

                    fixed (float* pVertDef = &_vertexDefAry[0])
                    {
                        // Four vec2 corner offsets, taken from this batch's own array.
                        OpenTK.Graphics.ES20.GL.Uniform2(s_UniformVertexDefID, 4, pVertDef);
                    }
                    // UVMaps.Length vec2 entries read from the unmanaged copy made in Initialize.
                    OpenTK.Graphics.ES20.GL.Uniform2(s_UniformUVMapID, UVMaps.Length, (float*)_uvMapDataPtr);

                    OGL.UniformMatrix4(s_ProjectionShaderID, false, ref mvp);

                    OpenTK.Graphics.ES20.GL.BindTexture(OpenTK.Graphics.ES20.TextureTarget.Texture2D, _texture.ID);

                    OpenTK.Graphics.ES20.GL.BindBuffer(OpenTK.Graphics.ES20.BufferTarget.ElementArrayBuffer, s_IndicesBufferID);

                    // Shader has maximum instance support, 
                    //   so we may need to render multiple chunks to support all instances
                    int remaining = this.InstanceCount;
                    // Chunk pointers start at the first instance and move through the unmanaged
                    // copies.
                    float* pPos = (float*)_instancesPosPtr;
                    float* pScale =(float*)_instancesScaleImgPtr;
                    // Strides in floats: 3 per position and 2 per scale and image pair.
                    const int posStride = Sprite.InstanceData.PosStride / 4;
                    const int scaleStride = Sprite.InstanceData.ScaleImgStride / 4;
                    while ( true )
                    {
                        // Example with 150 instances: the chunks draw 64, 64 and 22 as remaining
                        // goes 150, 86, 22, then -42, which ends the loop.
                        int renderCount = remaining < MaxShaderInstances ? remaining : MaxShaderInstances;

                        // Each chunk loads its instances into uniform slots 0 to renderCount-1,
                        // matching the instance slots baked into the first renderCount quads.
                        OpenTK.Graphics.ES20.GL.Uniform3(s_UniformInstancesPosID, renderCount, pPos);

                        OpenTK.Graphics.ES20.GL.Uniform2(s_UniformInstancesScaleImgID, renderCount, pScale);

                        // Drawing always starts at index 0, so every chunk reuses the same
                        // prebuilt quads.
                        var indexCount = BaseIndexCount * renderCount;
                        OpenTK.Graphics.ES20.GL.DrawElements(OpenTK.Graphics.ES20.BeginMode.Triangles,
                             indexCount, OpenTK.Graphics.ES20.DrawElementsType.UnsignedShort,
                             IntPtr.Zero);

                        remaining -= MaxShaderInstances;
                        if (remaining <= 0)
                        {
                            break;
                        }
                        // Skips the 64 instances just drawn: 192 floats of positions and 128
                        // floats of scale and image.
                        pPos += posStride * MaxShaderInstances;
                        pScale += scaleStride * MaxShaderInstances;
                    }
                }

                OGL.DisableBlend();

                // Leaves the terrain tile program in use instead of the sprite shader.
                OpenTK.Graphics.ES20.GL.UseProgram(Terrain3D.TileShader.Id);
            }

            /// <summary>
            /// Appends one instance; size becomes the scale, and image selects that image's four UV
            /// entries.
            /// </summary>
            public void AddSprite(OpenTK.Vector3 pos, float size, int image)
            {
                // At the limit the sprite is dropped with a warning; the arrays never grow.
                if (InstanceCount >= MaxInstances)
                {
                    Log.WarnLimited("SpriteBatch array too small.  Sprite not added");
                    return;
                }

                // PosStride / 4 converts bytes to floats, so instance n starts at float 3n.
                var startPosIndex = InstanceCount * InstanceData.PosStride / 4;// floats
                var startScaleImgIndex = InstanceCount;
                InstanceData.AppendPos(pos, InstancesPos, ref startPosIndex);
                // image * 4 is the first of that image's four UV entries, e.g. image 2 gives entry
                // 8, since AddUVMap adds four entries per image.
                InstanceData.AppendScaleImg(size, image * BaseVertexCount, InstancesScaleImg, ref startScaleImgIndex);

                InstanceCount++;
            }

            /// <summary>
            /// Only resets the count; old values stay in the arrays until later AddSprite calls
            /// overwrite them.
            /// </summary>
            public void Clear()
            {
                InstanceCount = 0;
            }
        }
        //  [uiX,   uiY] <- uiSize -> [uiMaxX, uiMaxY]
        //  [           ]             [             ]
        //  [ S1     S2 ]             [     S2      ]
        //  [           ]             [             ]
        //  [       S3  ]             [             ]
        //  [uiX,   uiMaxY]         [uiMaxX, uiMaxY]
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct UVMap // 8 Bytes
        {
            /// <summary>
            /// InvImageSize stays 0 until the ImageSize setter runs, so CreateUVMap must be called
            /// before AddUVMap.
            /// </summary>
            static int _imageSize = 512;
            public static int ImageSize
            {
                get { return _imageSize; }
                set { _imageSize = value; InvImageSize = 1.0f / _imageSize; }
            }

            public static float InvImageSize;

            /// <summary>
            /// One shared list: CreateUVMap clears and returns it, so a caller must copy it, as
            /// ToArray does, before the next CreateUVMap call.
            /// </summary>
            static List<UVMap> _uvMaps = new List<UVMap>();

            public static List<UVMap> CreateUVMap(int imageSize)
            {
                ImageSize = imageSize;
                _uvMaps.Clear();

                return _uvMaps;
            }

            /// <summary>
            /// Converts a pixel rectangle to UV and adds its corners in VertexDef order:
            /// bottom-left, bottom-right, top-left, top-right, with the bottom corners taking maxY.
            /// E.g. at 512, (0,0,104,260) spans U 0 to 0.203125 and V 0 to 0.5078125.
            /// </summary>
            public static void AddUVMap(int minX, int minY, int maxX, int maxY)
            {
                var uvMin = InvImageSize * new OpenTK.Vector2(minX, minY);
                var uvMax = InvImageSize * new OpenTK.Vector2(maxX, maxY);
                _uvMaps.Add(new UVMap(uvMin.X, uvMax.Y)); //instIndex V1 : topleft
                _uvMaps.Add(new UVMap(uvMax.X, uvMax.Y)); //instIndex V2 : topright
                _uvMaps.Add(new UVMap(uvMin.X, uvMin.Y)); //instIndex V3 : botleft
                _uvMaps.Add(new UVMap(uvMax.X, uvMin.Y)); //  botright
            }

            /// <summary>
            /// Two floats, matching the single packed Vector2 field.
            /// </summary>
            public const int Stride = 8;

            //uiStartX in % converted to UV coordinate
            public OpenTK.Vector2 UV;

            private UVMap(float u, float v)
            {
                UV = new OpenTK.Vector2(u, v);
            }

            public override string ToString()
            {
                return "UV[" + UV.ToString() + "]";
            }
        }

        /// <summary>
        /// Layout helpers for the flat instance arrays that Render uploads.
        /// </summary>
        public struct InstanceData
        {
            //Pack as float
            public const int PosStride = 12;
            /// <summary>
            /// A position takes three floats, 12 bytes; scale and image take one Vector2, 8 bytes,
            /// with the image entry stored as a float.
            /// </summary>
            public const int ScaleImgStride = 8;

            /// <summary>
            /// Writes x, y and z, then leaves startIndex three floats further on.
            /// </summary>
            public static void AppendPos(OpenTK.Vector3 loc, float[] dataAry, ref int startIndex)
            {
                dataAry[startIndex++] = loc.X;
                dataAry[startIndex++] = loc.Y;
                dataAry[startIndex++] = loc.Z;
            }

            public static void AppendScaleImg(float scale, int img, OpenTK.Vector2[] dataAry, ref int startIndex)
            {
                dataAry[startIndex++] = new OpenTK.Vector2(scale, img);
            }
        }

        /// <summary>
        /// Built on first access and then cached: six sheet rectangles give 24 UV entries, so
        /// AddSprite image numbers 0 to 5 are valid.
        /// </summary>
        static public Sprite.UVMap[] ObstructionUVMaps
        {
            get
            {
                if (s_ObstructionUVMaps == null)
                {
                    var umaps = UVMap.CreateUVMap(512);
                    UVMap.AddUVMap(0, 0, 104, 260);             //0 1 2 3
                    UVMap.AddUVMap(112, 0, 240, 124);           //4 5 6 7
                    UVMap.AddUVMap(112, 138, 256, 372);         //8 9 10 11
                    UVMap.AddUVMap(0, 268, 68, 424);            //12 13 14 15
                    UVMap.AddUVMap(266, 0, 292, 244);           //16 17 18 19
                    UVMap.AddUVMap(306, 0, 466, 258);           //20 21 22 23

                    s_ObstructionUVMaps = umaps.ToArray();
                }
                return s_ObstructionUVMaps;
            }
        }



        static ushort[] s_IndicesAry;
        static OpenTK.Vector2[] s_VerticesAry;
        static int s_VerticesAryByteSize;
        static int s_VertexDefByteSize;
        static int s_IndicesAryByteSize;

        static int s_MaxInstancesPosByteSize;
        static int s_MaxInstancesScaleImgByteSize;

        static nint s_IndicesPtr;
        static nint s_VerticesPtr;
        static nint s_VertexDefPtr;

        static UVMap[] s_ObstructionUVMaps;

        /// <summary>
        /// -1 means the buffer has not been created; Initialize checks the index buffer ID to
        /// decide whether _InitOnce must run.
        /// </summary>
        static int s_IndicesBufferID = -1;
        static int s_VerticesBufferID = -1;

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct VertexDef // 8 Bytes <- 4+4
        {
            public const int Stride = 8;
            // rectangluar xy offsets from 0,0 for each vertex
            public OpenTK.Vector2 XY;

            public VertexDef(float x, float y)
            {
                XY = new OpenTK.Vector2(x, y);
            }

            /// <summary>
            /// Writes the two offsets and advances startIndex by two.
            /// </summary>
            public void Append(float[] dataAry, ref int startIndex){
                dataAry[startIndex++] = XY.X;
                dataAry[startIndex++] = XY.Y;
            }
        }

        /// <summary>
        /// One prebuilt vertex: the corner number and instance slot packed into a Vector2, which
        /// the two properties cast back to int.
        /// </summary>
        public struct Vertex
        {
            public const int Stride = 8;

            public int VertIndex { get { return (int)Value.X; } }
            public int InstanceIndex { get { return (int)Value.Y; } }
            public OpenTK.Vector2 Value;

            public Vertex(int vertIndex, int instIndex)
            {
                Value = new OpenTK.Vector2(vertIndex, instIndex);
            }

            public override string ToString()
            {
                return "Vert[" + VertIndex.ToString() + " : " + InstanceIndex.ToString() + "]";
            }

        }
    }
}
