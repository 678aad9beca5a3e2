/*
 * Presents the 3D view as a map instrument that hides itself while EFIS mode is active and turns
 * EFIS mode on when tapped. The panel's pixel size comes from a fixed table, indexed by the
 * instrument's size setting. The panel shares the single Context3D instance: Render attaches the
 * panel to it and resets the camera, and OnBlitted draws an outline once the context has rendered.
 * The static ActiveInstance is set when the panel is added and cleared when it is removed. Static
 * helpers read ActiveInstance to decide update rate and zoom cursor focus.
 */
using lorriRo.MapControls;
using SkiaSharp;
using System;
using System.Drawing;

using Color = lorriRo.iColor;


namespace lorriRo.Vision3D
{
	public class View3DPanel : InstrumentControl, IView3D
	{
		Context3D _context;
		int _maxSize;
		
		/// <summary>
		/// Set in OnInstrumentAdded and cleared in OnInstrumentRemoved, so it refers to at most one
		/// panel at a time.
		/// </summary>
		public static View3DPanel ActiveInstance { get; private set; }

        public InstrumentType Type
        {
            get { return InstrumentType.View3D; }
        }

        public override string InstrumentName
        {
            get { return Type.ToString(); }
        }

        public override string LabelText
        {
            get { return "EFIS"; }
        }

        public override void GetInstrumentText(ref string text, ref string subText)
        {
            text = "EFIS";
        }
 

        public override bool IsRelevant
        {
            get { return !EfisMode.IsActive; }
        }

        public override bool IsActive
		{
            // All three must hold: this is the registered instance, it is showing, and the shared
            // context currently targets this panel. Render re-attaches whenever any of them fails.
            get { return ReferenceEquals(ActiveInstance, this) && IsShowing && ReferenceEquals(_context.View, this); }
		}

        public bool IsHidden
        {
            get { return EfisMode.IsActive; }
        }


        public override bool Visible
        {
            // Reports hidden whenever EFIS mode is active, whatever the base visibility, so Render
            // and OnBlitted stop early during EFIS mode.
            get { return !IsHidden && base.Visible; }
            set { base.Visible = value; }
        }


        public bool IsFastUpdated
        {
            get
            {
                // With no showing panel, fast updates are allowed. Otherwise they need a size
                // index of at least 2 in compact layout or 6 otherwise; for example, index 6
                // (360x200) qualifies in the normal layout.
                if (ActiveInstance == null || !ActiveInstance.IsShowing)
                {
                    return true;
                }

                var max = Constants.IsCompactLayout ? 2 : 6;

                return ActiveInstance.Info.Size >= max;
            }
        }


        /// <summary>
        /// Indexed by Info.Size after clamping to 0.._maxSize, so the last entry (index 13,
        /// 520x300) is the largest size offered.
        /// </summary>
        static Size[] s_Sizes = new Size[]
        {
			new Size(240, 120),
            new Size(260, 150),
            new Size(320, 150),
            new Size(320, 160),
            new Size(320, 200),
            new Size(360, 160),
            new Size(360, 200),
            new Size(390, 200),
            new Size(390, 250),
            new Size(400, 240),
            new Size(480, 240),
            new Size(480, 280),
            new Size(480, 320),
            new Size(520, 300),
        };


        public static bool AllowMouseCursorFocusOnZoom()
        {
            if (ActiveInstance == null || !ActiveInstance.IsShowing)
            {
                return true;
            }

            // Zoom focus follows the cursor only for small panels, below index 2 compact or 4
            // normal, and only when the cursor is outside the panel's click area.
            var max = Constants.IsCompactLayout ? 2 : 4;

            if (ActiveInstance.Info.Size >= max)
            {
                return false;
            }

            var loc = Platform.Instance.MousePosition;

            if (ActiveInstance.IsClickArea(loc.X, loc.Y))
            {
                return false;
            }

            return true;
        }

        public override int MaxSize
		{
			get { return _maxSize; }
		}


		public override void OnInstrumentAdded()
		{
			// Adding the panel while configuring instruments in EFIS mode turns EFIS mode off. If
			// that switch changed the active instrument group, the group is restored and the
			// instruments are rebuilt.
			if (EfisMode.IsActive && CurrentState.InstConfigMode)
			{
				int instGroup = CurrentState.PersistentState.ActiveInstrumentGroup;
				bool ipt = AviationMap.Instance.IsInstrumentPanelMode;
				EfisMode.Instance.Deactivate();
				if (CurrentState.PersistentState.ActiveInstrumentGroup != instGroup)
				{
					CurrentState.PersistentState.ActiveInstrumentGroup = instGroup;
					CurrentState.App.SetupInstruments(null, ipt, "3DViewAddedWhileEfisActive");
				}
			}

			ActiveInstance = this;

            base.OnInstrumentAdded();

			if (_context.IsDisabled)
			{
				// The message is delayed by one second before it is shown.
				Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(1), () =>
				{
					CurrentState.App.MessageControl.AddMessage(3, "3D View Requires Water Data!");
				});
			}
		}
		

		public override void OnInstrumentRemoved()
		{
			ActiveInstance = null;
			base.OnInstrumentRemoved();
		}


        #region Implementation

#pragma warning disable 169
        public Rectangle ViewportBounds
        {
            get { return _ViewportBounds; }
            set
            {
                _ViewportBounds = value;

                if (ViewportBoundsChanged != null)
                {
                    ViewportBoundsChanged(value);
                }
            }
        }

		public event Action<Rectangle> ViewportBoundsChanged;


		Rectangle _ViewportBounds { get; set; } = Rectangle.Empty;
#pragma warning restore 169

		#endregion



		public View3DPanel()
		{
            _context = Context3D.Instance;

			_forcedRefreshMills = 0; // update as fast as possible

			IsRenderedDirectToScreen = true;
			SupportsOpacity = false;
            _maxSize = s_Sizes.Length - 1;
		}


        public override void InitializeControl()
        {
            ShowOptions = _ShowOptions;

			// Out-of-range settings are clamped. Info.Size 20 gives index 13 (520x300), and -1
			// gives index 0 (240x120).
			int offset = MathUtil.Clamp(Info.Size, 0, _maxSize);
            var size = s_Sizes[offset];

            // Viewport bounds are refreshed here only when the size changes; moves are handled by
            // OnLocationChanged.
            if (size != Size)
            {
                Size = size;
                _SetViewportBounds();
            }

            RemoveOverlays();
        }


        public override void OnClickInConfig(Point mouseLoc)
        {
            _ShowOptions(mouseLoc);
        }


        void _ShowOptions(Point mouseLoc)
        {
            var result = iMessageBox.ShowModal(null, "In normal map mode, tapping this EFIS control will toggle the EFIS mode On.\n\nWould you like to configure the EFIS settings now?",
                "Toggle EFIS Mode", iMessageBox.Buttons.YesNo, "Settings", "Close");

            if (result == iDialogResult.Yes)
            {
                Settings3D.UI.ConfigureSettings(mouseLoc, false);
            }
        }


        private void _SetViewportBounds()
        {
            var bounds = new Rectangle(Location.X, Location.Y, Size.Width, Size.Height);
            // Assigning ViewportBounds raises ViewportBoundsChanged, so it is set only when the
            // bounds actually differ.
            if (bounds != ViewportBounds)
            {
                ViewportBounds = bounds;
            }
        }

        protected override void OnLocationChanged()
        {
            _SetViewportBounds();
            base.OnLocationChanged();
        }


        public override void OnClick(string reason, MapControl mapControl, int x, int y)
        {
            if (!EfisMode.IsActive)
            {
                EfisMode.Instance.Activate();
            }
        }


        static SKPaint _paintOutline = new SKPaint() { Style = SKPaintStyle.Stroke };


        public void OnBlitted(SKCanvas canvas)
        {
            if (!Visible)
            {
                // Each blit while hidden tells the context to drop this view.
                _context.OnDeactivateView(this);
                return;
            }

			if (IsActive && _context.HasRendered)
			{
				int lineWidth = 2;

                var outlineColor = ImageUtility.Color565.Black;
                if (IsSelected)
                {
                    outlineColor = ImageUtility.Color565.Red;
                    lineWidth = 2;
                }

                // Left and top come from Location and right and bottom from ViewportBounds, each
                // inset by one pixel so the stroke stays inside the panel.
                int left = Location.X + 1;
                int right  = ViewportBounds.Right - 1;
                int top = Location.Y + 1;
                int bottom = ViewportBounds.Bottom - 1;

                _paintOutline.Color = outlineColor.ToSKColor();
                _paintOutline.StrokeWidth = lineWidth;
                var rect = iRect.CreateLTRB(left, top, right, bottom);
				canvas.DrawRect(rect, _paintOutline);
			}
		}


		public override bool Render()
		{
			if (!Visible)
			{
				return false;
			}

			if (!IsActive)
			{
				// On regaining the context, the camera facing is reset, the next camera update is
				// forced, altitude holding is stopped and automatic pitch/yaw is re-enabled.
				_context.OnActivateView(this);
            
				Camera.Instance.Facing = 0;
                CameraUpdater.Instance.ForceNextUpdate = true;
                CameraUpdater.Instance.StopMaintainingAltitude();
                Camera.AutoUpdatePitchYaw = true;
			}

			// The context can be inactive even while this panel is its view, so it is reactivated
			// separately.
			if (!_context.IsActive)
			{
				_context.OnActivateView(this);
			}

            // Rendering always returns false; the 3D output is produced through the shared context
            // rather than by this method.
            return false;
		}
	}
}
