// Stand-in for SkiaSharp.Views.Android (and Android.Opengl.GLSurfaceView): views the program draws
// on with SkiaSharp. SKCanvasView paints into a raster SKSurface of its size on the main thread when
// invalidated. SKGLSurfaceView paints on its own render thread, as GLSurfaceView does: when its
// surface is made or resized, on RequestRender (RenderMode WhenDirty), or all the time
// (Continuously). That thread holds a software OpenGL ES context (SoftwareGl: Mesa EGL, llvmpipe)
// whose GRContext the view hands out; it paints into a GPU SKSurface and reads the pixels back for
// the screen. Without EGL on the machine, GRContext is null and it paints into a raster SKSurface.
using Android.Content;
using Android.Opengl;
using Android.Views;

namespace SkiaSharp.Views.Android
{
	public class SKPaintSurfaceEventArgs : EventArgs
	{
		public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
		{
			Surface = surface;
			Info = info;
		}

		public SKSurface Surface { get; }
		public SKImageInfo Info { get; }
	}

	public class SKPaintGLSurfaceEventArgs : EventArgs
	{
		public SKPaintGLSurfaceEventArgs(SKSurface surface, GRBackendRenderTarget renderTarget, GRSurfaceOrigin origin, SKColorType colorType)
		{
			Surface = surface;
			BackendRenderTarget = renderTarget;
			Origin = origin;
			ColorType = colorType;
		}

		public SKSurface Surface { get; }
		public GRBackendRenderTarget BackendRenderTarget { get; }
		public GRSurfaceOrigin Origin { get; }
		public SKColorType ColorType { get; }
	}

	/// <summary>A raster surface the size of a view, and the last picture painted on it.</summary>
	sealed class RasterTarget : IDisposable
	{
		SKSurface _surface;
		SKImage _shown;

		public SKSurface Ensure(int w, int h, out bool made)
		{
			made = false;
			if (_surface == null || _surface.Canvas.DeviceClipBounds.Width != w || _surface.Canvas.DeviceClipBounds.Height != h)
			{
				_surface?.Dispose();
				_surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
				made = true;
			}
			return _surface;
		}

		public void Publish() => Publish(_surface.Snapshot());

		public void Publish(SKImage snap)
		{
			lock (this)
			{
				_shown?.Dispose();
				_shown = snap;
			}
		}

		public void Draw(SKCanvas screen, int x, int y, int w, int h)
		{
			lock (this)
			{
				if (_shown != null)
					screen.DrawImage(_shown, new SKRect(x, y, x + w, y + h));
			}
		}

		public void Dispose()
		{
			lock (this)
			{
				_shown?.Dispose();
				_shown = null;
			}
			_surface?.Dispose();
			_surface = null;
		}
	}

	public class SKCanvasView : View
	{
		readonly RasterTarget _target = new RasterTarget();

		public SKCanvasView(Context context) : base(context) { }

		public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

		public SKSize CanvasSize => Width > 0 && Height > 0 && !IsLayoutRequested ? new SKSize(Width, Height) : SKSize.Empty;
		public bool IgnorePixelScaling { get; set; }

		internal override void Paint()
		{
			base.Paint();
			if (Width <= 0 || Height <= 0)
				return;
			var surface = _target.Ensure(Width, Height, out _);
			var info = new SKImageInfo(Width, Height, SKColorType.Rgba8888, SKAlphaType.Premul);
			PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
			surface.Canvas.Flush();
			_target.Publish();
		}

		internal override void Compose(SKCanvas screen, int x, int y)
		{
			base.Compose(screen, x, y);
			_target.Draw(screen, x, y, Width, Height);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_target.Dispose();
		}
	}

	public class SKGLSurfaceView : GLSurfaceView
	{
		readonly RasterTarget _target = new RasterTarget();
		readonly ManualResetEventSlim _glReady = new ManualResetEventSlim();
		SoftwareGl _gl;
		SKSurface _gpuSurface;
		SKBitmap _readBack;

		public SKGLSurfaceView(Context context) : base(context) { }

		public event EventHandler<SKPaintGLSurfaceEventArgs> PaintSurface;

		/// <summary>The render thread's software GL context (started and waited for here); null
		/// without EGL.</summary>
		public GRContext GRContext
		{
			get
			{
				StartRenderThread();
				_glReady.Wait(TimeSpan.FromSeconds(30));
				return _gl?.GRContext;
			}
		}

		public SKSize CanvasSize => Width > 0 && Height > 0 ? new SKSize(Width, Height) : SKSize.Empty;

		internal override void OnRenderThreadStart()
		{
			_gl = SoftwareGl.Create();
			_glReady.Set();
		}

		internal override void OnRenderThreadEnd()
		{
			_gpuSurface?.Dispose();
			_gpuSurface = null;
			_gl?.Dispose();
			_gl = null;
		}

		internal override bool RenderFrame(int width, int height)
		{
			if (_gl == null)
			{
				var surface = _target.Ensure(width, height, out bool made);
				PaintSurface?.Invoke(this, new SKPaintGLSurfaceEventArgs(surface, null, GRSurfaceOrigin.BottomLeft, SKColorType.Rgba8888));
				surface.Canvas.Flush();
				_target.Publish();
				return made;
			}

			var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
			bool remade = false;
			if (_gpuSurface == null || _readBack.Width != width || _readBack.Height != height)
			{
				_gpuSurface?.Dispose();
				_readBack?.Dispose();
				_gpuSurface = SKSurface.Create(_gl.GRContext, false, info);
				_readBack = new SKBitmap(info);
				remade = true;
			}
			PaintSurface?.Invoke(this, new SKPaintGLSurfaceEventArgs(_gpuSurface, null, GRSurfaceOrigin.TopLeft, SKColorType.Rgba8888));
			_gpuSurface.Flush();
			// What the GL context drew, read back for the host's screen image.
			if (_gpuSurface.ReadPixels(info, _readBack.GetPixels(), _readBack.RowBytes, 0, 0))
				_target.Publish(SKImage.FromBitmap(_readBack));
			return remade;
		}

		internal override void Compose(SKCanvas screen, int x, int y)
		{
			base.Compose(screen, x, y);
			_target.Draw(screen, x, y, Width, Height);
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (disposing)
				_target.Dispose();
		}
	}
}

namespace Android.Opengl
{
	public enum Rendermode { WhenDirty = 0, Continuously = 1 }

	public class GLSurfaceView : SurfaceView
	{
		readonly object _lock = new object();
		Thread _renderThread;
		bool _renderRequested = true;
		bool _exit;
		int _w, _h;
		Rendermode _renderMode = Rendermode.Continuously;

		public GLSurfaceView(Context context) : base(context) { }

		public Rendermode RenderMode
		{
			get => _renderMode;
			set
			{
				lock (_lock)
				{
					_renderMode = value;
					Monitor.PulseAll(_lock);
				}
			}
		}

		public void RequestRender()
		{
			lock (_lock)
			{
				_renderRequested = true;
				Monitor.PulseAll(_lock);
			}
		}

		/// <summary>Paints one frame on the render thread.</summary>
		internal virtual bool RenderFrame(int width, int height) => false;

		/// <summary>On the render thread before its first frame / after its last.</summary>
		internal virtual void OnRenderThreadStart() { }
		internal virtual void OnRenderThreadEnd() { }

		/// <summary>Starts the render thread (once); it renders when the view has a size.</summary>
		internal void StartRenderThread()
		{
			lock (_lock)
			{
				if (_renderThread == null)
				{
					_renderThread = new Thread(_RenderLoop) { Name = "GLThread " + Handle, IsBackground = true };
					_renderThread.Start();
					lock (s_Started)
						s_Started.Add(this);
				}
			}
		}

		static readonly List<GLSurfaceView> s_Started = new List<GLSurfaceView>();

		/// <summary>
		/// The activity's window is gone: as Android destroys the views' surfaces, each render thread ends its frame and
		/// its GL context and is waited for, so the process does not end under a frame the GL library is still drawing.
		/// </summary>
		internal static void EndRenderThreads(int timeoutMs)
		{
			GLSurfaceView[] views;
			lock (s_Started)
			{
				views = s_Started.ToArray();
				s_Started.Clear();
			}
			foreach (GLSurfaceView view in views)
			{
				lock (view._lock)
				{
					view._exit = true;
					Monitor.PulseAll(view._lock);
				}
				view._renderThread.Join(timeoutMs);
			}
		}

		/// <summary>At each frame on the main thread: the surface follows the view's size.</summary>
		internal override void Paint()
		{
			base.Paint();
			lock (_lock)
			{
				if (Width <= 0 || Height <= 0)
					return;
				if (_w != Width || _h != Height)
				{
					_w = Width;
					_h = Height;
					_renderRequested = true;
				}
				StartRenderThread();
				Monitor.PulseAll(_lock);
			}
		}

		void _RenderLoop()
		{
			try
			{
				OnRenderThreadStart();
				_RenderFrames();
			}
			finally
			{
				OnRenderThreadEnd();
			}
		}

		void _RenderFrames()
		{
			while (true)
			{
				int w, h;
				lock (_lock)
				{
					while (!_exit && (_w <= 0 || (!_renderRequested && _renderMode == Rendermode.WhenDirty)))
						Monitor.Wait(_lock);
					if (_exit)
						return;
					_renderRequested = false;
					w = _w;
					h = _h;
				}
				try
				{
					RenderFrame(w, h);
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine("[host] exception on the GL thread: " + ex);
				}
				if (_renderMode == Rendermode.Continuously)
					Thread.Sleep(16);
			}
		}

		protected override void Dispose(bool disposing)
		{
			lock (_lock)
			{
				_exit = true;
				Monitor.PulseAll(_lock);
			}
		}
	}
}
