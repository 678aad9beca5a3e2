/*
 * Provides one shared front for the 3D view: the constructor publishes the object as Instance, and
 * most members pass input, activation, viewport and drawing requests on to the EfisMode handed in
 * through SetEfisMode, or to static Context3D, Terrain3D, Renderer3D and View3DPanel members.
 * Before SetEfisMode is called, the null-conditional forwarders do nothing or return an empty
 * Rectangle or Point, but GetMapArea and Activate use _efisMode directly and need it set first.
 * The public static fields hold shared state that other code reads and writes, such as fade
 * factors, loading flags and the head-tracking reset action that HudModeController invokes.
 */
using System;
using System.Drawing;

using SkiaSharp;

using lorriRo.Application;
using lorriRo.MapControls;
using lorriRo.Vision3D;


namespace lorriRo
{
	public class EFIS
	{
		/// <summary>
		/// Set by the constructor, so the most recently constructed EFIS is the one every caller
		/// reaches.
		/// </summary>
		public static EFIS Instance;
		public bool IsEnabled;
		public bool IsFullScreen;

		/// <summary>
		/// Render-count mark that WasActive compares with AviationMap.Instance.RenderScreenCount.
		/// </summary>
		public int _LastActiveRenderCount = 0;

		/// <summary>
		/// Stays null until SetEfisMode runs; every instance-level forwarder below goes through it.
		/// </summary>
		EfisMode _efisMode;

		public static bool WasRenderedLastFrame = false;

		public static bool IsMaintainingAltitude = false;

		public static bool IsShowingArc = false;

		private static Time s_SnapNextUpdateTimeout;

		public EFIS()
		{
			EFIS.Instance = this;

			this.IsEnabled = true;

			Log.Info("CurrentState.EFIS() - constructed: {0}", IsEnabled);
		}

		//#########################################

		public void Initialize()
		{
			var tmp = Vision3D.EfisMode.Instance;
		}


		//#########################################
		//#########################################
		//#########################################

		public bool IsMouseDown { get; set; }
		public bool IsLeftMouse { get; set; }

		public bool IsActive
		{
			get
			{
				// Reads the static EfisMode.IsActive rather than _efisMode, so it answers even
				// before SetEfisMode has run.
				return EfisMode.IsActive;
			}
		}

		bool _autoUpdatePitchYaw = true;
		public bool AutoUpdatePitchYaw
		{
			get
			{
				return _autoUpdatePitchYaw;
			}
			set
			{
				// Assigns only on a real change and has no other side effect.
				if (_autoUpdatePitchYaw != value)
				{
					_autoUpdatePitchYaw = value;
				}
			}
		}


		public bool IsTrackingOwnship
		{
			get
			{
				return EfisMode.IsTrackingOwnship;
			}
		}

		public Rectangle ViewportBounds
		{
			get
			{
				// Falls back to an empty rectangle when no mode has been set.
				return _efisMode?.ViewportBounds ?? new Rectangle();
			}
		}

		//##############################################################

		public static float RotationSinceLastMapRender = 0f;

		public Rectangle GetMapArea()
		{
			// Has no null check, so calling this before SetEfisMode throws NullReferenceException.
			return _efisMode.GetMapArea();
		}

		public void OnMouseDown(Point mousePos, bool isLeftMouse)
		{
			_efisMode?.OnMouseDown(mousePos, isLeftMouse);
		}

		public void OnMouseMove(Point mousePos)
		{
			_efisMode?.OnMouseMove(mousePos);
		}

		public void OnMouseUp(Point mousePos, bool isLeftMouse)
		{
			_efisMode?.OnMouseUp(mousePos, isLeftMouse);
		}

		public void EnsureNotActive()
		{
			_efisMode?.EnsureNotActive();
		}

		public static float CameraFacing = 4.712389f;
		public bool WasActive
		{
			get
			{

				// Stays true while active, or until the screen render count passes the saved mark;
				// for example, with _LastActiveRenderCount at 50, a count of 50 gives true and 51
				// gives false.
				return IsActive || AviationMap.Instance.RenderScreenCount <= _LastActiveRenderCount;
			}
		}

		public void Activate(bool adjustCenter)
		{
			// Needs _efisMode set first; HudModeController.Start calls this right after opening
			// its sockets.
			_efisMode.Activate(adjustCenter);
		}


		public void Deactivate()
		{
			_efisMode?.Deactivate();
		}

		public Point GetModifiedScreenCenter()
		{
			return _efisMode?.GetModifiedScreenCenter() ?? new Point();
		}

		public bool AllowMouseCursorFocusOnZoom()
		{
			return View3DPanel.AllowMouseCursorFocusOnZoom();
		}

		//*************************************
		//*************************************
		//*************************************

		public void ReInitializeTerrain()
		{
			Terrain3D.ReInitialize();
		}

		//*************************************

		public bool IsReadyToInitTerrain
		{
			get
			{
				// Terrain may be initialized only once a mode exists and the data update has
				// finished.
				return _efisMode != null && Constants.IsDataUpdateComplete();
			}
		}

		//*************************************
		//*************************************
		//*************************************

		public void SetEfisMode(Vision3D.EfisMode efisMode)
		{
			_efisMode = efisMode;
		}

		//*************************************
		//*************************************
		//*************************************

		public bool IsContextShowing
		{ get
			{
				return Context3D.IsShowing;
			}
		}

		public bool IsContextActive
		{ get
			{
				// Gives false when no Context3D instance exists yet.
				return Context3D.Instance?.IsActive ?? false;
			}
		}

		public static float FadeOutFactor = 1f;

		public void BlitFrameBuffer(SKCanvas canvas)
		{
			Context3D.Instance?.BlitFrameBuffer(canvas);
		}

		//*************************************
		//*************************************
		//*************************************

		public static Time EarliestTimeForNextLayerCombine
		{
			get
			{
				return Time.Zero;
			}
			set
			{
			}
		}

		//*************************************
		//*************************************
		//*************************************

		public bool IsShowingAtHighAltitude { get { return IsContextShowing && AviationMap.Instance.ZoomLevel > 12; } }

		//*************************************
		//*************************************
		//*************************************

		public void RebuildContent()
		{
			Renderer3D.Instance?.RebuildContent();
		}

		//##############################################################

		internal CameraUpdater CameraUpdater { get; private set; }

		/// <summary>
		/// The only way to set CameraUpdater, since its setter is private.
		/// </summary>
		internal void SetCameraUpdater(CameraUpdater camUpdater)
		{
			CameraUpdater = camUpdater;
		}


		//*************************************
		//*************************************
		//*************************************

		public static Time SnapNextUpdateTimeout { get { return s_SnapNextUpdateTimeout; } set { s_SnapNextUpdateTimeout = value; } }

		//*****************************************

		/// <summary>
		/// To disable head tracking, flag if not use this statement
		/// </summary>
		public const bool IsHeadTracking = false;

		/// <summary>
		/// Used to initialize the _3dview center and target center to reset the Head Tracking
		/// </summary>
		public static Action ResetHeadTracking;

		//*****************************************

		/// <summary>
		/// Used to keep terrain while the rest of the terrain is loading
		/// </summary>
		public static bool IsLoadingContent = false;

		/// <summary>
		/// When the terrain recovers from an adverse event, we give it an extra base fade to knock 
		/// the flickr down while it renders the full layer
		/// </summary>
		public static float BaseTerrainFadeOutNear;

		/// <summary>
		/// When the terrain recovers from an adverse event, we give it an extra base fade to knock 
		/// the flickr down while it renders the full layer
		/// </summary>
		public static float BaseTerrainFadeOutFar;

	}


}
