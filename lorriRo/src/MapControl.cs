/*
 * Base class for a rectangular map control that draws into image-layer overlays held by its
 * container's image manager. A subclass supplies InitializeControl and Render. Initialize stores
 * the name and container, then calls InitializeControl. RenderIfNeeded is driven from outside and
 * calls Render when the control is dirty, forced, due for a periodic refresh, or its flicker state
 * changed. The Location, Visible and AlphaFactor setters push their values onto every overlay so
 * the overlays follow the control. Static state is shared by all controls: the single
 * MouseDownControl, the flicker clock advanced by UpdateFlicker, the global mouse events and a
 * batch of deferred visibility changes.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;
using System.Drawing;
using lorriRo.SKExtensions;

namespace lorriRo
{
    public abstract class MapControl
    {
		public bool IsRenderedDirectToScreen = false;

		#region Data-Members
		/// <summary>
		/// Overlay calls go through Container.ImageManager, so this must be set, through Initialize
		/// or Container, before overlays are added or shown.
		/// </summary>
		protected AviationMap _container;
		protected string _name;
		protected int _top = 0;
		protected int _width = 0;
		protected int _height = 0;
		protected bool _isDirty = false;
		public bool MeasureRenderTime = false;
		/// <summary>
		/// Keeps ShowOverlays from adding the overlays to the manager twice; RemoveOverlays and
		/// OnRemoved reset it.
		/// </summary>
		private bool _areOverlaysShown = false;
		/// <summary>
		/// Pending visibility while changes are deferred; null means this control is not queued in
		/// s_ChangesToVisibiltiy.
		/// </summary>
		private bool? _isNowVisible = null;
		#endregion
		#region Events
		/// <summary>
		/// Static events raised for every control, so one subscriber sees mouse activity on all of
		/// them.
		/// </summary>
		public static event Action<MapControl, Point> AnyMouseDown;
		public static event Action<MapControl, Point> AnyMouseUp;
		public static event Action<MapControl, Point> AnyMouseMove;
		public static event Action<MapControl, Point> AnyClick;
		#endregion

		#region RENDERING Members
		/// <summary>
		/// Forces a Render on the next RenderIfNeeded, which clears it again whether or not the
		/// control was visible.
		/// </summary>
		protected bool _forceFullRender = false;
		/// <summary>
		/// The last _IsFlickering result; when it changes, RenderIfNeeded marks the control dirty
		/// so it redraws in the new state.
		/// </summary>
		private bool _wasFlickering = false;
		/// <summary>
		/// Starts at the minimum time, so the first periodic check in RenderIfNeeded is already
		/// due.
		/// </summary>
		private Time _nextRenderTime = Time.MinimumValue;
		/// <summary>
		/// Returns true when it drew something; only then does RenderIfNeeded mark the overlays
		/// dirty.
		/// </summary>
		public abstract bool Render();
		public abstract void InitializeControl();
		#endregion
		#region Properties
		public bool IsFrontMost { get; set; }

		public delegate void ClickEventHandler(MapControl mapControl);

		/// <summary>
		/// Removing before adding keeps a handler subscribed at most once, so adding the same
		/// delegate twice still calls it once per click.
		/// </summary>
		public event ClickEventHandler Click { add { _click -= value; _click += value; } remove { _click -= value; } }
		private event ClickEventHandler _click;

		public virtual void ClampToValidPosition()
		{
		}

		/// <summary>
		/// A negative value turns periodic re-rendering off; with 500, the control re-renders every
		/// 500 ms even when it is not dirty.
		/// </summary>
		protected int _forcedRefreshMills = -1;
		public virtual int ForcedRefreshMills
		{
			get { return _forcedRefreshMills; }
			set { _forcedRefreshMills = value; }
		}

		/// <summary>
		/// Only setting true calls OnDirty; RenderIfNeeded writes _isDirty directly on a flicker
		/// change, which skips OnDirty.
		/// </summary>
		public virtual bool IsDirty
		{
			get {
				return _isDirty;
			}
			set
			{
				_isDirty = value;
				if (_isDirty) OnDirty();
			}
		}

		protected virtual void OnDirty()
		{
		}

		public bool SupportsOpacity = true;
		
		protected int _alphaFactor = 255;
		public virtual int AlphaFactor {
			get { return _alphaFactor; }
			set {
				_alphaFactor = value;
				
				// Values over 255 are only logged: they are still stored and pushed to the
				// overlays, and negative values are not checked.
				if (_alphaFactor > 255) {
					Log.CodingError("Alpha out of range: {0}, {1}", value, this);
				}

				foreach (ImageLayerManager.ImageLayer oe in _overlays) {
					oe.AlphaFactor = value;
				}
			}
		}

		public List<ImageLayerManager.ImageLayer> Overlays {
			get {
				return _overlays;
			}
		}

		protected List<ImageLayerManager.ImageLayer> _overlays = new List<ImageLayerManager.ImageLayer>();
		protected void ShowOverlays()
		{
			// Overlays get the control's current visibility and are handed to the manager once,
			// until a removal resets the flag.
			if (_areOverlaysShown) return;
			_areOverlaysShown = true;
			foreach (ImageLayerManager.ImageLayer oe in _overlays) {
				oe.Visible = Visible;
				Container.ImageManager.AddOverlay(oe, false);
			}
		}

		private ImageLayerManager.ImageLayer _FindOverlay(string name)
		{
			// Linear search that returns the first overlay with this name, or null if none
			// matches.
			foreach (ImageLayerManager.ImageLayer oe in _overlays) {
				if (oe.Name == name) return oe;
			}
			return null;
		}

		protected ImageLayerManager.ImageLayer AddOverlay(string name, AlphaBitmap alphaBitmap, int alphaFactor, int x, int y)
		{
			// An existing overlay with the same name is reused, so repeated calls do not create
			// duplicates; it is still re-added to the manager each time.
			ImageLayerManager.ImageLayer overlay = _FindOverlay(name);
			if (overlay == null) {
				overlay = Container.ImageManager.CreateOverlay(name, alphaBitmap, alphaFactor, x, y);
			}
			Container.ImageManager.AddOverlay(overlay, true);
			AddOverlay(overlay);
			return overlay;
		}

		protected void AddOverlay(ImageLayerManager.ImageLayer overlay)
		{
			// Keeps the list free of duplicates, then syncs visibility and position with the
			// control and marks the overlay for redraw.
			if (!_overlays.Contains(overlay)) _overlays.Add(overlay);
			overlay.Visible = Visible;
			overlay.X = Location.X;
			overlay.Y = Location.Y;
			overlay.IsDirty = true;
		}

		protected void RemoveOverlays()
		{
			// Unlike OnRemoved, this also empties the list, so ShowOverlays has nothing to re-add
			// until overlays are added again.
			_areOverlaysShown = false;
			foreach (ImageLayerManager.ImageLayer oe in _overlays) {
				Container.ImageManager.RemoveOverlay(oe);
			}
			_overlays.Clear();
		}

		public void BringToFront()
		{
			try {
				// Goes through the AviationMap singleton rather than Container; any failure is
				// logged at a limited rate and swallowed.
				AviationMap.Instance.BringMapControlToFront(this);
			} catch (Exception ecx) {
				Log.WarnLimited("MapControl.BringToFront() - failed with exception: {0}, {1}", this, ecx);
			}
		}

		public virtual AviationMap Container {
			get {
				return _container;
			}
			set {
				_container = value;
			}
		}

		public virtual string Name {
			get { return _name; }
		}

		public virtual SKPoint LocationSK {
			get { return Location.ToSK(); }
		}

		protected System.Drawing.Point _location = new Point(0, 0);
		public virtual Point Location
		{
			get
			{
				return _location;
			}
			set
			{
				// An unchanged location returns early, so overlays are not re-dirtied and
				// OnLocationChanged does not fire.
				if (_location == value) return;
				_location = value;
				foreach (ImageLayerManager.ImageLayer oe in _overlays) {
					oe.X = value.X;
					oe.Y = value.Y;
					oe.IsDirty = true;
				}
				OnLocationChanged();
			}
		}

		protected virtual void OnLocationChanged()
		{
		}

		protected System.Drawing.Size _size = new Size(10, 10);
		public virtual Size Size
		{
			get { return _size; }
			// Unlike Location, changing the size does not touch the overlays.
			set { _size = value; }
		}

		/// <summary>
		/// A plain property with no side effects: changing it does not update the overlays until
		/// Visible is set or ApplyVisibility runs.
		/// </summary>
		public bool IsOffScreen {get;set;}

		public void SetVisibleAndEnabled(bool isVisible, bool isEnabled)
		{
			Visible = isVisible;
			Enabled = isEnabled;
		}

		protected bool _visible = true;
		/// <summary>
		/// Directly maps to the visibility of all the ImageLayerManager.ImageLayers attached to this MapControl,
		/// and therefore, directly controls rendering of this MapControl.
		/// </summary>
		public virtual bool Visible
		{
			get {
				return _visible && !IsOffScreen;
			}
			set {
				// A request to show an off-screen control is stored as hidden.
				if (value && IsOffScreen) {
					value = false;
				}
				
				if (s_DeferChangesToVisibilty) {
					// The first change to a different value queues the control once, and later
					// changes only overwrite the pending value. Example: a visible control set to
					// false, then back to true, stays queued with true, and the flush makes no
					// change.
					if (!_isNowVisible.HasValue && value == _visible) return;
					if (!_isNowVisible.HasValue) s_ChangesToVisibiltiy.Add(this);
					_isNowVisible = value;
					return;
				}
				
				if (_visible != value) {
					_visible = value;
				}
				
				// Runs even when the value is unchanged, so the overlays pick up a change to
				// IsOffScreen.
				ApplyVisibility();
			}
		}

		public void ApplyVisibility()
		{
			// Checks only the first overlay, which relies on all overlays sharing one visibility;
			// every setter in this class writes the same value to all of them.
			if (_overlays.Count > 0) {
				bool visible = Visible;
				if (_overlays[0].Visible != visible) {
					foreach (ImageLayerManager.ImageLayer oe in _overlays) {
						oe.Visible = visible;
						oe.IsDirty = true;
					}
				}
			}
		}


		private static List<MapControl> s_ChangesToVisibiltiy = new List<MapControl>();
		private static bool s_DeferChangesToVisibilty = false;
		public static bool DeferVisibilityChanges(bool defer)
		{
			// Passing true only starts batching and returns false. Passing false clears the flag
			// first, so the Visible setter inside the loop applies the change at once instead of
			// queuing it again.
			s_DeferChangesToVisibilty = defer;
			if (defer) return false;
			
			bool didAnyChanges = false;

			try {
				foreach (MapControl mapControl in s_ChangesToVisibiltiy) {
					// Compares with the raw _visible, not Visible, so a control that is hidden
					// only by IsOffScreen is still treated as visible here.
					if (mapControl._isNowVisible.HasValue && mapControl._isNowVisible.Value != mapControl._visible) {
						didAnyChanges = true;
						mapControl.Visible = mapControl._isNowVisible.Value;
					}
					mapControl._isNowVisible = null;
				}
			} finally {
				// The queue is emptied even if a setter throws partway through.
				s_ChangesToVisibiltiy.Clear();
			}

			return didAnyChanges;
		}

		private bool _enabled = true;
		public bool Enabled
		{
			get { return _enabled; }
			set
			{
				// OnEnabledChanged fires only when the value actually changes.
				if (_enabled == value) return;
				_enabled = value;
				OnEnabledChanged();
			}
		}

		protected virtual void OnEnabledChanged()
		{
		}

		protected bool _clickable = true;
		public virtual bool Clickable
		{
			get { return _clickable; }
			set { _clickable = value; }
		}

		public virtual bool IsClickArea(int x, int y)
		{
			// Allows 3 pixels of slack on every side, edges included. Example: Location (100,50)
			// and Size (40,20) accept x from 97 to 143 and y from 47 to 73.
			if (x + 3 < Location.X) return false;
			if (x - 3 > Location.X + Size.Width) return false;
			if (y + 3 < Location.Y) return false;
			if (y - 3 > Location.Y + Size.Height) return false;
			return true;
		}

		#endregion Properties

		public bool RenderIfNeeded()
		{
			bool isFlickering = _IsFlickering();
			if (isFlickering != _wasFlickering) {
				_wasFlickering = isFlickering;
				_isDirty = true;
			}

			// Forces a redraw on the frame where the global flicker clock ticked, but only for
			// controls that currently flicker.
			_forceFullRender |= IsFlickerDirty & isFlickering;

			bool diddleOverlays = false;

			if (Visible) {

				// Renders when the control is dirty, forced, or its periodic refresh time has
				// passed.
				if (_isDirty || _forceFullRender || (_forcedRefreshMills >= 0 && Time.ApplicationTime >= _nextRenderTime)) {
					if (MeasureRenderTime) DebugTimer.StartEvent(Name);

					try {
						// The return value is true only if Render drew and there is at least one
						// overlay; a control without overlays always reports false.
						bool didRender = Render();
						if (didRender) {
							foreach (ImageLayerManager.ImageLayer layer in Overlays) {
								layer.IsDirty = true;
								diddleOverlays = true;
							}
						}
						// If Render throws, this call is skipped and the timing event stays open.
						if (MeasureRenderTime) DebugTimer.EndEvent(Name);

						if (_forcedRefreshMills >= 0) {
							// The next refresh is timed from the end of this render. Example: with
							// a 500 ms interval, a render ending at 10,000 ms makes the next one
							// due at 10,500 ms.
							_nextRenderTime = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + _forcedRefreshMills);
						}

					} catch (Exception exc) {
						// Render errors are logged and swallowed. The dirty flag is still cleared
						// below, so a failed render is not retried until the control is marked
						// dirty again or its refresh time comes.
						Log.ErrorLimited("MapControl.RenderIfNeeded() - failed: {0}, {1}", this, exc);
					}
							
					IsDirty = false;
				}
			}
			
			// Cleared even when hidden, so a force requested while invisible is dropped.
			_forceFullRender = false;
			return diddleOverlays;
		}
		public override string ToString()
		{
			return Name + "[Loc=(" + Location.X + ", " + Location.Y + "), Size=(" + Size.Width.ToString() + ", " + Size.Height.ToString() + ")" + (Visible ? "Visible" : "") + (IsFrontMost ? "Front!]" : "]");
		}

		public void Initialize(string name, AviationMap container)
		{
			// Name and container are set before InitializeControl, so subclass setup can use them.
			_container = container;
			_name = name;
			InitializeControl();
		}

		public bool IsMouseDown
		{
			// MouseDownControl is one static slot, so only one control at a time counts as
			// pressed; clearing from another control leaves it alone.
			get { return MouseDownControl == this; }
			set
			{
				if (value) MouseDownControl = this;
				else if (MouseDownControl == this) MouseDownControl = null;
			}
		}

		public static MapControl MouseDownControl;

		public bool ClickOnMouseDown = false;
		public bool CancelNextClickOnMouseUp = false;
		public bool HandlesHoldDown = false;
		public bool IgnoreMouseUp {
			get { return ClickOnMouseDown || CancelNextClickOnMouseUp; }
		}

		/// <summary>
		/// Press counter: each delayed hold callback carries the count from its own press and stops
		/// if a newer press has happened.
		/// </summary>
		private int _downCount = 0;
		public bool CancelNextHoldDown = false;
		private Point _mouseDownPosition;

		private void _OnDownAndHold(int downCount, int x, int y)
		{
			// Stops if the press ended or a new press began.
			if (!IsMouseDown || _downCount != downCount) return;
			int dx = Platform.Instance.MousePosition.X - _mouseDownPosition.X;
			int dy = Platform.Instance.MousePosition.Y - _mouseDownPosition.Y;
			// Stops once the pointer has moved more than 50 pixels. Example: dx 30 and dy 40 give
			// 2500, which is not above 2500, so repeating continues.
			if (dx * dx + dy * dy > 50 * 50) return;
			if (CancelNextHoldDown) {
				AviationMap.ClearEarliestTimeForNextRender("MapControl.OnDownHold-Cancelled");
				return;
			}
			
			// The hold has produced clicks, so the release must not click again.
			this.CancelNextClickOnMouseUp = true;
			this.OnClick("HeldDownRepeat", this, x, y);
			int msToNext = 200;
			AviationMap.SetEarliestTimeForNextRender("MapControl.OnDownHold-StillDown", msToNext);
			// The first repeat comes 300 ms after the press; after that, clicks repeat every 170
			// ms, with rendering held off for 200 ms after each one.
			Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(170), () => {_OnDownAndHold(downCount, x, y); });
		}

		public virtual void OnMouseDown(MapControl mapControl, int x, int y)
		{
			CancelNextClickOnMouseUp = false;
			// A new press makes every pending hold callback from earlier presses stale.
			_downCount++;
			IsNextClickDisqualified = false;
			
			_mouseDownPosition = Platform.Instance.MousePosition;
			ClickInConfigExpiration = Time.ApplicationTime + Time.FromMilliseconds(300); // finger has to release button within a certain amt of time of touch down (so scrolling can't turn into click)
			MouseDownControl = this;
			// The static event receives the mapControl argument, not this.
			if (AnyMouseDown != null) AnyMouseDown(mapControl, new Point(x, y));

			if (Clickable) {
				Platform.Instance.PlayClick();
			}

			if (ClickOnMouseDown) {
				// Clicks immediately on press, cancels any in-progress render and holds off the
				// next render for 120 ms.
				AviationMap.Instance.AbortInProgressRender("OnMouseDown");
				AviationMap.SetEarliestTimeForNextRender("MapControl.OnMouseDown", 120);
				OnClick("MC.MouseDown", this, x, y);
			}

			if (HandlesHoldDown) {
				CancelNextHoldDown = false;
				// The count is copied into a local so the delayed callback keeps the value from
				// this press; the 300 is used as milliseconds.
				int downCount = _downCount;
				int downHoldSeconds = 300;
				Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(downHoldSeconds), () => _OnDownAndHold(downCount, x, y));
			}
		}

		public virtual void OnMouseUp(MapControl mapControl, int x, int y)
		{
			if (HandlesHoldDown || ClickOnMouseDown) {
				// Lifts the render delay set by hold or click-on-press handling.
				AviationMap.ClearEarliestTimeForNextRender("MapControl.OnMouseUp");
			}
			if (MouseDownControl == this) {
				MouseDownControl = null;
			}
			if (AnyMouseUp != null) AnyMouseUp(mapControl, new Point(x, y));
		}

		public virtual void OnMouseMove(MapControl mapControl, int x, int y)
		{
			if (AnyMouseMove != null) AnyMouseMove(mapControl, new Point(x, y));
		}

		public bool IsNextClickDisqualified {get; protected set; }
		public virtual void OnClick(string reason, MapControl mapControl, int x, int y)
		{
			// A disqualified click is consumed: this one is dropped and the flag cleared, so the
			// next click goes through.
			if (IsNextClickDisqualified) {
				IsNextClickDisqualified = false;
				return;
			}
			// Clicks are logged only during the first hour of application time, 3,600,000 ms.
			if (Time.ApplicationTime.Milliseconds < (60*60*1000)) {
				Log.Info("MapControl Clicked: {0}, {1}", reason, mapControl);
			}
			// Instance handlers receive the mapControl argument, while AnyClick receives this.
			if (_click != null) _click(mapControl);
			if (AnyClick != null) AnyClick(this, new Point(x, y));
		}

        public virtual void OnClickInConfig(Point mouseLoc)
        {
        }

        /// <summary>
        /// Set in OnMouseDown to 300 ms after the press; it starts as Time.Null.
        /// </summary>
        public Time ClickInConfigExpiration = Time.Null;

		protected MapControl()
		{
		}

		#region UNMANAGED Memory Support
		public void OnBringToFront()
		{
			try {
				if (_overlays != null)
				{
					// Raises the overlays in list order, so the last overlay in the list ends up
					// on top of this control's overlays.
					foreach (ImageLayerManager.ImageLayer iol in _overlays) {
						Container.ImageManager.BringToFront(iol);
					}
				}
				IsDirty = true;
			} catch (Exception exc) {
				Log.Exceptions.Log("MapControl Dispose", exc);
			}
		}

		public void OnRemoved()
		{
			try {
				_areOverlaysShown = false;
				if (_overlays != null) {
					foreach (ImageLayerManager.ImageLayer iol in _overlays) {
						// Takes the overlays out of the manager but keeps the list, so a later
						// ShowOverlays can add them back.
						Container.ImageManager.RemoveOverlay(iol);
					}
				}
			} catch (Exception exc) {
				Log.Exceptions.Log("MapControl Dispose", exc);
			}
		}
		#endregion

		protected virtual bool _IsFlickering()
		{
			// Controls that blink override this; the default never flickers.
			return false;
		}

		public static bool IsFlickerDirty = false;
		protected static bool s_IsFlickerOn = false;
		private static Time s_TimeOfNextFlicker;
		public static void UpdateFlicker()
		{
			// IsFlickerDirty is true for one call each time 700 ms have passed, and that call
			// toggles the shared phase. Example: a call at 1,000 ms after a 900 ms deadline sets
			// the next deadline to 1,700 ms, so a call at 1,500 ms is not dirty.
			IsFlickerDirty = (Time.ApplicationTime > s_TimeOfNextFlicker);
			if (IsFlickerDirty) {
				s_TimeOfNextFlicker = Time.ApplicationTime + Time.FromMilliseconds(700);
				s_IsFlickerOn = !s_IsFlickerOn;
			}
		}
	}
}
