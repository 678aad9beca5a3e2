/*
 * Lays an airport's realview photo flat on the 3D ground as one textured quad. GetOrCreate hands
 * out a pooled instance and loads the image right away. The GL buffer and texture are made only on
 * the first Render, so that part runs on the render thread while the context is current. Recycle
 * frees the GL objects and the image and returns the instance to the pool. OnDisposeAll forgets
 * every GL id after the context is lost, so each view uploads again.
 */
using System;
using System.Collections.Generic;
using OpenTK;
using OpenTK.Graphics.ES20;
using SkiaSharp;
using lorriRo.MapLayers;
using GL = OpenTK.Graphics.ES20.GL;

namespace lorriRo.Vision3D
{
    /// <summary>
    /// The airport photo (the map's realview image) laid flat on the ground at the airport, for
    /// the one airport ahead of the camera. Recycled instances are kept and reused.
    /// </summary>
    public class RealView3D
    {
        /// <summary>
        /// Converts metres to feet; used to size the quad from the image's metres per pixel.
        /// </summary>
        private const float FeetPerMeter = 3.2808399f;
        /// <summary>
        /// The stride is 5 floats, or 20 bytes: the position at offset 0 and the texture
        /// coordinates at offset 12.
        /// </summary>
        private const int VertexFloats = 5;     // x, y, z, u, v

        private static readonly Stack<RealView3D> s_Recycled = new Stack<RealView3D>();
        /// <summary>
        /// Every instance ever made, recycled or not, so OnDisposeAll can reach all of them.
        /// </summary>
        private static readonly List<RealView3D> s_All = new List<RealView3D>();
        private static ShaderProgram s_Shader;
        private static int s_mvpID = -1;

        public Airport.Header Airport { get; private set; }

        private SKBitmap _image;
        private Coordinate _imageCenter;
        private double _metersPerPixel;
        private int _textureID = -1;
        private int _bufferID = -1;

        private RealView3D()
        {
        }

        public static RealView3D GetOrCreate(Airport.Header airport)
        {
            RealView3D view;
            // The lock covers only the pool; loading the image runs outside it.
            lock (s_All)
            {
                if (s_Recycled.Count > 0)
                {
                    view = s_Recycled.Pop();
                }
                else
                {
                    view = new RealView3D();
                    s_All.Add(view);
                }
            }
            view.Airport = airport;
            view._Load();
            return view;
        }

        /// <summary>
        /// Reads the airport's image the way the map's image layer does; without one the view
        /// draws nothing.
        /// </summary>
        private void _Load()
        {
            // center and scale are passed by ref, and the centre that comes back is kept as the
            // quad's centre.
            Coordinate center = Airport.Location;
            double scale = 0;
            CondoFile cf = null;
            var bb = ImageLayer.GetRealviewImage(Airport, Airport.MoreInfo, 0, ImageLayer.BitmapCache,
                                                 ref center, ref scale, ref cf, out _metersPerPixel, out _);
            _imageCenter = center;
            _image?.Dispose();
            _image = null;
            // Without pixels or a positive scale the image stays null, and Render then draws
            // nothing.
            if (bb.pBits != IntPtr.Zero && _metersPerPixel > 0)
            {
                // GL takes the pixels as RGBA.
                _image = bb.GetSKBitmap()?.Copy(SKColorType.Rgba8888);
            }
        }

        public void Recycle()
        {
            _ReleaseGL();
            _image?.Dispose();
            _image = null;
            Airport = lorriRo.Airport.Header.Null;
            lock (s_All)
            {
                // The Contains check keeps a second Recycle from pushing the same instance twice,
                // which would hand it to two callers.
                if (!s_Recycled.Contains(this)) s_Recycled.Push(this);
            }
        }

        public void Render(Matrix4 mvp, Vector3 camPos)
        {
            if (_image == null) return;
            if (s_Shader == null || s_mvpID == -1)
            {
                ShaderProgram.GetOrCreate("Realview", ref s_Shader);
                s_mvpID = OGL.GetUniformLocation(s_Shader.Id, "MVP");
            }
            // The id is -1 after construction, Recycle or OnDisposeAll, so the upload happens once
            // per image and per context.
            if (_textureID < 0)
            {
                _Upload();
            }

            GL.UseProgram(s_Shader.Id);
            OGL.UniformMatrix4(s_mvpID, false, ref mvp);
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, _textureID);

            GL.BindBuffer(BufferTarget.ArrayBuffer, _bufferID);
            GL.VertexAttribPointer(0, 3, OGL.VertexAttribPointerType.Float, false, VertexFloats * 4, IntPtr.Zero);
            GL.EnableVertexAttribArray(0);
            // Texture coordinates go to attribute 1, after the three position floats.
            GL.VertexAttribPointer(1, 2, OGL.VertexAttribPointerType.Float, false, VertexFloats * 4, new IntPtr(12));
            GL.EnableVertexAttribArray(1);

            // The four vertices, in north-west, north-east, south-west, south-east order, form two
            // triangles that cover the quad.
            GL.DrawArrays(PrimitiveType.TriangleStrip, 0, 4);

            GL.DisableVertexAttribArray(1);
            // Makes the tile shader the active program again.
            GL.UseProgram(Terrain3D.TileShader.Id);
        }

        /// <summary>
        /// One quad centred on the image centre at ground height, sized by the image's metres per
        /// pixel, and the image as its texture.
        /// </summary>
        private void _Upload()
        {
            // All four corners take the centre's ground height, so the quad lies flat.
            var center = Terrain3D.Instance.GetPos3D_Ground(_imageCenter);
            // Example: an image 1000 pixels wide at 0.5 metres per pixel spans 500 metres, so the
            // quad reaches 250 metres, about 820 feet, on each side of the centre.
            float halfWidth = (float)(_image.Width * 0.5 * _metersPerPixel) * FeetPerMeter;
            float halfHeight = (float)(_image.Height * 0.5 * _metersPerPixel) * FeetPerMeter;
            // North is -Z in the 3D world.
            float[] verts =
            {
                center.X - halfWidth, center.Y, center.Z - halfHeight, 0f, 0f,
                center.X + halfWidth, center.Y, center.Z - halfHeight, 1f, 0f,
                center.X - halfWidth, center.Y, center.Z + halfHeight, 0f, 1f,
                center.X + halfWidth, center.Y, center.Z + halfHeight, 1f, 1f,
            };
            OGL.GenBuffers("Realview", 1, out _bufferID);
            GL.BindBuffer(BufferTarget.ArrayBuffer, _bufferID);
            GL.BufferData(BufferTarget.ArrayBuffer, new IntPtr(verts.Length * 4), verts, BufferUsage.StaticDraw);

            OGL.GenTexture(out _textureID);
            GL.BindTexture(TextureTarget.Texture2D, _textureID);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)All.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)All.Linear);
            // Edge clamping, with no mipmaps, lets ES 2.0 sample textures whose sides are not
            // powers of two.
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)All.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)All.ClampToEdge);
            // The pixels come from the RGBA copy made in _Load.
            OGL.TexImage2D(_image.Width, _image.Height, _image.GetPixels());
        }

        private void _ReleaseGL()
        {
            // Both helpers set the ids back to -1, so the next Render uploads again.
            OGL.DeleteTexture(ref _textureID);
            OGL.DeleteBuffer(ref _bufferID);
        }

        /// <summary>
        /// The GL context went away: the ids are made again in the next one.
        /// </summary>
        public static void OnDisposeAll()
        {
            // The ids are set to -1 without deleting them, because the context they belonged to no
            // longer exists. The shader is looked up again on the next Render.
            lock (s_All)
            {
                foreach (var view in s_All)
                {
                    view._textureID = -1;
                    view._bufferID = -1;
                }
            }
            s_Shader = null;
            s_mvpID = -1;
        }
    }
}
