/*
 * Composites a base image and a stack of named overlay layers into one merged bitmap, using GL
 * surfaces for main-map and UI managers and plain bitmaps otherwise. Changing a drawn property on
 * a layer marks both the layer and the manager dirty. Combine redraws only when the manager is
 * dirty: it draws the base (shifted and zoomed when chained to a previous manager), then each
 * visible overlay in list order at its alpha, then caller and FinalDraw callbacks, a box animation
 * and crosshairs. A timer steps layer alpha toward fade targets. A chained manager uses
 * PreviousManager's merged image as its base, so PreviousManager must be set before the base image
 * is built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using SkiaSharp;
using lorriRo.Application;
using lorriRo.MapLayers;
using static lorriRo.IntegerFloats;

namespace lorriRo
{
    /// <summary>
    /// Owns the base and merged bitmaps and their Graphics objects. The Size setter builds them,
    /// and Dispose releases only those not borrowed from PreviousManager.
    /// </summary>
    public class ImageLayerManager : IDisposable
    {
        /// <summary>
        /// One overlay drawn over the base, holding either a plain Bitmap or an AlphaBitmap (the
        /// AlphaBitmap's Bitmap wins when both exist). It is placed at X,Y, can be rotated around
        /// RotateCenter, and is blended with EffectiveAlpha. Each setter that changes a drawn value
        /// sets IsDirty, which also dirties the owning manager.
        /// </summary>
        public class ImageLayer : IDisposable, IHasOpacity
		{
			//============================================================
			#region Constructors
			public PointF RotateCenter;
            private ImageLayerManager _parent;
            private string _name;
            private bool _isDirty;
			private Bitmap _bitmap;
			/// <summary>
			/// Backing store only; writes go through the _alphaBitmap property so every non-null
			/// bitmap gets IsDirtyingExpected set.
			/// </summary>
			private AlphaBitmap _2alphaBitmap; // use _alphaBitmap access
			private int _alphaFactor;
			public int AlphaShift; // used by [Monochrome graphic rasterization] to fade darker colors so shading doesn't show the dots
			private int _x;
            private int _y;

            /// <summary>
            /// _bitmap is assigned after the shared constructor has run; that constructor already
            /// marked the layer dirty, so a plain field write is enough here.
            /// </summary>
            internal ImageLayer(string name, Bitmap b, int alphaFactor, int x, int y, ImageLayerManager parent) :
                this(name, alphaFactor, x, y, parent)
            {
                _bitmap = b;
            }

            /// <summary>
            /// Assigns through the private _alphaBitmap property, so the bitmap is flagged with
            /// IsDirtyingExpected.
            /// </summary>
            internal ImageLayer(string name, AlphaBitmap alphaBitmap, int alphaFactor, int x, int y, ImageLayerManager parent) :
                this(name, alphaFactor, x, y, parent)
            {
                _alphaBitmap = alphaBitmap;
            }

            /// <summary>
            /// The finalizer runs Dispose, which releases whichever bitmaps the layer still
            /// references.
            /// </summary>
            ~ImageLayer()
			{
				Dispose();
			}

            public override string ToString()
			{
				return "ImgLayer[" + _name + ", " + Visible + "]";
			}

            /// <summary>
            /// _parent is stored before AlphaFactor is assigned through its property, because a
            /// nonzero factor marks the layer dirty and that calls _parent.SetDirty. Example:
            /// alphaFactor 128 differs from the initial 0, so the setter runs and reaches the
            /// parent.
            /// </summary>
            private ImageLayer(string name, int alphaFactor, int x, int y, ImageLayerManager parent)
            {
                _name = name;
                _x = x;
                _y = y;
                _parent = parent;
                _isDirty = true;
                AlphaFactor = alphaFactor;
            }

            #endregion

            //============================================================
            #region Basic properties
            public string Name { get { return _name; } }

            /// <summary>
            /// Setting true also marks the parent manager dirty so its next Combine redraws.
            /// Setting false touches only this layer, which _2Combine does after drawing it.
            /// </summary>
            public bool IsDirty
            {
                get { return _isDirty; }
                set
                {
                    _isDirty = value;
                    if (value)
					{
						_parent.SetDirty("ChildDirty");
					}
                }
            }

            //============================================================
            #region IHasOpacity
            public bool IsActive { get { return true; } }
            /// <summary>
            /// When the opacity dialog closes, opacity is forced into the 25..60 percent range; for
            /// example, 10 becomes 25 and 90 becomes 60.
            /// </summary>
            public void OnOpacityFormClosed() { SetOpacity(MathUtil.Clamp(Opacity, 25, 60)); }

            public bool CanInvertColors { get { return false; } }
            public bool AreColorsInverted { get { return false; } }
            public void InvertColors() { }

            public string GetCaption() { return "Overlay Opacity"; }
			public void SetOpacity(int opacity)
			{
				// Converts percent to a 0..255 alpha. Example: 50 gives 127.5, which Math.Round
				// rounds to the even value 128.
				AlphaFactor = (int)Math.Round(opacity * 255 * 0.01); // will mark dirty
			}
            public int MinOpacity { get { return 0; } }
            public int MaxOpacity { get { return 100; } }
            /// <summary>
            /// Maps alpha back to percent with rounding: 128 gives (12800 + 128) &gt;&gt; 8 = 50,
            /// so SetOpacity(50) reads back as 50.
            /// </summary>
            public int Opacity { get { return (AlphaFactor * 100 + 128) >> 8; } }
            #endregion

            /// <summary>
            /// True only for a layer built or set with a plain Bitmap; a layer built with an
            /// AlphaBitmap alone reports false.
            /// </summary>
            public bool UsesBitmap
            {
                get { return _bitmap != null; }
            }

            /// <summary>
            /// Assigning the same instance is ignored, so it neither dirties nor redraws. The
            /// previous bitmap is not disposed by this setter.
            /// </summary>
            public Bitmap Bitmap
            {
                get { return _bitmap; }
                set
                {
                    if (_bitmap == value) { return; }
                    _bitmap = value;
                    IsDirty = true;
                }
            }

			public AlphaBitmap AlphaBitmap
			{
				get { return _alphaBitmap; }
				set {
					if (_alphaBitmap != value)
					{
						_alphaBitmap = value;
						IsDirty = true;
					}
				}
			}

            /// <summary>
            /// Every non-null AlphaBitmap stored here is told to expect dirtying, because the layer
            /// marks it dirty during Combine.
            /// </summary>
            private AlphaBitmap _alphaBitmap
            {
                get { return _2alphaBitmap; }
                set
                {
                    _2alphaBitmap = value;
                    if (value != null)
                    {
                        value.IsDirtyingExpected = true;
                    }
                }
            }

			// Note: using explicit int here because values outside [0,255]
			//  are used for dealing with float rounding.
			public int AlphaFactor
			{
				get { return _alphaFactor; }
				set
				{
					// Values above 255 are logged as a coding error but are still stored and still
					// mark the layer dirty.
					if (_alphaFactor != value)
					{
						if (value > 255)
						{
							Log.CodingError("Alpha out of range: {0}, {1}", value, this);
						}
						_alphaFactor = value;
						IsDirty = true;
					}
				}
			}
            /// <summary>
            /// Shifts alpha right by AlphaShift. Example: AlphaFactor 200 with AlphaShift 1 gives
            /// 100, so the layer draws at half strength.
            /// </summary>
            public int EffectiveAlpha
            {
                get { return (AlphaShift == 0) ? AlphaFactor : AlphaFactor >> AlphaShift; }
            }

            public int X
            {
                get { return _x; }
                set
                {
                    if (_x != value)
                    {
                        _x = value;
                        IsDirty = true;
                    }
                }
            }

            public int Y
            {
                get { return _y; }
                set
                {
                    if (_y != value)
                    {
                        _y = value;
                        IsDirty = true;
                    }
                }
            }

			/// <summary>
			/// When nonzero, _2Combine rotates the layer around RotateCenter. This is a plain
			/// field, so changing it does not mark anything dirty.
			/// </summary>
			public Angle Rotation = Angle.Zero;

			private bool _visible = true;
			/// <summary>
			/// Hidden layers are skipped entirely in _2Combine. DoFade hides a layer once it comes
			/// to rest at alpha 0.
			/// </summary>
			public bool Visible
            {
                get { return _visible; }
                set
				{
					if (_visible != value)
					{
						_visible = value;
						IsDirty = true;
					}
				}
            }
			#endregion

			//============================================================
			#region Fading
			public void CancelFade(int alphaFactor)
			{
				// Fading state lives in the parent manager; this forwards the call with the layer
				// itself as the key.
				_parent.CancelFade(this, alphaFactor);
			}

			public void FadeTo(int targetTransparency)
			{
				// The value is used as the target AlphaFactor, on the 0..255 scale, that DoFade
				// steps toward.
				_parent.FadeLayer(this, targetTransparency);
			}
			#endregion

			//============================================================
			#region Disposing
			public void Dispose()
			{
				// Releases both bitmaps when present. This does not remove the layer from the
				// manager's overlay list.
				if (_alphaBitmap != null) { _alphaBitmap.Dispose(); }
				if (_bitmap != null) { _bitmap.Dispose(); }
			}
			#endregion
		}

		/// <summary>
		/// Reads the flag that Combine sets around _Combine; AddOverlay polls the same flag.
		/// </summary>
		public bool IsMergingInProgress()
		{
			return _isCombining;
		}

        public Bitmap MergedImage { get; private set; }
		public Graphics MergedImageG { get; private set; }

        /// <summary>
        /// These aliases dereference the images directly. For GL managers they can only be used
        /// after the deferred creation in the Size setter has run.
        /// </summary>
        public Bitmap _MergedImage { get { return MergedImage; } }
		public iSKCanvas MergedCanvas { get { return MergedImageG.iCanvas; } }
		public SKSurface MergedSurface { get { return _MergedImage._GLSurface; } }
		public int MergedWidth { get { return _MergedImage.Width; } }
        public int MergedHeight { get { return _MergedImage.Height; } }
        public Size BaseSize { get { return _BaseImage.Size; } }
        public int BaseWidth { get { return _BaseImage.Size.Width; } }
        public int BaseHeight { get { return _BaseImage.Size.Height; } }

		/// <summary>
		/// Raw base offsets. The public getters report 0 while BaseZoom differs from 1.
		/// </summary>
		private int _BaseOfsX;
        private int _BaseOfsY;

		public ImageLayerManager PreviousManager { get; private set; }

		/// <summary>
		/// Must run before the base image is created, because the Size setter reads PreviousManager
		/// to borrow its MergedImage and BaseImageG. A late call logs a coding error and disposes
		/// the current base image and its Graphics.
		/// </summary>
		public void SetPreviousManager(ImageLayerManager prevMgr)
		{
			if (BaseImage != null)
			{
				Log.CodingError("SetPreviousManager() - too late, BaseImage was already created!");
				BaseImageG.Dispose();
				BaseImage.Dispose();
			}
			PreviousManager = prevMgr;
		}
		/// <summary>
		/// Alternate accessors for BaseImage. Those routed through _disallowedBaseImage log a
		/// coding error on every access but still return the image.
		/// </summary>
		public Bitmap _BaseImage { get { return BaseImage; } }
		public Bitmap _tBaseImage { get { return _BaseImage; } }
		private Bitmap _disallowedBaseImage { get { Log.CodingError("Bad BaseImage Access!"); return _BaseImage; } }
		public Bitmap _bBaseImage { get { return _disallowedBaseImage; } }
		public Bitmap _unusedBaseImage { get { return _disallowedBaseImage; } }
		public Bitmap _deferBaseImage { get { return _disallowedBaseImage; } }
		public Bitmap _uiBaseImage { get { return _BaseImage; } }
		public Bitmap _ubBaseImage { get { return _BaseImage; } }
		public Bitmap BaseImage { get; private set; }

		private Bitmap _baseImage { get { return _BaseImage; } }

		public Graphics BaseImageG { get { return _baseImageG; } }
		public iSKCanvas BaseCanvas { get { return BaseImageG.iCanvas; } }
		public SKSurface BaseSurface { get { return BaseImage._GLSurface; } }

        private Graphics _baseImageG;

		/// <summary>
		/// Held by _Combine for the whole draw into the merged image.
		/// </summary>
		public Object MergedImageLock = new object();

        /// <summary>
        /// Mirrors the names in _overlays so AddOverlay can reject a duplicate name; both
        /// collections change together under _overlayLock.
        /// </summary>
        private HashSet<String> _overlayNames = new HashSet<String>();
		/// <summary>
		/// Draw order: index 0 is drawn first and the last entry ends up on top.
		/// </summary>
		private List<ImageLayer> _overlays = new List<ImageLayer>();
        public int LayerCount { get { return _overlays.Count; } }

        public iColor BackgroundColor = iColors.Black;
        /// <summary>
        /// Starts true so the first Combine draws.
        /// </summary>
        private bool _isDirty = true;

        public event Action<ImageLayerManager> FinalDraw;
		/// <summary>
		/// Layers currently being faded, keyed by layer; guarded by _fadeLock.
		/// </summary>
		private Dictionary<ImageLayer,FadingLayer>	_fadingLayers = new Dictionary<ImageLayer,FadingLayer>();
		public const bool FASTZOOM_ENABLED = false; // with BitBlt (antialiasing looks bad, but fast)
		public const bool FASTZOOM_DISABLED = true; // with DrawImage (slower)
		/// <summary>
		/// Taken by Combine through lorriRo.Lock.Execute, so combines of this manager run one at a
		/// time.
		/// </summary>
		public readonly object Lock = new object();
		/// <summary>
		/// Read-locked while _2Combine walks the overlays; write-locked by Add, BringToFront and
		/// Remove.
		/// </summary>
		private readonly Lock.Locker _overlayLock = new Lock.Locker("ImgLayerMgr.Overlays");
		private readonly Lock.Locker _fadeLock = new Lock.Locker("ImgLayerMgr.Fading");
		/// <summary>
		/// The scale values are stored by the scale setters, but only the rotations feed
		/// _UpdateBaseZoomAndYaw.
		/// </summary>
		private int _baseMapScale;
		private int _viewMapScale;
		public Point BaseImageZoomCenterPoint;
		public bool ClearZoomRotateAfterCombine;
		private double _baseZoom = 1;
		private Angle _baseYaw = Angle.Null;
		private Angle _baseRotation;
		private Angle _viewRotation;
		public Point BaseYawCenter;
		public readonly bool IsUiMgr;
        public readonly bool IsMainMap;
        public readonly bool NeverDispose;
		private Size _size;
		public bool HideAllOverlays;
        public readonly MapProjection Projection;
		private bool _isCombining;
		public Time EarliestTimeToCombine;
		public String DelayNextRenderReason;
        public static bool IsAdsbTransmissionActive = false;

        /// <summary>
        /// GL-only mode is set here for main-map and UI managers. Assigning Size builds the images
        /// (deferred for GL). The fading timer is created with a very long due time, so it stays
        /// idle until EnableFadingTimer(true).
        /// </summary>
        public ImageLayerManager(string name, int width, int height, bool isUiMgr, bool isMainMap, bool neverDispose = false)
		{
            IsGLOnly = isMainMap || isUiMgr;
            Name = name; IsUiMgr = isUiMgr; IsMainMap = isMainMap; NeverDispose = neverDispose;
            Size = new Size(width, height);
            _fadingTimer = new lorriRo.Application.Timer("ImageLayerManager-Fader", 999999999, fadingTimer_Tick);
            Projection = new MapProjection("ImgMgr-"+name, width, height);
        }

        ~ImageLayerManager()
        {
            Dispose();
        }

        public override string ToString()
        {
            return "ImgLyrMgr["+Name+"]"; 
        }

        //============================================================
        #region Size
        public Size Size
		{
			get { return _size; }
			// For GL managers, SKGLRenderer builds the images before the next render, so BaseImage
			// and MergedImage stay null or old until then. Other managers build them at once. In
			// both cases the manager is marked dirty.
			set
			{
                _size = value;
                Action mkImages = () =>
				{
					 // The base is meant to be built only once; a second build logs a coding error
					 // and disposes the previous base and its Graphics.
					 if (_BaseImage != null) { Log.CodingError("ImageManager BaseImage should only be created once"); }
                    _BaseImage?.Dispose();
                    _baseImageG?.Dispose();
					if (IsGLOnly)
					{
						// A chained manager uses the previous manager's merged output as its base,
						// which is why Dispose skips that bitmap.
						if (PreviousManager != null)
						{
							BaseImage = PreviousManager.MergedImage;
						}
						else
						{
							BaseImage = Bitmap.CreateGL("ImgMgr.Base", _size.Width, _size.Height, null);
						}
					}
					else
					{
						BaseImage = Bitmaps.Create("ImageLayerMgr.Base", _size.Width, _size.Height, Bitmaps.PixelFormat);
					}
					BaseImage.IsExpectedToStayClean = false;
					
                    // A chained manager reuses PreviousManager.BaseImageG rather than creating its
                    // own Graphics; Dispose skips it for the same reason.
                    if (PreviousManager != null)
                    {
                        _baseImageG = PreviousManager.BaseImageG;
                         
                    }
                    else
                    {
                        _baseImageG = Graphics.FromImage(_BaseImage);
                        _baseImageG.NeverDispose = NeverDispose;
                         
                    }

					_MergedImage?.Dispose();
                    MergedImageG?.Dispose();
					if (IsGLOnly)
					{
						MergedImage = Bitmap.CreateGL("ImgMgr.MergedImage", _size.Width, _size.Height, null);      
					}
					else
					{
						MergedImage = Bitmaps.Create("ImageLayerMgr.Merged", _size.Width, _size.Height, Bitmaps.PixelFormat);
					}

                    MergedImage.IsExpectedToStayClean = false;

                    MergedImageG = Graphics.FromImage(_MergedImage);
                    MergedImageG.NeverDispose = NeverDispose;
                     
				};
				if (IsGLOnly)
				{
					SKGLRenderer.ExecuteBeforeNextRender("ImageLyrMgr.Size.Set() - creating new Images", mkImages);
				}
				else
				{
					mkImages();
                }
                SetDirty("SizeChanged");
            }
		}
		#endregion

		//============================================================

		public bool DoNotPrerenderNextChangeScale
		{
			// True for 700 ms after being set, or while a search-result highlight is pending.
			// _2Combine reads it and then clears it.
			get { return (Time.ApplicationTime < _timeWhenPrerenderActive) || UI.Instance.EarliestRenderCountToHighlightSearchResult > 0; }
			set
			{
				// Setting false closes the window by storing Time.Zero.
				_timeWhenPrerenderActive = value ? Time.ApplicationTime + Time.FromMilliseconds(700) : Time.Zero;
			}
		}

		/// <summary>
		/// The reason argument is not used; the scale is stored and the rotation feeds the yaw
		/// update.
		/// </summary>
		public void SetBaseMapScale(string reason, int newScale, Angle rotation)
		{
			_baseMapScale = newScale;
			_baseRotation = rotation;
			_UpdateBaseZoomAndYaw();
		}

		public void SetViewMapScaleAndRotate(string reason, int newScale, Angle rotation)
		{
			_viewMapScale = newScale;
			_viewRotation = rotation;
			_UpdateBaseZoomAndYaw();
		}

		// We need this to happen for both SetBaseMapScale() and SetViewMapScaleAndRotate()
		private void _UpdateBaseZoomAndYaw()
		{
			// Yaw is view rotation minus base rotation. Equal rotations are stored as Angle.Null
			// rather than as a zero angle.
			Angle angle = _viewRotation - _baseRotation;
			BaseYaw = (angle.IsZero) ? Angle.Null : angle; // NOTE: BaseYaw is oposite from Angle lib and this causes confusion.
		}

		public bool IsBaseTransformed { get; private set; }

		/// <summary>
		/// Becomes true when any offset, a non-1 zoom or a valid yaw is present, and returns to
		/// false only when all of them are cleared. _2Combine clears the merged canvas first while
		/// it is true.
		/// </summary>
		private void _UpdateIsBaseTransformed()
		{
			if ((BaseOfsX != 0) || (BaseOfsY != 0) || (BaseZoom != 1) || BaseYaw.IsValid)
			{
				IsBaseTransformed = true;
			}
			else if (IsBaseTransformed)
			{
				IsBaseTransformed = false;
			}
		}

        /// <summary>
        /// Only _ProcessPrevMgr moves the base, through this private setter. Reads report 0
        /// whenever BaseZoom is not 1, so under zoom the stored offset has no effect on drawing.
        /// </summary>
        public int BaseOfsX
        {
			get { return (DisableBaseOffset) ? 0 : _BaseOfsX; }
			private set
			{
				if (value != _BaseOfsX)
				{
					_BaseOfsX = value;
					_UpdateIsBaseTransformed();
					SetDirty("BaseOfsX");
				}
			}
        }

        public int BaseOfsY
        {
			get { return (DisableBaseOffset) ? 0 : _BaseOfsY; }
            private set
			{
				if (value != _BaseOfsY)
				{
					_BaseOfsY = value;
					_UpdateIsBaseTransformed();
					SetDirty("BaseOfsY");
				}
            }
        }

		public bool DisableBaseOffset
		{
			get { return BaseZoom != 1.0; }
		}

        /// <summary>
        /// A change in zoom also clears ClearZoomRotateAfterCombine and recomputes
        /// IsBaseTransformed.
        /// </summary>
        public double BaseZoom
        {
			get { return _baseZoom; }
			private set
			{
				if (_baseZoom != value)
				{
					ClearZoomRotateAfterCombine = false;
					_baseZoom = value;
					_UpdateIsBaseTransformed();
					SetDirty("BaseZoom");
				}
			}
        }

        /// <summary>
        /// The getter returns Angle.Null whatever _baseYaw holds. On a change, the setter still
        /// records the value, clears ClearZoomRotateAfterCombine and marks the manager dirty.
        /// </summary>
        public Angle BaseYaw
        {
            get
            {
                return Angle.Null;
            }
            private set
            {
                if (_baseYaw != value)
                {
                    ClearZoomRotateAfterCombine = false;
                    _baseYaw = value;
                    _UpdateIsBaseTransformed();
                    SetDirty("BaseRotate");
                }
            }
        }
        
		public String Name { get; private set; }

        //============================================================
        #region Clean / Dirty
        public bool IsDirty { get { return _isDirty; } }

        /// <summary>
        /// Combine calls this before drawing, so anything that dirties the manager during the draw
        /// carries over to the next Combine.
        /// </summary>
        public void ClearDirty()
        {
            if (_isDirty) { _isDirty = false; }
        }

        /// <summary>
        /// The reason text is accepted but not stored.
        /// </summary>
        public void SetDirty(String reason)
        {
            if (!_isDirty) { _isDirty = true; }
        }
        #endregion

        //============================================================
        #region Overlays
        public ImageLayer CreateOverlay(string name, Bitmap b, int alphaFactor, int x, int y)
        {
            // Creates the layer with this manager as its parent but does not add it; AddOverlay
            // puts it in the draw list.
            return new ImageLayer(name, b, alphaFactor, x, y, this);
        }

        public ImageLayer CreateOverlay(string name, AlphaBitmap alphaBitmap, int alphaFactor, int x, int y)
        {
            return new ImageLayer(name, alphaBitmap, alphaFactor, x, y, this);
        }

        /// <summary>
        /// Creates the layer only when o is null and writes it back through ref, so repeated calls
        /// reuse one layer. Adding a layer whose name is already listed then logs a duplicate
        /// error.
        /// </summary>
        public void AddOverlay(ref ImageLayer o, string name, AlphaBitmap alphaBitmap, int alphaFactor, int x, int y)
		{
			if (o == null) { o = new ImageLayer(name, alphaBitmap, alphaFactor, x, y, this); }
			AddOverlay(o);
		}

		public void AddOverlay(ImageLayer overlay, bool logErrorOnDup = true)
		{
			// Waits up to 1200 ms, in 10 ms sleeps, for a running combine to finish, refreshing
			// application time on each pass. On timeout it logs and adds the layer anyway.
			Time timeout = Time.ApplicationTime + Time.FromMilliseconds(1200);
			while (_isCombining)
			{
				Utilities.ThreadSleep(10);
				Time.UpdateApplicationTime();
				if (Time.ApplicationTime > timeout)
				{
					Log.CodingError("ImageLayerManager.RemoveOverlay - timed out.");
					break;
				}
			}
			try
			{
				_overlayLock.LockWrite("Add");
				String newName = overlay.Name;
				// A layer whose name is already present is not added, but the manager is still
				// marked dirty.
				if (!_overlayNames.Contains(newName))
				{
					_overlayNames.Add(newName);
					_overlays.Add(overlay);
				}
				else if (logErrorOnDup)
				{
					Log.CodingError("ImgMgr.AddOverlay - duplicate: {0}", overlay.Name);
				}
				SetDirty("AddOverlay");
			}
			finally
			{
				_overlayLock.UnlockWrite("Add");
			}
		}
		public void AddOverlays(params ImageLayer[] overlays)
		{
			foreach (ImageLayer layer in overlays)
			{
				AddOverlay(layer);
			}
		}

		/// <summary>
		/// Moves the layer to the end of the list so it draws last. A layer already last returns
		/// early, and one not in the list (index -1) is left out. Example: with three layers, the
		/// one at index 0 moves to index 2.
		/// </summary>
		public void BringToFront(ImageLayer overlay)
		{
			try
			{
				_overlayLock.LockWrite("BringToFront");
				int idx = _overlays.LastIndexOf(overlay);
				if (idx >= _overlays.Count - 1) { return; } // nothing to do (already in front)
				if (idx >= 0)
				{
					_overlays.RemoveAt(idx);
					_overlays.Add(overlay);
				}
			}
			finally
			{
				_overlayLock.UnlockWrite("BringToFront");
			}
		}

        public void RemoveOverlay(ImageLayer overlay)
        {
            if (overlay == null) { return; }
			try
			{
				_overlayLock.LockWrite("Remove");
				String name = overlay.Name;
                // Removal needs both the name entry and the same layer instance; the name is
                // dropped only when the instance is found. The layer is not disposed, and the
                // manager is not marked dirty.
                if (_overlayNames.Contains(name))
                {
					int idx = _overlays.LastIndexOf(overlay);
					if (idx >= 0)
					{
						_overlayNames.Remove(name);
						_overlays.RemoveAt(idx);
					}
					else { Log.CodingError("RemoveOverlay - named found, but not the overlay itself."); }
                }
            }
			finally
			{
				_overlayLock.UnlockWrite("Remove");
			}
        }
        #endregion

		//============================================================
		#region Combine
		public bool Combine(Action beforeCombine = null) { return Combine(false, null, beforeCombine); }

		/// <summary>
		/// Returns true without drawing when nothing is dirty or EarliestTimeToCombine is still
		/// ahead. Otherwise it clears the wait time and the dirty flag, then draws under Lock with
		/// _isCombining set and returns the draw's result. The result stays false if the action
		/// passed to Lock.Execute does not run.
		/// </summary>
		public bool Combine(bool showCenterMark, Action<Graphics> lastDraw, Action beforeCombine = null)
		{
			if (!_isDirty || (Time.ApplicationTime < EarliestTimeToCombine)) { return true; }

			EarliestTimeToCombine = Time.Zero;

			ClearDirty();

			bool result = false;
			lorriRo.Lock.Execute(this.Lock, "ImgLayerMgr.Combine", () =>
			{
				try
				{
					_isCombining = true;
					result = _Combine(showCenterMark, lastDraw, beforeCombine);
				}
				finally { _isCombining = false; }
			}, 300);
			return result;
		}

		/// <summary>
		/// A GL merged image is made GL-clean before drawing, and the whole draw happens under
		/// MergedImageLock.
		/// </summary>
		private bool _Combine(bool showCenterMark, Action<Graphics> lastDraw, Action beforeCombine)
		{
			lock (MergedImageLock)
			{
				if (IsGLOnly && !_MergedImage.IsGLClean)
				{
					_MergedImage.EnsureGLClean("ImgLayer.Combine");
				}
				return _2Combine(MergedImageG, showCenterMark, lastDraw, beforeCombine);
			}
		}

		public bool IsGLOnly { get; set; }

        /// <summary>
        /// Aligns this manager's view with the previous manager's output. When rotations match and
        /// scale or centre differ, the previous centre is projected onto this screen, and its pixel
        /// offset from the screen middle is divided by the zoom ratio and stored with the zoom.
        /// Example: previous scale 2000 and this scale 1000 give zoom 2, and a 100 px offset stores
        /// BaseOfsX 50, though BaseOfsX reads 0 while zoom is 2. In all other cases, including
        /// instrument-panel mode, the base is reset to identity.
        /// </summary>
        private void _ProcessPrevMgr(bool isInstrPanelMode)
        {
			MapProjection thisProjection = Projection;
            MapProjection prevProjection = PreviousManager.Projection;
			BaseYaw = Angle.Null;
			if (!isInstrPanelMode && (thisProjection.Rotation == prevProjection.Rotation))
			{
				if ((thisProjection.MapScale != prevProjection.MapScale) || (thisProjection.MapCenter != prevProjection.MapCenter))
				{
					float oldCenterX, oldCenterY;
					thisProjection.CoordToScreenXY_Precise(prevProjection.MapCenter, out oldCenterX, out oldCenterY);

					int ofsX = (int)(oldCenterX - thisProjection.F._screenWidth * 0.5f);
					int ofsY = (int)(oldCenterY - thisProjection.F._screenHeight * 0.5f);

					double zoom = (float)prevProjection.MapScale / (float)thisProjection.MapScale;
					BaseZoom = zoom;
					BaseOfsX = (int)(ofsX / zoom);
					BaseOfsY = (int)(ofsY / zoom);
					return;
				}
			}
			BaseZoom = 1.0;
			BaseYaw = Angle.Null;
			BaseOfsX = 0;
            BaseOfsY = 0;
        }

        /// <summary>
        /// Draw order: base (or black in GL instrument-panel mode), beforeCombine, the EFIS frame
        /// buffer, visible overlays, lastDraw twice, FinalDraw, the box animation, then crosshairs.
        /// Returns false on an invalid canvas, in the sketch-pad case, or on an exception.
        /// dbgSubCode tracks progress and is written into the error logs.
        /// </summary>
        private bool _2Combine(Graphics mergedG, bool showCenterMark, Action<Graphics> lastDraw, Action beforeCombine = null)
		{
			int dbgSubCode = 1;
			try
			{
                bool isInstrPanelMode = IsUiMgr && AviationMap.Instance.IsInstrumentPanelMode;

				if (PreviousManager != null)
				{
					_ProcessPrevMgr(isInstrPanelMode);
				}

				iSKCanvas bgcg = BaseImageG.iCanvas;
				iSKCanvas mgcg = IsGLOnly ? mergedG.iGLCanvas : mergedG.iCanvas;
				if (mgcg._SKCanvas == null)
				{
					Log.WarnLimited("ImgLyrMgr._2Combine() - invalid iSkCanvas: {0}, {1}", Name, showCenterMark);
					return false;
				}

				BaseImage.MarkImageDirty("BaseImage");
				dbgSubCode++;

                // A shifted or zoomed base leaves areas uncovered, so the merged canvas is cleared
                // to BackgroundColor first.
                if (IsBaseTransformed)
                {
                    mgcg.Clear(BackgroundColor);
                }

				// In sketch-pad drawing with the mouse up and the base zoomed, the combine stops
				// here with false, before the base or overlays are drawn.
				if (AviationMap.Instance.IsSketchModeDrawing &&
					(SketchModeManager.Instance.Mode == SketchMode.SketchPad) &&
					!AviationMap.Instance.IsMouseDown &&
					(_baseZoom != 1.0))
				{
					// Strange but true!?! but we do this on SKETCH-PAD only
					return false;  
				}


				// The following call must be executed after IsDirty merging, 
				//  because it causes a scale event to be triggered,
				//		 But... renderers still won't render until the next merge happens.
				//	  This allows my delayed scaling to work in SpatialNavigator.Zoom() with SuppressNextUpdate

                dbgSubCode++;
				float baseZoom = (float)(DoNotPrerenderNextChangeScale ? 1 : _baseZoom);
				// Reading and then clearing DoNotPrerenderNextChangeScale ends its 700 ms window
				// at this combine.
				DoNotPrerenderNextChangeScale = false;

                dbgSubCode = 2000;
                if (IsGLOnly)
                {
                    if (isInstrPanelMode)
                    {
                        mgcg.Clear(SKColors.Black);
                    }
                    else
                    {
                        // GL managers draw the base surface at the base offset, which is 0
                        // whenever BaseZoom is not 1. Non-GL managers draw the base bitmap at the
                        // origin.
                        mgcg.DrawSurface(BaseSurface, BaseOfsX, BaseOfsY, s_imgPaint);
                    }
                }
                else
                {
                    mgcg.DrawBitmap(_BaseImage, 0, 0, s_imgPaint);
                }

                dbgSubCode++;
				if (beforeCombine != null) { beforeCombine(); }

				dbgSubCode++;
				bool doOverlays = !HideAllOverlays;

				// For the UI manager with an EFIS context showing, the EFIS frame buffer is
				// blitted into the merged canvas. Overlays are skipped while EFIS asks for a later
				// combine, and a mouse-down forces the centre mark.
				if (doOverlays && IsUiMgr && EFIS.Instance.IsContextShowing)
				{
					dbgSubCode = 3000;
					EFIS.Instance.BlitFrameBuffer(MergedCanvas._SKCanvas);
					EFIS.WasRenderedLastFrame = false;
					if (Time.ApplicationTime < EFIS.EarliestTimeForNextLayerCombine)
					{
						doOverlays = false;
					}
					if (EFIS.Instance.IsMouseDown)
					{
						showCenterMark = true;
					}
				}

				if (doOverlays)
				{
                    dbgSubCode = 10000;
                    String layerName="_none_";
                    try
                    {
                        _overlayLock.LockRead("Combine");
                        // lastAlpha caches the paint alpha, so the shared paint is rebuilt only
                        // when consecutive layers differ.
                        int lastAlpha = Int32.MinValue;
                        int ix0 = 10000;
						foreach (ImageLayer layer in _overlays)
						{
							ix0 += 100;
							dbgSubCode = ix0;  // 10100 - 10600
							if (!layer.Visible) { continue; }
							
							layerName = layer.Name;
							AlphaBitmap alphaBitmap = layer.AlphaBitmap;
							// An AlphaBitmap takes precedence over a plain Bitmap; a layer with
							// neither is logged and skipped.
							Bitmap ovrBitmap = (alphaBitmap != null) ? alphaBitmap.Bitmap : layer.Bitmap;
							if (ovrBitmap == null)
							{
								Log.CodingError("ImgLayerMgr.Overlay - NULL: {0}, {1}, {2}", dbgSubCode, layerName, Name);
								continue;
							}

							dbgSubCode++;  // 10200, 10300, 10400, 10500, 10600
							int withAlpha = layer.EffectiveAlpha;
							if (withAlpha != lastAlpha)
							{
								lastAlpha = withAlpha;
								// The paint colour is black carrying the layer's alpha; drawing a
								// bitmap with this paint applies that alpha to the whole image.
								s_overlayPaint.Color = new SKColor(0, 0, 0, (byte)withAlpha);
							}

							// Passes the layer's dirty state on to its bitmap before drawing.
							if (layer.IsDirty)
							{
								ovrBitmap.MarkImageDirty("OverlayDirty");
							}

							dbgSubCode++;  //  10200, 10300, 10400, 10500, 10600
							try
							{
								if (layer.Rotation.IsNotZero)
								{
									PointF ofs = layer.RotateCenter;

									// Translates to the rotation centre in canvas coordinates,
									// rotates, then draws offset by minus the centre, so the
									// bitmap's RotateCenter point lands there. ResetMatrix
									// afterwards clears every transform, not just this one.
									mgcg.Translate(layer.X + ofs.X, layer.Y + ofs.Y);
									mgcg.RotateRadians(layer.Rotation.InRadiansF());
									mgcg.DrawBitmap(ovrBitmap,
													-ofs.X, -ofs.Y, s_overlayPaint);
									mgcg.ResetMatrix();
								}
								else { mgcg.DrawBitmap(ovrBitmap, layer.X, layer.Y, s_overlayPaint); }
							}
							catch (Exception ex)
							{
								// A failed draw of one layer is logged, and the loop moves on to
								// the next layer.
								Log.ErrorLimited("ImgLayerMgr.Overlay Failed: {0}, {1}, {2}, {3}", dbgSubCode, layerName, Name, ex);
							}

							dbgSubCode++;  //  10200, 10300, 10400, 10500, 10600
							// Only the layer's own flag is cleared here; the manager's flag was
							// already cleared in Combine.
							layer.IsDirty = false;
						}
					}
					catch (Exception ex)
					{
						Log.Error($"ImgLyrMgr.Combine2() - OVERLAY Failed: {dbgSubCode}, {showCenterMark}, {HideAllOverlays}, {IsUiMgr}, {_overlays.Count}, {layerName}, {ex}");
					}
					finally { _overlayLock.UnlockRead("Combine"); }
				}

				dbgSubCode = 30000;

				if (lastDraw != null) { lastDraw(null); }  // first call can add to base image... allow adding to current
				if (lastDraw != null) { lastDraw(mergedG); }  // second call can be for strictly overlaying the merged image.
				MergedImage.MarkImageDirty("MergedImage");

				RaiseFinalDraw();

				// Draws the current animation box. While the box is still growing, the manager is
				// re-dirtied so the next Combine draws the next frame. Calling the method on the
				// static field itself keeps the struct's updated state.
				if (_boxAnimation.IsActive && _boxAnimation.RenderNextFrame(mergedG)) { SetDirty("BoxAnimationUpdate"); }


				dbgSubCode++;
				// An explicit centre mark draws crosshairs with the distance ring. Otherwise, the
				// UI manager draws them without the ring when EFIS is active and is not both
				// tracking ownship and auto-updating pitch and yaw.
				if (showCenterMark)
				{
					DrawCrossHairs(mergedG, true);
				}
				else if (EFIS.Instance.IsActive)
				{
					if (!EFIS.Instance.IsTrackingOwnship || !EFIS.Instance.AutoUpdatePitchYaw)
					{
						if (IsUiMgr)
						{
							DrawCrossHairs(mergedG, false);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("ImgLyrMgr.Combine2() - failed: {0}, {1}, {2}, {3}, {4}",
					dbgSubCode, showCenterMark, HideAllOverlays, IsUiMgr, ex);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Draws the EFIS camera footprint on the map: a line from the focal point (or from ownship
		/// when tracking) out along the camera facing plus the screen rotation, with two short arms
		/// forming a V at its far end. Each line is drawn first in black and wider, then in red on
		/// top.
		/// </summary>
		private void _RenderEfisViewFrustum(Graphics mergedImageG)
		{
			int centerX = MergedWidth >> 1;
			int centerY = MergedHeight >> 1;
            Point ofsPoint = AviationMap.Instance.GetScreenFocalOffset();
			centerX -= ofsPoint.X;
			centerY -= ofsPoint.Y;
			MapProjection proj = AviationMap.Instance._map.Projection;
			if (EFIS.Instance.IsTrackingOwnship)
			{
                proj.CoordToScreenXY(CurrentState.PersistentState.CurrentLocation, out centerX, out centerY);
			}
			// Feet per pixel is divided by the cosine of the map-centre latitude, and the terrain
			// fade-out distance divided by that gives the line length in pixels, plus 2. Example:
			// a 1000 ft fade-out over 50 ft per pixel (after the division) gives 2 + 20 = 22.
			Distance persDist = AviationMap.Instance.CurrentApproxDistancePerPixelX();
			double persFeet = persDist.Feet;

			Coordinate gpsLoc = AviationMap.Instance.CenterLocation;
			Distance gpsDist = Distance.FromFeet(persFeet / gpsLoc.Latitude.CosOf());
			float terrainFadeOut = EFIS.BaseTerrainFadeOutFar * EFIS.FadeOutFactor;

			int lengthInt = (2 + (int)(terrainFadeOut / gpsDist.Feet));
			if (lengthInt > 4000) { lengthInt = 4000; } // avoid hitting max int 17 bit (and 15 bit after shifting by 2)
			// The length is held in fixed point, with 256 per unit, for the integer trig math
			// below.
			int length = lengthInt * 256;
			Scalar8 dist = new Scalar8(length);

			// With a NaN facing, nothing is drawn.
			if (float.IsNaN(EFIS.CameraFacing))
				return;

			Angle leftAngle = Angle.FromRadians(EFIS.CameraFacing + (float)Math.PI / 2);
			Angle scteenRotation = AviationMap.Instance.Rotation;
			leftAngle.BaseUnits += scteenRotation.BaseUnits;
			leftAngle.Normalize();

			// Trig values are shifted down 15 bits before being multiplied by the 256-scaled
			// length, and the products are shifted down 18 bits, keeping the intermediate products
			// within int range. X adds the sine term and Y subtracts the cosine term.
			int sinA = leftAngle.SinOf_s25() >> 15;
			int cosA = leftAngle.CosOf_s25() >> 15;

			int sinLen = (dist._Units * cosA) >> 18;
			int cosLen = (dist._Units * sinA) >> 18;

			int topY = centerY - sinLen;
			int topX = centerX + cosLen;

			// The base of the V sits one 256-unit step short of the line's end.
			dist._Units -= 256; // one unit shorter

			sinLen = (dist._Units * cosA) >> 18;
			cosLen = (dist._Units * sinA) >> 18;

			int botY = centerY - sinLen;
			int botX = centerX + cosLen;


			// The two arms use the line angle turned by plus and minus 2400 base units. Each is 15
			// units long and ends beyond the line's far point.
			Angle ltAngle = Angle.FromBaseUnits(leftAngle.BaseUnits + 2400);
			ltAngle.Normalize();

			dist._Units = 256 * 15;  // longer

			sinA = ltAngle.SinOf_s25() >> 15;
			cosA = ltAngle.CosOf_s25() >> 15;

			sinLen = (dist._Units * cosA) >> 18;
			cosLen = (dist._Units * sinA) >> 18;

			int ltY = topY - sinLen;
			int ltX = topX + cosLen;

			// Right side of the picture is the RT of the visible frustum... (looks right too)
			ltAngle = Angle.FromBaseUnits(leftAngle.BaseUnits - 2400);
			ltAngle.Normalize();

			sinA = ltAngle.SinOf_s25() >> 15;
			cosA = ltAngle.CosOf_s25() >> 15;

			sinLen = (dist._Units * cosA) >> 18;
			cosLen = (dist._Units * sinA) >> 18;

			int rtY = topY - sinLen;
			int rtX = topX + cosLen;

			iPen redPen = EFIS.Instance.IsMouseDown ? iPens.Red_Width2 : iPens.Red;
			iPen blackPen = EFIS.Instance.IsMouseDown ? iPens.Black_Width4 : iPens.Black_Width2;

			mergedImageG.DrawLine(blackPen, centerX, centerY, topX, topY);
			mergedImageG.DrawLine(blackPen, botX, botY, ltX, ltY);
			mergedImageG.DrawLine(blackPen, botX, botY, rtX, rtY);

			mergedImageG.FillEllipse(iBrushes.Black, centerX - 5, centerY - 5, 10, 10);

			mergedImageG.DrawLine(redPen, centerX, centerY, botX, botY);
			mergedImageG.DrawLine(redPen, botX, botY, ltX, ltY);
			mergedImageG.DrawLine(redPen, botX, botY, rtX, rtY);

			mergedImageG.FillEllipse(iBrushes.Red, centerX - 4, centerY - 4, 8, 8);
		}
		#endregion

		//============================================================
		#region DelayNextRender
		public void DelayNextRender(String reason, int msec)
		{
		}

		public void CancelRenderDelay(String reason)
		{
			EarliestTimeToCombine = Time.Zero;
		}
		#endregion

		//============================================================
		#region FinalDraw
		public void RaiseFinalDraw()
		{
			// Handler exceptions are logged, not rethrown. Because the multicast delegate is
			// invoked directly, a handler that throws stops the handlers after it.
			if (FinalDraw != null)
			{
				try
				{
					FinalDraw(this);
				}
				catch (Exception ex)
				{
					Log.Error("ImgLayerMgr.RaiseFinalDraw() - exception: {0}", ex);
				}
			}
		}
		#endregion

		//============================================================
		#region Animation
		private static BoxAnimationState _boxAnimation;

		/// <summary>
		/// The frame count grows with the distance between the form's rectangle and the map
		/// control's: 3, plus one per 120 px. Example: a 600 px move gives 8 growth frames.
		/// _boxAnimation is static, so starting it on one manager replaces the box that every
		/// manager draws.
		/// </summary>
		public void StartAnimation(IForm form, MapControl mc)
		{
			Rectangle startBox = new Rectangle(form.Left, form.Top, form.Width, form.Height);
			Rectangle endBox = new Rectangle(mc.Location.X, mc.Location.Y, mc.Size.Width, mc.Size.Height);
			int dX = (endBox.X - startBox.X);
			int dY = (endBox.Y - startBox.Y);
			int dist = (int)Math.Sqrt(dX * dX + dY * dY);
			int frames = 3 + (dist / 120);
			_boxAnimation = BoxAnimationState.StartAnimation(startBox, endBox, frames);
		}

		public struct BoxAnimationState
		{
			public RectangleF LastBox;
			public SizeF SizeIncr;
			public PointF PosIncr;
			public int IncrementsLeft;

			public bool IsActive { get { return IncrementsLeft > 0; } }

			public static BoxAnimationState StartAnimation(Rectangle startBox, Rectangle endBox, int frames)
			{
				return new BoxAnimationState(startBox, endBox, frames);
			}

			/// <summary>
			/// Per-frame steps are the size and position change divided by frames, with the end box
			/// widened by 3 pixels. IncrementsLeft adds 12 hold frames, so 8 growth frames give 20.
			/// </summary>
			private BoxAnimationState(Rectangle startBox, Rectangle endBox, int frames)
			{
				_nextIncrementTime = Time.ApplicationTime + IncrementTime;
				float increS = 1.0f / frames;
				endBox.Width += 3;
				endBox.Height += 3;
				float dW = (endBox.Width - startBox.Width) * increS;
				float dH = (endBox.Height - startBox.Height) * increS;
				float dX = (endBox.X - startBox.X) * increS;
				float dY = (endBox.Y - startBox.Y) * increS;
				IncrementsLeft = frames + 12; // extra frames at the end to show the box even on slower emulators
				LastBox = startBox;
				SizeIncr = new SizeF(dW, dH);
				PosIncr = new PointF(dX, dY);
			}

			private static Time IncrementTime = Time.FromMilliseconds(40);
			private Time _nextIncrementTime;

			/// <summary>
			/// Draws the current box, then advances one increment per elapsed 40 ms step, catching
			/// up when combines run late. Example: a step due at 1000 ms with now at 1085 ms gives
			/// 3 increments, and the next step falls due at 1120 ms. The box moves only while more
			/// than 12 increments remain, and the return value reflects that state as read before
			/// advancing.
			/// </summary>
			public bool RenderNextFrame(Graphics mergedImageG)
			{
				// using only red/black for now...
				iPen animBoxPen = CurrentState.IsNightMode ? iPens.Lighter2Gray_Width3 : iPens.Red_Dark_Width3;

				Rectangle baseRect = new Rectangle((int)LastBox.X, (int)LastBox.Y, (int)LastBox.Width, (int)LastBox.Height);

				mergedImageG.DrawRectangle(animBoxPen, baseRect);

				Time now = Time.ApplicationTime;
				bool isBoxGrowing = IncrementsLeft > 12;
				int newAmt = 0;
				while (now >= _nextIncrementTime)
				{
					++newAmt;
					_nextIncrementTime.Milliseconds += IncrementTime.Milliseconds;
				}
				while (newAmt > 0)
				{
					--newAmt;
					--IncrementsLeft;
					if (isBoxGrowing)
					{
						LastBox.Width += SizeIncr.Width;
						LastBox.Height += SizeIncr.Height;
						LastBox.X += PosIncr.X;
						LastBox.Y += PosIncr.Y;
					}
				}
				// redraw continuously until IncrementsLeft <= 0

				return isBoxGrowing;
			}
		}
		#endregion

		//============================================================
		#region CrossHairs
		public static bool EnableCrossHairs = false;
		private static iPen whitePen = new iPen(iColors.White, 1.0f);
		private SKPath _crossHairsPath = new SKPath();
		private iPen _centerMarkPen = new iPen(iColors.Red, 3.0f);
		private iPen _centerMarkPen2 = new iPen(iColors.Black, 1.0f);

		/// <summary>
		/// Does nothing unless EnableCrossHairs is set, and nothing in instrument-panel mode. In
		/// EFIS mode, drawing is clipped to the EFIS map area, and the clip is cleared in finally.
		/// </summary>
		public void DrawCrossHairs(Graphics mergedImageG, bool showRing)
		{
			if (!EnableCrossHairs) { return; }
			if (AviationMap.Instance.IsInstrumentPanelMode) { return; }
			bool efisMode = EFIS.Instance.IsActive;

			try
			{
				if (efisMode)
				{
					Rectangle clip = EFIS.Instance.GetMapArea();
					mergedImageG.SetClipRegion(clip);
				}

				// EFIS mode shows the view frustum instead of the cross whenever the camera is not
				// locked to ownship or is being dragged.
				if (efisMode &&
					(!EFIS.Instance.IsTrackingOwnship || !EFIS.Instance.AutoUpdatePitchYaw || EFIS.Instance.IsMouseDown))
				{
					_RenderEfisViewFrustum(mergedImageG);
				}
				else
				{
					int centerX = MergedWidth >> 1;
					int centerY = MergedHeight >> 1;

					Point ofsPoint = AviationMap.Instance.GetScreenFocalOffset();
					centerX -= ofsPoint.X;
					centerY -= ofsPoint.Y;

					if (UI.Instance.IsPlateBrowserShowing)
					{
						Point zoomFocalPt = CurrentState.App.GetZoomFocalPoint_ForPlateBrowsing();

						centerX += zoomFocalPt.X;
						centerY += zoomFocalPt.Y;
					}

					// Four 20 px arms run from 12 to 32 px out from the centre, leaving a gap in
					// the middle. They are drawn red at 3 px, then black at 1 px over them, plus a
					// small red square at the centre.
					_crossHairsPath.Reset();
					_crossHairsPath.MoveTo(centerX - 32, centerY);
					_crossHairsPath.LineTo(centerX - 12, centerY);
					_crossHairsPath.MoveTo(centerX + 12, centerY);
					_crossHairsPath.LineTo(centerX + 32, centerY);
					_crossHairsPath.MoveTo(centerX, centerY - 32);
					_crossHairsPath.LineTo(centerX, centerY - 12);
					_crossHairsPath.MoveTo(centerX, centerY + 12);
					_crossHairsPath.LineTo(centerX, centerY + 32);

					mergedImageG._sgraphics.DrawPath(_crossHairsPath, (SKPaint)_centerMarkPen);

					mergedImageG._sgraphics.DrawPath(_crossHairsPath, (SKPaint)_centerMarkPen2);

					mergedImageG.DrawRectangle(_centerMarkPen, centerX - 2, centerY - 2, 3, 3);
				}

				// While panning with a single pointer, the aircraft's screen position from the
				// mouse-down projection is moved by the drag delta. The ring is centred there,
				// with a radius that reaches the screen focal point. Nothing is drawn when the
				// aircraft is under 40 ft from the centre location, and the circle itself appears
				// only under 1000 NM.
				if (showRing)
				{
					MapProjection downProj = AviationMap.Instance.MouseDownProjection;
					if ((downProj != null) && !AviationMap.Instance.IsPinchInProgress && AviationMap.Instance.IsMapPanning)
					{
						Point mousePoint = Platform.Instance.MousePosition;
						int potX = mousePoint.X - AviationMap.Instance._moveStartPoint.X;
						int potY = mousePoint.Y - AviationMap.Instance._moveStartPoint.Y;
						Coordinate centerLoc;
						Point screenCenter = AviationMap.Instance.GetScreenFocalPoint(out centerLoc);

						Distance bugDist = CurrentState.Aircraft.Location.FindDistance(centerLoc);
						if (bugDist.Feet >= 40)
						{
							// conversion
							int oldX, oldY, newX, newY;
							downProj.CoordToScreenXY_Precise(CurrentState.Aircraft.Location, out oldX, out oldY);

							newX = oldX + potX;
							newY = oldY + potY;

							int dX = newX - screenCenter.X;
							int dY = newY - screenCenter.Y;
							int radius = (int)Math.Sqrt(dX * dX + dY * dY);

							Rectangle circleRect = new Rectangle(newX - radius, newY - radius, radius * 2, radius * 2);

							if (bugDist.InNauticalMiles < 1000)
							{
								mergedImageG.DrawEllipse(AirplaneLayer.DynamicRingPenOutline, circleRect);
								mergedImageG.DrawEllipse(iPens.Black_Width2, circleRect);
							}

							string distText, unitsText;
							bugDist.GetText(out distText, out unitsText);
							string dynamicRingText = distText + " " + unitsText;
							// ETE uses GPS ground speed when it is at least 40 knots, and
							// otherwise the aircraft profile's cruise speed.
							Speed? speed = CurrentState.Gps.Speed;
							if (speed != null && speed.Value.Knots >= 40)
							{

								dynamicRingText = dynamicRingText + "\n" + AirplaneLayer.GetDynamicRingEteHours(bugDist, speed.Value.Knots);
							}
							else
							{
								dynamicRingText = dynamicRingText + "\n" + AirplaneLayer.GetDynamicRingEteHours(bugDist, AircraftProfile.Current.CruiseSpeedKnots);
							}
							Size size = iFonts.Tahoma18Bold.MeasureText(dynamicRingText);

							// The label is centred horizontally 40 px below the focal point, over
							// a white box with a black border.
							int dTextY = screenCenter.Y + 40;
							int dTextX = screenCenter.X - (size.Width >> 1);
							Rectangle textRect = new Rectangle(dTextX, dTextY + 2, size.Width + 2, size.Height - 4);
							mergedImageG.DrawRectangle(iPens.Black, textRect);
							mergedImageG.FillRectangle(iBrushes.White, textRect);
                            iFont.Drawing.DrawText(dynamicRingText, iFonts.Tahoma18Bold, MergedImageG.Canvas, iColors.Black, dTextX, dTextY);
						}
					}
				}
			}
			finally
			{
				if (efisMode)
				{
					mergedImageG.ClearClipRegion();
				}
			}
		}
		#endregion

		//============================================================
		#region Fading
		public void CancelFade(ImageLayer layer, int alphaFactor)
		{
			// Stops any fade for the layer and jumps straight to alphaFactor, which marks the
			// layer dirty if the value changes.
			try
			{
				_fadeLock.LockWrite("Cancel");
				_fadingLayers.Remove(layer);
				layer.AlphaFactor = alphaFactor;
			}
			finally
			{
				_fadeLock.UnlockWrite("Cancel");
			}
		}

		/// <summary>
		/// A layer already fading just gets its new target; otherwise it is added. In both cases
		/// the timer is started.
		/// </summary>
		public void FadeLayer(ImageLayer layer, int targetAlphaFactor)
		{
			try
			{
				_fadeLock.LockWrite("Start");
				if (_fadingLayers.ContainsKey(layer))
				{
					_fadingLayers[layer].targetAlphaFactor = targetAlphaFactor;
				}
				else
				{
					FadingLayer fadingLayer = new FadingLayer();
					fadingLayer.imageLayer = layer;
					fadingLayer.targetAlphaFactor = targetAlphaFactor;
					_fadingLayers.Add(layer, fadingLayer);
				}
				EnableFadingTimer(true);
			}
			finally
			{
				_fadeLock.UnlockWrite("Start");
			}
		}
		#endregion
		
		//============================================================
		#region Timers
		private lorriRo.Application.Timer _fadingTimer;
		private Time _timeWhenPrerenderActive;
		private bool _timerEnabled;

		/// <summary>
		/// When enabled, the timer fires immediately and then every 100 ms; when disabled, it is
		/// pushed to a very long period. The _timerEnabled check avoids restarting a running timer
		/// when another fade begins.
		/// </summary>
		public void EnableFadingTimer(bool enabled)
		{
			if (_timerEnabled != enabled)
			{
				if (enabled)
				{
					_fadingTimer.Change(0, 100);
				}
				else
				{
					_fadingTimer.Change(999999999, 999999999);
				}
				_fadingTimer.Enabled = enabled;
				_timerEnabled = enabled;
			}
		}

		private bool _inHere;

		/// <summary>
		/// _inHere skips a tick that arrives while the previous one is still running. The timer
		/// stops once DoFade reports no fading layers left.
		/// </summary>
		private void fadingTimer_Tick(object sender, EventArgs evt)
		{
			if (_inHere) { return; }
			_inHere = true;
			if (DoFade()) { EnableFadingTimer(false); }
			_inHere = false;
		}
		#endregion

		//============================================================

		private bool DoFade()
		{
			// Steps each fading layer 50 toward its target and clamps it there. A layer already at
			// its target is queued for removal, and hidden if at 0. Example: 255 to 0 goes 205,
			// 155, 105, 55, 5, 0 over six ticks, and the seventh tick hides and removes it.
			// Removal happens after the loop, so the dictionary is not changed during iteration.
			bool removeCallback = false;
			try
			{
				_fadeLock.LockRead("DoFade");
				if (_fadingLayers.Count > 0)
				{
					List<ImageLayer> removeLayers = null; 
					foreach (FadingLayer fadingLayer in _fadingLayers.Values)
					{
						if (fadingLayer.imageLayer.AlphaFactor > fadingLayer.targetAlphaFactor)
						{
							fadingLayer.imageLayer.AlphaFactor -= 50;

							if (fadingLayer.imageLayer.AlphaFactor < fadingLayer.targetAlphaFactor)
							{
								fadingLayer.imageLayer.AlphaFactor = fadingLayer.targetAlphaFactor;
							}
						}
						else if (fadingLayer.imageLayer.AlphaFactor < fadingLayer.targetAlphaFactor)
						{
							fadingLayer.imageLayer.AlphaFactor += 50;
							if (fadingLayer.imageLayer.AlphaFactor > fadingLayer.targetAlphaFactor)
							{
								fadingLayer.imageLayer.AlphaFactor = fadingLayer.targetAlphaFactor;
							}
						}
						else
						{
							if (fadingLayer.imageLayer.AlphaFactor == 0)
							{
								fadingLayer.imageLayer.Visible = false;
							}
							if (removeLayers == null) { removeLayers = new List<ImageLayer>(); }
							removeLayers.Add(fadingLayer.imageLayer);
						}
					}
					if (removeLayers != null)
					{
						try
						{
							_fadeLock.LockWrite("DoFade");
							foreach (ImageLayer layer in removeLayers)
							{
								_fadingLayers.Remove(layer);
							}
						}
						finally
						{
							_fadeLock.UnlockWrite("DoFade");
						}
					}
				}
				removeCallback = (_fadingLayers.Count == 0);
			}
			finally
			{
				_fadeLock.UnlockRead("DoFade");
			}
			return removeCallback;
		}

		//============================================================
		#region BlinkingLayer
		private class BlinkingLayer
		{
			public ImageLayer imageLayer;
			public int currentIteration;
			public int onTicks;
			public int offTicks;
			public int offAlpha;
			public int onAlpha;
		}
		#endregion

		//============================================================

		private class FadingLayer
		{
			/// <summary>
			/// A mutable entry, so FadeLayer can retarget a running fade in place.
			/// </summary>
			public ImageLayer imageLayer;
			public int targetAlphaFactor;
		}

		//============================================================
		#region Disposing
		public void Dispose()
		{
			// The base image and its Graphics are skipped when they were borrowed from
			// PreviousManager, which still owns them.
			if (_MergedImage != null) { _MergedImage.Dispose(); }

			if (_BaseImage != null && (PreviousManager == null || _BaseImage != PreviousManager.MergedImage)) { _BaseImage.Dispose(); }
			if (BaseImageG != null && (PreviousManager == null || BaseImageG != PreviousManager.BaseImageG)) { BaseImageG.Dispose(); }
			if (_fadingTimer != null)
			{
				_fadingTimer.Dispose();
			}

			// Disposes every overlay's bitmaps, then empties both the list and the name set.
			lock (_overlayLock)
			{
				foreach (ImageLayer overlay in _overlays)
				{
					overlay.Dispose();
				}
				_overlayNames.Clear();
				_overlays.Clear();
			}
		}
        #endregion

        //============================================================
        #region Static Shared VARs
        static SKPaint s_imgPaint = new SKPaint() { FilterQuality = SKFilterQuality.Low };
		/// <summary>
		/// Shared by every manager. _2Combine changes its colour per layer, and Low filter quality
		/// applies when drawing is scaled.
		/// </summary>
		static SKPaint s_overlayPaint = new SKPaint() { FilterQuality = SKFilterQuality.Low };
		#endregion

    }
}
