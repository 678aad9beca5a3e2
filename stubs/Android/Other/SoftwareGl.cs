// Stand-in for the device's EGL display and OpenGL ES context behind GLSurfaceView: a headless
// EGL display (Mesa's surfaceless platform, llvmpipe software renderer; packages libegl1,
// libegl-mesa0, libgles2, libgl1-mesa-dri) with an OpenGL ES context made current on the one
// thread that creates it, and the Skia GRContext on top of it. There is no window surface: the
// view renders into an offscreen GPU surface and reads the pixels back.
using System.Runtime.InteropServices;

namespace SkiaSharp.Views.Android
{
	sealed class SoftwareGl : IDisposable
	{
		const string Lib = "libEGL.so.1";
		const int EGL_NONE = 0x3038;
		const int EGL_RED_SIZE = 0x3024, EGL_GREEN_SIZE = 0x3023, EGL_BLUE_SIZE = 0x3022, EGL_ALPHA_SIZE = 0x3021;
		const int EGL_STENCIL_SIZE = 0x3026, EGL_SURFACE_TYPE = 0x3033, EGL_RENDERABLE_TYPE = 0x3040;
		const int EGL_OPENGL_ES2_BIT = 0x0004, EGL_OPENGL_ES_API = 0x30A0, EGL_CONTEXT_CLIENT_VERSION = 0x3098;
		const int EGL_PLATFORM_SURFACELESS_MESA = 0x31DD;

		[DllImport(Lib)] static extern IntPtr eglGetPlatformDisplay(int platform, IntPtr nativeDisplay, IntPtr[] attribs);
		[DllImport(Lib)] static extern IntPtr eglGetDisplay(IntPtr nativeDisplay);
		[DllImport(Lib)] static extern bool eglInitialize(IntPtr dpy, out int major, out int minor);
		[DllImport(Lib)] static extern bool eglBindAPI(int api);
		[DllImport(Lib)] static extern bool eglChooseConfig(IntPtr dpy, int[] attribs, IntPtr[] configs, int size, out int count);
		[DllImport(Lib)] static extern IntPtr eglCreateContext(IntPtr dpy, IntPtr config, IntPtr share, int[] attribs);
		[DllImport(Lib)] static extern bool eglMakeCurrent(IntPtr dpy, IntPtr draw, IntPtr read, IntPtr ctx);
		[DllImport(Lib)] static extern bool eglDestroyContext(IntPtr dpy, IntPtr ctx);
		[DllImport(Lib)] static extern bool eglTerminate(IntPtr dpy);
		[DllImport(Lib)] static extern int eglGetError();
		[DllImport(Lib)] static extern IntPtr eglGetProcAddress(string name);

		IntPtr _display, _context;

		public GRContext GRContext { get; private set; }

		/// <summary>Makes the display and context, current on the calling thread; null (with the reason
		/// on stderr) when this machine has no EGL.</summary>
		public static SoftwareGl Create()
		{
			var gl = new SoftwareGl();
			try
			{
				gl._Create();
				return gl;
			}
			catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is InvalidOperationException)
			{
				Console.Error.WriteLine("[host] no GL context: " + ex.Message);
				gl.Dispose();
				return null;
			}
		}

		void _Create()
		{
			_display = eglGetPlatformDisplay(EGL_PLATFORM_SURFACELESS_MESA, IntPtr.Zero, null);
			if (_display == IntPtr.Zero)
				_display = eglGetDisplay(IntPtr.Zero);
			if (_display == IntPtr.Zero || !eglInitialize(_display, out _, out _))
				throw _Fail("eglInitialize");
			if (!eglBindAPI(EGL_OPENGL_ES_API))
				throw _Fail("eglBindAPI");
			var configs = new IntPtr[1];
			int[] want =
			{
				EGL_RED_SIZE, 8, EGL_GREEN_SIZE, 8, EGL_BLUE_SIZE, 8, EGL_ALPHA_SIZE, 8, EGL_STENCIL_SIZE, 8,
				EGL_SURFACE_TYPE, 0, EGL_RENDERABLE_TYPE, EGL_OPENGL_ES2_BIT, EGL_NONE
			};
			if (!eglChooseConfig(_display, want, configs, 1, out int count) || count < 1)
				throw _Fail("eglChooseConfig");
			foreach (int version in new[] { 3, 2 })
			{
				_context = eglCreateContext(_display, configs[0], IntPtr.Zero, new[] { EGL_CONTEXT_CLIENT_VERSION, version, EGL_NONE });
				if (_context != IntPtr.Zero)
					break;
			}
			if (_context == IntPtr.Zero)
				throw _Fail("eglCreateContext");
			if (!eglMakeCurrent(_display, IntPtr.Zero, IntPtr.Zero, _context))
				throw _Fail("eglMakeCurrent");
			var glInterface = GRGlInterface.CreateGles(name => eglGetProcAddress(name));
			if (glInterface == null)
				throw new InvalidOperationException("GRGlInterface.CreateGles failed");
			GRContext = GRContext.CreateGl(glInterface);
			if (GRContext == null)
				throw new InvalidOperationException("GRContext.CreateGl failed");
		}

		static InvalidOperationException _Fail(string call) => new InvalidOperationException($"{call} failed (EGL error 0x{eglGetError():X})");

		public void Dispose()
		{
			GRContext?.Dispose();
			GRContext = null;
			if (_display == IntPtr.Zero)
				return;
			eglMakeCurrent(_display, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
			if (_context != IntPtr.Zero)
				eglDestroyContext(_display, _context);
			eglTerminate(_display);
			_display = _context = IntPtr.Zero;
		}
	}
}
