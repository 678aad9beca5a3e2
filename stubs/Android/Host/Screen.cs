// Part of the Android host stand-in (namespace AndroidHost): the window manager and the screen.
// It stacks the activity and dialog windows, lays out and paints their views once a frame, composes
// what the screen shows, and gives touches and keys to the right window, as Android's
// WindowManager and input dispatcher do.
using Android.Views;
using SkiaSharp;

namespace AndroidHost
{
	public static class Screen
	{
		static readonly List<Window> s_windows = new List<Window>();
		static readonly HashSet<Window> s_hidden = new HashSet<Window>();
		static int s_frameScheduled;
		static Window s_touchTarget;
		static long s_frames;

		/// <summary>Frames run so far.</summary>
		public static long Frames => Interlocked.Read(ref s_frames);

		internal static bool IsShown(Window w)
		{
			lock (s_windows)
				return s_windows.Contains(w) && !s_hidden.Contains(w);
		}

		/// <summary>Adds a window on top (or shows it again where it was).</summary>
		internal static void Show(Window w)
		{
			lock (s_windows)
			{
				if (!s_windows.Contains(w))
					s_windows.Add(w);
				s_hidden.Remove(w);
			}
			w.DecorView.RequestLayout();
		}

		internal static void Hide(Window w)
		{
			lock (s_windows)
				s_hidden.Add(w);
			ScheduleFrame();
		}

		internal static void Remove(Window w)
		{
			lock (s_windows)
			{
				s_windows.Remove(w);
				s_hidden.Remove(w);
				if (s_touchTarget == w)
					s_touchTarget = null;
			}
			ScheduleFrame();
		}

		static List<Window> _Visible()
		{
			lock (s_windows)
				return s_windows.Where(w => !s_hidden.Contains(w)).ToList();
		}

		/// <summary>Asks for a frame (layout and paint of what changed) on the main thread.</summary>
		public static void ScheduleFrame()
		{
			if (Interlocked.Exchange(ref s_frameScheduled, 1) == 0)
				UiLooper.PostDelayed(_Frame, 16);
		}

		static void _Frame()
		{
			Interlocked.Exchange(ref s_frameScheduled, 0);
			Interlocked.Increment(ref s_frames);
			foreach (var w in _Visible())
			{
				var f = w.Frame;
				var decor = w.Content;
				decor.Layout(0, 0, f.Width(), f.Height());
				_LayoutChildren(decor);
				_Paint(decor);
			}
		}

		static void _LayoutChildren(ViewGroup g)
		{
			foreach (var c in g.Children)
			{
				if (c.LayoutParameters is ViewGroup.MarginLayoutParams m && m.Width >= 0 && m.Height >= 0)
					c.Layout(m.LeftMargin, m.TopMargin, m.LeftMargin + m.Width, m.TopMargin + m.Height);
				else
					c.Layout(0, 0, g.Width, g.Height);
				if (c is ViewGroup cg)
					_LayoutChildren(cg);
			}
		}

		static void _Paint(View v)
		{
			if (v.Visibility != ViewStates.Visible)
				return;
			if (v._dirty)
				v.Paint();
			if (v is ViewGroup g)
				foreach (var c in g.Children)
					_Paint(c);
		}

		/// <summary>What the screen shows now: each shown window, bottom to top.</summary>
		public static SKBitmap Capture()
		{
			SKBitmap result = null;
			UiLooper.Send(() =>
			{
				var info = new SKImageInfo(HostConfig.ScreenWidth, HostConfig.ScreenHeight, SKColorType.Rgba8888, SKAlphaType.Premul);
				using (var surface = SKSurface.Create(info))
				{
					var canvas = surface.Canvas;
					canvas.Clear(SKColors.Black);
					foreach (var w in _Visible())
					{
						var a = w.Attributes;
						if ((a.Flags & WindowManagerFlags.DimBehind) != 0 && a.DimAmount > 0)
							canvas.DrawColor(new SKColor(0, 0, 0, (byte)(255 * Math.Min(1f, a.DimAmount))), SKBlendMode.SrcOver);
						var f = w.Frame;
						canvas.Save();
						canvas.ClipRect(new SKRect(f.Left, f.Top, f.Right, f.Bottom));
						if (w.Background?.FillColor is Android.Graphics.Color bg)
							canvas.DrawColor(bg.ToSK(), SKBlendMode.SrcOver);
						_Compose(w.Content, canvas, f.Left, f.Top);
						if (w.Callback is Android.App.AlertDialog ad && ad.Message != null)
						{
							using (var font = new SKFont { Size = 24 })
							using (var p = new SKPaint { Color = SKColors.White, IsAntialias = true })
								canvas.DrawText(ad.Message, f.Left + 24, f.Top + f.Height() / 2 + 8, font, p);
						}
						canvas.Restore();
					}
					result = new SKBitmap(info);
					surface.ReadPixels(info, result.GetPixels(), info.RowBytes, 0, 0);
				}
			});
			return result;
		}

		static void _Compose(View v, SKCanvas canvas, int x, int y)
		{
			if (v.Visibility != ViewStates.Visible)
				return;
			int vx = x + v.Left + (int)v.TranslationX, vy = y + v.Top + (int)v.TranslationY;
			v.Compose(canvas, vx, vy);
			if (v is ViewGroup g)
				foreach (var c in g.Children.OrderBy(c => c.Z))
					_Compose(c, canvas, vx, vy);
		}

		/// <summary>Writes what the screen shows as a PNG file.</summary>
		public static void SavePng(string path)
		{
			using (var bmp = Capture())
			using (var data = bmp.Encode(SKEncodedImageFormat.Png, 100))
			{
				string dir = Path.GetDirectoryName(Path.GetFullPath(path));
				Directory.CreateDirectory(dir);
				using (var f = File.Create(path))
					data.SaveTo(f);
			}
		}

		/// <summary>Gives a touch to the window under it: the window that took the Down keeps the
		/// gesture; a window flagged NotTouchModal lets touches outside it go to the windows behind.</summary>
		public static bool Touch(MotionEventActions action, float[] xs, float[] ys)
		{
			bool handled = false;
			UiLooper.Send(() =>
			{
				var masked = (MotionEventActions)((int)action & (int)MotionEventActions.Mask);
				if (masked == MotionEventActions.Down || s_touchTarget == null || !IsShown(s_touchTarget))
					s_touchTarget = _WindowAt((int)xs[0], (int)ys[0]);
				var w = s_touchTarget;
				if (w == null)
					return;
				var f = w.Frame;
				var e = new MotionEvent(action, xs, ys, f.Left, f.Top, Environment.TickCount64);
				handled = w.Callback.DispatchTouchEvent(e);
				if (masked == MotionEventActions.Up || masked == MotionEventActions.Cancel)
					s_touchTarget = null;
			});
			return handled;
		}

		static Window _WindowAt(int x, int y)
		{
			var shown = _Visible();
			for (int i = shown.Count - 1; i >= 0; i--)
			{
				var w = shown[i];
				if (w.Frame.Contains(x, y))
					return w;
				if ((w.Attributes.Flags & WindowManagerFlags.NotTouchModal) == 0)
					return w;
			}
			return null;
		}

		/// <summary>Gives a key press (down, then up) to the focused window: the topmost one that takes focus.</summary>
		public static bool Key(Keycode code)
		{
			bool handled = false;
			UiLooper.Send(() =>
			{
				var w = _Visible().LastOrDefault(x => (x.Attributes.Flags & WindowManagerFlags.NotFocusable) == 0);
				if (w == null)
					return;
				handled = w.Callback.DispatchKeyEvent(new KeyEvent(KeyEventActions.Down, code));
				w.Callback.DispatchKeyEvent(new KeyEvent(KeyEventActions.Up, code));
			});
			return handled;
		}
	}
}
