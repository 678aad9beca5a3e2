/*
 * Draws batches of textured quads. Each Batch collects up to 1024 instances (position, size and
 * glyph number) in managed arrays and copies them to unmanaged memory. It renders them as quads
 * whose corner offsets, per-instance data and UV table are passed as uniform arrays. One index
 * buffer and one vertex buffer hold 64 quads; they are built once and shared by every batch. The
 * vertex stream carries only (corner, slot) pairs, so larger batches are drawn 64 instances per
 * draw call. UVMap builds the UV table at four corners per glyph, and NumberUVMaps supplies a
 * ten-cell table from a 256-pixel image.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OpenTK.Graphics.ES20;
using OpenTK;
using Platform = lorriRo.Platform;
using BufferTarget = OpenTK.Graphics.ES20.BufferTarget;
using EnableCap = lorriRo.Vision3D.OGL.EnableCap;


namespace lorriRo.Vision3D
{
    public class Font
    {
        /// <summary>
        /// Holds one batch's instance data, UV table and texture. The shader, index and vertex
        /// buffers and uniform locations are static and shared by all batches.
        /// </summary>
        public class Batch
        {
            public Batch(string shaderName, UVMap[] uvMaps, Vector2 baseScale, string texturePath)
            {
				UVMaps 		 = uvMaps;
				InstancesPos = new float[MaxInstances*3];
				// One Vector2 per instance: (size, index of the glyph's first UV entry).
				InstancesScaleImg = new Vector2[MaxInstances];
				
				// Read only if this batch triggers the shared build in _InitialStaticArrays; every
				// batch then uses corner offsets from that batch's base scale.
				_baseScale   = baseScale;

				// Shader is static, so every batch shares the program found or created here.
				ShaderProgram.GetOrCreate(shaderName, ref Shader);
                _texture = TextureManager.Instance.Get(texturePath, useMipmaps: true);
            }
				
			/// <summary>
			/// Frees only this batch's unmanaged copies; the shared buffers and shader stay until
			/// OnDisposeAll.
			/// </summary>
			public void Dispose()
			{
				OGL.ReleaseMemory(s_MaxInstancesPosByteSize, ref _instancesPosPtr);
				OGL.ReleaseMemory(s_MaxInstancesScaleImgByteSize, ref _instancesScaleImgPtr);
				OGL.ReleaseMemory(_uvMapByteSize, ref _uvMapDataPtr);
			}
				
			/// <summary>
			/// Releases what all batches share, so it belongs after every batch has finished
			/// rendering, since Render uses these objects.
			/// </summary>
			public static void OnDisposeAll()
			{
				OGL.DeleteShader(ref Shader);
				OGL.DeleteBuffer(ref s_IndicesBufferID);
				OGL.ReleaseMemory(s_IndicesAryByteSize, ref s_IndicesPtr);		
                OGL.ReleaseMemory(s_VerticesAryByteSize, ref s_VerticesPtr);        
                OGL.ReleaseMemory(s_VertexDefByteSize, ref s_VertexDefPtr);
			}

            private void _InitialStaticArrays()
            {
                // Two triangles per quad, (0,1,2) and (3,2,1), over corners ordered like the
                // VertexDef list below.
                ushort[] indicesSubset = {0, 1, 2, 3, 2, 1};

                s_IndicesAry = new ushort[MaxShaderInstances * 6];
                int srcIndex = 0;
                int offset = 0;
                for (int i = 0; i < MaxShaderInstances; i++)
                {
                    for (int j = 0; j < 6; j++)
                    {
                        // Each quad's indices are shifted by four: quad 1 gets 4,5,6,7,6,5. 64
                        // quads give 384 indices with a maximum of 255, well within ushort.
                        s_IndicesAry[srcIndex++] = (ushort)(indicesSubset[j] + offset);
                    }
                    offset += 4;
                }

                s_VerticesAry = new Vector2[MaxShaderInstances * 4];
                srcIndex = 0;

                for (int inst = 0; inst < MaxShaderInstances; inst++)
                {
                    for (int vert = 0; vert < 4; vert++)
                    {
                        // Each vertex stores only its corner number and quad slot as floats. The
                        // actual offsets come from the VertexData and InstancesPos uniforms.
                        s_VerticesAry[srcIndex++] = new Vertex(vert, inst).Value;
                    }
                }

                s_VertexDefAry = new float[4*2];
                // The corner order (-x,-y), (x,-y), (-x,y), (x,y) must match the order in which
                // AddUVMap writes each glyph's four UV corners.
                _AddVertDefs
                (
                    new VertexDef(-_baseScale.X, -_baseScale.Y),
                    new VertexDef(_baseScale.X, -_baseScale.Y),
                    new VertexDef(-_baseScale.X, _baseScale.Y),
                    new VertexDef(_baseScale.X, _baseScale.Y)
                );

                // Worked sizes: 256 vertices × 8 = 2048 bytes, 384 indices × 2 = 768, 8 floats =
                // 32, and 1024 instances × 8 = 8192 for each per-instance block.
                s_VerticesAryByteSize = s_VerticesAry.Length * 2 * sizeof(float);
                s_VertexDefByteSize = s_VertexDefAry.Length * sizeof(float);
                s_IndicesAryByteSize = s_IndicesAry.Length * sizeof(ushort);
                s_MaxInstancesPosByteSize = MaxInstances * 2*sizeof(float);
                s_MaxInstancesScaleImgByteSize = MaxInstances * 2*sizeof(float);
            }

            private void _AddVertDefs(params VertexDef[] defs)
            {
                // A single index is shared across the Append calls, so each def lands two floats
                // after the previous one.
                int index = 0;

                foreach (VertexDef def in defs)
                {
                    def.Append(s_VertexDefAry, ref index);
                }
            }

            /// <summary>
            /// -1 means not yet created; Initialize tests s_IndicesBufferID to decide whether
            /// _InitOnce runs.
            /// </summary>
            private 			static int s_IndicesBufferID = -1;
            private 			static int s_VerticesBufferID = -1;

            private 			static int s_UniformScaleID = -1;
            private 			static int s_UniformUVMapID = -1;
            private 			static int s_UniformVertexDefID = -1;
            private 			static int s_UniformInstancesPosID = -1;
            private 			static int s_UniformInstancesScaleImgID = -1;
			
            public static ShaderProgram Shader;

            /// <summary>
            /// Number of filled slots; entries past it keep whatever was written before the last
            /// Clear.
            /// </summary>
            public int InstanceCount;

            public float[]   InstancesPos;
            public Vector2[] InstancesScaleImg;

            public UVMap[]  UVMaps;

            private 		nint _instancesPosPtr;
            private 		nint _instancesScaleImgPtr;
            private 		nint _uvMapDataPtr;
			
			/// <summary>
			/// Starts true so the first Render copies the arrays. Render clears it, so later array
			/// changes reach unmanaged memory only after it is set again.
			/// </summary>
			public bool IsDirty = true;
			public Vector2 Scale = new Vector2(1,1);
						
            private         iTexture _texture;
            private         int _uvMapByteSize;
			
            public const 	int      MaxInstances      = 1024;
            /// <summary>
            /// Instances per draw call; also the number of quads in the shared buffers and the
            /// length of the per-call instance uniform arrays.
            /// </summary>
            public const 	int      MaxShaderInstances   = 64;

            public const 	int      BaseVertexCount      = 4;
            public const 	int      BaseIndexCount       = 6;

            private         Vector2 _baseScale;

            private static ushort[]  s_IndicesAry;
            private static Vector2[] s_VerticesAry;
            private static float[]    s_VertexDefAry;

            private static int       s_VerticesAryByteSize;
            private static int       s_VertexDefByteSize;
            private static int       s_IndicesAryByteSize;
            private static int       s_MaxInstancesPosByteSize;
            private static int       s_MaxInstancesScaleImgByteSize;

            private static nint     s_IndicesPtr,
                                    s_VerticesPtr,
                                    s_VertexDefPtr;

			private unsafe void _InitOnce()
			{
				// The managed tables are built only on the first call; later calls copy the
				// existing ones again.
				if (s_IndicesAry == null)
				{
					_InitialStaticArrays();
				}

				OGL.AllocateMemory("FontBatch.Indices",s_IndicesAryByteSize, ref s_IndicesPtr);
				OGL.AllocateMemory("FontBatch.Vertices",s_VerticesAryByteSize, ref s_VerticesPtr);
				OGL.AllocateMemory("FontBatch.VertexDef",s_VertexDefByteSize, ref s_VertexDefPtr);
				
				// fixed pins the managed array so its address stays valid for the copy.
				fixed (ushort* iDest = &s_IndicesAry[0])
				{
					Platform.Instance.MemoryCopy(s_IndicesPtr, (IntPtr)iDest, (uint)s_IndicesAryByteSize);
				}
				
				fixed (Vector2* vDest = &s_VerticesAry[0])
				{
					Platform.Instance.MemoryCopy(s_VerticesPtr, (IntPtr)vDest, (uint)s_VerticesAryByteSize);
				}
			
				fixed (float* vDefDest = &s_VertexDefAry[0])
				{
					Platform.Instance.MemoryCopy(s_VertexDefPtr, (IntPtr)vDefDest, (uint)s_VertexDefByteSize);
				}
			
                // Configure Indices
                OGL.GenBuffers("FontI", 1, out s_IndicesBufferID);
                GL.BindBuffer((BufferTarget)OGL.RenderBufferTarget.ElementArrayBuffer, s_IndicesBufferID);
                // Uploads the whole 384-entry index table once as StaticDraw; Render rebinds this
                // buffer before drawing.
                GL.BufferData((OpenTK.Graphics.ES20.BufferTarget)OGL.RenderBufferTarget.ElementArrayBuffer, s_IndicesAryByteSize, s_IndicesPtr, (OpenTK.Graphics.ES20.BufferUsage)OGL.BufferUsage.StaticDraw);

                OGL.GenBuffers("FontV", 1, out s_VerticesBufferID);
                GL.BindBuffer((BufferTarget)OGL.RenderBufferTarget.ArrayBuffer, s_VerticesBufferID);
                GL.BufferData((OpenTK.Graphics.ES20.BufferTarget)OGL.RenderBufferTarget.ArrayBuffer, s_VerticesAryByteSize, s_VerticesPtr, (OpenTK.Graphics.ES20.BufferUsage)OGL.BufferUsage.StaticDraw);
                
                // Names must match the shader's uniforms. Locations are stored statically and used
                // by every batch, since Shader is shared.
                s_UniformScaleID = OGL.GetUniformLocation(Shader.Id, "Scale");
                s_UniformVertexDefID = OGL.GetUniformLocation(Shader.Id, "VertexData"); 
                s_UniformInstancesPosID = OGL.GetUniformLocation(Shader.Id, "InstancesPos"); 
                s_UniformInstancesScaleImgID = OGL.GetUniformLocation(Shader.Id, "InstancesScaleImg"); 
                s_UniformUVMapID = OGL.GetUniformLocation(Shader.Id, "UVMap"); 
			}
				
            public unsafe void Initialize()
            {
                if (s_IndicesBufferID == -1)
                {
                    _InitOnce();
                }
				
				// sizeof(UVMap) is one Vector2, 8 bytes, so 40 entries take 320 bytes. UVMaps
				// needs at least one entry because &UVMaps[0] throws on an empty array.
				_uvMapByteSize = UVMaps.Length * sizeof(UVMap);
				OGL.AllocateMemory("Sprite3D.UvMaps",_uvMapByteSize, ref _uvMapDataPtr);
				
				fixed (UVMap* src = &UVMaps[0])
				{
					Platform.Instance.MemoryCopy(_uvMapDataPtr, (IntPtr)src, (uint)_uvMapByteSize);
				}

				// Sized for MaxInstances rather than the current count, so AddInstance can grow up
				// to the limit without reallocating.
				OGL.AllocateMemory("Sprite3D.InstancesPos",s_MaxInstancesPosByteSize, ref _instancesPosPtr);
				OGL.AllocateMemory("Sprite3D.InstancesScaleImg",s_MaxInstancesScaleImgByteSize, ref _instancesScaleImgPtr);
            }

            public unsafe void Render()
            {
                if (InstanceCount == 0)
                {
                    return;
                }

                // Per-batch setup is lazy; a batch that never renders allocates no unmanaged
                // memory.
                if (_instancesPosPtr == IntPtr.Zero)
                {
                    Initialize();
                }

                if (_texture.ID < 0)
                {
                    _texture.EnsureLoaded();
                }
                 
                GL.UseProgram(Shader.Id); 
                OGL.EnableBlend();

                GL.BindBuffer((BufferTarget)OGL.RenderBufferTarget.ArrayBuffer, s_VerticesBufferID);

                // Attribute 0 reads the (corner, slot) pairs: two floats each, tightly packed.
                GL.VertexAttribPointer(0, 2, OGL.VertexAttribPointerType.Float, false, 0, (IntPtr)0);
                GL.EnableVertexAttribArray(0);  
				
				if (IsDirty)
				{
					IsDirty = false;
	                // Two floats per instance; for example, 150 instances copy 1200 bytes.
	                uint size = (uint)(InstanceCount * 2 * sizeof(float));
					
					fixed (float* src = &InstancesPos[0])
					{
						Platform.Instance.MemoryCopy(_instancesPosPtr, (IntPtr)src, size);
					}

	                size = (uint)(InstanceCount*2*sizeof(float));
					fixed (Vector2* src = &InstancesScaleImg[0])
					{
						Platform.Instance.MemoryCopy(_instancesScaleImgPtr, (IntPtr)src, size);
					}
				}

                OGL.Uniform2(s_UniformScaleID, Scale);
                GL.Uniform2(s_UniformVertexDefID, 4, (float*)s_VertexDefPtr);
                // The whole UV table is sent on every Render as UVMaps.Length vec2 values.
                GL.Uniform2(s_UniformUVMapID, UVMaps.Length, (float*)_uvMapDataPtr);
                
                GL.BindTexture(TextureTarget.Texture2D, _texture.ID);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, s_IndicesBufferID);
            
                int remainingCount = InstanceCount;
				float* instPositionsPtr = (float*) _instancesPosPtr;
				float* instScaleImgPtr = (float*) _instancesScaleImgPtr;
				// 64 instances × 8 bytes / 4 = 128 floats, the step from one chunk's data to the
				// next.
				const int PosStride = MaxShaderInstances * InstanceData.PosStride / sizeof(float);
				const int ScaleImgStride = MaxShaderInstances * InstanceData.ScaleImgStride / sizeof(float);
				
				while (true)
				{
					// With 150 instances the chunks are 64, 64 and 22, and remainingCount runs 150
					// → 86 → 22 → -42 before the loop exits.
					int shaderInstanceCount = (remainingCount < MaxShaderInstances) ? remainingCount : MaxShaderInstances;
					
					// Each chunk fills uniform slots 0..n-1, matching the slot numbers stored in
					// the shared vertex buffer.
					GL.Uniform2(s_UniformInstancesPosID, shaderInstanceCount, instPositionsPtr); 
					GL.Uniform2(s_UniformInstancesScaleImgID, shaderInstanceCount, instScaleImgPtr); 
					
					int indexCount = 6 * shaderInstanceCount;
					// Always starts at index 0, so only quad slots 0..n-1 are drawn.
					GL.DrawElements(BeginMode.Triangles, indexCount, DrawElementsType.UnsignedShort, (IntPtr)0);
					
					remainingCount -= MaxShaderInstances;
					
					if (remainingCount <= 0)
					{
						break;
					}

					instPositionsPtr += PosStride;
					instScaleImgPtr += ScaleImgStride;
				}
				
                OGL.DisableBlend();
                // Leaves the terrain tile program bound for the draws that follow.
                GL.UseProgram(Terrain3D.TileShader.Id); 
            }
            
            public void AddInstance(float x, float y, float size, int img)
            {
                // At 1024 instances the new one is dropped with a rate-limited warning.
                if (InstanceCount >= MaxInstances)
                {
                    Log.WarnLimited("FontBatch array too small.  Sprite not added");
                    return;
                }

                int dstPosIndex = InstanceCount * 2;
                int dstScaleImgIndex = InstanceCount;

                InstanceData.AppendPos(x, y, InstancesPos, ref dstPosIndex);

                // img × 4 turns a glyph number into its first UV entry, because AddUVMap adds four
                // entries per glyph; glyph 3 maps to entry 12.
                InstanceData.AppendScaleImg(size, img * 4, InstancesScaleImg, ref dstScaleImgIndex);

                InstanceCount++;
            }
						
			public void Clear()
			{
				// Only the count is reset; the arrays, the unmanaged copies and IsDirty are left
				// as they are.
				InstanceCount = 0;
			}
        }

        [StructLayout(LayoutKind.Sequential, Pack= 4 /*sizeof(float)*/)]  
        public struct UVMap
        {
            /// <summary>
            /// Assigning a value also recomputes InvImageSize; 256 gives 0.00390625.
            /// </summary>
            public static int ImageSize
            {
                get => _imageSize;
                set
                {
                    _imageSize = value;
                    InvImageSize = 1.0f / _imageSize;
                }
            }
            
            public const int Stride = 8;

            public Vector2   UV;
            
            /// <summary>
            /// Stays 0 until ImageSize is first assigned, so AddUVMap called before CreateUVMap
            /// yields all-zero UVs.
            /// </summary>
            public static   float   InvImageSize = 0;
            
            private static int _imageSize = 0x800;
            
            /// <summary>
            /// One shared list. Each CreateUVMap clears and returns this same object, so it must be
            /// copied (NumberUVMaps uses ToArray) before another table is built.
            /// </summary>
            private static List<UVMap> _uvMaps = new List<UVMap>();

            public static List<UVMap> CreateUVMap(int imageSize)
            {
                ImageSize = imageSize;
                _uvMaps.Clear();
                return _uvMaps;
            }
            
            public static void AddUVMap(int minX, int minY, int maxX, int maxY)
            {
                Vector2 xyMin = InvImageSize *new Vector2(minX, minY);
                Vector2 xyMax = InvImageSize *new Vector2(maxX, maxY);

                // The first two corners (the negative-Y offsets) get maxY as V. For a 256 image
                // and rect (1,141)-(24,171), U spans 0.0039–0.09375 and V spans 0.5508–0.668, so
                // the first entry is (0.0039, 0.668).
                _uvMaps.Add(new UVMap(xyMin.X, xyMax.Y));
                _uvMaps.Add(new UVMap(xyMax.X, xyMax.Y));
                _uvMaps.Add(new UVMap(xyMin.X, xyMin.Y));
                _uvMaps.Add(new UVMap(xyMax.X, xyMin.Y));
            }
			         
			private UVMap(float u, float v) {UV = new Vector2(u, v);}
		    public override string ToString() {return "UV[" + UV.ToString() + "]";}
        }

        public struct InstanceData
        {
            public const int PosStride = 8;
            /// <summary>
            /// Byte size of one per-instance Vector2, used to compute the chunk stride in Render.
            /// </summary>
            public const int ScaleImgStride = 8;

            public static void AppendPos(float x, float y, float[] dataAry, ref int startIndex)
            {
                dataAry[startIndex++] = x;
                dataAry[startIndex++] = y;
            }

            public static void AppendScaleImg(float scale, int img, Vector2[] dataAry, ref int startIndex)
            {
                dataAry[startIndex++] = new Vector2(scale, img);
            }
        }

        public struct Vertex
        {
            public const int Stride = 8;

            public Vector2   Value;

            /// <summary>
            /// Both indices are cast back to int from the float components.
            /// </summary>
            public int VertIndex => (int)Value.X;
            public int InstanceIndex => (int)Value.Y;
			
			public Vertex(int vertIndex, int instIndex)     {Value = new Vector2(vertIndex, instIndex);}
		    public override string ToString()               {return $"Vert[{VertIndex} : {InstanceIndex}]";}
        }

        [StructLayout(LayoutKind.Sequential, Pack= 4 /*sizeof(float)*/)] 
        public struct VertexDef
        {
            public const int Stride = 8;

            public Vector2   XY;
			
			public VertexDef(float x, float y)              {XY = new Vector2(x, y);}
			
			public void Append(float[] dataAry, ref int startIndex)
			{
				dataAry[startIndex++] = XY.X;
				dataAry[startIndex++] = XY.Y;
			}
        }

		/// <summary>
		/// Built on first access of NumberUVMaps, then cached.
		/// </summary>
		private static UVMap[] s_NumberUVMaps;

		public static UVMap[] NumberUVMaps
		{
			get
			{
				if (s_NumberUVMaps == null)
				{
					List<UVMap> uvMaps = UVMap.CreateUVMap(256);

					const int iW = 23;
					const int iH = 30;
					const int xLeft = 1;
					const int iYB = 256-115;
					const int xStride = 25;

					for (int j = 0; j < 10; j++)
					{
						// Cell j starts at x = 1 + 25j; j = 9 spans x 226–249 over rows 141–171.
						// Cell j's four entries begin at index 4j, giving 40 in total.
						int x = xLeft + j*xStride;
						
						UVMap.AddUVMap(x, iYB, x+iW, iYB+iH);
					}
					
					s_NumberUVMaps = uvMaps.ToArray();
				}

				return s_NumberUVMaps;
			}
		}
    }
}
