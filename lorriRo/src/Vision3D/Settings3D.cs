/*
 * Holds the synthetic-vision 3D display settings in one shared instance, stores them in
 * CurrentState.Settings.View3DSettings as a semicolon-separated token string, and builds the popup
 * menus that edit them. The static constructor loads Instance from that string the first time the
 * type is used. Each menu handler changes Instance, then calls _OnSettingsChanged, which rebuilds
 * 3D content and saves. The handler then reopens the menu it came from, so check and radio marks
 * show the new value. Only values that differ from a default-constructed instance are written, and
 * a token that fails to parse is logged and skipped.
 */
using System;
using System.Drawing;
using System.Text;

using lorriRo.Controls;

namespace lorriRo.Vision3D;

public class Settings3D
{
	/// <summary>
	/// The numeric values are saved as integers and read back through a byte cast, so renumbering
	/// members changes how existing saved strings are read.
	/// </summary>
	public enum Speed : byte
	{
		Slowest = 0,
		Slow = 1,
		Medium = 2,
		Fast = 3,
		Faster = 4,
		Fastest = 5
	}

	/// <summary>
	/// None hides both drop lines and shadows; the flight plan menu turns any other value into a
	/// checked item.
	/// </summary>
	public enum DropLinesMode : byte
	{
		None = 0,
		Lines = 1,
		Shadows = 2
	}

	/// <summary>
	/// Each member's value is an index into _widths, so these seven members must stay in the same
	/// order as its seven entries.
	/// </summary>
	public enum Width : byte
	{
		Narrowest = 0,
		Narrower = 1,
		Narrow = 2,
		Medium = 3,
		Wide = 4,
		Wider = 5,
		Widest = 6
	}

	public enum Amount : byte
	{
		None = 0,
		Less = 1,
		Medium = 2,
		More = 3,
		Most = 4
	}

	/// <summary>
	/// _AddSizeOptions filters with size &lt;= maxSize, which relies on these values rising from
	/// Small to Huge.
	/// </summary>
	public enum Size : byte
	{
		Small = 0,
		Medium = 1,
		Large = 2,
		Larger = 3,
		Huge = 4
	}

	/// <summary>
	/// Values 0 to 4 index _spacingSteps, and they are saved with a plain int cast.
	/// </summary>
	public enum Spacing : int
	{
		Closest,
		Close,
		Medium,
		Far,
		Hidden
	}

	/// <summary>
	/// Assigned in the static constructor, first to defaults and then to the instance parsed from
	/// the stored string.
	/// </summary>
	public static Settings3D Instance;

	// Vertical Amplification
	public float YScale = 1f;

	// Overlay
	public Size OverlaySizeSplit = Size.Medium;
	/// <summary>
	/// Which of the two overlay sizes is shown and edited depends on EfisMode.IsModeFullScreen when
	/// the menu opens.
	/// </summary>
	public Size OverlaySizeFull = Size.Large;

	// Rendering
	public Speed RenderSpeed = Speed.Medium;

	// Show Roads
	public bool ShowRoads = true;
	/// <summary>
	/// Defaults to false, so only the SRv flag token is written when it is true.
	/// </summary>
	public bool ShowRealviews;

	// Show Traffic
	public bool ShowTraffic = true;
	public Size TrafficSize = Size.Medium;
	public Amount TrafficThrob = Amount.Medium;

	// Show Flight Plan
	public bool ShowRoute = true;
	public Width RouteWidthCruise = Width.Narrow;
	public Width RouteLineThickness = Width.Medium;
	public Spacing RouteBoxSpacing = Spacing.Medium;
	public bool ShowRouteRails = true;
	public DropLinesMode ShowRouteDropLines = DropLinesMode.Lines;

	// Startup
	public bool DefaultToFullscreen;

	/// <summary>
	/// The three fields below keep menu state between callbacks, because every handler closes the
	/// current menu and opens a new one.
	/// </summary>
	public static class UI
	{
		/// <summary>
		/// When true, the top menu is shown with EfisMode's context-menu opener instead of no
		/// parent.
		/// </summary>
		static bool s_goBackToToggleMenu;
		/// <summary>
		/// Remembered so the parameterless _ConfigureSettings can reopen the top menu at the same
		/// place after a toggle.
		/// </summary>
		static Point s_topMenuLocation;
		/// <summary>
		/// Shared by the overlay-size and vertical-amplification menus so that picking a value
		/// reopens that menu where it was.
		/// </summary>
		static Point _lastMenuLoc;

		/// <summary>
		/// Matches the menu-item callback signature. It ignores coord and tag and always asks for
		/// the return to the toggle menu.
		/// </summary>
		public static void ConfigureSettings(Coordinate coord, Point mouseLoc, object tag)
			=> ConfigureSettings(mouseLoc, goBackToToggleMenu: true);

		public static void ConfigureSettings(Point mouseLoc, bool goBackToToggleMenu)
		{
			s_goBackToToggleMenu = goBackToToggleMenu;

			_ConfigureSettings(mouseLoc);
		}

		/// <summary>
		/// Each label includes the current value, so the menu is rebuilt from Instance after every
		/// change instead of being updated in place.
		/// </summary>
		static void _ConfigureSettings(Point mouseLoc)
		{
			s_topMenuLocation = mouseLoc;

			var ss = Instance;

			var menu = new PopupMenu("Synthetic Vision Settings", Coordinate.Null, mouseLoc, null);

			var size = EfisMode.IsModeFullScreen ? ss.OverlaySizeFull : ss.OverlaySizeSplit;
			menu.AddItem("Overlay Size (" + size.ToString() + ")", null, EditOverlaySize);

			menu.AddItem("Vertical Amplification (" + ss.YScale.ToString() + "X)", null, EditVerticalAmp);

			menu.AddItem("Rendering Speed (" + ss.RenderSpeed.ToString() + ")", null, EditRenderSpeed);

			AddLayerOption(menu, "Show Realviews", ss.ShowRealviews, _ToggleRealview, null);
			AddLayerOption(menu, "Show Roads", ss.ShowRoads, _ToggleRoads, null);

			AddLayerOption(menu, "Show Traffic", Instance.ShowTraffic, _ToggleTraffic, EditTraffic);

			// The obstruction-filter item comes from the main menu controller, which receives this
			// menu's opener and location.
			lorriRo.Application.MainMenuController.AddFilterObstructionsOption(menu, _ConfigureSettings, mouseLoc);

			AddLayerOption(menu, "Show Flight Plan", Instance.ShowRoute, _ToggleFlightPlan, EditFlightPlan);

			AddLayerOption(menu, "Default To Fullscreen Mode", ss.DefaultToFullscreen, _ToggleFullscreenDefault, null);

			var gyro = lorriRo.SerialDevices.GyroController.Instance;
			// AHRS items are offered only while the gyro is attached.
			if (gyro.IsAttached == true)
			{
				// If neither adjustment is set, only recalibration is offered. Otherwise a submenu
				// offers recalibration and clearing.
				if (CurrentState.Settings.PitchAdjustment==00 &&
                    CurrentState.Settings.RollAdjustment==00)
				{
					menu.AddItem("Recalibrate AHRS to Level", null, lorriRo.Application.MainMenuController.RecalibrateAHRS);
				}
				else
				{
					menu.AddItem("AHRS Calibration Options", null, _AhrsCalibrationOptions);
				}
			}

			// Submenus in this class pass their parent's opener to Show, and this branch passes
			// EfisMode's context menu in the same way.
			if (s_goBackToToggleMenu)
				menu.Show(EfisMode.Instance.ShowContextMenu);
			else
				menu.Show();
		}

		/// <summary>
		/// A parameterless overload, so it can be passed to Show and used by handlers to reopen the
		/// top menu at s_topMenuLocation.
		/// </summary>
		static void _ConfigureSettings()
		{ _ConfigureSettings(s_topMenuLocation); }

		static void _ToggleFlightPlan(Coordinate coord, Point mouseLoc, object tag)
		{
			Instance.ShowRoute = !Instance.ShowRoute;
			// Sets the camera updater's force-next-update flag, and then rebuilds content and
			// saves.
			CameraUpdater.Instance.ForceNextUpdate = true;

			_OnSettingsChanged(requiresFullRebuild: false);
			_ConfigureSettings();
		}

		/// <summary>
		/// Ignores the button's mouseLoc and opens at the platform's current pointer position.
		/// </summary>
		internal static void EditFlightPlan(iControl ctrl, Point mouseLoc)
		{
			_EditFlightPlan(Platform.Instance.MousePosition);
		}

		static void _EditFlightPlan(Point mouseLoc)
		{
			// _locOptionsMenu is shared with the traffic menu; every flight-plan setter reopens
			// this menu at whatever location was stored last.
			_locOptionsMenu = mouseLoc;

			var ds = Instance;

			var menu = new PopupMenu("3D Flight Plan Options", Coordinate.Null, mouseLoc, null);

			// Rails
			menu.AddItem("Show Rails in Tracking Mode", menu.CheckImage(ds.ShowRouteRails), _ToggleRouteRails);

			// Drop Lines
			var mode = ds.ShowRouteDropLines;
			// When drop lines are off, the item shows the Shadows text unchecked. Otherwise it
			// shows the current mode checked. For example, None gives "Show Drop Lines/Shadows"
			// unchecked, and Lines gives "Show Drop Lines" checked.
			if (mode == DropLinesMode.None)
				mode = DropLinesMode.Shadows;
			var txt = GetDropLineModeDesc(mode);
			menu.AddItem(txt, menu.CheckImage(Instance.ShowRouteDropLines != DropLinesMode.None), _ToggleFlightPlanDropShadows);

			// Width
			menu.AddItem("Rail Spacing: " + GetWidth(ds.RouteWidthCruise).ToStringNM(2, true), null, _SelectRouteWidth);

			// Thickness
			menu.AddItem("Rail Thickness: " + ds.RouteLineThickness.ToString(), null, _SelectRouteLineThickness);

			// Box Spacing
			menu.AddItem("Box Spacing: " + GetSpacingDesc(ds.RouteBoxSpacing), null, _SelectRouteBoxSpacing);

			menu.Show(_ConfigureSettings);
		}

		static void _ToggleRouteRails(Coordinate coord, Point mouseLoc, object tag)
		{
			Instance.ShowRouteRails = !Instance.ShowRouteRails;
			_OnSettingsChanged(requiresFullRebuild: false);
			_EditFlightPlan(_locOptionsMenu);
		}

		static void _SelectRouteBoxSpacing(Coordinate coord, Point mouseLoc, object tag)
		{
			var menu = new PopupMenu("Select Route Width", coord, mouseLoc, null);

			_AddRouteBoxSpacings(menu,
				Spacing.Closest,
				Spacing.Close,
				Spacing.Medium,
				Spacing.Far,
				Spacing.Hidden);

			menu.Show(_EditFlightPlan);
		}

		/// <summary>
		/// Adds one radio item per spacing and highlights the item that matches the stored value.
		/// </summary>
		static void _AddRouteBoxSpacings(PopupMenu menu, params Spacing[] spacings)
		{
			foreach (var spacing in spacings)
			{
				var current = Instance.RouteBoxSpacing == spacing;
				var txt = GetSpacingDesc(spacing);

				menu.AddItem<Spacing>(txt,
					menu.RadioImage(current),
					spacing,
					_SetRouteBoxSpacing);
				if (current) menu.HighlightLastItem();
			}
		}

		/// <summary>
		/// Like the other flight-plan setters, it saves and then reopens the flight plan menu at
		/// _locOptionsMenu.
		/// </summary>
		static void _SetRouteBoxSpacing(Coordinate coord, Point mouseLoc, Spacing spacing)
		{
			Instance.RouteBoxSpacing = spacing;
			_OnSettingsChanged(requiresFullRebuild: false);
			_EditFlightPlan(_locOptionsMenu);
		}

		static void _SelectRouteWidth(Coordinate coord, Point mouseLoc, object tag)
		{
			var menu = new PopupMenu("Select Route Width", coord, mouseLoc, null);

			_AddRouteWidths(menu,
				Instance.RouteWidthCruise, isRailSpacing: true,
				_SetRouteWidth,
				Width.Narrowest,
				Width.Narrower,
				Width.Narrow,
				Width.Medium,
				Width.Wide,
				Width.Wider,
				Width.Widest);

			menu.Show(_EditFlightPlan);
		}

		static void _SelectRouteLineThickness(Coordinate coord, Point mouseLoc, object tag)
		{
			var menu = new PopupMenu("Set Route Line Thickness", coord, mouseLoc, null);

			_AddRouteWidths(menu,
				Instance.RouteLineThickness, isRailSpacing: false,
				_SetRouteLineThickness,
				Width.Narrowest,
				Width.Narrower,
				Width.Narrow,
				Width.Medium,
				Width.Wide,
				Width.Wider,
				Width.Widest);

			menu.Show(_EditFlightPlan);
		}

		/// <summary>
		/// Shared by the rail-spacing and line-thickness pickers. For rail spacing each label adds
		/// the distance; for example, Narrow becomes "Narrow (" plus the formatted 1215 ft Distance
		/// plus ")".
		/// </summary>
		static void _AddRouteWidths(PopupMenu menu, Width currentWidth, bool isRailSpacing, Action<Coordinate, Point, Width> callback, params Width[] widths)
		{
			foreach (var width in widths)
			{
				var current = currentWidth == width;
				var txt = width.ToString() + (isRailSpacing ? " (" + GetWidth(width).ToStringNM(2, true) + ")" : "");

				menu.AddItem<Width>(txt,
					menu.RadioImage(current),
					width,
					callback);
				if (current) menu.HighlightLastItem();
			}
		}

		static void _SetRouteWidth(Coordinate coord, Point mouseLoc, Width width)
		{
			Instance.RouteWidthCruise = width;
			_OnSettingsChanged(requiresFullRebuild: false);
			_EditFlightPlan(_locOptionsMenu);
		}

		static void _SetRouteLineThickness(Coordinate coord, Point mouseLoc, Width width)
		{
			Instance.RouteLineThickness = width;
			_OnSettingsChanged(requiresFullRebuild: false);
			_EditFlightPlan(_locOptionsMenu);
		}

		static void _ToggleFlightPlanDropShadows(Coordinate coord, Point mouseLoc, object tag)
		{
			var menu = new PopupMenu("Select Drop Line/Shadow Mode", coord, mouseLoc, null);

			_AddDropLinesOptions(menu,
				DropLinesMode.None,
				DropLinesMode.Lines,
				DropLinesMode.Shadows);

			menu.Show(_EditFlightPlan);
		}

		static void _AddDropLinesOptions(PopupMenu menu, params DropLinesMode[] modes)
		{
			foreach (var mode in modes)
			{
				var txt = GetDropLineModeDesc(mode);
				var current = mode == Instance.ShowRouteDropLines;

				menu.AddItem<DropLinesMode>(txt,
					menu.RadioImage(current),
					mode,
					_SetFlightPlanDropShadows);
				if (current) menu.HighlightLastItem();
			}
		}

		static void _SetFlightPlanDropShadows(Coordinate coord, Point mouseLoc, DropLinesMode mode)
		{
			Instance.ShowRouteDropLines = mode;
			_OnSettingsChanged(requiresFullRebuild: false);
			_EditFlightPlan(_locOptionsMenu);
		}

		static void _AhrsCalibrationOptions(Coordinate coord, Point mouseLoc, object tag)
		{
			var menu = new PopupMenu("AHRS Calibration Options", Coordinate.Null, mouseLoc, null);
			menu.AddItem("Recalibrate to Level", null, lorriRo.Application.MainMenuController.RecalibrateAHRS);
			menu.AddItem("Clear Calibration", null, lorriRo.Application.MainMenuController.ClearCalibAHRS);

			menu.Show();
		}

		/// <summary>
		/// Adds a checked item whose click runs callback. If editCallback is given, a 90-wide "Opt"
		/// button on the same row runs it instead, which keeps toggling and editing apart.
		/// </summary>
		internal static void AddLayerOption(PopupMenu menu, string text, bool isOn, PopupMenu.MenuItemSelectedDelegate callback, Action<iControl, Point> editCallback)
		{
			menu.AddItem(text, menu.CheckImage(isOn), callback);
			if (editCallback != null)
			{
				var optBtn = new iButton("Opt", new Rectangle(0, 0, 90, menu.RowHeight));
				optBtn.Click += editCallback;
				menu.AddControlToLastItem(optBtn);
			}
		}

		/// <summary>
		/// Opens at the platform pointer position and not at mouseLoc.
		/// </summary>
		public static void EditRenderSpeed(Coordinate coord, Point mouseLoc, object tag)
		{
			var menu = new PopupMenu("Set Render Speed", Coordinate.Null, Platform.Instance.MousePosition, null);
			_AddSpeedOptions(menu, Instance.RenderSpeed, _SetRenderSpeed);
			menu.Show(_ConfigureSettings);
		}

		/// <summary>
		/// Offers all six speeds as radio items, each carrying its enum value to the callback.
		/// </summary>
		static void _AddSpeedOptions(PopupMenu menu, Speed current, Action<Coordinate, Point, Speed> callback)
		{
			foreach (var speed in new Speed[] {
				Speed.Slowest,
				Speed.Slow,
				Speed.Medium,
				Speed.Fast,
				Speed.Faster,
				Speed.Fastest,
			})
			{
				menu.AddItem<Speed>(speed.ToString(), menu.RadioImage(speed == current), speed, callback);
			}
		}

		static void _SetRenderSpeed(Coordinate coord, Point mouseLoc, Speed speed)
		{
			Instance.RenderSpeed = speed;
			_OnSettingsChanged(requiresFullRebuild: false);
			_ConfigureSettings();
		}

		public static void EditOverlaySize(Coordinate coord, Point mouseLoc, object tag)
		{
			// Stored so that _SetOverlaySize can reopen this menu at the same spot after each
			// pick.
			_lastMenuLoc = mouseLoc;
			var current = EfisMode.IsModeFullScreen ? Instance.OverlaySizeFull : Instance.OverlaySizeSplit;

			var menu = new PopupMenu("Select Overlay Size", Coordinate.Null, mouseLoc, null);
			// Passing Huge as maxSize lets all five sizes through the filter.
			_AddSizeOptions(menu, current, _SetOverlaySize, Size.Huge);
			menu.Show(_ConfigureSettings);
		}

		/// <summary>
		/// Changes only the size for the current screen mode and asks for a full rebuild.
		/// </summary>
		static void _SetOverlaySize(Coordinate coord, Point mouseLoc, Size size)
		{
			if (EfisMode.IsModeFullScreen)
				Instance.OverlaySizeFull = size;
			else
				Instance.OverlaySizeSplit = size;

			_OnSettingsChanged(requiresFullRebuild: true);
			EditOverlaySize(Coordinate.Null, _lastMenuLoc, null);
		}

		/// <summary>
		/// The radio marks compare Terrain3D.YScale exactly with each literal, so a value other
		/// than 1, 1.4, 2 or 3 leaves no item marked.
		/// </summary>
		public static void EditVerticalAmp(Coordinate coord, Point mouseLoc, object tag)
		{
			_lastMenuLoc = mouseLoc;

			var menu = new PopupMenu("Select Vertical Amplification", Coordinate.Null, mouseLoc, null);

			menu.AddItem<float>("Normal (1x)",
				menu.RadioImage(Terrain3D.YScale == 1f),
				1f, _SetVerticalAmp);

			menu.AddItem<float>("Slight (1.4x)",
				menu.RadioImage(Terrain3D.YScale == 1.4f),
				1.4f, _SetVerticalAmp);

			menu.AddItem<float>("Moderate (2x)",
				menu.RadioImage(Terrain3D.YScale == 2f),
				2f, _SetVerticalAmp);

			menu.AddItem<float>("Maximum (3x)",
				menu.RadioImage(Terrain3D.YScale == 3f),
				3f, _SetVerticalAmp);

			menu.Show(_ConfigureSettings);
		}

		/// <summary>
		/// A full rebuild follows, and the menu reopens at _lastMenuLoc.
		/// </summary>
		static void _SetVerticalAmp(Coordinate coord, Point mouseLoc, float amp)
		{
			Instance.YScale = amp;
			_OnSettingsChanged(requiresFullRebuild: true);
			EditVerticalAmp(Coordinate.Null, _lastMenuLoc, null);
		}

		/// <summary>
		/// Rebuilds only when both the 3D context and the renderer exist. Overlay size and vertical
		/// amplification ask for the fuller Context3D rebuild, and other settings use Renderer3D's.
		/// Resetting LastPitch and saving happen on every call.
		/// </summary>
		static void _OnSettingsChanged(bool requiresFullRebuild)
		{
			if (Context3D.Instance != null && Renderer3D.Instance != null)
			{
				if (requiresFullRebuild)
					Context3D.Instance.ReBuildContent();
				else
					Renderer3D.Instance.RebuildContent();
			}

			EfisMode.Overlay.LastPitch = -999f;

			// Save writes the settings store only when the serialized string has changed.
			Instance.Save();
		}

		/// <summary>
		/// After saving and reopening the menu, the current display is switched if its full-screen
		/// state differs from the new default.
		/// </summary>
		static void _ToggleFullscreenDefault(Coordinate coord, Point mouseLoc, object tag)
		{
			Instance.DefaultToFullscreen = !Instance.DefaultToFullscreen;
			_OnSettingsChanged(requiresFullRebuild: false);
			_ConfigureSettings();

			if (EfisMode.Instance != null && EfisMode.Instance.IsFullScreen != Instance.DefaultToFullscreen)
				EfisMode.Instance.ToggleFullscreen();
		}

		static void _ToggleRoads(Coordinate coord, Point mouseLoc, object tag)
		{
			Instance.ShowRoads = !Instance.ShowRoads;
			_OnSettingsChanged(requiresFullRebuild: false);
			_ConfigureSettings();
		}

		static void _ToggleRealview(Coordinate coord, Point mouseLoc, object tag)
		{
			Instance.ShowRealviews = !Instance.ShowRealviews;
			_OnSettingsChanged(requiresFullRebuild: false);
			_ConfigureSettings();
		}

		static void _ToggleTraffic(Coordinate coord, Point mouseLoc, object tag)
		{
			Instance.ShowTraffic = !Instance.ShowTraffic;
			_OnSettingsChanged(requiresFullRebuild: false);
			_ConfigureSettings();
		}

		internal static void EditTraffic(iControl ctrl, Point mouseLoc)
		{
			_EditTraffic(Platform.Instance.MousePosition);
		}

		/// <summary>
		/// Shared by the traffic and flight-plan option menus; each stores the location when it
		/// opens.
		/// </summary>
		static Point _locOptionsMenu;

		static void _EditTraffic(Point mouseLoc)
		{
			_locOptionsMenu = mouseLoc;

			var ts = Instance;

			var menu = new PopupMenu("3D Traffic Options", Coordinate.Null, mouseLoc, null);
			menu.AddItem("Traffic Size (" + ts.TrafficSize.ToString() + ")", null, _EditTraffic_Size);
			menu.AddItem("Traffic Throb (" + ts.TrafficThrob.ToString() + ")", null, _EditTraffic_Throb);

			menu.Show(_ConfigureSettings);
		}

		static void _EditTraffic()
		{ _EditTraffic(_locOptionsMenu); }

		static void _EditTraffic_Size(Coordinate coord, Point mouseLoc, object tag)
		{
			var menu = new PopupMenu("Select Traffic Size", Coordinate.Null, Platform.Instance.MousePosition, null);
			_AddSizeOptions(menu, Instance.TrafficSize, _SetTrafficSize, Size.Huge);
			menu.Show(_EditTraffic);
		}

		static void _SetTrafficSize(Coordinate coord, Point mouseLoc, Size size)
		{
			Instance.TrafficSize = size;
			_OnSettingsChanged(requiresFullRebuild: false);
			_EditTraffic();
		}

		/// <summary>
		/// Adds a radio item for each size up to maxSize in enum order; the callers here all pass
		/// Huge.
		/// </summary>
		static void _AddSizeOptions(PopupMenu menu, Size currentSize, Action<Coordinate, Point, Size> callback, Size maxSize)
		{
			foreach (var size in new Size[] {
				Size.Small,
				Size.Medium,
				Size.Large,
				Size.Larger,
				Size.Huge,
			})
			{
				if (size <= maxSize)
					menu.AddItem<Size>(size.ToString(), menu.RadioImage(size == currentSize), size, callback);
			}
		}

		static void _EditTraffic_Throb(Coordinate coord, Point mouseLoc, object tag)
		{
			var menu = new PopupMenu("Select Traffic Throb", Coordinate.Null, Platform.Instance.MousePosition, null);
			_AddAmountOptions(menu, Instance.TrafficThrob, _SetTrafficThrob);
			menu.Show(_EditTraffic);
		}

		static void _SetTrafficThrob(Coordinate coord, Point mouseLoc, Amount amt)
		{
			Instance.TrafficThrob = amt;
			_OnSettingsChanged(requiresFullRebuild: false);
			_EditTraffic();
		}

		static void _AddAmountOptions(PopupMenu menu, Amount current, Action<Coordinate, Point, Amount> callback)
		{
			foreach (var amt in new Amount[] {
				Amount.None,
				Amount.Less,
				Amount.Medium,
				Amount.More,
				Amount.Most,
			})
			{
				menu.AddItem<Amount>(amt.ToString(), menu.RadioImage(amt == current), amt, callback);
			}
		}
	}

	/// <summary>
	/// Flag tokens ignore val, and their presence alone sets the non-default state. Numeric tokens
	/// parse an int and cast it to the enum; for example, "OSS=2" sets OverlaySizeSplit to Large. A
	/// parse exception goes up to _ParseSetting's catch.
	/// </summary>
	private void __ParseSetting(Token key, string val)
	{
		switch (key)
		{
			case Token.YS: YScale = float.Parse(val); break;
			case Token.OSS: OverlaySizeSplit = (Size)(byte)int.Parse(val); break;
			case Token.OSF: OverlaySizeFull = (Size)(byte)int.Parse(val); break;
			case Token.RS: RenderSpeed = (Speed)(byte)int.Parse(val); break;
			case Token.HRd: ShowRoads = false; break;
			case Token.SRv: ShowRealviews = true; break;
			case Token.HFp: ShowRoute = false; break;
			case Token.RWC: RouteWidthCruise = (Width)(byte)int.Parse(val); break;
			case Token.RLT: RouteLineThickness = (Width)(byte)int.Parse(val); break;
			case Token.RBS: RouteBoxSpacing = (Spacing)int.Parse(val); break;
			case Token.HRR: ShowRouteRails = false; break;
			case Token.HFpDL: ShowRouteDropLines = (DropLinesMode)(byte)int.Parse(val); break;
			case Token.HTr: ShowTraffic = false; break;
			case Token.TrSz: TrafficSize = (Size)(byte)int.Parse(val); break;
			case Token.TrT: TrafficThrob = (Amount)(byte)int.Parse(val); break;
			case Token.DFs: DefaultToFullscreen = true; break;
		}
	}

	/// <summary>
	/// Member names are the keys in the saved string, so renaming one breaks reading of existing
	/// strings. _None (0) means no key, and ZZZ must stay last because its value sizes TokenNames.
	/// </summary>
	public enum Token
	{
		_None,
		YS,     // Vertical Stretch
		OSS,    // Overlay Size Split-screen
		OSF,    // Overlay Size Full-screen
		RS,     // Render Speed
		HRd,    // Hide Roads
		SRv,    // Show Realview

		HFp,    // Hide FlightPlan
		HFpDL,  // FlightPlan Show Drop Lines

        HTr,    // Hide Traffic
        TrSz,   // Traffic Size
        TrT,    // Traffic Throb

        DFs,    // Default To Fullscreen

		RWC,    // Flight Plan Route Width Cruise
		RLT,    // Flight Plan Route Line Thickness
		RBS,    // Flight Plan Route Box Spacing
		HRR,    // Hide Rails

        ZZZ		// "Token Max"
    }

    /// <summary>
    /// Each value is compared with the matching value in ds and left out when equal. Casting enums
    /// to int makes both boxed ints compare by value and writes digits that int.Parse reads back.
    /// For example, YScale 2 with ShowRoads false and all else default gives "YS=2;HRd".
    /// </summary>
    public void _SaveToString(StringBuilder sb, Settings3D ds)
	{
		_AppendToken(Token.YS, YScale, ds.YScale);
		_AppendToken(Token.RWC, (int)RouteWidthCruise, (int)ds.RouteWidthCruise);
		_AppendToken(Token.RLT, (int)RouteLineThickness, (int)ds.RouteLineThickness);
		_AppendToken(Token.RBS, (int)RouteBoxSpacing, (int)ds.RouteBoxSpacing);
		_AppendToken(Token.OSS, (int)OverlaySizeSplit, (int)ds.OverlaySizeSplit);
		_AppendToken(Token.OSF, (int)OverlaySizeFull, (int)ds.OverlaySizeFull);
		_AppendToken(Token.RS, (int)RenderSpeed, (int)ds.RenderSpeed);

		_AppendBoolToken(Token.HRd, !ShowRoads);
		_AppendBoolToken(Token.SRv, ShowRealviews);

		_AppendBoolToken(Token.HFp, !ShowRoute);
		_AppendBoolToken(Token.HRR, !ShowRouteRails);
		_AppendToken(Token.HFpDL, (int)ShowRouteDropLines, (int)ds.ShowRouteDropLines);

		_AppendBoolToken(Token.HTr, !ShowTraffic);
		_AppendToken(Token.TrSz, (int)TrafficSize, (int)ds.TrafficSize);
		_AppendToken(Token.TrT, (int)TrafficThrob, (int)ds.TrafficThrob);

		_AppendBoolToken(Token.DFs, DefaultToFullscreen);
	}

	/// <summary>
	/// Filled by the static constructor with each token's name, indexed by its value from _None up
	/// to the member before ZZZ.
	/// </summary>
	static string[] TokenNames;
	/// <summary>
	/// A static field initializer, so it runs before the static constructor body and is ready when
	/// LoadFromString and SaveToString need the baseline.
	/// </summary>
	static Settings3D s_Defaults = new Settings3D();

	static Settings3D()
	{
		Instance = new Settings3D();

		// ZZZ's value counts the members before it, so the array gets one slot per real token plus
		// _None.
		int tokenCount = (int)Token.ZZZ;
		TokenNames = new string[tokenCount];
		for (int i = 0; i < tokenCount; i++)
		{
			var token = (Token)i;
			TokenNames[i] = token.ToString();
		}

		Instance = LoadFromString(CurrentState.Settings.View3DSettings);
	}

	/// <summary>
	/// Writes and saves the settings store only when the new string differs from the stored one.
	/// </summary>
	public void Save()
	{
		var origVals = CurrentState.Settings.View3DSettings;
		var newVals = SaveToString();
		if (newVals != origVals)
		{
			CurrentState.Settings.View3DSettings = newVals;
			CurrentState.Settings.Save();
		}
	}

	/// <summary>
	/// Shared by every instance. SaveToString clears it before each use, and the append helpers
	/// check its Length to decide whether a ';' separator goes first.
	/// </summary>
	static StringBuilder _sb = new StringBuilder();

	public string SaveToString()
	{
		_sb.Length = 0;
		Settings3D defaults = s_Defaults;
		_SaveToString(_sb, defaults);

		return _sb.ToString();
	}

	/// <summary>
	/// A null value or one equal to the default writes nothing. Otherwise it writes "key=value",
	/// preceded by ';' if the builder already holds text.
	/// </summary>
	private void _AppendToken(Token key, object val, object dfltVal)
	{
		if (val != null && !val.Equals(dfltVal))
		{
			if (_sb.Length > 0)
				_sb.Append(";");
			_sb.Append(key.ToString());
			_sb.Append("=");
			_sb.Append(val.ToString());
		}
	}

	/// <summary>
	/// Writes the bare key only when val is true, and flags never carry "=value".
	/// </summary>
	private void _AppendBoolToken(Token key, bool val)
	{
		if (val == true)
		{
			if (_sb.Length > 0)
				_sb.Append(";");
			_sb.Append(key.ToString());
		}
	}

	/// <summary>
	/// Starts from defaults and applies each piece in order, so a repeated key takes its last
	/// value. Empty pieces from an empty string or a trailing ';' are skipped.
	/// </summary>
	public static Settings3D LoadFromString(string val)
	{
		var ds = new Settings3D();

		var parms = val.Split(';');
		foreach (var token in parms)
			ds._ParseSetting(token);

		return ds;
	}

	private void _ParseSetting(string token)
	{
		if (string.IsNullOrEmpty(token) == true)
			return;

		Token key = Token._None;
		try
		{
			var val = string.Empty;

			// The '=' must be neither first nor last. "RWC=4" gives iEq 3, key "RWC" and val "4".
			// A bare "HRd" has iEq -1, so the whole token is parsed as the key and val stays
			// empty.
			var iEq = token.IndexOf('=');
			if (iEq > 0 && iEq < token.Length - 1)
			{
				key = Utilities.Enums.Parse<Token>(token.Substring(0, iEq));
				val = token.Substring(iEq + 1);
			}
			else
				key = Utilities.Enums.Parse<Token>(token);

			// A key parsed as _None is ignored.
			if (key != Token._None)
				__ParseSetting(key, val);
		}
		catch (Exception ex)
		{
			Log.Warn("Settings3D.ParseToken() - failed: {0}, {1}, {2}", key, token, ex);
		}
	}

	public static string GetDropLineModeDesc(DropLinesMode mode)
	{
		switch (mode)
		{
			case DropLinesMode.Lines: return "Show Drop Lines";
			case DropLinesMode.Shadows: return "Show Drop Lines/Shadows";
			default: return "Hide Drop Lines/Shadows";
		}
	}

	/// <summary>
	/// The right shift needs an integral Feet and halves it without rounding, so a Feet value of
	/// 607 would give 303.
	/// </summary>
	public static float GetHalfWidthFt(Width width)
	{ return (_widths[(int)width].Feet >> 1); }

	/// <summary>
	/// One entry per Width member in declaration order, read by casting the enum to int.
	/// </summary>
	static Distance[] _widths = new Distance[] {
		Distance.FromFeet(607),     // Narrowest;
		Distance.FromFeet(868),     // Narrower;
		Distance.FromFeet(1215),    // Narrow;
		Distance.FromFeet(1519),    // Medium;
		Distance.FromFeet(2025),    // Wide;
		Distance.FromFeet(3038),    // Wider;
		Distance.FromFeet(6076), };     // Widest;

	public static Distance GetWidth(Width width)
	{ return _widths[(int)width]; }

	/// <summary>
	/// Any value not listed falls through to the Medium description.
	/// </summary>
	public static string GetSpacingDesc(Spacing spacing)
	{
		switch (spacing)
		{
			case Spacing.Hidden: return "HIDDEN";
			case Spacing.Far: return "Far (5 nm)";
			case Spacing.Close: return "Close (1 nm)";
			case Spacing.Closest: return "Closest (0.5 nm)";
			default:
			case Spacing.Medium: return "Medium (2.5 nm)";
		}
	}

	/// <summary>
	/// Indexed by Spacing value: Closest gives 10, Close 5, Medium 2, Far 1 and Hidden 0.
	/// </summary>
	static int[] _spacingSteps = new int[] { 10, 5, 2, 1, 0 };

	public static int GetSpacingSteps(Spacing spacing)
		=> _spacingSteps[(int)spacing];
}
