/*
 * Draws a GPS status icon into the instrument's image. The icon is picked from the demo state,
 * ADS-B position use, fix state, signal bars and WAAS lock. Icon bitmaps are loaded once per size
 * into static dictionaries shared by every instance, and night icons are made by darkening the day
 * bitmaps. Render compares a snapshot of its inputs with the values from the last draw and blits
 * only when one of them changed. Clicking outside instrument-config mode hides context options and
 * opens the satellites form.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using lorriRo.Adsb.Messages;

namespace lorriRo.MapControls
{ 
	/// <summary>
	/// The always-on signal strength gps status instrument
	/// </summary>
	public class FixQualityInstrument : InstrumentControl
	{
		
		/// <summary>
		/// Small-size day icons keyed by icon kind; static, so every instance of this size reuses
		/// one loaded set.
		/// </summary>
		private static Dictionary<QualityIcons, Bitmaps.Bitbank> s_iconBitmaps = new Dictionary<QualityIcons, Bitmaps.Bitbank>();
		private static Dictionary<QualityIcons, Bitmaps.Bitbank> s_iconBitmapsNight = new Dictionary<QualityIcons, Bitmaps.Bitbank>();
		
		public enum QualityIcons
		{
			NoBars = 0,
			OneBar,
			TwoBars,
			ThreeBars,
			FourBars,
			TwoBarsWaas,
			ThreeBarsWaas,
			FourBarsWaas,
			Demo,
			ADSB,
			ADSBWAAS
		}

		/// <summary>
		/// Any Info.Size above zero counts as large, which makes _AddIcon load the "_L.png" files.
		/// </summary>
		private bool _IsLarge
		{
			get
			{
				return (Info.Size > 0);
			}
		}

		/// <summary>
		/// Bound by _LoadIcons to the static day and night dictionaries that match the current
		/// Info.Size.
		/// </summary>
		Dictionary<FixQualityInstrument.QualityIcons, Bitmaps.Bitbank> _iconBitmaps;
		Dictionary<FixQualityInstrument.QualityIcons, Bitmaps.Bitbank> _iconBitmapsNight;
		
		/// <summary>
		/// Large-size sets, chosen when Info.Size is nonzero.
		/// </summary>
		private static Dictionary<QualityIcons, Bitmaps.Bitbank> s_iconBitmapsLarge = new Dictionary<QualityIcons, Bitmaps.Bitbank>();
		private static Dictionary<QualityIcons, Bitmaps.Bitbank> s_iconBitmapsNightLarge = new Dictionary<QualityIcons, Bitmaps.Bitbank>();
		/// <summary>
		/// The fields from here down hold the inputs as they were at the last draw, so Render can
		/// tell whether a redraw is needed.
		/// </summary>
		private int _lastSize;
		private bool _wasNightMode = false;
		private double? _lastHorizontalAccuracy;
		private bool _lastFix;
		private int _lastFixQuality;
		/// <summary>
		/// Starts false, which forces the first Render call to draw.
		/// </summary>
		public bool _rendered;

		private bool _wasSelected;
		private bool _wasDemoSuspended;

		private void _LoadIcons()
		{
			bool isNightMode = CurrentState.IsNightMode;

			_iconBitmaps = (Info.Size == 0 ? s_iconBitmaps : s_iconBitmapsLarge);
			_iconBitmapsNight = (Info.Size == 0 ? s_iconBitmapsNight : s_iconBitmapsNightLarge);

			// Loading runs only when the set for the current mode is empty. For example, after a
			// switch to night with the day icons already loaded, each _AddIcon call finds the day
			// bitmap and only builds its darkened copy.
			if ((isNightMode ? _iconBitmapsNight : _iconBitmaps).Count == 0)
			{
				string baseDir = Constants.ImagesDir + "FixQualityInstrument/";
				_AddIcon(baseDir, QualityIcons.NoBars, "fixQualityIcon0", isNightMode);
				_AddIcon(baseDir, QualityIcons.OneBar, "fixQualityIcon1", isNightMode);
				_AddIcon(baseDir, QualityIcons.TwoBars, "fixQualityIcon2", isNightMode);
				_AddIcon(baseDir, QualityIcons.ThreeBars, "fixQualityIcon3", isNightMode);
				_AddIcon(baseDir, QualityIcons.FourBars, "fixQualityIcon4", isNightMode);

				_AddIcon(baseDir, QualityIcons.TwoBarsWaas, "fixQualityIcon2_W", isNightMode);
				_AddIcon(baseDir, QualityIcons.ThreeBarsWaas, "fixQualityIcon3_W", isNightMode);
				_AddIcon(baseDir, QualityIcons.FourBarsWaas, "fixQualityIcon4_W", isNightMode);

				_AddIcon(baseDir, QualityIcons.ADSB, "fixQualityIconADSB", isNightMode);
				_AddIcon(baseDir, QualityIcons.ADSBWAAS, "fixQualityIconADSBWAAS", isNightMode);

				_AddIcon(baseDir, QualityIcons.Demo, "fixQualityIconDemo", isNightMode);
			}
		}

		private void _AddIcon(string baseDir, QualityIcons icon, string name, bool isNightMode)
		{
			// Picks the file suffix from the size, so small and large icons come from separate
			// files.
			string size = (_IsLarge ? "_L.png" : ".png");
			Bitmaps.Bitbank bb;

			//	The day bitmaps contained in _iconBitmaps are created regardless
			//	as we need that for night mode processessing the 'darken' is done
			//	on the day bitmaps
			//
			if (!_iconBitmaps.TryGetValue(icon, out bb))
			{
				// A missing day bitmap is loaded even in night mode, because the night bitmap is
				// derived from it.
				bb = ImageUtility.LoadBitbankFromFile(baseDir + name + size);
				_iconBitmaps.Add(icon, bb);
			}

			//	Create night bitmaps if we are in night mode, we weren't already existing and required
			//
			Bitmaps.Bitbank bbNight;
			if (isNightMode && !_iconBitmapsNight.TryGetValue(icon, out bbNight))
			{
				// The night bitmap gets the day bitmap's dimensions, and DarkenImage fills it from
				// the day pixels.
				bbNight = new Bitmaps.Bitbank("FixQualInstr", bb.Width, bb.Height);
				ImageUtility.DarkenImage(bb.pBits, bbNight.pBits, bb.Width, bb.Height, 3, 2);
				_iconBitmapsNight.Add(icon, bbNight);		
			}
		}

		public FixQualityInstrument()
		{
			Clickable = true;
		}

		public override void InitializeControl()
		{
			base.InitializeControl();
			_LoadIcons();
		}

		public override bool Render()
		{	
			bool rendered = false;

			// Any change in accuracy, fix, fix quality, night mode, selection, demo suspension or
			// size, or no draw yet, marks the control dirty.
			IsDirty = (!_rendered 
				|| CurrentState.Gps.HorizontalAccuracy != _lastHorizontalAccuracy 
				|| CurrentState.Gps.HasFix != _lastFix 
				|| CurrentState.Gps.FixQuality != _lastFixQuality
				|| CurrentState.IsNightMode != _wasNightMode
				|| IsSelected != _wasSelected
				|| DemoController.IsDemoSuspended != _wasDemoSuspended
				|| Info.Size != _lastSize);

			if (IsDirty)
			{
				// The snapshot below is taken before the icon is chosen; selection state is saved
				// only after the blit.
				_rendered = true;
				base.Render();

				///	Save these off so we know when to redraw
				///
				_wasNightMode = CurrentState.IsNightMode;
				_lastHorizontalAccuracy = CurrentState.Gps.HorizontalAccuracy;
				_lastFix = CurrentState.Gps.HasFix;
				_lastFixQuality = CurrentState.Gps.FixQuality;
				_wasDemoSuspended = DemoController.IsDemoSuspended;
				_lastSize = Info.Size;

				// Icons are chosen in order of precedence: an active, unsuspended demo wins, then
				// ADS-B position, then no fix or under one bar, then the bar count. For example, a
				// fix with 3 bars and WAAS lock gives ThreeBarsWaas, and 6 bars gives a FourBars
				// variant. One bar has no WAAS variant.
				int signalBars = CurrentState.Gps.SignalBars;
				QualityIcons iconToUse = QualityIcons.NoBars;

				//	When in demo mode, show the demo bars
				//
				if (DemoController.IsActive && !DemoController.IsDemoSuspended)
				{	
					iconToUse = QualityIcons.Demo;
				}
				else if (CurrentState.Gps.AdsbPositionActive)
				{
					iconToUse = CurrentState.Gps.HasWaasLock ? QualityIcons.ADSBWAAS : QualityIcons.ADSB;
				}
				else if ((!CurrentState.Gps.HasFix) || (signalBars < 1))
				{
					iconToUse = QualityIcons.NoBars;
				}
				else if (signalBars >= 4)
				{
					iconToUse = CurrentState.Gps.HasWaasLock ? QualityIcons.FourBarsWaas : QualityIcons.FourBars; 
				}
				else if (signalBars == 3)
				{
					iconToUse = CurrentState.Gps.HasWaasLock ? QualityIcons.ThreeBarsWaas : QualityIcons.ThreeBars;
				}
				else if (signalBars == 2)
				{
					iconToUse = CurrentState.Gps.HasWaasLock ? QualityIcons.TwoBarsWaas : QualityIcons.TwoBars;
				}
				else
				{
					iconToUse = QualityIcons.OneBar;
				}
				
				Bitmaps.Bitbank bbTo = GetTargetBitmap();
				Dictionary<QualityIcons, Bitmaps.Bitbank> icons = CurrentState.IsNightMode ? _iconBitmapsNight : _iconBitmaps;
				// The night set can be empty if night mode came on after initialization, so it is
				// built here on demand.
				if (icons.Count == 0)
				{
					_LoadIcons();
				}
				
				Bitmaps.Bitbank bb = icons[iconToUse];
				// Copies the icon into the target pixels at offset (2, 15), using each bitmap's
				// own pitch for its row stride.
				ImageUtility.Blit16Bit(bbTo.pBits, 2, 15, bbTo.Width, bbTo.Height, bbTo.Pitch, bb.pBits, bb.Width, bb.Height, bb.Pitch);
				rendered = true;
				IsDirty = false;
				_wasSelected = IsSelected;

				// The selection rectangle is drawn through GDI onto the same Bitmap after the raw
				// pixel copy.
				using (Graphics g = Graphics.FromImage(_targetReference))
				{
					AddSelectionRectangle(g);
				}
			}
			return rendered;
		}

		Bitmap _targetReference;
		Bitmaps.Bitbank _bbTarget;

		/// <summary>
		/// Pointer, size, stride and bit depth are cached and recomputed only when _finalImage
		/// hands out a different Bitmap object. The object casts make the check a plain reference
		/// comparison.
		/// </summary>
		private Bitmaps.Bitbank GetTargetBitmap()
		{
			if (_targetReference == null || (object)_targetReference != (object)_finalImage.Bitmap)
			{
				_targetReference = _finalImage.Bitmap;
				BitmapData bmpData = _targetReference.LockBits(new System.Drawing.Rectangle(0, 0, _targetReference.Width, _targetReference.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
				_bbTarget = default(Bitmaps.Bitbank);
				_bbTarget.pBits = bmpData.Scan0;
				_bbTarget.Width = bmpData.Width;
				_bbTarget.Height = bmpData.Height;
				_bbTarget.Pitch = bmpData.Stride;
				_bbTarget.BitsPerPixel = Bitmaps.PixelFormatBitSize;
				_targetReference.UnlockBits(bmpData);
			}
			return _bbTarget;
		}

		public override void GetInstrumentText(ref string text, ref string subText)
		{
			// Not used
		}

		public override string InstrumentName
		{
			get	{ return "FixQuality"; }
		}

		public override bool IsRelevant { get { return true; } }
		public override string LabelText { get { return "GPS Status"; } }
		public override bool CanChangeColor { get { return false; } }

		public override void OnClick(string reason, MapControl mapControl, int x, int y)
		{
			base.OnClick(reason, mapControl, x, y);

			// In instrument-config mode the click only reaches base.OnClick, and no satellites
			// form opens.
			if (!CurrentState.InstConfigMode)
			{
				UI.Instance.HideContextOptions();
				UI.Instance.ShowSatellitesForm(CurrentState.AppForm);
			}
		}
	}
}
