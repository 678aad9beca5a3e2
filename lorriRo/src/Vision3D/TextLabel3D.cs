using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using OpenTK;

#if ES2
using OpenTK.Graphics.ES20;
using OGL = lorriRo.Vision3D.OGL;
using GL = OpenTK.Graphics.ES20.GL;
using GLPixelFormat = OpenTK.Graphics.ES20.PixelFormat;
#else
using OpenTK.Graphics.OpenGL;
using OpenTK.Platform;
using OGL = lorriRo.Core.OpenGL;
using GLPixelFormat = OpenTK.Graphics.OpenGL.PixelFormat;
#endif

namespace lorriRo.Vision3D
{
    public class TextLabel3D
    {
        public Renderer3D Renderer;
        public int InstanceCount;
        public float[] Instances;
        public float[] InstancesUV;
        IntPtr _instancesPtr;
        IntPtr _instancesUvPtr;
        IntPtr _vertexDefPtr;
        
        public static ShaderProgram Shader;
        public readonly int MaxInstances;
 
        public const int BaseVertexCount = 8;
        public const int BaseIndexCount = 12;


        Vector2 _interval;
        static float[] s_InstancesUV;
        static ushort[] s_IndicesAry;
        static Vector2[] s_VerticesAry;
        static float[] s_VertexDefAry;

        static int s_VerticesAryByteSize;
        static int s_VertexDefByteSize;
        static int s_IndicesAryByteSize;
        static int s_MaxInstancesByteSize;

        static IntPtr s_IndicesPtr;
        static IntPtr s_VerticesPtr;

        static int s_IndicesBufferID = -1;
        static int s_VerticesBufferID = -1;
        static int s_ProjectionShaderID = -1;
        static int s_CamPosShaderID = -1;
        static int s_UniformVertexDefID = -1;
        static int s_UniformInstancesID = -1;
        static int s_UniformInstancesUvID = -1;
        static int s_UniformIntervalID = -1;
		public static float BaseSizeBoost = 1;

		bool _isDisabled;
        Bitmap _bitmap;
		Graphics _gpx;


		static IntPtr s_DestPixels;
		FontCommand[] _fontCommands;
		bool _isBitmapDirty;
		int _fontCommandCount;

		int _nextU = 0;
		int _nextV = 0;
		bool _roomForMoreLabels = true;
		int _maxU = 64;
		int _maxV = 64;
        readonly int _vStep = 1;
		readonly int _uStep = 2;

		static int _uvScale = 16;



		public TextLabel3D(Renderer3D renderer, int uStep)
        {
            Renderer = renderer;
			_uStep = 4 * uStep;
            _vStep = 4;

            MaxInstances = 4096 / (_vStep * _uStep);
            if (MaxInstances > 100)
            {
                MaxInstances = 100;
            }

			_fontCommands = new FontCommand[MaxInstances];
			_interval = new Vector2(uStep, 64f / uStep);
			Instances = new float[4 * MaxInstances];
			InstancesUV = new float[2 * MaxInstances];
       }


		public void Dispose()
		{
			Recycle();

			OGL.DeleteTexture(ref _textureID);

			OGL.ReleaseMemory(s_MaxInstancesByteSize, ref _instancesPtr);
			OGL.ReleaseMemory(s_MaxInstancesByteSize, ref _instancesUvPtr);
		}


		public void Recycle()
		{
			Clear();
			_isDisabled = false;
		}


		public static void OnDisposeAll()
		{
			OGL.DeleteShader(ref Shader);
			OGL.DeleteBuffer(ref s_VerticesBufferID);
			OGL.DeleteBuffer(ref s_IndicesBufferID);
			s_ProjectionShaderID = -1;
		}


		void _InitialStaticArrays()
		{
			s_InstancesUV = new float[2 * MaxInstances];

			for (int i = 0; i < MaxInstances; ++i)
			{
				float u = 2 * (i & 7);
				float v = i >> 3; // 8 per row

				int iuv = i * 2;
				s_InstancesUV[iuv++] = u;
				s_InstancesUV[iuv] = v;
			}

			const int F = BaseVertexCount;
			ushort[] baseIndices = new ushort[]
			{
				0,2,1,  3,1,2,
				4,6,5,  7,5,6
			};

			s_IndicesAry = new ushort[MaxInstances * BaseIndexCount];
			int ii = 0;
			int offset = 0;
			for (int i = 0; i < MaxInstances; ++i)
			{
				for (int j = 0; j < BaseIndexCount; j++)
				{
					s_IndicesAry[ii++] = (ushort)(baseIndices[j] + offset);
				}

				offset += F;
			}
			
			s_VerticesAry = new Vector2[MaxInstances * BaseVertexCount];
			ii = 0;
			for (int i = 0; i < MaxInstances; ++i)
			{
				for (int j = 0; j < BaseVertexCount; ++j)
				{
                    s_VerticesAry[ii++] = new Vertex(j, i).Value;
                }
			}

			s_VerticesAryByteSize = s_VerticesAry.Length * 8;
			s_VertexDefByteSize = 16 * 8;
			s_IndicesAryByteSize = s_IndicesAry.Length * 2;
			s_MaxInstancesByteSize = MaxInstances * 16;

            AdjustSize(true);
		}


		public void AdjustSize(bool forced)
		{
			if (_instancesPtr == IntPtr.Zero && !forced)
            {
                return;
            }
            
            var boost = BaseSizeBoost;
			if (forced || boost != _sizeBoost)
			{
				_sizeBoost = boost;
				_UpdateVertexDefs();
            }
		}


        void _AddVertDefs(params VertexDef[] defs)
        {
            int index = 0;
            foreach (var def in defs)
            {
                def.Append(s_VertexDefAry, ref index);
            }
        }


        unsafe void _UpdateVertexDefs()
        {
			var MapHt = 0.1625f * _sizeBoost;
			var MapWd = MapHt;
			var ar = Renderer.AspectRatio;

			var MapWdWithAr = MapHt * (float)Math.Pow(ar, 1);
			var MapWt = 36000 * MapWdWithAr;

            float x1 = MapWd;
            float y1 = MapWdWithAr;
            float x2 = 0.07f;
            float y2 = MapWt;

            if (s_VertexDefAry == null)
			{
                s_VertexDefAry = new float[BaseVertexCount * 4];
			}
		
            _AddVertDefs(
                #region Vertices, Texture UV
                new VertexDef(-x1, y1, 0, 0),
                new VertexDef(x1, y1, 1, 0),
                new VertexDef(-x1, -y1, 0, 1),
                new VertexDef(x1, -y1, 1, 1),

                new VertexDef(-x2, -y1, 0, 0),
                new VertexDef(x2, -y1, 0, 0),

                new VertexDef(-x2, -y2, 0, 0),
                new VertexDef(x2, -y2, 0, 0)
                #endregion
			);

            if (_vertexDefPtr == IntPtr.Zero)
			{
                OGL.AllocateMemory("TextLabel3D.VertexDef", s_VertexDefByteSize, ref _vertexDefPtr);
			}

            fixed (float* srcPtr = &s_VertexDefAry[0])
            {
                Platform.Instance.MemoryCopy(_vertexDefPtr, (IntPtr)srcPtr, (uint)s_VertexDefByteSize);
            }
        }



        unsafe void _InitOnce()
        {
            if (s_IndicesAry == null)
            {
				_InitialStaticArrays();
            }

            ShaderProgram.GetOrCreate("TextLabel", ref Shader);
            
            if (s_IndicesPtr == IntPtr.Zero)
            {
                OGL.AllocateMemory("TextLabel3D.Indices", s_IndicesAryByteSize, ref s_IndicesPtr);
                OGL.AllocateMemory("TextLabel3D.Vertices", s_VerticesAryByteSize, ref s_VerticesPtr);
                
                fixed (ushort* srcPtr = &s_IndicesAry[0])
                {
                    Platform.Instance.MemoryCopy(s_IndicesPtr, (IntPtr)srcPtr, (uint)s_IndicesAryByteSize);
                }

                fixed (Vector2* srcPtr = &s_VerticesAry[0])
                {
                    Platform.Instance.MemoryCopy(s_VerticesPtr, (IntPtr)srcPtr, (uint)s_VerticesAryByteSize);
				}
            }

            OGL.GenBuffers("LabelI", 1, out s_IndicesBufferID);

            GL.BindBuffer(BufferTarget.ElementArrayBuffer, s_IndicesBufferID);
            GL.BufferData(BufferTarget.ElementArrayBuffer, s_IndicesAryByteSize, s_IndicesPtr, BufferUsage.StaticDraw);

			OGL.GenBuffers("LabelV", 1, out s_VerticesBufferID);
			GL.BindBuffer(BufferTarget.ArrayBuffer, s_VerticesBufferID);
			GL.BufferData(BufferTarget.ArrayBuffer, s_VerticesAryByteSize, s_VerticesPtr, BufferUsage.StaticDraw);
		}


		public void Initialize()
		{
			if (s_IndicesBufferID == -1)
			{
				_InitOnce();
			}

			s_ProjectionShaderID = OGL.GetUniformLocation(Shader.Id, "MVP");
			s_CamPosShaderID = OGL.GetUniformLocation(Shader.Id, "CamPosWorld");
			s_UniformVertexDefID = OGL.GetUniformLocation(Shader.Id, "VertexData");
			s_UniformInstancesID = OGL.GetUniformLocation(Shader.Id, "InstanceSpatial");
			s_UniformInstancesUvID = OGL.GetUniformLocation(Shader.Id, "InstanceUV");
			s_UniformIntervalID = OGL.GetUniformLocation(Shader.Id, "Interval");

            OGL.AllocateMemory("TextLabel3D.Instances", s_MaxInstancesByteSize, ref _instancesPtr);
			OGL.AllocateMemory("TextLabel3D.InstancesUv", s_MaxInstancesByteSize / 2, ref _instancesUvPtr);

			_UpdateVertexDefs();
		}
        

        [Conditional("DEBUG")]
        void WarnError(int num)
        {
#if !ES2
	        if (num != 0)
	        {
                Log.Warn("TextLabel3D.Render() had {0} errors.", num);
	        }
#endif
		}
        
        int _textureID = -1;
        float _sizeBoost = 1f;


		public bool IsDirty = true;
        
        
        public unsafe void Render(Matrix4 mvp, Vector3 camLoc)
        {
            if (_isDisabled)
            {
                return;
            }

            if (_textureID < 0)
            {
                _textureID = LoadTexture();
            
				if (_textureID < 0)
				{ 
					_isDisabled = true;
					return; 
				}
            }

            if (_fontCommandCount > 0)
            {
                _ExecuteFontCmds();
            }

            if (_instancesPtr == IntPtr.Zero)
            {
                Initialize();
            }

			GL.UseProgram(Shader.Id);

            GL.BindBuffer(BufferTarget.ArrayBuffer, s_VerticesBufferID);
            GL.VertexAttribPointer(0, 2, OGL.VertexAttribPointerType.Float, false, 0, IntPtr.Zero);
			GL.EnableVertexAttribArray(0);

            if (IsDirty)
            {
                IsDirty = false;

                uint byteSize = (uint)(InstanceCount * 16);
				fixed (float* srcPtr = &Instances[0])
				{
                    Platform.Instance.MemoryCopy(_instancesPtr, (IntPtr)srcPtr, byteSize);
                }

                byteSize = (uint)(InstanceCount * 8);
                fixed (float* srcPtr = &InstancesUV[0])
                {
                    Platform.Instance.MemoryCopy(_instancesUvPtr, (IntPtr)srcPtr, byteSize);
                }
            }

            GL.Uniform4(s_UniformInstancesID, InstanceCount, (float*)_instancesPtr);
            GL.Uniform2(s_UniformInstancesUvID, InstanceCount, (float*)_instancesUvPtr);
            GL.Uniform4(s_UniformVertexDefID, BaseVertexCount, (float*)_vertexDefPtr);

            GL.BindTexture(TextureTarget.Texture2D, _textureID);
			
			if (_isBitmapDirty)
			{
				_isBitmapDirty = false;

                Rectangle rect = new Rectangle(0, 0, _bitmap.Width, _bitmap.Height);
				BitmapData data = _bitmap.LockBits(rect, ImageLockMode.ReadOnly, _bitmap.PixelFormat);

				GL.TexSubImage2D(TextureTarget.Texture2D, 0,
					rect.X, rect.Y, rect.Width, rect.Height,
					GLPixelFormat.Rgba, PixelType.UnsignedByte, data.Scan0);

				_bitmap.UnlockBits(data);
			}


            OGL.UniformMatrix4(s_ProjectionShaderID, false, ref mvp);
            OGL.Uniform3(s_CamPosShaderID, ref camLoc);
            OGL.Uniform2(s_UniformIntervalID, _interval);
            
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, s_IndicesBufferID);
			int count = BaseIndexCount * InstanceCount;
            GL.DrawElements(BeginMode.Triangles, count, DrawElementsType.UnsignedShort, IntPtr.Zero);
			
			GL.UseProgram(Terrain3D.TileShader.Id);
		}
        

        int LoadTexture()
		{
			int ID;
			OGL.GenTexture(out ID);
			GL.BindTexture(TextureTarget.Texture2D, ID);
			GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)All.Linear);
			GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)All.Linear);

            var pixFmt = System.Drawing.Imaging.PixelFormat.Format32bppArgb;
            if (_bitmap == null)
            {
                _bitmap = new Bitmap(1024, 1024, pixFmt, false);
                _gpx = Graphics.FromImage(_bitmap);
            }

            var d = _bitmap.LockBits(new Rectangle(0, 0, _bitmap.Width, _bitmap.Height), ImageLockMode.ReadOnly, pixFmt);
            OGL.TexImage2D(d.Width, d.Height, d.Scan0);
            _bitmap.UnlockBits(d);
			
			return ID;
        }


		internal void AddLabel(Vector3 pos, int scale, iFont font, iColor fontColor, iBrush bgColor, string text, iPen outline1, iPen outline2, AlphaBitmap img)
		{
            if (_gpx == null)
            {
                return;
            }

			if (InstanceCount >= MaxInstances)
			{
				Log.Warn("TextLabel3D array too small.  Label not added");
				return;
			}


			int index = 4 * InstanceCount;
			int indexUV = 2 * InstanceCount;
			InstanceCount++;



			int maxLen = BaseIndexCount;
			text = text.Length > maxLen ? text.Substring(0, maxLen) : text;
			var size = font.MeasureText(text);

			int imgPad =  img != null ? img.Width * 2 : 0;
			int width = size.Width + (imgPad > 0 ? imgPad + 4 : 0);

			int u = (32 + width) / 16;

			if (!_roomForMoreLabels)
			{
				Log.Error("TextLabel3D.AddLabel() - overflow!: {0}", text);
				return;
			}

			int nextU = _nextU + u;
			if (nextU > _maxU)
			{
				_nextU = 0;
				nextU = 0 + u;
				_nextV += _vStep;
				if (_nextV >= _maxV)
				{
					_roomForMoreLabels = false;
					_nextV = 0;
				}
			}

			int startU = _nextU;
			int startV = _nextV;

			_nextU = nextU;

			_isBitmapDirty = true;
			IsDirty = true;
			Rectangle rect = new Rectangle(startU * _uvScale, startV * _uvScale, u * _uvScale, _vStep * _uvScale);

            _gpx.FillRectangle(bgColor, rect);
            
            rect.X++;
            rect.Y++;
            rect.Width -= 3;
            rect.Height -= 3;
            Rectangle fontRect = rect;
            
            var wrem = rect.Width + 1 - size.Width;
            int centerOffset = wrem >= 0 ? wrem >> 1 : -1;

            if (centerOffset < 3)
            {
                centerOffset = 3;
            }
            fontRect.X += centerOffset;
            fontRect.Y += 5;

            if (imgPad != 0)
            {
                int hpad = (imgPad >> 1) + 2;
                fontRect.X -= hpad;
                fontRect.Width -= hpad;
            }

            if (_fontCommandCount >= MaxInstances)
            {
                return;
            }

            var cmd = _fontCommands[_fontCommandCount];
            if (cmd == null)
            {
                cmd = new FontCommand()
                {
                    Font = font,
                    FontArea = fontRect,
                    Text = text,
                    FontColor = fontColor.CurrentColor,
                    Image = img
                };

                _fontCommands[_fontCommandCount] = cmd;
            }
            else
            {
                cmd.Font = font;
                cmd.FontArea = fontRect;
                cmd.Text = text;
                cmd.FontColor = fontColor.CurrentColor;
                cmd.Image = img;
            }

            _fontCommandCount++;

            rect.Y += 1;
            rect.X += 1;
            rect.Width -= 3;
            rect.Height -= 2;

            if (img != null)
            {
                Rectangle location = rect;
                location.Width = 2 * cmd.Image.Width;
                location.Height = 2 * cmd.Image.Height;

                location.X = rect.Right - (location.Width + 4);
                location.Y += (fontRect.Height - location.Height) / 2;
                
                _gpx.DrawImage(img.Bitmap, location, true);
            }

			_gpx.DrawRectangle(outline1, rect);
			_gpx.DrawRectangle(outline2, rect);
            
            InstanceData.Append(pos, scale, Instances, ref index);
            
			float uvStart = 64 * startV + startU;

            startV = _vStep;
            int ssize = u;
            float uvSize = 64 * startV + ssize;

            InstanceUvData.Append(uvStart, uvSize, InstancesUV, ref indexUV);
		}


		void _ExecuteFontCmds()
		{
			for (int i = 0; i < _fontCommandCount; ++i)
			{
				var cmd = _fontCommands[i];
				var rect = cmd.FontArea;
				iFont.Drawing.DrawText(cmd.Text, cmd.Font, _bitmap, cmd.FontColor, rect, 1f);
			}
			_fontCommandCount = 0;
		}


        public void Clear()
        {
            InstanceCount = 0;
			_nextU = 0;
			_nextV = 0;
			_roomForMoreLabels = true;
		}


		public struct InstanceData
		{
			public const int Stride = 16;

			public static void Append(Vector3 loc, float size, float[] dataAry, ref int startIndex)
			{
				dataAry[startIndex++] = loc.X;
				dataAry[startIndex++] = loc.Y;
				dataAry[startIndex++] = loc.Z;
                dataAry[startIndex++] = size;
			}
		}

        public struct InstanceUvData
        {
            public const int Stride = 8;

            public static void Append(float uvStart, float uvDim, float[] dataAry, ref int startIndex)
            {
                dataAry[startIndex++] = uvStart;
				dataAry[startIndex++] = uvDim;
            }
        }


        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct VertexDef
        {
            public const int Stride = 16;

            public Vector2 XY;
            public Vector2 UV;

            public Vector4 Result
            {
                get { return new Vector4(XY.X, XY.Y, UV.X, UV.Y); }
            }

            public VertexDef(float x, float y, float u, float v)
            {
                XY = new Vector2(x, y);
                UV = new Vector2(u, v);
            }

            public void Append(float[] dataAry, ref int startIndex)
            {
                dataAry[startIndex++] = XY.X;
                dataAry[startIndex++] = XY.Y;
                dataAry[startIndex++] = UV.X;
                dataAry[startIndex++] = UV.Y;
            }
        }


		public struct Vertex
		{
            public const int Stride = 8;

			public Vector2 Value;

			public int VertIndex
			{
				get { return (int)Value.X; }
			}

			public int InstanceIndex
			{
				get { return (int)Value.Y; }
			}

			public Vertex(int vertIndex, int instIndex)
            {
                Value = new Vector2(vertIndex, instIndex);
            }

            public override string ToString()
            {
                return "Vert[" + VertIndex + " : " + InstanceIndex + "]";
            }
		}

		public class FontCommand
		{
			public string Text;
			internal iFont Font;
            public Rectangle FontArea;
			public System.Drawing.Color FontColor;
			public AlphaBitmap Image;
		}
	}
}
