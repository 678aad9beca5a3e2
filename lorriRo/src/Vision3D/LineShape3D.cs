/*
 * Draws line-strip shapes from one vertex buffer shared by every shape. A shape's first Render
 * appends its points to a static 500-vertex unmanaged block and records its offset. SetupForRender
 * uploads the block to the GPU buffer while it is marked dirty. Calls go SetupForRender (program,
 * MVP, buffer), then Render per shape, then Cleanup. Each shape is drawn once per ScaleColor
 * entry. GetOrCreateTarget hands out rectangular outlines, reusing shapes from s_Targets.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using lorriRo.Vision3D;
using OpenTK;
using OpenTK.Graphics.ES20;
using Platform = lorriRo.Platform;
using RenderBufferTarget = lorriRo.Vision3D.OGL.RenderBufferTarget;
using BufferTarget = OpenTK.Graphics.ES20.BufferTarget;
using PrimitiveType = OpenTK.Graphics.ES20.BeginMode;
using EnableCap = lorriRo.Vision3D.OGL.EnableCap;

namespace lorriRo.Vision3D
{
    public class LineShape3D
    {
        /// <summary>
        /// One drawing pass: scale for both axes (Y is also multiplied by Terrain3D.YScale), line
        /// width before ThicknessFactor, and color.
        /// </summary>
        public struct ScaleColor
        {
            public float  Scale;
            public float  Width;
            public Vector4 Color;

            public ScaleColor(float scale, float width, Vector4 color)
            {
                Scale = scale;
                Width = width;
                Color = OGL.SetColor4(color);
            }
        }
        
		public Vector3 Position;		
		public Vector2 PitchYaw;
		public Vector4 Color;
		public Vector4 ColorOutline;
		public float   LineWidth = 1.5f;
		public float   OutlineWidth = 3f;
		public bool    IsVisible = true;
  
		/// <summary>
		/// Points are copied into shared memory on the first Render after Configure; later edits to
		/// this array are not copied until Configure is called again.
		/// </summary>
		public Vector2[]	_vertexData;
       
		private int    _vertexOffset;
		private int    _vertexCount;
		public  bool   IsDirty;
		
		public static ShaderProgram Shader;
		
		private static int s_UniformPosition = -1;
		private static int s_UniformPitchYaw = -1;
		
		private static int s_UniformColorID        		= -1;
		private static int s_UniformScalingID      		= -1;
		private static int s_UniformProjectionShaderID 	= -1;

        public ScaleColor[] InstanceScaleColors;
		
		public object Tag;
		public float  Lerp;
        /// <summary>
        /// Set by every append; while it is set, SetupForRender re-uploads the whole 4000-byte
        /// block.
        /// </summary>
        private static bool     s_AreBuffersDirty = true;
        
        /// <summary>
        /// Shader is static, so only the first shape constructed chooses the program.
        /// </summary>
        public LineShape3D(string shaderName)
		{
			if (Shader == null)
			{
				ShaderProgram.GetOrCreate(shaderName, ref Shader);
			}
		}
        
        private bool _isInitialized;

		public void Configure(Vector2[] vertPositions, ScaleColor[] instances)
		{
			// The next Render appends these points again at the current end; the old slot is not
			// reused until ClearAll.
			_isInitialized = false;
			_vertexData = vertPositions;
            InstanceScaleColors = instances;
		}
		
		
		public static void ClearAll()
		{
            // Rewinds the write position, so later appends overwrite the block from its start.
            s_currentVertexDataPtr = s_vertexDataPtr;
			s_VertexCount = 0;
            s_Targets.Clear();
		}
				
		public static void OnDisposeAll()
		{
            ClearAll();

			OGL.DeleteShader(ref Shader);
			
			// Reset so _InitOnce looks up the uniform locations again for the next shader.
			s_UniformProjectionShaderID = -1;
			
			OGL.ReleaseMemory(s_vertexDataByteSize, ref s_vertexDataPtr);
			OGL.DeleteBuffer(ref s_vertexDataBufferID);
            s_currentVertexDataPtr = 0;
		}
        
        internal static float      s_LastHalfWidth = float.NaN;            
        private static  Vector2[]  s_TargetVerts;
        private static  ushort[]   s_TargetIndices = {0,1,2,3,0};

        /// <summary>
        /// Pool of reusable shapes; GetOrCreateTarget takes from its end.
        /// </summary>
        internal static List<LineShape3D>  s_Targets = new List<LineShape3D>();
		
		private static void _InitOnce()
		{
            if (s_vertexDataPtr != 0)
            {
                return;
            }

            // 500 vertices × 8 bytes = 4000 bytes.
            s_vertexDataByteSize = MaxVertexCount * Vertex.Stride;

            OGL.AllocateMemory("Target3D.Vertices",s_vertexDataByteSize, ref s_vertexDataPtr);
            s_currentVertexDataPtr = s_vertexDataPtr;

			OGL.GenBuffers("LineSV", 1, out s_vertexDataBufferID);
			GL.BindBuffer((BufferTarget)RenderBufferTarget.ArrayBuffer, s_vertexDataBufferID);
			GL.BufferData((BufferTarget)RenderBufferTarget.ArrayBuffer, s_vertexDataByteSize, (IntPtr)s_vertexDataPtr, (OpenTK.Graphics.ES20.BufferUsage)OGL.BufferUsage.StaticDraw);
							
			// Locations are looked up once; OnDisposeAll resets the projection location to force a
			// new lookup.
			if (s_UniformProjectionShaderID == -1)
			{
				s_UniformProjectionShaderID 	= OGL.GetUniformLocation(Shader.Id, "MVP");
				s_UniformScalingID 				= OGL.GetUniformLocation(Shader.Id, "Scaling");
				s_UniformColorID   				= OGL.GetUniformLocation(Shader.Id, "Color");
				s_UniformPosition   			= OGL.GetUniformLocation(Shader.Id, "Position");
				s_UniformPitchYaw   			= OGL.GetUniformLocation(Shader.Id, "PitchYaw");
			}
		}
        
        private void Initialize()
        {
            _isInitialized = true;

            _vertexCount = _vertexData.Length;
            _vertexOffset = s_VertexCount;

            int byteLength = _vertexCount * Vertex.Stride;

            // With 498 vertices already used, a 5-point target needs 503, which is over 500, so it
            // is skipped.
            if (s_VertexCount + _vertexCount > MaxVertexCount)
            {
                // No room left in the shared buffer; draw nothing and try again on a later Render.
                _isInitialized = false;
                _vertexCount = 0;
                return;
            }
            
			unsafe 
			{
				fixed (Vector2* vDest = &_vertexData[0])
				{
					// The check above keeps s_VertexCount + _vertexCount within
					// MaxVertexCount.
					Platform.Instance.MemoryCopy((IntPtr)s_currentVertexDataPtr, (IntPtr)vDest, (uint)byteLength);
				}
			}

            // The pointer is a long byte address; a 5-point target advances it by 40 bytes.
            s_currentVertexDataPtr += byteLength;
            s_VertexCount += _vertexCount;
            s_AreBuffersDirty = true;
        }

        public static float ThicknessFactor = 1.0f;
        
        /// <summary>
        /// Must precede Render: on first use it creates the shared memory and buffer, and it sets
        /// the ThicknessFactor that Render multiplies into line widths.
        /// </summary>
        public static void SetupForRender(Matrix4 mvp, float thicknessFactor)
        {
			if (s_vertexDataPtr == 0)
			{
				_InitOnce();
			}

            ThicknessFactor = thicknessFactor;
            GL.UseProgram(Shader.Id); 
            OGL.EnableBlend();
                        
            OGL.UniformMatrix4(s_UniformProjectionShaderID, false, ref mvp);

            GL.BindBuffer((BufferTarget)RenderBufferTarget.ArrayBuffer, s_vertexDataBufferID);
            GL.VertexAttribPointer(0, 2, OGL.VertexAttribPointerType.Float, false, 0, (IntPtr)0);
            GL.EnableVertexAttribArray(0);  
            
            // Points appended by Render calls after this one reach the GPU only at the next
            // SetupForRender.
            if (s_AreBuffersDirty)
            {
                GL.BufferSubData((OpenTK.Graphics.ES20.BufferTarget)RenderBufferTarget.ArrayBuffer, (IntPtr)0, s_vertexDataByteSize, (IntPtr)s_vertexDataPtr);
            }
        }

        public static void Cleanup()
        {
            OGL.DisableBlend(); 
            GL.UseProgram(Terrain3D.TileShader.Id); 
        }
        
        public void Render()
        {
            if (!_isInitialized)
            {
                Initialize();
            }

            // With several passes, depth testing is off so each later pass draws over the earlier
            // ones; it is switched back on afterwards.
            bool saveAndRestoreZBuffer = (InstanceScaleColors.Length > 1);
            
            if (saveAndRestoreZBuffer)
            {
                GL.Disable(EnableCap.DepthTest);
            }

            OGL.Uniform3(s_UniformPosition, ref Position);
            OGL.Uniform2(s_UniformPitchYaw, PitchYaw);
	
			for (int i = 0; i < InstanceScaleColors.Length; i++)
			{
                var sc = InstanceScaleColors[i];
                // Scale 0.1 gives scaling (0.1, 0.1 × YScale).
                Vector2 scaling = new Vector2(sc.Scale, sc.Scale * Terrain3D.YScale);
				OGL.Uniform2(s_UniformScalingID, scaling);
				
				Vector4 color =  sc.Color;
				OGL.Uniform4(s_UniformColorID, ref color);
				
				// The first BrightColor pass has width 3.5; with ThicknessFactor 2 the line width
				// is 7.
				GL.LineWidth(sc.Width*ThicknessFactor);
                GL.DrawArrays(PrimitiveType.LineStrip, _vertexOffset, _vertexCount);				
			}

            if (saveAndRestoreZBuffer)
            {
                GL.Enable(EnableCap.DepthTest);
            }
        }
		
		public static LineShape3D GetOrCreateTarget(float halfWidth)
		{
			// Vertices are rebuilt only when halfWidth changes; shapes configured earlier keep the
			// old array.
			if (halfWidth != s_LastHalfWidth || s_TargetVerts == null)
			{
				s_LastHalfWidth = halfWidth;
				
				// A rectangle 2 × halfWidth wide and 500 tall; the first point is repeated so the
				// strip closes, giving 5 vertices.
				s_TargetVerts = new []
				{
					new Vector2(-halfWidth, +250f),
					new Vector2(+halfWidth, +250f),
					new Vector2(+halfWidth, -250f),
					new Vector2(-halfWidth, -250f),
					new Vector2(-halfWidth, +250f),
				};
			}
			
			var verts = s_TargetVerts;
            var colors = CurrentState.IsNightMode ? DimColor_Night : DimColor;
            LineShape3D shape;
			
			if (s_Targets.Count > 0)
			{
				int last = s_Targets.Count - 1;
				shape = s_Targets[last];
				s_Targets.RemoveAt(last);
                // A reused shape keeps the points it was configured with; only its pass list is
                // replaced.
                shape.InstanceScaleColors = colors;
			}
			else
			{
				shape = new LineShape3D("LineShape");
				
				shape.Configure(verts, colors);
			}
		
			shape.Color = OGL.SetColor4(1f, 1f, 1f, 1f);
			shape.LineWidth = 1F;
			shape.ColorOutline = OGL.SetColor4(0.5f, 0.5f, 0.5f, 1f);
			shape.OutlineWidth = 2F;
			
			return shape;
		}


        public static readonly int MaxVertexCount = 500;

        /// <summary>
        /// Byte addresses held as long; a non-zero s_vertexDataPtr means the shared setup has run.
        /// </summary>
        private static long s_vertexDataPtr                = 0;
        private static long s_currentVertexDataPtr         = 0;
        private static int  s_vertexDataBufferID           = -1;
        private static int  s_vertexDataByteSize;

        private static int  s_VertexCount = 0;
       
            
        public static ScaleColor[] BrightColor = new ScaleColor[]
        {
            new ScaleColor(1.0f, 3.5f, new Vector4(0.77f, 0.42f, 0.77f, 1)),
            new ScaleColor(1.0f, 2.0f, new Vector4(1.00f, 1.00f, 1.00f, 1)),
            new ScaleColor(0.1f, 2.0f, new Vector4(1.00f, 0.60f, 0.00f, 1)),
        };

        /// <summary>
        /// Static initializers run in textual order, so BrightColor must stay above this line or
        /// MakeNightColors receives null.
        /// </summary>
        public static ScaleColor[] BrightColor_Night = MakeNightColors(BrightColor);
        
        public static ScaleColor[] NextColor = new ScaleColor[]
        {
            new ScaleColor(1.0f, 2.3f, new Vector4(0.77f, 0.42f, 0.77f, 1)),
            new ScaleColor(1.0f, 1.4f, new Vector4(0.87f, 0.69f, 0.87f, 1)),
            new ScaleColor(0.1f, 1.0f, new Vector4(0.85f, 0.30f, 0.00f, 1)),
        };

        public static ScaleColor[] NextColor_Night = MakeNightColors(NextColor);
        
        public static ScaleColor[] DimColor = new ScaleColor[]
        {
            new ScaleColor(1.0f, 1.00f, new Vector4(1.00f, 0.70f, 1.00f, 1)),
        };

        public static ScaleColor[] DimColor_Night = MakeNightColors(DimColor);

        private static ScaleColor[] MakeNightColors(ScaleColor[] colors)
        {
            ScaleColor[] ary = new ScaleColor[colors.Length];

            for (int i = 0; i < colors.Length; i++)
            {
                ScaleColor newColor = colors[i];
                // All four components are scaled by 0.6 and alpha is then restored: (0.77, 0.42,
                // 0.77, 1) becomes (0.462, 0.252, 0.462, 1).
                newColor.Color *= 0.6f;
                newColor.Color.W = colors[i].Color.W;
                ary[i] = newColor;
            }

            return ary;
        }
    }
}
