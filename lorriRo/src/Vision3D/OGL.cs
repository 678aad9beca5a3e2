/*
 * Wraps the OpenGL ES 2.0 calls the 3D view uses and owns the EGL context it draws with. Unmanaged
 * vertex memory is counted per allocation name and as a total, all under one lock, so the amount
 * each name holds can be seen. The buffer, texture and uniform helpers log when GL returns no
 * usable id or location. Control sets up an offscreen EGL context and surface, and GL calls made
 * elsewhere need it current on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Android.Opengl;
using OpenTK;
using OpenTK.Graphics.ES20;

namespace lorriRo.Vision3D
{
    /// <summary>
    /// The 3D view's thin layer over OpenGL ES 2.0: buffer, texture and shader ids, unmanaged
    /// vertex memory, uniforms and the blend state. Ids are released to -1 and memory pointers to
    /// zero, so a second release of the same id or pointer does nothing.
    /// </summary>
    public static class OGL
    {
        #region Enum values the callers cast to the GL types
        /// <summary>
        /// Wrappers that let callers name GL enum values through OGL.
        /// </summary>
        public static class EnableCap
        {
            public static readonly OpenTK.Graphics.ES20.EnableCap DepthTest = OpenTK.Graphics.ES20.EnableCap.DepthTest;
            public static readonly OpenTK.Graphics.ES20.EnableCap CullFace = OpenTK.Graphics.ES20.EnableCap.CullFace;
        }

        public static class RenderBufferTarget
        {
            public static readonly BufferTarget ArrayBuffer = BufferTarget.ArrayBuffer;
            public static readonly BufferTarget ElementArrayBuffer = BufferTarget.ElementArrayBuffer;
        }

        public static class BufferUsage
        {
            public static readonly OpenTK.Graphics.ES20.BufferUsage StaticDraw = OpenTK.Graphics.ES20.BufferUsage.StaticDraw;
        }

        public static class VertexAttribPointerType
        {
            public static readonly OpenTK.Graphics.ES20.VertexAttribPointerType Float = OpenTK.Graphics.ES20.VertexAttribPointerType.Float;
        }

        public enum ShaderType
        {
            VertexShader = OpenTK.Graphics.ES20.ShaderType.VertexShader,
            FragmentShader = OpenTK.Graphics.ES20.ShaderType.FragmentShader,
        }
        #endregion

        #region Unmanaged memory
        /// <summary>
        /// Bytes held per allocation name, so a leak shows under the name that allocated it.
        /// </summary>
        private static readonly Dictionary<string, long> s_allocatedBytes = new Dictionary<string, long>();
        /// <summary>
        /// The name each live pointer was allocated under, so a release can subtract the bytes from
        /// that name.
        /// </summary>
        private static readonly Dictionary<IntPtr, string> s_allocationNames = new Dictionary<IntPtr, string>();

        /// <summary>
        /// Total bytes held across all names; it is changed only under the lock.
        /// </summary>
        public static long AllocatedBytes { get; private set; }

        /// <summary>
        /// Allocates <paramref name="byteSize"/> zeroed bytes into <paramref name="ptr"/>; memory the
        /// pointer already held is released first.
        /// </summary>
        public static void AllocateMemory(string name, int byteSize, ref IntPtr ptr)
        {
            // One lock guards both dictionaries and the total.
            lock (s_allocatedBytes)
            {
                if (ptr != IntPtr.Zero)
                {
                    // A pointer that still holds memory is freed before the new block replaces it.
                    _Release(byteSize, ref ptr);
                }
                ptr = Marshal.AllocHGlobal(byteSize);
                unsafe
                {
                    // Zeroes the block, because AllocHGlobal does not clear the memory it returns.
                    new Span<byte>((void*)ptr, byteSize).Clear();
                }
                s_allocationNames[ptr] = name;
                s_allocatedBytes.TryGetValue(name, out long held);
                // Example: two allocations of 1200 bytes under the same name leave 2400 bytes
                // counted against that name.
                s_allocatedBytes[name] = held + byteSize;
                AllocatedBytes += byteSize;
            }
        }

        public static void ReleaseMemory(int byteSize, ref IntPtr ptr)
        {
            lock (s_allocatedBytes)
            {
                // A zero pointer is ignored, so after the first release a second release does
                // nothing.
                _Release(byteSize, ref ptr);
            }
        }

        /// <summary>
        /// The same for callers that keep the address as a number.
        /// </summary>
        public static void AllocateMemory(string name, int byteSize, ref long address)
        {
            // An address of 0 means no memory, and the address is 0 again after a release.
            IntPtr ptr = new IntPtr(address);
            AllocateMemory(name, byteSize, ref ptr);
            address = ptr.ToInt64();
        }

        public static void ReleaseMemory(int byteSize, ref long address)
        {
            IntPtr ptr = new IntPtr(address);
            ReleaseMemory(byteSize, ref ptr);
            address = ptr.ToInt64();
        }

        private static void _Release(int byteSize, ref IntPtr ptr)
        {
            if (ptr == IntPtr.Zero) return;
            // A pointer that was not allocated here is still freed and subtracted from the total,
            // but no name's count changes.
            if (s_allocationNames.TryGetValue(ptr, out string name))
            {
                s_allocationNames.Remove(ptr);
                s_allocatedBytes[name] -= byteSize;
            }
            AllocatedBytes -= byteSize;
            Marshal.FreeHGlobal(ptr);
            // Setting the caller's pointer to zero is what turns a second release into a no-op.
            ptr = IntPtr.Zero;
        }
        #endregion

        #region Buffers, textures, shaders
        public static void GenBuffers(string name, int count, out int bufferID)
        {
            GL.GenBuffers(count, out bufferID);
            // GL hands out positive buffer ids, so 0 or less means generation failed. The failure
            // is logged and the id is returned unchanged.
            if (bufferID <= 0)
            {
                Log.ErrorLimited("OGL.GenBuffers({0}) - no buffer id: {1}", name, bufferID);
            }
        }

        public static void DeleteBuffer(ref int bufferID)
        {
            // Ids of 0 or less are skipped, including the -1 used for "none".
            if (bufferID <= 0) return;
            GL.DeleteBuffers(1, ref bufferID);
            bufferID = -1;
        }

        public static void GenTexture(out int textureID)
        {
            GL.GenTextures(1, out textureID);
        }

        public static void DeleteTexture(ref int textureID)
        {
            // Follows the same rules as DeleteBuffer.
            if (textureID <= 0) return;
            GL.DeleteTextures(1, ref textureID);
            textureID = -1;
        }

        /// <summary>
        /// Fills the bound 2D texture with 32-bit RGBA pixels.
        /// </summary>
        public static void TexImage2D(int width, int height, IntPtr pixels)
        {
            // Uploads mip level 0 with no border and four unsigned bytes per pixel, so pixels must
            // hold width·height·4 bytes; for example, 256 by 128 needs 131072 bytes.
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, width, height, 0,
                PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
        }

        /// <summary>
        /// Loads an image from the images folder into a new texture; -1 when the file cannot be
        /// read.
        /// </summary>
        public static int LoadTexture(string name, bool useMipmaps)
        {
            // The name is appended to Constants.ImagesDir as it is.
            Bitmap bitmap = Bitmaps.LoadFromFile(Constants.ImagesDir + name);
            if (bitmap == null)
            {
                Log.ErrorLimited("OGL.LoadTexture({0}) - image not found", name);
                return -1;
            }

            GenTexture(out int id);
            GL.BindTexture(TextureTarget.Texture2D, id);
            // With mipmaps, the minifying filter blends between mip levels, which is why
            // GenerateMipmap runs after the upload.
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter,
                (int)(useMipmaps ? All.LinearMipmapLinear : All.Linear));
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)All.Linear);

            // The pixels stay locked only for the upload; UnlockBits follows straight after.
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            TexImage2D(data.Width, data.Height, data.Scan0);
            bitmap.UnlockBits(data);

            if (useMipmaps)
            {
                GL.GenerateMipmap(TextureTarget.Texture2D);
            }
            // The new texture is left bound to Texture2D.
            return id;
        }

        public static void DeleteShader(ref ShaderProgram shader)
        {
            ShaderProgram.Dispose(ref shader);
        }

        public static int GetUniformLocation(int program, string name)
        {
            // GL returns -1 for a name that is not an active uniform. That -1 is logged and
            // returned, and GL ignores uniform calls made with it.
            int location = GL.GetUniformLocation(program, name);
            if (location < 0)
            {
                Log.ErrorLimited("OGL.GetUniformLocation({0}) - not in program {1}", name, program);
            }
            return location;
        }
        #endregion

        #region Uniforms
        public static void Uniform2(int location, Vector2 value)
        {
            // Sets the uniform in the program that is currently in use.
            GL.Uniform2(location, value.X, value.Y);
        }

        public static void Uniform3(int location, ref Vector3 value)
        {
            GL.Uniform3(location, value.X, value.Y, value.Z);
        }

        public static void Uniform4(int location, ref Vector4 value)
        {
            GL.Uniform4(location, value.X, value.Y, value.Z, value.W);
        }

        public static void UniformMatrix4(int location, bool transpose, ref Matrix4 matrix)
        {
            GL.UniformMatrix4(location, transpose, ref matrix);
        }
        #endregion

        #region Colours and blending
        public static Vector3 SetColor(float r, float g, float b)
        {
            // Returns the three components unchanged.
            return new Vector3(r, g, b);
        }

        public static Vector3 SetColor(Vector3 color)
        {
            return SetColor(color.X, color.Y, color.Z);
        }

        public static Vector4 SetColor4(float r, float g, float b, float a)
        {
            // Returns the four components, alpha included, unchanged.
            return new Vector4(r, g, b, a);
        }

        public static Vector4 SetColor4(Vector4 color)
        {
            return SetColor4(color.X, color.Y, color.Z, color.W);
        }

        /// <summary>
        /// Alpha blending for translucent shapes, text and sprites.
        /// </summary>
        public static void EnableBlend()
        {
            // Standard alpha blending: result = source·alpha + destination·(1 − alpha). For
            // example, a source of 1 with alpha 0.5 over black gives 0.5.
            GL.Enable(OpenTK.Graphics.ES20.EnableCap.Blend);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
        }

        public static void DisableBlend()
        {
            GL.Disable(OpenTK.Graphics.ES20.EnableCap.Blend);
        }
        #endregion

        /// <summary>
        /// The GL surface the 3D view renders into: an OpenGL ES 2.0 context of its own with an
        /// offscreen (pbuffer) surface of the view's size, current on the thread that initializes
        /// it, which is the 3D render thread.
        /// </summary>
        public class Control : IDisposable
        {
            /// <summary>
            /// These EGL handles belong together: the surface and the context are both made from
            /// this display and config.
            /// </summary>
            private EGLDisplay _display;
            private EGLConfig _config;
            private EGLContext _context;
            private EGLSurface _surface;

            /// <summary>
            /// The size last passed to Configure.
            /// </summary>
            public Size Size { get; private set; }
            /// <summary>
            /// True only when a context was created. Configure, MakeCurrent and Dispose make no EGL
            /// calls while it is false.
            /// </summary>
            public bool IsInitialized { get; private set; }
            /// <summary>
            /// Result of the last EglMakeCurrent call. It is false after a new surface is made,
            /// until that surface is made current.
            /// </summary>
            public bool IsCurrent { get; private set; }

            public void Initialize(Size size)
            {
                _display = EGL14.EglGetDisplay(EGL14.EglDefaultDisplay);
                var configs = new EGLConfig[1];
                var count = new int[1];
                // Asks for one config with 8 bits per colour channel and for alpha, a 16-bit depth
                // buffer, pbuffer surfaces and ES 2 rendering. Any step that fails leaves _context
                // null.
                if (EGL14.EglInitialize(_display, new int[1], 0, new int[1], 0) &&
                    EGL14.EglChooseConfig(_display, new[]
                    {
                        EGL14.EglRedSize, 8, EGL14.EglGreenSize, 8, EGL14.EglBlueSize, 8,
                        EGL14.EglAlphaSize, 8, EGL14.EglDepthSize, 16,
                        EGL14.EglSurfaceType, EGL14.EglPbufferBit,
                        EGL14.EglRenderableType, EGL14.EglOpenglEs2Bit, EGL14.EglNone
                    }, 0, configs, 0, 1, count, 0) && count[0] > 0)
                {
                    _config = configs[0];
                    _context = EGL14.EglCreateContext(_display, _config, EGL14.EglNoContext,
                        new[] { EGL14.EglContextClientVersion, 2, EGL14.EglNone }, 0);
                }
                // Both a null context and one whose handle is 0 count as failure.
                IsInitialized = _context != null && _context.NativeHandle != 0;
                if (!IsInitialized)
                {
                    Log.Error("OGL.Control.Initialize() - no GL context: EGL error 0x{0:X}", EGL14.EglGetError());
                }
                // Configure runs even after a failure; in that case it only records the size.
                Configure(size);
            }

            /// <summary>
            /// A new surface of the given size, made current.
            /// </summary>
            public void Configure(Size size)
            {
                // A new surface is made only when the size changes or no surface exists. For
                // example, calling Configure twice with 800 by 600 makes one surface, and the
                // second call only makes it current.
                if (IsInitialized && (size != Size || _surface == null))
                {
                    if (_surface != null)
                    {
                        // The old surface is destroyed before its replacement is made.
                        EGL14.EglDestroySurface(_display, _surface);
                    }
                    _surface = EGL14.EglCreatePbufferSurface(_display, _config,
                        new[] { EGL14.EglWidth, size.Width, EGL14.EglHeight, size.Height, EGL14.EglNone }, 0);
                    IsCurrent = false;
                }
                Size = size;
                MakeCurrent(true);
            }

            /// <summary>
            /// Makes the context and its surface current on the calling thread.
            /// </summary>
            public void MakeCurrent(bool current)
            {
                // The same surface is used for both drawing and reading.
                IsCurrent = IsInitialized && EGL14.EglMakeCurrent(_display, _surface, _surface, _context);
            }

            public void Dispose()
            {
                if (IsInitialized)
                {
                    // The surface is destroyed before the context.
                    EGL14.EglDestroySurface(_display, _surface);
                    EGL14.EglDestroyContext(_display, _context);
                }
                // Both flags are cleared whether or not anything was initialized.
                IsCurrent = false;
                IsInitialized = false;
            }
        }
    }
}
