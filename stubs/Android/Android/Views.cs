// Stand-in for Android.Views of Mono.Android: views, windows, touch and key events, and the pinch
// detector, with only the members the program calls. Views are laid out match-parent inside their
// window; drawing and hit-testing are done by AndroidHost.Screen.
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Android.Views
{
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

	public enum WindowFeatures { NoTitle = 1 }

	[Flags]
	public enum WindowManagerFlags
	{
		DimBehind = 2,
		NotFocusable = 8,
		NotTouchModal = 32,
		KeepScreenOn = 128,
		Fullscreen = 1024,
	}

	[Flags]
	public enum GravityFlags
	{
		NoGravity = 0,
		CenterHorizontal = 1,
		Left = 3,
		Right = 5,
		CenterVertical = 16,
		Top = 48,
		Bottom = 80,
		Center = 17,
	}

	public enum SurfaceOrientation { Rotation0 = 0, Rotation90 = 1, Rotation180 = 2, Rotation270 = 3 }

	public enum KeyEventActions { Down = 0, Up = 1 }

	public enum Keycode
	{
		Unknown = 0,
		Home = 3,
		Back = 4,
		DpadUp = 19,
		DpadDown = 20,
		DpadLeft = 21,
		DpadRight = 22,
		DpadCenter = 23,
		VolumeUp = 24,
		VolumeDown = 25,
		Enter = 66,
		Del = 67,
		Menu = 82,
		Search = 84,
		Escape = 111,
	}

	public enum MotionEventActions
	{
		Down = 0,
		Up = 1,
		Move = 2,
		Cancel = 3,
		Outside = 4,
		PointerDown = 5,
		PointerUp = 6,
		HoverMove = 7,
		Pointer1Down = 5,
		Pointer1Up = 6,
		Pointer2Down = 261,
		Pointer2Up = 262,
		PointerIndexShift = 8,
		Mask = 255,
		PointerIndexMask = 65280,
	}

	public class KeyEvent : Java.Lang.Object
	{
		public KeyEvent(KeyEventActions action, Keycode code)
		{
			Action = action;
			KeyCode = code;
		}

		public KeyEventActions Action { get; }
		public Keycode KeyCode { get; }
		/// <summary>
		/// Always 0, so a held key never looks repeated; Android counts the repeats of a held key.
		/// </summary>
		public int RepeatCount => 0;
	}

	/// <summary>A touch: Action carries the pointer index in bits 8-15, as on a device.</summary>
	public sealed class MotionEvent : Java.Lang.Object
	{
		readonly float[] _xs, _ys;
		readonly float _offsetX, _offsetY;

		/// <summary>Builds an event at screen points (xs[i], ys[i]) for a window whose top-left is at (offsetX, offsetY).</summary>
		internal MotionEvent(MotionEventActions action, float[] xs, float[] ys, float offsetX, float offsetY, long eventTime)
		{
			Action = action;
			_xs = xs;
			_ys = ys;
			_offsetX = offsetX;
			_offsetY = offsetY;
			EventTime = eventTime;
		}

		public MotionEventActions Action { get; }
		public MotionEventActions ActionMasked => Action & MotionEventActions.Mask;
		public int ActionIndex => ((int)Action & (int)MotionEventActions.PointerIndexMask) >> 8;
		public int PointerCount => _xs.Length;
		public long EventTime { get; }
		public float RawX => _xs[0];
		public float RawY => _ys[0];
		public float GetX() => _xs[0] - _offsetX;
		public float GetY() => _ys[0] - _offsetY;
		public float GetX(int pointerIndex) => _xs[pointerIndex] - _offsetX;
		public float GetY(int pointerIndex) => _ys[pointerIndex] - _offsetY;
		/// <summary>
		/// The id is the index; Android keeps one id per finger, which differs from the index once
		/// an earlier pointer lifts.
		/// </summary>
		public int GetPointerId(int pointerIndex) => pointerIndex;

		public void GetPointerCoords(int pointerIndex, PointerCoords outPointerCoords)
		{
			outPointerCoords.X = GetX(pointerIndex);
			outPointerCoords.Y = GetY(pointerIndex);
		}

		/// <summary>The same touch, placed for a window at another offset.</summary>
		internal MotionEvent ForWindow(float offsetX, float offsetY) => new MotionEvent(Action, _xs, _ys, offsetX, offsetY, EventTime);

		public sealed class PointerCoords : Java.Lang.Object
		{
			public float X { get; set; }
			public float Y { get; set; }
		}
	}

	public interface IViewParent { }

	public class View : Java.Lang.Object
	{
		internal bool _layoutRequested = true;
		internal bool _dirty = true;
		internal Color? _background;
		internal Window _window;

		public View(Context context)
		{
			Context = context;
		}

		public Context Context { get; }
		public int Id { get; set; } = -1;
		public IViewParent Parent { get; internal set; }
		public ViewGroup.LayoutParams LayoutParameters { get; set; }

		public int Left { get; set; }
		public int Top { get; set; }
		public int Right { get; set; }
		public int Bottom { get; set; }
		public int Width => Right - Left;
		public int Height => Bottom - Top;
		public float TranslationX { get; set; }
		public float TranslationY { get; set; }
		public float Z { get; private set; }
		public virtual ViewStates Visibility { get; set; } = ViewStates.Visible;
		public bool IsLayoutRequested => _layoutRequested;

		public void SetZ(float z) => Z = z;
		public virtual void SetBackgroundColor(Color color) { _background = color; Invalidate(); }

		public void RequestLayout()
		{
			_layoutRequested = true;
			AndroidHost.Screen.ScheduleFrame();
		}

		public virtual void Invalidate()
		{
			_dirty = true;
			AndroidHost.Screen.ScheduleFrame();
		}

		public void PostInvalidate() => Invalidate();

		/// <summary>Places the view in its parent (in pixels).</summary>
		public void Layout(int l, int t, int r, int b)
		{
			bool changed = l != Left || t != Top || r != Right || b != Bottom;
			Left = l; Top = t; Right = r; Bottom = b;
			_layoutRequested = false;
			OnLayout(changed, l, t, r, b);
			if (changed)
				Invalidate();
		}

		protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom) { }

		/// <summary>The part of the view on the screen, in screen pixels.</summary>
		public bool GetGlobalVisibleRect(Rect r)
		{
			var w = _window;
			if (w == null || !w.IsShownOnScreen || Visibility != ViewStates.Visible)
				return false;
			var frame = w.Frame;
			r.Set(frame.Left + Left, frame.Top + Top, frame.Left + Right, frame.Top + Bottom);
			return Width > 0 && Height > 0;
		}

		public void GetWindowVisibleDisplayFrame(Rect outRect)
		{
			// Always the screen below the status bar, for any window; Android also leaves out the
			// navigation bar and an open soft keyboard.
			outRect.Set(0, AndroidHost.HostConfig.StatusBarHeight, AndroidHost.HostConfig.ScreenWidth, AndroidHost.HostConfig.ScreenHeight);
		}

		public void Draw(Canvas canvas)
		{
			if (_background.HasValue)
				canvas.DrawColor(_background.Value);
			OnDraw(canvas);
		}

		protected virtual void OnDraw(Canvas canvas) { }

		/// <summary>Paints the view's content onto the screen canvas at its place (host compositor).</summary>
		internal virtual void Compose(SkiaSharp.SKCanvas screen, int x, int y)
		{
			if (_background.HasValue)
			{
				using (var p = new SkiaSharp.SKPaint { Color = _background.Value.ToSK() })
					screen.DrawRect(x, y, Width, Height, p);
			}
		}

		/// <summary>Called on the main thread at each frame, after layout (host compositor).</summary>
		internal virtual void Paint() { _dirty = false; }
	}

	public class ViewGroup : View, IViewParent
	{
		readonly List<View> _children = new List<View>();

		public ViewGroup(Context context) : base(context) { }

		internal IReadOnlyList<View> Children => _children;

		public int ChildCount => _children.Count;
		public View GetChildAt(int index) => _children[index];

		/// <summary>
		/// No check that the child has no parent, so a view already in another group is added
		/// again, where Android throws IllegalStateException.
		/// </summary>
		public void AddView(View child)
		{
			_children.Add(child);
			child.Parent = this;
			_Attach(child, _window);
			RequestLayout();
		}

		public void AddView(View child, LayoutParams lp)
		{
			child.LayoutParameters = lp;
			AddView(child);
		}

		public void RemoveView(View child)
		{
			if (_children.Remove(child))
				child.Parent = null;
			RequestLayout();
		}

		public void RemoveAllViews()
		{
			foreach (var c in _children)
				c.Parent = null;
			_children.Clear();
			RequestLayout();
		}

		internal static void _Attach(View v, Window w)
		{
			v._window = w;
			if (v is ViewGroup g)
				foreach (var c in g._children)
					_Attach(c, w);
		}

		/// <summary>Finds a view with this id in the tree.</summary>
		internal View Find(int id)
		{
			if (Id == id)
				return this;
			foreach (var c in _children)
			{
				if (c.Id == id)
					return c;
				if (c is ViewGroup g && g.Find(id) is View found)
					return found;
			}
			return null;
		}

		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1;
			public const int WrapContent = -2;

			public LayoutParams() : this(MatchParent, MatchParent) { }
			public LayoutParams(int width, int height) { Width = width; Height = height; }

			public int Width { get; set; }
			public int Height { get; set; }
		}

		public class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams() { }
			public MarginLayoutParams(int width, int height) : base(width, height) { }

			public int LeftMargin { get; set; }
			public int TopMargin { get; set; }
			public int RightMargin { get; set; }
			public int BottomMargin { get; set; }
		}
	}

	public class SurfaceView : View
	{
		public SurfaceView(Context context) : base(context) { }

		public void SetZOrderOnTop(bool onTop) => ZOrderOnTop = onTop;
		internal bool ZOrderOnTop { get; private set; }
	}

	/// <summary>The screen's display.</summary>
	public class Display : Java.Lang.Object
	{
		public int Width => AndroidHost.HostConfig.ScreenWidth;
		public int Height => AndroidHost.HostConfig.ScreenHeight;
		/// <summary>
		/// Always Rotation0; Android reports the display's current rotation.
		/// </summary>
		public SurfaceOrientation Rotation => SurfaceOrientation.Rotation0;
	}

	public interface IWindowManager
	{
		Display DefaultDisplay { get; }
	}

	sealed class WindowManagerImpl : Java.Lang.Object, IWindowManager
	{
		public Display DefaultDisplay { get; } = new Display();
	}

	public class WindowManagerLayoutParams : ViewGroup.LayoutParams
	{
		public WindowManagerLayoutParams() : base(MatchParent, MatchParent) { }

		public int X { get; set; }
		public int Y { get; set; }
		public GravityFlags Gravity { get; set; } = GravityFlags.Center;
		public float DimAmount { get; set; } = 0.6f;
		public float VerticalMargin { get; set; }
		public float HorizontalMargin { get; set; }
		/// <summary>-1 follows the system setting; 0..1 overrides it.</summary>
		public float ScreenBrightness { get; set; } = -1f;
		public WindowManagerFlags Flags { get; set; }

		internal void CopyFrom(WindowManagerLayoutParams o)
		{
			if (ReferenceEquals(o, this))
				return;
			Width = o.Width; Height = o.Height; X = o.X; Y = o.Y; Gravity = o.Gravity; DimAmount = o.DimAmount;
			VerticalMargin = o.VerticalMargin; HorizontalMargin = o.HorizontalMargin; ScreenBrightness = o.ScreenBrightness; Flags = o.Flags;
		}
	}

	/// <summary>What a window sends its input to: its activity or dialog.</summary>
	internal interface IWindowCallback
	{
		bool DispatchTouchEvent(MotionEvent e);
		bool DispatchKeyEvent(KeyEvent e);
	}

	/// <summary>A window of an activity or dialog: its attributes, flags, and the view tree set by SetContentView.</summary>
	public class Window : Java.Lang.Object
	{
		readonly WindowManagerLayoutParams _attributes = new WindowManagerLayoutParams();
		readonly Context _context;

		internal Window(Context context, IWindowCallback callback, bool isDialog)
		{
			_context = context;
			Callback = callback;
			IsDialog = isDialog;
			if (isDialog)
			{
				_attributes.Width = ViewGroup.LayoutParams.WrapContent;
				_attributes.Height = ViewGroup.LayoutParams.WrapContent;
				_attributes.Flags = WindowManagerFlags.DimBehind;
			}
			var decor = new ViewGroup(context);
			DecorView = decor;
			ViewGroup._Attach(decor, this);
		}

		internal IWindowCallback Callback { get; }
		internal bool IsDialog { get; }
		internal bool IsShownOnScreen => AndroidHost.Screen.IsShown(this);
		internal Drawable Background { get; private set; }
		internal bool HasFeatureNoTitle { get; set; }
		internal bool ContentSet { get; set; }

		public View DecorView { get; }

		public WindowManagerLayoutParams Attributes
		{
			get => _attributes;
			set
			{
				_attributes.CopyFrom(value);
				DecorView.RequestLayout();
			}
		}

		public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask)
		{
			_attributes.Flags = (_attributes.Flags & ~mask) | (flags & mask);
			AndroidHost.Screen.ScheduleFrame();
		}

		public void AddFlags(WindowManagerFlags flags) => SetFlags(flags, flags);
		public void ClearFlags(WindowManagerFlags flags) => SetFlags(0, flags);

		public void SetLayout(int width, int height)
		{
			_attributes.Width = width;
			_attributes.Height = height;
			DecorView.RequestLayout();
		}

		public void SetBackgroundDrawable(Drawable drawable)
		{
			Background = drawable;
			AndroidHost.Screen.ScheduleFrame();
		}

		/// <summary>
		/// Ignored: content is laid out the same either way, unlike Android, where false lets it
		/// draw under the system bars.
		/// </summary>
		public void SetDecorFitsSystemWindows(bool decorFitsSystemWindows) { }

		internal ViewGroup Content => (ViewGroup)DecorView;

		internal void SetContentView(int layoutResID)
		{
			Content.RemoveAllViews();
			foreach (var v in AndroidHost.LayoutInflater.Inflate(_context, layoutResID))
				Content.AddView(v);
			ContentSet = true;
		}

		internal T FindViewById<T>(int id) where T : View => Content.Find(id) as T;

		/// <summary>Where the window sits on the screen, from its attributes.</summary>
		internal Rect Frame
		{
			get
			{
				int sw = AndroidHost.HostConfig.ScreenWidth, sh = AndroidHost.HostConfig.ScreenHeight;
				int w = _Size(_attributes.Width, sw), h = _Size(_attributes.Height, sh);
				int x, y;
				var g = _attributes.Gravity;
				int hg = (int)g & 7, vg = (int)g & 0x70;
				x = hg == 3 ? _attributes.X + (int)(_attributes.HorizontalMargin * sw)
					: hg == 5 ? sw - w - _attributes.X
					: (sw - w) / 2 + _attributes.X;
				y = vg == 0x30 ? _attributes.Y + (int)(_attributes.VerticalMargin * sh)
					: vg == 0x50 ? sh - h - _attributes.Y
					: (sh - h) / 2 + _attributes.Y;
				return new Rect(x, y, x + w, y + h);
			}
		}

		int _Size(int spec, int screen)
		{
			if (spec >= 0)
				return spec;
			// Every negative spec gives the whole screen, wrap content in a dialog too; Android
			// sizes a wrap-content window to its content.
			if (spec == ViewGroup.LayoutParams.MatchParent || !IsDialog)
				return screen;
			// Wrap content: the size the content asks for, or the whole screen for match-parent content.
			return screen;
		}
	}

	public class ScaleGestureDetector : Java.Lang.Object
	{
		readonly IOnScaleGestureListener _listener;
		bool _inProgress;
		float _startSpan, _prevSpan;

		public ScaleGestureDetector(Context context, IOnScaleGestureListener listener)
		{
			_listener = listener;
		}

		public float ScaleFactor { get; private set; } = 1f;
		public float FocusX { get; private set; }
		public float FocusY { get; private set; }
		public float CurrentSpan { get; private set; }
		public bool IsInProgress => _inProgress;

		/// <summary>Follows two pointers: begin when the second goes down, scale while both move, end when one lifts.</summary>
		public bool OnTouchEvent(MotionEvent e)
		{
			// Only pointers 0 and 1 count, and a pinch begins as soon as two are down; Android
			// averages over all pointers and waits until the span passes a minimum.
			var action = e.ActionMasked;
			bool two = e.PointerCount >= 2;
			if (two)
			{
				float x0 = e.GetX(0), y0 = e.GetY(0), x1 = e.GetX(1), y1 = e.GetY(1);
				FocusX = (x0 + x1) / 2;
				FocusY = (y0 + y1) / 2;
				CurrentSpan = (float)Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
			}
			if (_inProgress && (!two || action == MotionEventActions.PointerUp || action == MotionEventActions.Up || action == MotionEventActions.Cancel))
			{
				_inProgress = false;
				_listener.OnScaleEnd(this);
				return true;
			}
			if (!_inProgress && two && (action == MotionEventActions.PointerDown || action == MotionEventActions.Move))
			{
				_startSpan = _prevSpan = CurrentSpan;
				ScaleFactor = 1f;
				_inProgress = _listener.OnScaleBegin(this);
				return true;
			}
			if (_inProgress && action == MotionEventActions.Move && _prevSpan > 0)
			{
				ScaleFactor = CurrentSpan / _prevSpan;
				if (_listener.OnScale(this))
					_prevSpan = CurrentSpan;
			}
			return true;
		}

		public interface IOnScaleGestureListener
		{
			bool OnScale(ScaleGestureDetector detector);
			bool OnScaleBegin(ScaleGestureDetector detector);
			void OnScaleEnd(ScaleGestureDetector detector);
		}

		public class SimpleOnScaleGestureListener : Java.Lang.Object, IOnScaleGestureListener
		{
			public virtual bool OnScale(ScaleGestureDetector detector) => false;
			public virtual bool OnScaleBegin(ScaleGestureDetector detector) => true;
			public virtual void OnScaleEnd(ScaleGestureDetector detector) { }
		}
	}
}
