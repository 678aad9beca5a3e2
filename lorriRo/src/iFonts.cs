/*
 * Supplies Tahoma fonts at fixed point sizes and styles, and scales them by a factor that depends
 * on user and screen settings. GetFont maps a requested size and style onto one of the lazily
 * filled font properties, rounding sizes that have no font of their own to a nearby one. Setting
 * UserSizeFactor or ScreenSizeFactor recomputes the text, button and layout factors and empties
 * every scaled-font cache. GetSizedFont and GetButtonSizedFont then build scaled copies through
 * GetFont on demand and record them in forward and reverse tables. DisableFontScaling makes both
 * sized-font getters return their input unchanged for two seconds of application time. All state
 * is static and shared by every caller.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

using Android.Graphics;

namespace lorriRo
{
	public class iFonts
	{
		/// <summary>
		/// Application time until which the sized-font getters return their input unscaled;
		/// DisableFontScaling sets it and EnableFontScaling resets it.
		/// </summary>
		static Time s_DisableFontScalingExpiration;

		// This generates all fonts in all sizes/styles and puts them in the cache,
		// use it when debugging font sizing issues to immediately see issues with fonts that aren't in use.
		public static void GenerateAllFonts()
		{
			// GetFont limits sizes to 32, so iterations 33 to 40 only revisit the 32-point fonts;
			// underlined styles are not generated here, and italic at 6 to 8 yields the regular
			// font.
			for(int i=6; i<=40; i++)
			{
				GetFont(i, FontStyle.Regular);
				GetFont(i, FontStyle.Bold);
				GetFont(i, FontStyle.Italic);
			}
		}

		/// <summary>
		/// Setting either factor calls _SetSizeFactors with the other factor's current value, so
		/// the derived factors and the caches are always recomputed together.
		/// </summary>
		public static float UserSizeFactor
		{
			get { return s_UserSizeFactor; }
			set { _SetSizeFactors(value, s_ScreenSizeFactor); }
		}
		private static float s_UserSizeFactor = 1f;

		public static float ScreenSizeFactor
		{
			get { return s_ScreenSizeFactor; }
			set { _SetSizeFactors(s_UserSizeFactor, value); }
		}
		private static float s_ScreenSizeFactor = 1f;

		/// <summary>
		/// Both are derived in _SetSizeFactors from the product of the user and screen factors,
		/// each with its own limits.
		/// </summary>
		public static float FontSizeFactor = 1f; // updates when size control is used
		public static float ButtonFontSizeFactor = 1f; // updates when size control is used

		public static float LayoutFactor = 1f;

		/// <summary>
		/// Depends on the user factor alone; the screen factor never changes it or LayoutFactor.
		/// </summary>
		public static bool IsLayoutEnlarged = false;

		/// <summary>
		/// Stores both inputs and then derives the other factors. Example: user 1.5 and screen 1.5
		/// give a product of 2.25; FontSizeFactor is capped at 2 and ButtonFontSizeFactor at 1.6
		/// (1.25 in compact layout), and because 1.5 is at least 1.2 the layout is enlarged, with
		/// LayoutFactor 1.25.
		/// </summary>
		private static void _SetSizeFactors(float userSizeFactor, float screenSizeFactor)
		{
			s_UserSizeFactor = userSizeFactor;
			s_ScreenSizeFactor = screenSizeFactor;

			FontSizeFactor = s_UserSizeFactor * s_ScreenSizeFactor;
			ButtonFontSizeFactor = FontSizeFactor;

			if(FontSizeFactor > 2f)
				FontSizeFactor = 2f;

			// Button text is held between 1 and this ceiling, so a product of 0.8 still gives a
			// button factor of 1 while FontSizeFactor stays at 0.8.
			float factor = (Constants.IsCompactLayout ? 1.25f : 1.60f);
			if(ButtonFontSizeFactor > factor)
				ButtonFontSizeFactor = factor;
			else if(ButtonFontSizeFactor < 1f)
				ButtonFontSizeFactor = 1f;

			IsLayoutEnlarged = (userSizeFactor >= 1.2f);
			LayoutFactor = (IsLayoutEnlarged ? 1.25f : 1f);

			// Clearing the one-entry memo and all four tables makes every later sized-font request
			// rebuild its font at the new factor instead of returning one scaled at the old
			// factor.
			s_lastBaseFont = null;
			_scaledFontTable.Clear();
			_baseFontTable.Clear();
			_scaledButtonFontTable.Clear();
			_baseButtonFontTable.Clear();
		}

		/// <summary>
		/// Multiplies by LayoutFactor and rounds with Math.Round's default to-even rule: with
		/// LayoutFactor 1.25, 30 becomes 37.5 and rounds to 38, while 10 becomes 12.5 and rounds to
		/// 12.
		/// </summary>
		public static int AdjustLayout(int baseDimension)
		{
			return (int)Math.Round(baseDimension * LayoutFactor);
		}

		/// <summary>
		/// Opens a two-second window, measured in application time, during which GetSizedFont and
		/// GetButtonSizedFont return the font they are given.
		/// </summary>
		public static void DisableFontScaling()
		{
			s_DisableFontScalingExpiration = Time.ApplicationTime + Time.FromSeconds(2);
		}

		/// <summary>
		/// Moves the expiration back to Time.Zero, ending any pending window as long as application
		/// time is not below zero.
		/// </summary>
		public static void EnableFontScaling()
		{
			s_DisableFontScalingExpiration = Time.Zero;
		}

		/// <summary>
		/// Reverse lookup for fonts produced by GetSizedFont. Only the text table is searched, so a
		/// button-scaled or unscaled font logs an error and comes back as the font passed in.
		/// </summary>
		public static iFont GetBaseFont(iFont scaledFont)
		{
			iFont baseFont;
			if(!_baseFontTable.TryGetValue(scaledFont, out baseFont))
			{
				Log.Error("GetBaseFont() - failed to find match: {0}", scaledFont);
				baseFont = scaledFont;
			}
			return baseFont;
		}

		// liquid layout support
		public static iFont GetSizedFont(iFont baseFont)
		{
			// While a window is open the base font is returned as is, and neither the memo nor the
			// tables change.
			if(Time.ApplicationTime < s_DisableFontScalingExpiration)
				return baseFont;

			// Text fonts use FontSizeFactor, capped at 2, together with the text table pair.
			return _GetSizedFont(baseFont, FontSizeFactor, _scaledFontTable, _baseFontTable);
		}

		public static iFont GetButtonSizedFont(iFont baseFont)
		{
			if(Time.ApplicationTime < s_DisableFontScalingExpiration)
				return baseFont;

			// Button fonts use ButtonFontSizeFactor and their own table pair, so a button and a
			// label with the same base font can scale to different sizes.
			return _GetSizedFont(baseFont, ButtonFontSizeFactor, _scaledButtonFontTable, _baseButtonFontTable);
		}

		/// <summary>
		/// Shared by the text and button paths, each passing its own factor and table pair.
		/// Example: a 16-point bold base font at factor 1.25 asks GetFont for round(20) = 20 and
		/// gets Tahoma20Bold; at 1.6 it asks for round(25.6) = 26, which GetFont maps to
		/// Tahoma28Bold.
		/// </summary>
		private static iFont _GetSizedFont(iFont baseFont, float scaleFactor, Dictionary<iFont, iFont> scaledFontTable, Dictionary<iFont, iFont> baseFontTable)
		{
			// A factor of exactly 1 returns the base font without touching the memo or the tables.
			if(scaleFactor == 1f)
				return baseFont;

			if(baseFont == null)
				return null;

			// Quick check to see if this is the same font as the previous call (called from many controls drawn every frame).
			if(baseFont == s_lastBaseFont && scaleFactor == s_lastScaleFactor)
				return s_lastSizedFont;

			iFont scaledFont;
			if(!scaledFontTable.TryGetValue(baseFont, out scaledFont))
			{
				// The rounded size still passes through GetFont's size table, so the resulting
				// size can differ from size times factor.
				scaledFont = GetFont((int)Math.Round(baseFont.Size * scaleFactor), baseFont.Style);
				// IsScaled is set on the clone rather than on the instance GetFont returned, which
				// the Tahoma properties also hand to other callers.
				scaledFont = scaledFont.Clone();
				scaledFont.IsScaled = true;
				scaledFontTable.Add(baseFont, scaledFont);
				lock(baseFontTable) // lock in case font loading thread is executing
				{
					// Dictionary.Add throws on a duplicate key, so an entry already present for
					// this scaled font is left in place.
					if(!baseFontTable.ContainsKey(scaledFont))
						baseFontTable.Add(scaledFont, baseFont);
				}
			}

			// Keeping only the last request means a font that is asked for repeatedly every frame
			// costs just two comparisons.
			s_lastBaseFont = baseFont;
			s_lastSizedFont = scaledFont;
			s_lastScaleFactor = scaleFactor;

			return s_lastSizedFont;
		}
		/// <summary>
		/// One-entry memo of the last sized-font request, shared by the text and button paths and
		/// keyed on base font and factor.
		/// </summary>
		private static float s_lastScaleFactor = 0f;
		private static iFont s_lastBaseFont = null;
		private static iFont s_lastSizedFont = null;
		/// <summary>
		/// Each scaled table maps a base font to its scaled copy, and each base table maps the copy
		/// back; the button pair is filled only through GetButtonSizedFont.
		/// </summary>
		private static Dictionary<iFont, iFont> _scaledFontTable = new Dictionary<iFont, iFont>();
		private static Dictionary<iFont, iFont> _baseFontTable = new Dictionary<iFont, iFont>();
		private static Dictionary<iFont, iFont> _scaledButtonFontTable = new Dictionary<iFont, iFont>();
		private static Dictionary<iFont, iFont> _baseButtonFontTable = new Dictionary<iFont, iFont>();

		// Some dialogs want scaling fonts to one more size
		public static iFont GetNextSizeUp(iFont font)
		{
			return _GetNextSize(font, +1);
		}

		// Some dialogs want scaling fonts to one more size
		public static iFont GetNextSizeDown(iFont font)
		{
			return _GetNextSize(font, -1);
		}

		/// <summary>
		/// Steps the size by increment until GetFont returns a font other than prevFont, or until
		/// the size leaves 8 to 32, in which case prevFont comes back unchanged; prevFont must not
		/// be null. Example: from Tahoma16, +1 tries 17 and gets Tahoma18, while -1 tries 15, which
		/// also maps to Tahoma16, then 14, which gives Tahoma14. From Tahoma8, -1 tries 7, which is
		/// below 8, so Tahoma8 is returned.
		/// </summary>
		public static iFont _GetNextSize(iFont prevFont, int increment)
		{
			iFont font = prevFont;
			int size = (int)prevFont.Size;
			while(font == prevFont)
			{
				size += increment;
				if(size < 8 || size > 32)
					break;
				font = GetFont(size, prevFont.Style);
			}
			return font;
		}


		/// <summary>
		/// MathUtil.Clamp with limits 6 and 32 bounds the size before the lookup. Every style table
		/// uses the regular fonts at 6 to 8 and sends a size with no font of its own to a
		/// neighbouring one: 15 gives 16, 25 gives 24, 27 gives 28, and 30 or more falls to the
		/// 32-point font.
		/// </summary>
		public static iFont GetFont(int size, FontStyle style)
		{
			size = MathUtil.Clamp(size, 6, 32);

			switch(style)
			{
				case FontStyle.Regular:
				    switch(size)
				    {
				        case 6:     return Tahoma6;
				        case 7:     return Tahoma7;
				        case 8:     return Tahoma8;
				        case 9:     return Tahoma9;
				        case 10:    return Tahoma10;
				        case 11:    return Tahoma11;
				        case 12:    return Tahoma12;
				        case 13:    return Tahoma13;
				        case 14:    return Tahoma14;
				        case 15:    case 16:    return Tahoma16;
				        case 17:    case 18:    return Tahoma18;
				        case 19:    case 20:    return Tahoma20;
				        case 21:    case 22:    return Tahoma22;
				        case 23:    case 24:    case 25:    return Tahoma24;
				        case 26:    case 27:    case 28:    case 29:    return Tahoma28;
				        default:    return Tahoma32;
				    }

				case FontStyle.Bold:
				    switch(size)
				    {
				        case 6:     return Tahoma6;
				        case 7:     return Tahoma7;
				        case 8:     return Tahoma8;
				        case 9:     return Tahoma9Bold;
				        case 10:    return Tahoma10Bold;
				        case 11:    return Tahoma11Bold;
				        case 12:    return Tahoma12Bold;
				        case 13:    return Tahoma13Bold;
				        case 14:    return Tahoma14Bold;
				        case 15:    case 16:    return Tahoma16Bold;
				        case 17:    case 18:    return Tahoma18Bold;
				        case 19:    case 20:    return Tahoma20Bold;
				        case 21:    case 22:    return Tahoma22Bold;
				        case 23:    case 24:    case 25:    return Tahoma24Bold;
				        case 26:    case 27:    case 28:    case 29:    return Tahoma28Bold;
				        default:    return Tahoma32Bold;
				    }

				case FontStyle.Underline:
				    switch(size)
				    {
				        case 6:     return Tahoma6;
				        case 7:     return Tahoma7;
				        case 8:     return Tahoma8;
				        case 9:     return Tahoma9Underlined;
				        case 10:    return Tahoma10Underlined;
				        case 11:    return Tahoma11Underlined;
				        case 12:    return Tahoma12Underlined;
				        case 13:    return Tahoma13Underlined;
				        case 14:    return Tahoma14Underlined;
				        case 15:    case 16:    return Tahoma16Underlined;
				        case 17:    case 18:    return Tahoma18Underlined;
				        case 19:    case 20:    return Tahoma20Underlined;
				        case 21:    case 22:    return Tahoma22Underlined;
				        case 23:    case 24:    case 25:    return Tahoma24Underlined;
				        case 26:    case 27:    case 28:    case 29:    return Tahoma28Underlined;
				        default:    return Tahoma32Underlined;
				    }

				case FontStyle.Italic:
				    // Italic follows the regular size steps, and sizes 6–8 stay regular.
				    if(size <= 8)
				        return GetFont(size, FontStyle.Regular);
				    // The regular table's rounding picks the italic size, so a request for 15 uses
				    // the italic font made for 16 and one for 25 uses the font for 24.
				    size = (int)GetFont(size, FontStyle.Regular).Size;
				    // Size 10 has its own named property, so it bypasses the array.
				    if(size == 10)
				        return Tahoma10Italic;
				    // The array slot is indexed by the Size of the chosen regular font and is
				    // passed by ref, so GetOrCreate can fill it on first use.
				    return iFont.Loading.GetOrCreate(ref s_TahomaItalic[size], "Tahoma", size, FontStyle.Italic);

				// Any other unlisted style combination falls through to this table.
				default: // Bold|Underline == 5
				    switch(size)
				    {
				        case 6:     return Tahoma6;
				        case 7:     return Tahoma7;
				        case 8:     return Tahoma8;
				        case 9:     return Tahoma9BoldUnderlined;
				        case 10:    return Tahoma10BoldUnderlined;
				        case 11:    return Tahoma11BoldUnderlined;
				        case 12:    return Tahoma12BoldUnderlined;
				        case 13:    return Tahoma13BoldUnderlined;
				        case 14:    return Tahoma14BoldUnderlined;
				        case 15:    case 16:    return Tahoma16BoldUnderlined;
				        case 17:    case 18:    return Tahoma18BoldUnderlined;
				        case 19:    case 20:    return Tahoma20BoldUnderlined;
				        case 21:    case 22:    return Tahoma22BoldUnderlined;
				        case 23:    case 24:    case 25:    return Tahoma24BoldUnderlined;
				        case 26:    case 27:    case 28:    case 29:    return Tahoma28BoldUnderlined;
				        default:    return Tahoma32BoldUnderlined;
				    }
			}
		}

		#region Fonts

		/// <summary>
		/// Each font property passes its backing field by ref to iFont.Loading.GetOrCreate with the
		/// family, point size and style, so that call can fill the field, which starts out null.
		/// </summary>
		public static iFont Tahoma6
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma6, "Tahoma", 6, FontStyle.Regular); }
		}
		private static iFont s_Tahoma6;

		public static iFont Tahoma7
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma7, "Tahoma", 7, FontStyle.Regular); }
		}
		private static iFont s_Tahoma7;

		private static iFont s_Tahoma7_5;

		public static iFont Tahoma8
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma8, "Tahoma", 8, FontStyle.Regular); }
		}
		private static iFont s_Tahoma8;

		private static iFont s_Tahoma8_5;

		public static iFont Tahoma9
		{
			// This is called a lot by the *Text* type controls from their DrawText() method when they don't find a match.
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma9, "Tahoma", 9, FontStyle.Regular); }
		}
		private static iFont s_Tahoma9;

		/// <summary>
		/// Underlined variants use FontStyle.Underline alone, while the bold-underlined ones
		/// combine the Bold and Underline flags.
		/// </summary>
		public static iFont Tahoma9Underlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma9Underlined, "Tahoma", 9, FontStyle.Underline); }
		}
		private static iFont s_Tahoma9Underlined;

		public static iFont Tahoma9Bold
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma9Bold, "Tahoma", 9, FontStyle.Bold); }
		}
		private static iFont s_Tahoma9Bold;

		public static iFont Tahoma9BoldUnderlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma9BoldUnderlined, "Tahoma", 9, FontStyle.Bold | FontStyle.Underline); }
		}
		private static iFont s_Tahoma9BoldUnderlined;

		public static iFont Tahoma10
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma10, "Tahoma", 10, FontStyle.Regular); }
		}
		private static iFont s_Tahoma10;

		public static iFont Tahoma10Underlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma10Underlined, "Tahoma", 10, FontStyle.Underline); }
		}
		private static iFont s_Tahoma10Underlined;

		public static iFont Tahoma10Bold
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma10Bold, "Tahoma", 10, FontStyle.Bold); }
		}
		private static iFont s_Tahoma10Bold;

		public static iFont Tahoma10BoldUnderlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma10BoldUnderlined, "Tahoma", 10, FontStyle.Bold | FontStyle.Underline); }
		}
		private static iFont s_Tahoma10BoldUnderlined;

		public static iFont Tahoma10Italic
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma10Italic, "Tahoma", 10, FontStyle.Italic); }
		}
		private static iFont s_Tahoma10Italic;

		// Italic fonts for the other sizes, indexed by point size and created on first use.
		private static iFont[] s_TahomaItalic = new iFont[33];

		public static iFont Tahoma11
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma11, "Tahoma", 11, FontStyle.Regular); }
		}
		private static iFont s_Tahoma11;

		public static iFont Tahoma11Underlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma11Underlined, "Tahoma", 11, FontStyle.Underline); }
		}
		private static iFont s_Tahoma11Underlined;

		public static iFont Tahoma11Bold
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma11Bold, "Tahoma", 11, FontStyle.Bold); }
		}
		private static iFont s_Tahoma11Bold;

		public static iFont Tahoma11BoldUnderlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma11BoldUnderlined, "Tahoma", 11, FontStyle.Bold | FontStyle.Underline); }
		}
		private static iFont s_Tahoma11BoldUnderlined;

		public static iFont Tahoma12
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma12, "Tahoma", 12, FontStyle.Regular); }
		}
		private static iFont s_Tahoma12;

		public static iFont Tahoma12Underlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma12Underlined, "Tahoma", 12, FontStyle.Underline); }
		}
		private static iFont s_Tahoma12Underlined;

		private static iFont s_Tahoma12_Outline;

		public static iFont Tahoma12Bold
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma12Bold, "Tahoma", 12, FontStyle.Bold); }
		}
		private static iFont s_Tahoma12Bold;

		public static iFont Tahoma12BoldUnderlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma12BoldUnderlined, "Tahoma", 12, FontStyle.Bold | FontStyle.Underline); }
		}
		private static iFont s_Tahoma12BoldUnderlined;

		// This is the 13 pt font from 5.5.5
		public static iFont Tahoma13
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma13, "Tahoma", 13, FontStyle.Regular); }
		}
		private static iFont s_Tahoma13;

		public static iFont Tahoma13Underlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma13Underlined, "Tahoma", 13, FontStyle.Underline); }
		}
		private static iFont s_Tahoma13Underlined;

		// This is the 13 point bold font from 5.5.5
		public static iFont Tahoma13Bold
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma13Bold, "Tahoma", 13, FontStyle.Bold); }
		}
		private static iFont s_Tahoma13Bold;

		public static iFont Tahoma13BoldUnderlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma13BoldUnderlined, "Tahoma", 13, FontStyle.Bold | FontStyle.Underline); }
		}
		private static iFont s_Tahoma13BoldUnderlined;

		public static iFont Tahoma14
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma14, "Tahoma", 14, FontStyle.Regular); }
		}
		private static iFont s_Tahoma14;

		public static iFont Tahoma14Underlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma14Underlined, "Tahoma", 14, FontStyle.Underline); }
		}
		private static iFont s_Tahoma14Underlined;

		public static iFont Tahoma14Bold
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma14Bold, "Tahoma", 14, FontStyle.Bold); }
		}
		private static iFont s_Tahoma14Bold;

		public static iFont Tahoma14BoldUnderlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma14BoldUnderlined, "Tahoma", 14, FontStyle.Bold | FontStyle.Underline); }
		}
		private static iFont s_Tahoma14BoldUnderlined;

		// This is the default iFont for normal dialogs in 5.5.5
		public static iFont Tahoma16
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma16, "Tahoma", 16, FontStyle.Regular); }
		}
		private static iFont s_Tahoma16;

		public static iFont Tahoma16Underlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma16Underlined, "Tahoma", 16, FontStyle.Underline); }
		}
		private static iFont s_Tahoma16Underlined;

		// This is the boldest, most defined font in 5.5.5
		public static iFont Tahoma16Bold
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma16Bold, "Tahoma", 16, FontStyle.Bold); }
		}
		private static iFont s_Tahoma16Bold;

		public static iFont Tahoma16BoldUnderlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma16BoldUnderlined, "Tahoma", 16, FontStyle.Bold | FontStyle.Underline); }
		}
		private static iFont s_Tahoma16BoldUnderlined;

		public static iFont Tahoma18
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma18, "Tahoma", 18, FontStyle.Regular); }
		}
		private static iFont s_Tahoma18;

		public static iFont Tahoma18Underlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma18Underlined, "Tahoma", 18, FontStyle.Underline); }
		}
		private static iFont s_Tahoma18Underlined;

		public static iFont Tahoma18Bold
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma18Bold, "Tahoma", 18, FontStyle.Bold); }
		}
		private static iFont s_Tahoma18Bold;

		public static iFont Tahoma18BoldUnderlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma18BoldUnderlined, "Tahoma", 18, FontStyle.Bold | FontStyle.Underline); }
		}
		private static iFont s_Tahoma18BoldUnderlined;

		public static iFont Tahoma20
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma20, "Tahoma", 20, FontStyle.Regular); }
		}
		private static iFont s_Tahoma20;

		public static iFont Tahoma20Underlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma20Underlined, "Tahoma", 20, FontStyle.Underline); }
		}
		private static iFont s_Tahoma20Underlined;

		public static iFont Tahoma20Bold
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma20Bold, "Tahoma", 20, FontStyle.Bold); }
		}
		private static iFont s_Tahoma20Bold;

		public static iFont Tahoma20BoldUnderlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma20BoldUnderlined, "Tahoma", 20, FontStyle.Bold | FontStyle.Underline); }
		}
		private static iFont s_Tahoma20BoldUnderlined;

		public static iFont Tahoma22
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma22, "Tahoma", 22, FontStyle.Regular); }
		}
		private static iFont s_Tahoma22;

		public static iFont Tahoma22Underlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma22Underlined, "Tahoma", 22, FontStyle.Underline); }
		}
		private static iFont s_Tahoma22Underlined;

		public static iFont Tahoma22Bold
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma22Bold, "Tahoma", 22, FontStyle.Bold); }
		}
		private static iFont s_Tahoma22Bold;

		public static iFont Tahoma22BoldUnderlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma22BoldUnderlined, "Tahoma", 22, FontStyle.Bold | FontStyle.Underline); }
		}
		private static iFont s_Tahoma22BoldUnderlined;

		public static iFont Tahoma24
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma24, "Tahoma", 24, FontStyle.Regular); }
		}
		private static iFont s_Tahoma24;

		public static iFont Tahoma24Underlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma24Underlined, "Tahoma", 24, FontStyle.Underline); }
		}
		private static iFont s_Tahoma24Underlined;

		public static iFont Tahoma24Bold
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma24Bold, "Tahoma", 24, FontStyle.Bold); }
		}
		private static iFont s_Tahoma24Bold;

		public static iFont Tahoma24BoldUnderlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma24BoldUnderlined, "Tahoma", 24, FontStyle.Bold | FontStyle.Underline); }
		}
		private static iFont s_Tahoma24BoldUnderlined;

		public static iFont Tahoma28
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma28, "Tahoma", 28, FontStyle.Regular); }
		}
		private static iFont s_Tahoma28;

		public static iFont Tahoma28Underlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma28Underlined, "Tahoma", 28, FontStyle.Underline); }
		}
		private static iFont s_Tahoma28Underlined;

		public static iFont Tahoma28Bold
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma28Bold, "Tahoma", 28, FontStyle.Bold); }
		}
		private static iFont s_Tahoma28Bold;

		public static iFont Tahoma28BoldUnderlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma28BoldUnderlined, "Tahoma", 28, FontStyle.Bold | FontStyle.Underline); }
		}
		private static iFont s_Tahoma28BoldUnderlined;

		public static iFont Tahoma32
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma32, "Tahoma", 32, FontStyle.Regular); }
		}
		private static iFont s_Tahoma32;

		public static iFont Tahoma32Underlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma32Underlined, "Tahoma", 32, FontStyle.Underline); }
		}
		private static iFont s_Tahoma32Underlined;

		public static iFont Tahoma32Bold
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma32Bold, "Tahoma", 32, FontStyle.Bold); }
		}
		private static iFont s_Tahoma32Bold;

		public static iFont Tahoma32BoldUnderlined
		{
			get { return iFont.Loading.GetOrCreate(ref s_Tahoma32BoldUnderlined, "Tahoma", 32, FontStyle.Bold | FontStyle.Underline); }
		}
		private static iFont s_Tahoma32BoldUnderlined;

		public static void Intialize()
		{
		}

		/// <summary>
		/// Base fonts for common controls, chosen once when the nested class is first used:
		/// 13-point bold on big-pixel screens, otherwise 16-point bold, or 14 for text boxes.
		/// Because they are static readonly, later changes to the size factors do not alter them.
		/// </summary>
		public static class UI
		{
			public static readonly iFont Control    = Constants.ArePixelsBig ? Tahoma13Bold : Tahoma16Bold;
			public static readonly iFont Label      = Constants.ArePixelsBig ? Tahoma13Bold : Tahoma16Bold;
			public static readonly iFont Button     = Constants.ArePixelsBig ? Tahoma13Bold : Tahoma16Bold;
			public static readonly iFont Checkbox   = Constants.ArePixelsBig ? Tahoma13Bold : Tahoma16Bold;
			public static readonly iFont RadioButton= Constants.ArePixelsBig ? Tahoma13Bold : Tahoma16Bold;
			public static readonly iFont TextBox    = Constants.ArePixelsBig ? Tahoma13Bold : Tahoma14Bold;
            /// <summary>
            /// The disabled text box uses the regular weight at the same sizes.
            /// </summary>
            public static readonly iFont TextBox_Disabled = Constants.ArePixelsBig ? Tahoma13 : Tahoma14;
		}

		#endregion Fonts
	}
}
