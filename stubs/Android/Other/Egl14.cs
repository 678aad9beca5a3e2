// Stand-in for Android.Opengl.EGL14 (and its EGLDisplay, EGLConfig, EGLContext, EGLSurface): the
// EGL calls an app makes for an OpenGL ES context of its own, done here by Mesa's EGL on its
// surfaceless platform (llvmpipe; the packages SoftwareGl names). The default display is that
// platform's display; pbuffer surfaces are the context's offscreen framebuffer. Xamarin's OpenTK
// calls libGLESv2 directly; the OpenTK package used here looks its entry points up through a
// current context, so the first context made current hands them to it.
using System.Runtime.InteropServices;

namespace Android.Opengl
{
	/// <summary>
	/// Equals is not overridden here, so a returned zero handle is not equal to EglNoDisplay and
	/// the like. In Android, EGL handle objects compare equal by their native handle.
	/// </summary>
	public abstract class EGLObjectHandle : Java.Lang.Object
	{
		internal EGLObjectHandle(IntPtr handle) { Native = handle; }
		internal IntPtr Native { get; }
		public long NativeHandle => Native.ToInt64();
	}

	public class EGLDisplay : EGLObjectHandle { internal EGLDisplay(IntPtr h) : base(h) { } }
	public class EGLConfig : EGLObjectHandle { internal EGLConfig(IntPtr h) : base(h) { } }
	public class EGLContext : EGLObjectHandle { internal EGLContext(IntPtr h) : base(h) { } }
	public class EGLSurface : EGLObjectHandle { internal EGLSurface(IntPtr h) : base(h) { } }

	public static class EGL14
	{
		const string Lib = "libEGL.so.1";
		const int EGL_PLATFORM_SURFACELESS_MESA = 0x31DD;

		public const int EglDefaultDisplay = 0;
		public const int EglNone = 0x3038;
		public const int EglRedSize = 0x3024, EglGreenSize = 0x3023, EglBlueSize = 0x3022, EglAlphaSize = 0x3021, EglDepthSize = 0x3025;
		public const int EglSurfaceType = 0x3033, EglPbufferBit = 0x0001;
		public const int EglRenderableType = 0x3040, EglOpenglEs2Bit = 0x0004;
		public const int EglWidth = 0x3057, EglHeight = 0x3056;
		public const int EglContextClientVersion = 0x3098;
		public const int EglOpenglEsApi = 0x30A0;

		public static EGLDisplay EglNoDisplay { get; } = new EGLDisplay(IntPtr.Zero);
		public static EGLContext EglNoContext { get; } = new EGLContext(IntPtr.Zero);
		public static EGLSurface EglNoSurface { get; } = new EGLSurface(IntPtr.Zero);

		[DllImport(Lib)] static extern IntPtr eglGetPlatformDisplay(int platform, IntPtr nativeDisplay, IntPtr[] attribs);
		[DllImport(Lib)] static extern bool eglInitialize(IntPtr dpy, out int major, out int minor);
		[DllImport(Lib)] static extern bool eglBindAPI(int api);
		[DllImport(Lib)] static extern bool eglChooseConfig(IntPtr dpy, int[] attribs, IntPtr[] configs, int size, out int count);
		[DllImport(Lib)] static extern IntPtr eglCreateContext(IntPtr dpy, IntPtr config, IntPtr share, int[] attribs);
		[DllImport(Lib)] static extern IntPtr eglCreatePbufferSurface(IntPtr dpy, IntPtr config, int[] attribs);
		[DllImport(Lib)] static extern bool eglMakeCurrent(IntPtr dpy, IntPtr draw, IntPtr read, IntPtr ctx);
		[DllImport(Lib)] static extern bool eglDestroySurface(IntPtr dpy, IntPtr surface);
		[DllImport(Lib)] static extern bool eglDestroyContext(IntPtr dpy, IntPtr ctx);
		[DllImport(Lib)] static extern IntPtr eglGetCurrentContext();
		[DllImport(Lib)] static extern int eglGetError();
		[DllImport(Lib)] static extern IntPtr eglGetProcAddress(string name);

		static OpenTK.Graphics.GraphicsContext s_openTk;

		/// <summary>
		/// displayId is ignored: every id gives the surfaceless display, whereas Android uses it to
		/// choose the display.
		/// </summary>
		public static EGLDisplay EglGetDisplay(int displayId) => new EGLDisplay(eglGetPlatformDisplay(EGL_PLATFORM_SURFACELESS_MESA, IntPtr.Zero, null));

		public static bool EglInitialize(EGLDisplay dpy, int[] major, int majorOffset, int[] minor, int minorOffset)
		{
			bool ok = eglInitialize(dpy.Native, out int ma, out int mi);
			if (major != null) major[majorOffset] = ma;
			if (minor != null) minor[minorOffset] = mi;
			return ok;
		}

		public static bool EglBindAPI(int api) => eglBindAPI(api);

		public static bool EglChooseConfig(EGLDisplay dpy, int[] attribList, int attribListOffset, EGLConfig[] configs, int configsOffset, int configSize, int[] numConfig, int numConfigOffset)
		{
			var found = new IntPtr[configSize];
			bool ok = eglChooseConfig(dpy.Native, attribList.Skip(attribListOffset).ToArray(), found, configSize, out int count);
			for (int i = 0; ok && i < count; i++)
				configs[configsOffset + i] = new EGLConfig(found[i]);
			numConfig[numConfigOffset] = ok ? count : 0;
			return ok;
		}

		public static EGLContext EglCreateContext(EGLDisplay dpy, EGLConfig config, EGLContext shareContext, int[] attribList, int offset)
		{
			// The OpenGL ES API is bound before every context creation, so an API chosen earlier
			// with EglBindAPI is overridden. In Android, the bound API decides what kind of
			// context is made.
			eglBindAPI(EglOpenglEsApi);
			return new EGLContext(eglCreateContext(dpy.Native, config.Native, shareContext.Native, attribList.Skip(offset).ToArray()));
		}

		public static EGLSurface EglCreatePbufferSurface(EGLDisplay dpy, EGLConfig config, int[] attribList, int offset)
			=> new EGLSurface(eglCreatePbufferSurface(dpy.Native, config.Native, attribList.Skip(offset).ToArray()));

		public static bool EglMakeCurrent(EGLDisplay dpy, EGLSurface draw, EGLSurface read, EGLContext ctx)
		{
			if (!eglMakeCurrent(dpy.Native, draw.Native, read.Native, ctx.Native))
				return false;
			if (ctx.Native != IntPtr.Zero && s_openTk == null)
			{
				s_openTk = new OpenTK.Graphics.GraphicsContext(new OpenTK.ContextHandle(ctx.Native), name => eglGetProcAddress(name),
					() => new OpenTK.ContextHandle(eglGetCurrentContext()));
				s_openTk.LoadAll();
			}
			return true;
		}

		public static bool EglDestroySurface(EGLDisplay dpy, EGLSurface surface) => eglDestroySurface(dpy.Native, surface.Native);

		public static bool EglDestroyContext(EGLDisplay dpy, EGLContext ctx) => eglDestroyContext(dpy.Native, ctx.Native);

		public static int EglGetError() => eglGetError();
	}
}
