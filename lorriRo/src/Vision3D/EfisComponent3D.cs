/*
 * Draws the EFIS overlay pieces, an arc and textured quads, from one shared vertex buffer with one
 * shared shader. Each subclass constructor first lets the base constructor fetch the shader and
 * texture. It then calls Initialize, which builds the piece's vertices, appends them to a CPU-side
 * block that InitOnce allocates once, and records where the piece starts. UpdateParameters turns
 * layout and viewport settings into the static Scale and Roll. Each frame, OnBeforeRender binds
 * the shader and buffer, sets the shared uniforms and uploads the block while it is marked dirty;
 * each piece's Render then draws its own vertex range, and OnAfterRender hands GL state back to
 * terrain drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using OpenTK;
using OpenTK.Graphics.ES20;
using lorriRo.Application;
using lorriRo.MapControls;
using lorriRo.Vision3D;

namespace lorriRo.Vision3D
{
	public abstract class EfisComponent3D
	{
		/// <summary>
		/// Arc offset from top of screen in pixels. 
		/// </summary>
		public static int ArcTopY = 285;
		/// <summary>
		/// Every constructed component is added here, and nothing in this class removes one, so
		/// callers can walk this list to draw all pieces.
		/// </summary>
		public static List<EfisComponent3D> AllComponents = new List<EfisComponent3D>();

		/// <summary>
		/// Running total of vertices appended to the shared block; it becomes the next component's
		/// _vertexOffset.
		/// </summary>
		private static int s_VertexCount = 0;

		/// <summary>
		/// Capacity of the shared block in vertices; InitOnce sizes it as 2000 × 16 = 32000 bytes.
		/// </summary>
		public static readonly int MaxVertexCount = 2000;

		private static bool s_AreBuffersDirty = true;

		private static int s_vertexBufferByteSize;
		private static int s_vertexBufferID = -1;
		/// <summary>
		/// s_vertexBufferPtr is the start of the CPU-side copy handed to GL, and
		/// s_currentVertexBufferPtr is the write cursor that each Initialize advances.
		/// </summary>
		private static long s_vertexBufferPtr;
		private static long s_currentVertexBufferPtr;

		private static int s_uniformCamPitchID = -1;
		private static int s_uniformHeadPitchID = -1;
		private static int s_uniformPitchID = -1;
		private static int s_uniformYawID = -1;
		private static int s_uniformRollID = -1;
		private static int s_uniformScaleID = -1;

		public static ShaderProgram Shader;

		private int _vertexCount;
		/// <summary>
		/// Index of this component's first vertex inside the shared buffer, passed to DrawArrays.
		/// </summary>
		private int _vertexOffset;

		private Vertex[] _vertices;
		private int _vertexBufferByteSize;

		private iTexture _texture;
		private string _texturePath;

		/// <summary>
		/// Authored pitch in radians; PitchPosition is this value adjusted for Terrain3D.YScale.
		/// </summary>
		private float _basePitchPosition;
		public float PitchPosition;
		public static float HeadPitchPosition;
		public static float HeadYawPosition;

		private bool _rotatesWithRoll;

		private static float Roll = 0.0f;
		public static float BaseScale = 1200f;

		public static Vector3 Scale;
		public static float ScaleFactor;
		public static float Distance;

		/// <summary>
		/// Indexed by the overlay size setting in UpdateParameters, so that setting must map to
		/// 0–4.
		/// </summary>
		private static float[] Scales = new[] { 0.8f, 1.0f, 1.25f, 1.5f, 1.75f };
		/// <summary>
		/// Read only when a Stationary is constructed, so changing it later does not resize pieces
		/// already built.
		/// </summary>
		public static float SizeScalar = 1f;

		protected abstract void CreateVertices();

		public EfisComponent3D(string shaderName, string texturePath, bool rotates, float pitchPosition)
		{
			_texturePath = texturePath;

			// The shader must exist before Initialize runs, because InitOnce reads Shader.Id for
			// the uniform locations.
			ShaderProgram.GetOrCreate( shaderName, ref Shader);

			_rotatesWithRoll = rotates;

			_basePitchPosition = (float)(pitchPosition * MathUtil.RadiansPerDegree);
			UpdatePitchPosition();

			_texture = TextureManager.Instance.Get(_texturePath, true);

			AllComponents.Add(this);
		}

		public void UpdatePitchPosition()
		{
			if (Terrain3D.YScale == 1.0f)
			{
				PitchPosition = _basePitchPosition;
				return;
			}

			// Stretches the angle's tangent by the terrain's vertical scale: 10° with YScale 2
			// gives tan 0.1763 → 0.3527 → about 19.4°.
			double yOffset = System.Math.Tan(_basePitchPosition);
			yOffset *= Terrain3D.YScale;
			PitchPosition = (float)System.Math.Atan(yOffset);
		}

		protected unsafe void Initialize()
		{
			// The first component to initialize allocates the shared block and the GL buffer.
			if (s_vertexBufferPtr == 0) InitOnce();

			CreateVertices();

			// For the arc this is 12 vertices × 16 = 192 bytes.
			_vertexBufferByteSize =  Vertex.Stride * _vertexCount;

			// Pins the managed array so its address can be copied into the shared block at the
			// write cursor.
			fixed (Vertex* pVertices = &_vertices[0])
			{
				Platform.Instance.MemoryCopy((IntPtr) s_currentVertexBufferPtr, (IntPtr) pVertices, (UInt32) _vertexBufferByteSize);
			}
			s_currentVertexBufferPtr += _vertexBufferByteSize;

			// The offset is taken before the total grows, so it points at this piece's first
			// vertex.
			_vertexOffset = s_VertexCount;
			s_VertexCount += _vertexCount;

			s_AreBuffersDirty = true;
		}

		protected void InitOnce()
		{
			if (s_vertexBufferPtr != 0) return;

			s_vertexBufferByteSize = MaxVertexCount *  Vertex.Stride;

			OGL.AllocateMemory("EfisCompVertices", s_vertexBufferByteSize, ref s_vertexBufferPtr);
			s_currentVertexBufferPtr = s_vertexBufferPtr;

			OGL.GenBuffers("EfisCompV", 1, out s_vertexBufferID);

			GL.BindBuffer(BufferTarget.ArrayBuffer, s_vertexBufferID);
			// Sizes the GL buffer for full capacity up front, so later uploads only need
			// BufferSubData.
			GL.BufferData(BufferTarget.ArrayBuffer, new IntPtr(s_vertexBufferByteSize), (IntPtr) s_vertexBufferPtr, BufferUsage.StaticDraw);

			s_uniformCamPitchID = OGL.GetUniformLocation(Shader.Id, "CamPitch");
			s_uniformHeadPitchID = OGL.GetUniformLocation(Shader.Id, "HeadPitch");
			s_uniformPitchID = OGL.GetUniformLocation(Shader.Id, "Pitch");
			s_uniformRollID = OGL.GetUniformLocation(Shader.Id, "Roll");
			s_uniformScaleID = OGL.GetUniformLocation(Shader.Id, "Scale");
		}

		public static void UpdateParameters(float pitch, float roll)
		{
			// Stored negated; Render applies it only to components that rotate with roll.
			Roll = -roll;
			float baseScale = Constants.IsCompactLayout ? 550.0f : 700.0f;
			int ofsId = (int)(EfisMode.IsModeFullScreen ? Settings3D.Instance.OverlaySizeFull : Settings3D.Instance.OverlaySizeSplit);
			// Example: a non-compact layout with overlay size index 2 gives 700 × 1.25 = 875.
			BaseScale = baseScale * Scales[ofsId];

			// Overlay width relative to the viewport: 875 on a 1750-pixel-wide viewport gives 0.5.
			ScaleFactor = BaseScale / Context3D.Instance.ViewportBounds.Width;
			// 0.001953125 is 1/512, the same divisor pixelScale uses; halving FOVHalfTan doubles
			// the distance.
			Distance = 1f / (Renderer3D.Instance.FOVHalfTan * 0.001953125f * ScaleFactor * Renderer3D.Instance.AspectRatio);
			float pixelScale = ScaleFactor / 512f;
			// Y is stretched by the aspect ratio and z carries the negated distance;
			// OnBeforeRender sends this vector as the Scale uniform.
			Scale = new Vector3(pixelScale, pixelScale * Renderer3D.Instance.AspectRatio, -Distance);
		}

		public class Arc : EfisComponent3D
		{
			public Arc()
			: base("Efis", "EfisArc.png", true, 0.0f)
			{
				Initialize();
			}

			protected override void CreateVertices()
			{
				// With ArcTopY 285 the arc spans y = -285 to -30 and x = -255 to 255.
				float yBottom = EfisComponent3D.ArcTopY;
				float yTop = yBottom - 255;
				float x = 255.0f;
				// u runs from 0 at each outer edge to 0.995 at the centre, so the right half
				// mirrors the texture used on the left half.
				float u0 = 0.995f;

				// Two quads, each made of two triangles of three vertices.
				_vertexCount = 12;
				_vertices = new Vertex[_vertexCount];

				int offset = 0;

				// Upper left corner
				_vertices[offset++] = new Vertex(-x, -yBottom, 0.0f, 0.0f);
				_vertices[offset++] = new Vertex(-x, -yTop, 0.0f, 1.0f);
				_vertices[offset++] = new Vertex(0.0f, -yTop, u0, 1.0f);
				_vertices[offset++] = new Vertex(0.0f, -yTop, u0, 1.0f);
				_vertices[offset++] = new Vertex(0.0f, -yBottom, u0, 0.0f);
				_vertices[offset++] = new Vertex(-x, -yBottom, 0.0f, 0.0f);

				// Upper right corner
				_vertices[offset++] = new Vertex(0.0f, -yBottom, u0, 0.0f);
				_vertices[offset++] = new Vertex(0.0f, -yTop, u0, 1.0f);
				_vertices[offset++] = new Vertex(x, -yTop, 0.0f, 1.0f);
				_vertices[offset++] = new Vertex(x, -yTop, 0.0f, 1.0f);
				_vertices[offset++] = new Vertex(x, -yBottom, 0.0f, 0.0f);
				_vertices[offset++] = new Vertex(0.0f, -yBottom, u0, 0.0f);
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		public struct Vertex
		{
			/// <summary>
			/// Two Vector2s of two 4-byte floats each; UV starts at byte 8, which the attribute
			/// pointers in OnBeforeRender rely on.
			/// </summary>
			public const int Stride = 16;

			public Vector2 VertexPos;
			public Vector2 UV;

			public Vertex(float x, float y, float u, float v)
			{
				VertexPos = new Vector2(x, y);
				UV = new Vector2(u, v);
			}

			public override string ToString()
			{
				return "Vert[" + VertexPos + " : " + UV + "]";
			}
		}

		public class Stationary : EfisComponent3D
		{
			private Vector2 _offset;
			private Vector2 _size;

			private Vector2 _uvMin;
			private Vector2 _uvMax;

			public Stationary(string textureName, float xOfs, float yOfs, float width, float height, int textureSize, int uMin, int vMin, int uMax, int vMax)
				: this(textureName, false, 0.0f, xOfs, yOfs, width, height, textureSize, uMin, vMin, uMax, vMax)
			{
			}

			public Stationary(string textureName, float xOfs, float yOfs, float width, float height)
				: this(textureName, false, 0.0f, xOfs, yOfs, width, height, 1, 0, 0, 1, 1)
			{
			}

			public Stationary(string textureName, bool rotates, float pitchPosition, float xOfs, float yOfs, float width, float height, int textureSize, int uMin, int vMin, int uMax, int vMax)
			: base("Efis", textureName, rotates, pitchPosition)
			{
				// Scaled once here, using SizeScalar's value at construction time.
				_offset = SizeScalar * new Vector2(xOfs, yOfs);
				_size = SizeScalar * new Vector2(width, height);

				// Converts texel coordinates to 0–1: textureSize 256 and uMin 64 give 0.25. The
				// short overload passes 1 and 0..1 so the whole texture is mapped.
				float s = 1.0f / textureSize;
				_uvMin = s * new Vector2(uMin, vMin);
				_uvMax = s * new Vector2(uMax, vMax);

				Initialize();
			}

			protected override void CreateVertices()
			{
				float yTop = _offset.Y;
				float yBottom = yTop - _size.Y;

				// The quad is centred horizontally on offset.X and hangs down from offset.Y by its
				// height; y is negated when written, as in Arc.
				float xCtr = 0.5f * _size.X;
				float xLeft = _offset.X - xCtr;
				float xRight = _offset.X + xCtr;

				_vertexCount = 6;
				_vertices = new Vertex[_vertexCount];

				int offset = 0;

				_vertices[offset++] = new Vertex(xLeft, -yTop, _uvMin.X, _uvMin.Y);
				_vertices[offset++] = new Vertex(xLeft, -yBottom, _uvMin.X, _uvMax.Y);
				_vertices[offset++] = new Vertex(xRight, -yBottom, _uvMax.X, _uvMax.Y);
				_vertices[offset++] = new Vertex(xRight, -yBottom, _uvMax.X, _uvMax.Y);
				_vertices[offset++] = new Vertex(xRight, -yTop, _uvMax.X, _uvMin.Y);
				_vertices[offset++] = new Vertex(xLeft, -yTop, _uvMin.X, _uvMin.Y);
			}
		}

		public static void OnBeforeRender(float camPitch)
		{
			GL.UseProgram(Shader.Id);

			// Resets the texture cache so the first Render of the frame binds its texture even if
			// other drawing changed the binding.
			s_LastTextureID = -2;

			OGL.EnableBlend();
			GL.Disable(EnableCap.DepthTest);

			OGL.Uniform3(s_uniformScaleID, ref Scale);

			GL.Uniform1(s_uniformCamPitchID, camPitch);
			GL.Uniform1(s_uniformHeadPitchID, -Camera.Instance.HeadPitch);
			GL.BindBuffer(BufferTarget.ArrayBuffer, s_vertexBufferID);

			// Attribute 0 is the position and attribute 1 the UV, both read with the 16-byte
			// Vertex stride.
			GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, Vertex.Stride, IntPtr.Zero);
			GL.EnableVertexAttribArray(0);

			GL.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, Vertex.Stride, new IntPtr(8));
			GL.EnableVertexAttribArray(1);

			if (s_AreBuffersDirty)
			{
				// Uploads the entire block capacity, not just the part in use.
				GL.BufferSubData(BufferTarget.ArrayBuffer, IntPtr.Zero, new IntPtr(s_vertexBufferByteSize), (IntPtr) s_vertexBufferPtr);
			}
		}

		public static void OnAfterRender()
		{
			// Restores the terrain tile shader and depth testing, so this must follow the
			// components' Render calls.
			GL.UseProgram(Terrain3D.TileShader.Id);
			GL.Enable(EnableCap.DepthTest);
			OGL.DisableBlend();

			GL.DisableVertexAttribArray(1);
		}

		static int s_LastTextureID;

		/// <summary>
		/// Relies on OnBeforeRender having set the program, buffer and attribute layout in the same
		/// frame.
		/// </summary>
		public void Render()
		{
			// Consecutive pieces sharing a texture skip the rebind.
			if (_texture.ID != s_LastTextureID)
			{
				if (_texture.ID < 0)
				{
					_texture.EnsureLoaded();
				}
				// Read after EnsureLoaded, so the cache holds the loaded texture's ID.
				s_LastTextureID = _texture.ID;
				GL.BindTexture(TextureTarget.Texture2D, _texture.ID);
			}

			float pitch = PitchPosition;
			GL.Uniform1(s_uniformPitchID, pitch);

			// Pieces that don't rotate get zero roll, so they stay level.
			float roll = _rotatesWithRoll ? Roll : 0.0f;
			GL.Uniform1(s_uniformRollID, roll);

			GL.DrawArrays(BeginMode.Triangles, _vertexOffset, _vertexCount);
		}
	}
}
