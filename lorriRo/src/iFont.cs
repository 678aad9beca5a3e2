/*
 * Loads bitmap font data (per-character metrics and packed pixel intensities) from a text .fnt
 * file plus its PNG atlas, or from a binary .bin file, and separately builds SkiaSharp paints from
 * a TTF typeface that do all of the actual text measuring and drawing. Loading.GetOrCreate is the
 * usual entry: it rounds the size, checks the cache of fonts by ID, and on a load failure falls
 * back to a smaller font. Static dictionaries cache loaded fonts by FontID, typefaces by file
 * name, scaled variants per FontID and pixel words per .bin path. Each draw call takes the
 * instance Lock, recolors the shared paints, then word-wraps through _GetTextSpans/_GetTextLines
 * and draws line by line. The nested Drawing class only forwards its many overloads to the
 * instance methods.
 */
using lorriRo.SKExtensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using A = Android;
using SK = SkiaSharp;
using U = lorriRo.Utilities;

namespace lorriRo
{
	/// <summary> font class based on Glyph Designer .fnt files </summary>
	public class iFont : IEnumerable<iFont.Character>, IEnumerable, IHasByteSize
	{
		/// <summary>
		/// Global switch read by HydratePixelDataFromImage: when true each pixel is stored as a
		/// 4-bit index (8 per uint word), otherwise as a 2-bit index (16 per word) chosen by the
		/// intensity thresholds. It is static, so it affects every font parsed after it changes.
		/// </summary>
		public static bool 	Is4bpp  = true;

		/// <summary>
		/// Held while the shared paints are recolored and used for drawing, so that two threads
		/// drawing with different colors on the same font cannot interleave. Clone gives each copy
		/// its own object, because MemberwiseClone would otherwise share this one.
		/// </summary>
		public	   object   Lock { get; private set; } = new object();

		public		bool   IsScaled;

		/// <summary>
		/// Maps a 2-bit pixel index (0..3) to a 0-255 intensity for GetPixelIntensity_2bpp; _Init
		/// points it at the first entry of IntensitiesLevelSets.
		/// </summary>
		public	int[]		   IntensityLevels;	// from Haxe  ==> intensityValues

				/// <summary>
				/// Set by LoadFromBinary to the character array length minus one.
				/// </summary>
				int		_maxCharIndex;

		/// <summary>
		/// Passed as maxWidth by the MeasureText overloads; SKMeasureText treats any maxWidth of
		/// zero or less as 999999, so the text only breaks at line-break characters.
		/// </summary>
		public const
				int		NoMaxWidth = -1;

				/// <summary>
				/// Indexed directly by character code, so slots for codes missing from the font
				/// hold a default Character whose Char is 0, which the enumerator skips. Stays null
				/// until a loader fills it, which is what IsLoaded tests.
				/// </summary>
				Character[]    _characters;
		/// <summary>
		/// Packed pixel words for every glyph of the font, one glyph after another; each
		/// Character.PixelDataOffset is the index of its first word. After a binary load this list
		/// can be the same instance held in the loader's pixel cache.
		/// </summary>
		public 	List<uint>	   PixelData;

		/// <summary>
		/// Paint fills plain text and does all measuring; OutlinePaint strokes the outline;
		/// OutlineFillPaint fills over that stroke; UnderlinePaint is only created for underlined
		/// styles and is null otherwise.
		/// </summary>
		public SK.SKPaint   Paint, OutlinePaint, OutlineFillPaint, UnderlinePaint;
		/// <summary>
		/// Both sets hold the same four levels; _Init takes set 0, so a 2-bit index of 0, 1, 2, 3
		/// reads back as 0, 40, 120, 255.
		/// </summary>
		private static int[][]
							IntensitiesLevelSets = new [] {
																new[]{
																	0
																	,
																	40
																	,
																	120
																	,
																	255},
															new[]{
																	0
																	,
																	40
																	,
																	120
																	,
																	255}
															};

		/// <summary>
		/// Added to every y passed to Skia, whose DrawText y is the baseline, so callers can give
		/// the top of the text; _Init sets it to the measured height of "[]|".
		/// </summary>
		private float        _yOffset;
		/// <summary>
		/// Width of one space in the current Paint; the scaled constructor measures it again with
		/// the scaled text size.
		/// </summary>
		private float        _spaceWidth;
		private const bool   UseAntiAliasing  = true;

		/// <summary>
		/// 1 for fonts built from a family name; for scaled fonts, the multiplier applied to the
		/// base font's text sizes.
		/// </summary>
		public readonly
		      float			ScaleFactor      = 1.00f;
		public readonly
		       bool			IsDipsScaled	 = false;

		public    float		CharHeight_Pixels  { get; private set; }
		/// <summary>
		/// 1.25 times CharHeight_Pixels; callers pass a lineSpacing factor that multiplies this to
		/// give the advance between lines, e.g. 20 px times 1.5 gives 30 px.
		/// </summary>
		public    float		LineSpacing        { get; private set; }

		public    float		YOffset	=> _yOffset;

		public    float		HalfCharHeight_Pixels  { get; private set; }

		public    float		CharWidth_Pixels   { get; private set; }

		public    int		CharHeight_PixelsI { get; private set; }
		public    int		HalfCharHeight_PixelsI  { get; private set; }

		public    int		CharWidth_PixelsI  { get; private set; }

		/// <summary>
		/// Outline stroke width minus fill stroke width; Paint is created with stroke width 0, so
		/// this is normally the outline stroke width set by _SetColors.
		/// </summary>
		public    float    OutlineThickness	     => (OutlinePaint.StrokeWidth - Paint.StrokeWidth);

		/// <summary>
		/// Built by _GetFontID and used as the equality key for ==, the key of the loaded-font and
		/// scaled-font caches and the .fnt file name. Scaled fonts copy the base font's ID, so they
		/// compare equal to it.
		/// </summary>
		public    string   FontID       { get; private set; }
		public    string   FamilyName   { get; private set; }
		public    float	   Size         { get; private set; }
		public  FontStyle	Style        { get; private set; }

		/// <summary>
		/// Flag tests on Style: for Bold|Underline, IsBold and IsUnderlined are true and IsItalic
		/// is false.
		/// </summary>
		public    bool		IsBold       => Style >= FontStyle.Bold && ((Style & FontStyle.Bold)   == FontStyle.Bold);
		public    bool		IsItalic     => Style >= FontStyle.Italic && ((Style & FontStyle.Italic) == FontStyle.Italic);
		public    bool		IsUnderlined => Style >= FontStyle.Underline && ((Style & FontStyle.Underline) == FontStyle.Underline);

		public    int		BaseHeight       { get; private set; }
		public    int		LineHeight       { get; private set; }

		/// <summary>
		/// Set from GetByteSize once glyph data is loaded and shown by ToString.
		/// </summary>
		public    int		BytesUsed        { get; private set; }

		public    bool		IsLoaded => _characters != null;
		public    int		CharacterCount { get; private set; }

		/// <summary>
		/// Plain array index by character code: a code past the array end throws
		/// IndexOutOfRangeException, and a code inside the array that the font lacks returns a
		/// default Character with Char 0.
		/// </summary>
		public Character	this[char 				 character ]
							{
								get { return _characters [character]; }
							}

		/// <summary>
		/// Builds the typeface and paints first because _Init measures with Paint; the glyph table
		/// and pixel data are filled in afterwards by Loading.
		/// </summary>
		protected iFont(string familyName, float emSize, FontStyle style)
		{
			FamilyName = familyName;
			Size       = emSize;
			Style	   = style;
			FontID     = _GetFontID (familyName, emSize, style);

			ScaleFactor = 1;
			IsDipsScaled = false;

			_CreateSKPaint ();
			_OnConstruct (false);
		}

		/// <summary>
		/// Clones each base paint and multiplies its text size by scaleFactor, e.g. base TextSize
		/// 15 at factor 2 gives 30, then _Init re-measures all metrics from the scaled Paint. The
		/// character table and pixel data are not copied, so IsLoaded is false on the scaled
		/// instance.
		/// </summary>
		protected iFont(iFont baseFont, float scaleFactor, bool isDips = false)
		{
			ScaleFactor		 = scaleFactor;
			IsDipsScaled	 = isDips;
			FamilyName		 = baseFont.FamilyName;
			Size			 = baseFont.Size;
			Style			 = baseFont.Style;
			FontID			 = baseFont.FontID;

			// Clone keeps the typeface, stroke and color settings of the base paint so only the
			// size needs changing.
			Paint			 = baseFont.Paint.Clone();
			Paint.TextSize	 = baseFont.Paint.TextSize * scaleFactor;
			_spaceWidth		 = Paint.MeasureText (" ");

			OutlineFillPaint		  = baseFont.OutlineFillPaint.Clone();
			OutlineFillPaint.TextSize = baseFont.OutlineFillPaint.TextSize * scaleFactor;

			OutlinePaint			  = baseFont.OutlinePaint.Clone();
			OutlinePaint.TextSize	  = baseFont.OutlinePaint.TextSize * scaleFactor;

			// Null-conditional because UnderlinePaint exists only for underlined styles; the
			// underline stroke width is not scaled.
			UnderlinePaint			  = baseFont.UnderlinePaint?.Clone();

			_OnConstruct (false);
		}

		/// <summary>
		/// For family "Sans", size 12, Bold and 5118 bytes this gives
		/// "Font&lt;Sans12-Bold&gt;[5118]"; the family and size have no separator.
		/// </summary>
		public override string		ToString()
		{
			return "Font<" + FamilyName +
							 this.Size +
							 (Style == FontStyle.Regular
									? ""
									: "-" + Style
							 ) +
							 ">[" + BytesUsed + "]";
		}

		/// <summary>
		/// MemberwiseClone shares the _characters array and PixelData list with the original, while
		/// the clone gets its own Lock and its own paint copies so recoloring one font cannot
		/// change the other.
		/// </summary>
		public iFont Clone()
		{
			iFont clone = this.MemberwiseClone() as iFont;
			clone.Lock  = new object();
			clone.Paint	  = Paint		   ?.Clone();
			clone.OutlinePaint = OutlinePaint	  ?.Clone();
			clone.OutlineFillPaint = OutlineFillPaint ?.Clone();
			clone.UnderlinePaint = UnderlinePaint ?.Clone();
			return clone;
		}

		/// <summary>
		/// Estimate in bytes: 11 ints (44) plus 8 per character slot plus 4 per pixel word plus 50,
		/// e.g. 127 slots and 1000 words give 44 + 1016 + 4000 + 50 = 5110. It reads _characters
		/// and PixelData, so it is only called after both are set.
		/// </summary>
		long IHasByteSize.GetByteSize ()
		{   const int Struct_iFont_Bytes		 = 11 * sizeof(int);			// ints

				return    Struct_iFont_Bytes
						+ 8					* _characters	. Length		// bytes per Character
						+ sizeof(uint)		* PixelData		. Count
						+ 50;
		}

		/// <summary>
		/// ("Sans", 12, Bold) gives "Sans_12b" and ("Sans", 10.5, Regular) gives "Sans_10.5". Any
		/// style combination other than the five listed gets no suffix and so the same ID as
		/// Regular.
		/// </summary>
		public	static	string _GetFontID(string 
										   familyName
										,  float 
										   emSize
										,  FontStyle
										   style
										)
		{
			string suffix = "";
			if   (style != FontStyle.Regular) {
				     if (style == FontStyle.Bold     ) suffix = "b";
				else if (style == FontStyle.Italic   ) suffix = "i";
				else if (style == FontStyle.Underline) suffix = "u";

				else if (style == (FontStyle.Bold | FontStyle.Italic)		) suffix = "bi";
				else if (style == (FontStyle.Bold | FontStyle.Underline)	) suffix = "bu";
			}

			// emSize is turned into text by the default float-to-string conversion, so whole sizes
			// appear with no decimal part.
			return familyName + "_" + emSize + suffix;
		}

		/// <summary>
		/// The casts to object make the comparisons reference checks instead of calling this
		/// operator again; two distinct fonts are equal when their FontIDs match, which includes a
		/// base font and its scaled or cloned variants.
		/// </summary>
		public static bool operator == (iFont f1, iFont f2)
		{
			if ((object) f1 == (object) f2)					return true;
			if ((object) f1 == null || (object) f2 == null)	return false;
			return f1.FontID == f2.FontID;
		}

		public static bool operator != (iFont f1, iFont f2)
		{
			return !(f1 == f2);
		}

				   /// <summary>
				   /// With isDips true the font would record itself as its own Dips font; both
				   /// constructors pass false. _Init then measures the metrics.
				   /// </summary>
				   void	_OnConstruct  (bool	   isDips = false
										)
		{
			if (isDips)		_dips = this;

			_Init ();
		}

		#region _CreateSKPaint

		/// <summary>
		/// Bold styles load a separate "-Bold" TTF, while italic and underline share the regular
		/// face file. For Size 12, TextSize is 15, the outline-fill stroke is 0.18 px and the
		/// underline stroke is 1.48 px; OutlinePaint keeps its default stroke width until
		/// _SetColors gives it one.
		/// </summary>
		void _CreateSKPaint ()
		{
			string styleName = (Style & FontStyle.Bold) == FontStyle.Bold ? "-Bold" : "";
			SK.SKTypeface typeFace			  = _GetOrCreateTypeFace(FamilyName, Style, styleName);

			Paint								 = new();
			Paint.Typeface						 = typeFace;
			// Text size is 1.25 times the em size, e.g. 12 becomes 15.
			Paint.TextSize						 = Size * 1.25f;
			Paint.StrokeWidth					 = 0;
			Paint.IsAntialias					 = true;
			Paint.Style							 = SK.SKPaintStyle.Fill;
			Paint.TextAlign						 = SK.SKTextAlign.Left;

			OutlineFillPaint					 = new();
			OutlineFillPaint.Typeface			 = typeFace;
			OutlineFillPaint.TextSize			 = Paint.TextSize;
			// A thin stroke-and-fill slightly thickens the fill drawn over the outline, growing
			// with size: 0.015 × 20 = 0.3 px.
			OutlineFillPaint.StrokeWidth		 = 0.015f * Size;
			OutlineFillPaint.IsAntialias		 = true;
			OutlineFillPaint.Style				 = SK.SKPaintStyle.StrokeAndFill;
			OutlineFillPaint.TextAlign			 = SK.SKTextAlign.Left;

			OutlinePaint						 = new();
			OutlinePaint.Typeface				 = typeFace;
			OutlinePaint.TextSize				 = Paint.TextSize;
			OutlinePaint.IsAntialias			 = true;
			OutlinePaint.Style					 = SK.SKPaintStyle.Stroke;
			OutlinePaint.TextAlign				 = SK.SKTextAlign.Left;
			OutlinePaint.FakeBoldText			 = Paint.FakeBoldText;

			if (IsUnderlined)
			{
				UnderlinePaint					 = new();
				UnderlinePaint.StrokeWidth		 =   1 + 0.04f * Size;
				UnderlinePaint.IsAntialias		 = true;
				UnderlinePaint.Style			 = SK.SKPaintStyle.Stroke;
			}
		}

		#endregion _CreateSKPaint

		/// <summary>
		/// Measures "[]|" because brackets and the bar span both ascent and descent, giving a full
		/// line box. Every metric is taken before the small-size enlargement below, so they
		/// describe the unenlarged text size.
		/// </summary>
		void _Init()
		{
			IntensityLevels = IntensitiesLevelSets [0];

			SK.SKRect	bounds = default;

			Paint.MeasureText("[]|", ref bounds);

			CharHeight_Pixels	   = bounds.Height;
			// Line advance is a quarter more than the glyph box: a 16 px box gives 20 px lines.
			LineSpacing			   = CharHeight_Pixels * 1.25f;
			_spaceWidth			   = Paint.MeasureText (" ");

			HalfCharHeight_Pixels  =   bounds.Height * 0.5f;
			 _yOffset			   =   +bounds.Height * 1.000f;

			CharWidth_Pixels	   = bounds.Width;

			CharHeight_PixelsI     = (int) Math.Round(CharHeight_Pixels	 );
			HalfCharHeight_PixelsI = (int) Math.Round(HalfCharHeight_Pixels );
			CharWidth_PixelsI	   = (int) Math.Round(CharWidth_Pixels);

			// Sizes up to 10 get their text size enlarged by the square root of 10/Size: Size 8
			// gives a factor of about 1.118, so TextSize 10 becomes about 11.18; Size 10 gives
			// factor 1 and no change. The outline paints copy the new size so outline and fill
			// stay aligned.
			if (Size <= 10) {
				     float	scale = (float) Math.Pow(10 / Size, 0.5);

				Paint.TextSize  *= scale;
				OutlinePaint.TextSize
								 = Paint.TextSize;
				OutlineFillPaint.TextSize
								 = Paint.TextSize;
			}
		}

		/// <summary>
		/// Changes only the fill paint; callers hold Lock while calling this and drawing.
		/// </summary>
		void	_SetColor	(SK.SKColor	color)
		{
			Paint.Color = color;
		}

		/// <summary>
		/// Outline and fill paints take the text color; the outline stroke only changes when
		/// outLineThickness is positive, and otherwise keeps whatever width it had from earlier
		/// calls. For Size 12 and thickness 0.7: 0.07 × (10 + 3.464) × 2.4 ≈ 2.26 px.
		/// </summary>
		void	_SetColors	(SK.SKColor	color
							,SK.SKColor	outlineColor
							,float outLineThickness = 0)
		{
			Paint.Color			  = color;
			OutlinePaint.Color	  = outlineColor;
			OutlineFillPaint.Color= color;
			if (outLineThickness > 0)
				OutlinePaint.StrokeWidth
						  = 0.07f
						  * (10 + (float) Math.Sqrt(Size))
						  * (1 + 2 * outLineThickness);
		}

		/// <summary>
		/// Returns 0.7 times the underline stroke, the distance above the next line's top where the
		/// underline is drawn (1.48 × 0.7 ≈ 1.04 px at Size 12). It copies the current fill color,
		/// so it must run after the color is set; it needs UnderlinePaint, which exists when
		/// IsUnderlined.
		/// </summary>
		private float		_ConfigureUnderline()
		{
			float      thickness =   0.7f * UnderlinePaint.StrokeWidth;
			UnderlinePaint.Color = Paint.Color;
			return thickness;
		}

		#region Fonts Management - global resource management for fonts stored

		/// <summary>
		/// Scales by the screen pixel density, marked as a Dips font; if this font already has one,
		/// it logs a coding error and returns the existing font instead of building another.
		/// </summary>
		public static	iFont GetDipsFont	  (iFont	font)
		{
			if (font._dips != null) {
				Log.CodingError ("iFont.GetDipsFont() for font already with Dips Font: {0}", font);
				return font._dips;
			}
			return _GetScaledFont (font, Constants.ScreenMetrics.PixelDensity, true);
		}

		public static iFont GetScaledFont      (iFont	font
											  , float scale)
		{
			return _GetScaledFont (font, scale, false);
		}

		/// <summary>
		/// Scale 1 returns the font itself. Other scales go through one ScaledFonts table per
		/// FontID whose base is the first font seen for that ID; scaled fonts share their base's
		/// ID, so base.Scaled(2).Scaled(3) is 3 times the base, not 6. The isDips flag only applies
		/// when a scale is first built; a later request for the same scale returns the cached font
		/// as it was made.
		/// </summary>
		private	static	iFont _GetScaledFont  (iFont	font
											  , float scale
											  , bool	isDips
											   )
		{
			if (scale == 1)								   {	return font;		}
			if (!s_ScaledFonts.TryGetValue (font.FontID, out var scaledFonts))
			{
				scaledFonts       = new ScaledFonts(font);
				s_ScaledFonts [font.FontID] = scaledFonts;
			}

			return scaledFonts.GetFont (scale);
		}

		/// <summary>
		/// Instance form of GetScaledFont for this font.
		/// </summary>
		public	iFont Scaled(float scale)
		{
			return GetScaledFont (this, scale);
		}

		private		iFont   _dips;
		/// <summary>
		/// Built on first access and kept in _dips, so each font creates its Dips variant at most
		/// once.
		/// </summary>
		public		iFont	Dips { get {   if (_dips == null)
											   _dips  = GetDipsFont (this);
											return     _dips;
									 }
								 }

		/// <summary>
		/// Holds the scaled variants of one base font keyed by absolute scale; a requested scale
		/// equal to _baseScale returns the base font itself.
		/// </summary>
		public class ScaledFonts
		{
			public iFont BaseFont;
			private float _baseScale;

			public Dictionary<float, iFont> Table = new();
			public ScaledFonts(iFont baseFont, float baseScale = 1)
			{
				BaseFont   = baseFont;
				_baseScale = baseScale;
			}

			public iFont GetDipsFont()
			{
				return GetFont (Constants.ScreenMetrics.PixelDensity, true);
			}

			/// <summary>
			/// The factor is the requested scale divided by the base scale (1 as created by
			/// _GetScaledFont), so scale 1.5 builds a font at 1.5 times the base text sizes once
			/// and then reuses it.
			/// </summary>
			public iFont GetFont (float scale, bool isDips = false)
			{
				if (scale == _baseScale)	return BaseFont;

				if (!Table.TryGetValue (scale, out iFont scaledFont))
				{
					float factor     = scale / _baseScale;
					scaledFont		= new(BaseFont, factor, isDips);
					Table [scale] = scaledFont;
				}
				return scaledFont;
			}
		}

		static	Dictionary<string, ScaledFonts> s_ScaledFonts = new ();


		#endregion Fonts Management - global resource management for fonts stored


		/// <summary>
		/// Keyed by family name plus suffix, e.g. "Sans" and "Sans-Bold", so each TTF file is
		/// loaded at most once.
		/// </summary>
		static	Dictionary<string, SK.SKTypeface> s_TypeFaces = new ();

		/// <summary>
		/// Returns the regular and "-Bold" faces for a family, each through the typeface cache.
		/// </summary>
		private	static	(SK.SKTypeface, SK.SKTypeface) _GetOrCreateTypeFaces
											  (string 
											   familyName
											  ,	FontStyle
											   style
											   )
		{
			var normalFace	= _GetOrCreateTypeFace (familyName, style);
			var boldFace	= _GetOrCreateTypeFace (familyName, style,"-Bold");
			return (normalFace, boldFace);
		}

		/// <summary>
		/// Builds the path as ResourcesDir + "Fonts/" + family + suffix + ".TTF" and stores the
		/// result under family + suffix; the style argument does not affect the key or path.
		/// </summary>
		private	static	SK.SKTypeface _GetOrCreateTypeFace
											  (string 
											   familyName
											  ,	FontStyle
											   style
											  , string suffix = ""
											  )
		{
			if (!s_TypeFaces.TryGetValue (familyName + suffix, out SK.SKTypeface typeFace))
			{
				string typeFacePath		= Constants.ResourcesDir 
										+ "Fonts/" + familyName + suffix + ".TTF";
				Utilities.Paths.FileExists (typeFacePath);
				typeFace				= SK.SKTypeface.FromFile (typeFacePath);

				s_TypeFaces [familyName + suffix] = typeFace;
			}
			return typeFace;
		}


		#region MeasureText SK

		/// <summary>
		/// Width is the widest wrapped line, rounded up; height is one LineSpacing plus lineSpacing
		/// × LineSpacing per extra line, e.g. LineSpacing 20, 3 lines, factor 1.5: 20 + 2 × 30 =
		/// 80. Empty text still yields one empty span, giving height LineSpacing and width 0.
		/// </summary>
		public	Size	SKMeasureText(string   text, int maxWidth, int startIndex, int endIndex, float lineSpacing)
		{
			float width		= 0;   int numberOfLines = 0;

			if (maxWidth <= 0)	maxWidth = 999999;

			foreach (var span in _GetTextSpans(text, maxWidth))
			{
				numberOfLines++;
				if (span.W > width)  width = span.W;
			}

			// The first line always counts one full LineSpacing whatever the lineSpacing factor.
			float height	= LineSpacing;
			if (numberOfLines > 1) {
				height	   += (numberOfLines	- 1) * (lineSpacing * LineSpacing);
			}

			return new Size ((int) Math.Ceiling (width), (int) Math.Ceiling (height));
		}


		/// <summary>
		/// When the first span covers the whole text the original string is returned unchanged,
		/// skipping the Substring copy; otherwise each span is cut out of the text by its start
		/// index and length.
		/// </summary>
		private IEnumerable<string>	_GetTextLines(string text, float maxWidth)
		{
			bool isFirst = true;
			foreach (var span in _GetTextSpans(text, maxWidth))
			{
				if (isFirst)
				{
					if (span.Length == text.Length)
					{
						yield return text;	break;
					}
					isFirst = false;
				}
				string subString	= text.Substring (span.iStart, span.Length);
				yield return  subString;
			}
		}

		/// <summary>
		/// Yields (start index in txt, length, width) for each drawn line. BreakText fits as many
		/// characters as maxWidth allows; the measured part is then cut at the first '\n' (dropping
		/// a preceding '\r'), else at a lone '\r' (eating a following '\n'), else, if not all text
		/// fit, either at the whitespace run after it or back at its last space. Example "hello
		/// world" where "hello wo" fits: the next char 'r' is no space, so the cut falls back to
		/// index 5, giving "hello" and then "world".
		/// </summary>
		private IEnumerable<(int iStart, int Length, float W)>
												_GetTextSpans (string txt, float maxWidth)
		{
			ReadOnlyMemory<char> textSpan = txt.AsMemory();

			if (textSpan.Length == 0) {
				yield return (0, 0, 0 );	yield break;
			}

			int		startIndex				= 0;
			while (textSpan.Length > 0) {
				// Returns the number of characters that fit within maxWidth and their width; this
				// width is replaced further down whenever the line is cut shorter.
				int  charsMeasured			= (int)Paint.BreakText
													(textSpan.Span, maxWidth, out float width);
				ReadOnlyMemory<char> partial= textSpan.Slice (0, charsMeasured);

				bool isBroken		= false;

				// Example "ab cd\nef" on one wide line: '\n' is at 5, so the span is "ab cd" and 6
				// characters are consumed, then "ef" follows as its own span starting at 6. A
				// trailing '\n' ends the text without producing an extra empty span.
				int iLine			= partial.Span.IndexOf ('\n');
				if (iLine >= 0) {
					charsMeasured	= iLine + 1;	// skip line break char(s)
					if	 (iLine > 0)
					{
						// Steps the cut back over a '\r' before the '\n' so "\r\n" endings do not
						// leave '\r' in the line.
						if (textSpan.Span [iLine - 1] == '\r')
							iLine--;
					}
					partial			= partial.Slice (0, iLine);
					isBroken		= true;
				}											   // Mac line enders
				else if	( (iLine	= partial.Span.IndexOf('\r'))>= 0) {
					int iNext		= iLine + 1;
					if (iNext		< textSpan.Length) {
						if (textSpan.Span [iNext] == '\n') {
							iNext++;
						}
					}
					charsMeasured	= iNext;	// skip line break char(s)
					partial			= partial.Slice (0, iLine);
					isBroken		= true;
				}
				else if (charsMeasured < textSpan.Length)
				{	bool    broken	= true;
					char    c		= textSpan.Span [charsMeasured];

					// If the characters right after the fit are whitespace, the break is already
					// at a word gap: all of that whitespace is consumed and the measured part is
					// kept as is.
					while   (c == ' ' || c=='\t' || c=='\r' || c=='\n')
					{	broken		= false;
						charsMeasured ++;
						if (charsMeasured >= textSpan.Length)	break;

						c = textSpan.Span [charsMeasured];
					}
					// Backs up to the last space inside the measured part; a space at index 0 or
					// no space at all keeps the cut where BreakText put it, splitting the word.
					if (broken)
					{
						iLine		= partial.Span.LastIndexOf (' ');
						if (iLine	> 0) {
							charsMeasured = iLine + 1;
							partial	= partial.Slice (0, iLine);
							isBroken= true;
						}
					}
				}

				// Shortened lines are measured again because BreakText's width covered the
				// characters that were cut off.
				if (isBroken)
				{	width			= Paint.MeasureText(partial.Span);
				}
				yield return (startIndex, partial.Length,  width);

				// When BreakText fits no characters (a single glyph wider than maxWidth), the
				// enumeration stops after yielding that empty span.
				if (charsMeasured <= 0)  break;

				startIndex			+= charsMeasured;

				textSpan			= textSpan.Slice(charsMeasured);
				continue;
			}
		}



		#endregion MeasureText SK

		#region MeasureText Wasteful

		/// <summary>
		/// Older splitter using the string BreakText overload, which returns each line as a new
		/// string and copies the rest of the text after each line.
		/// </summary>
		private IEnumerable<string>	_Wasteful_GetTextLines(string text, float maxWidth)
		{
			int		charsLeft		= text.Length;
			while (charsLeft > 0) {
				int charsMeasured	= (int)Paint.BreakText(text,  maxWidth,  out _,
														  out string line);

				// Cuts at the first '\r' in the measured line, consuming a following '\n' so
				// "\r\n" counts as one break.
				int iLine=line.IndexOf('\r');
				if (iLine >= 0) {
					int iNext		= iLine + 1;
					if (text.Length > iNext && text [iNext] == '\n') {
						charsMeasured = iNext + 1;
					} else {
						charsMeasured = iLine + 1;
					}
					line			= line.Substring (0, iLine);
				} else
				if (line != text) {
					// When the measured line is not the whole text, it backs up to the last space
					// after index 0 and resumes after it.
					iLine			= line.LastIndexOf(' ');
					if (iLine		> 0) {
						charsMeasured = iLine + 1;
						line		= line.Substring (0, iLine); 
					}
				}
				charsLeft		   -= charsMeasured;
				yield return line;
				if (charsMeasured  <= 0) break;
				if (charsLeft	   >  0) {
					text			= text.Substring (charsMeasured);
				}
				continue;
			}
		}


		#endregion


		#region MeasureText

		/// <summary>
		/// Forwards with NoMaxWidth, so only line-break characters split the text, and line spacing
		/// factor 1.
		/// </summary>
		public	System.Drawing.Size MeasureText(string text, int  startIndex, int endIndex)
		{
			return MeasureText(text, NoMaxWidth, startIndex, endIndex, 1.0f);
		}

		/// <summary>
		/// Null or empty text returns a zero Size without measuring; otherwise the whole text is
		/// measured on unbounded lines.
		/// </summary>
		public	System.Drawing.Size MeasureText(string text)
		{
			if (string.IsNullOrEmpty(text))
				return new Size();

			return MeasureText(text, NoMaxWidth, 0, text.Length - 1, 1.0f);
		}

		public	System.Drawing.Size MeasureText(string text, int maxWidth)
		{
			if (string.IsNullOrEmpty(text))
				return new Size();

			return MeasureText(text, maxWidth, 0, text.Length - 1, 1.0f);
		}

		public	System.Drawing.Size MeasureText(string text, int maxWidth, float lineSpacing)
		{
			if (string.IsNullOrEmpty(text))
				return new Size();

			return MeasureText(text, maxWidth, 0, text.Length - 1, lineSpacing);
		}

		public	System.Drawing.Size MeasureText(string text, int maxWidth, int startIndex, int endIndex, float lineSpacing)
		{
			return SKMeasureText(text, maxWidth, startIndex, endIndex, lineSpacing);
		}

		/// <summary>
		/// Replaces "\r\n" first so it becomes one "\n" rather than two, then any lone "\r":
		/// "a\r\nb\rc" becomes "a\nb\nc". Null or empty gives "", and text without '\r' comes back
		/// unchanged.
		/// </summary>
		public	string		NormalizeLineBreaks     (string s)
		{
			if (string.IsNullOrEmpty(s))	return "";

			if (!s.Contains		    ("\r"))	return  s;

			if (s.Contains			("\r\n")) 
				s				 = s.Replace("\r\n", "\n");

			if (s.Contains			("\r")) 
				s				 = s.Replace("\r", "\n");
			return					s;
		}

		#endregion MeasureText

		#region DrawText - instance

		/// <summary>
		/// 999999 for width and height acts as no limit, so only line breaks split the text.
		/// </summary>
		public void	DrawTextOutlined	(string text, SK.SKCanvas canvas, System.Drawing.Color color, System.Drawing.Color outlineColor
										, float x, float y
										, float borderThickness, float lineSpacing, float scale = 1, bool isCentered = false)
		{
			DrawTextOutlined (text, canvas, color, outlineColor, x, y, 999999, 999999, borderThickness, lineSpacing, scale, isCentered);
		}

		public void	DrawTextOutlined	(string text, SK.SKCanvas canvas, System.Drawing.Color color, System.Drawing.Color outlineColor
										, System.Drawing.Rectangle rect
										, float borderThickness, float lineSpacing, float scale = 1, bool isCentered = false)
		{
			DrawTextOutlined (text, canvas, color, outlineColor, rect.X, rect.Y, rect.Width, rect.Height, borderThickness, lineSpacing, scale, isCentered);
		}

		/// <summary>
		/// The border thickness is scaled by 0.7 before _SetColors turns it into a stroke width,
		/// e.g. thickness 1 at Size 12 gives about 2.26 px.
		/// </summary>
		public void	DrawTextOutlined	(string text, SK.SKCanvas canvas, System.Drawing.Color color, System.Drawing.Color outlineColor
										, float x, float y, float maxWidth, float maxHeight
										, float borderThickness, float lineSpacing, float scale = 1, bool isCentered = false)
		{
			float outlineThickness	= 0.7f * borderThickness;
			// Colors are set and lines drawn under the same lock so another thread cannot recolor
			// the shared paints between the two steps.
			lock (this.Lock)
			{
				_SetColors (color.ToSK(), outlineColor.ToSK(), outlineThickness);
				_DrawText  (text, canvas, x, y, maxWidth, maxHeight, isCentered, lineSpacing, 0, true);
			}
		}

		/// <summary>
		/// Draws through this font's Dips variant, uncentered.
		/// </summary>
		public void	DrawTextOutlinedDIPS	(string text, SK.SKCanvas canvas, System.Drawing.Color color, System.Drawing.Color outlineColor
											, float x, float y
											, float borderThickness, float lineSpacing, float scale = 1)
		{
			Dips.DrawTextOutlined (text, canvas, color, outlineColor, x, y, borderThickness, lineSpacing, scale, false);
		}

		/// <summary>
		/// Draws one unwrapped line with the outline stroke twice and then the plain fill twice,
		/// with no line breaking or cursor handling. Unlike DrawTextOutlined, the border thickness
		/// goes to _SetColors without the 0.7 factor, so thickness 1 at Size 12 gives about 2.83
		/// px.
		/// </summary>
		public void	DrawTextOutlined_DS	(string text, SK.SKCanvas canvas, System.Drawing.Color color, System.Drawing.Color outlineColor
										, float x, float y
										, float borderThickness, float lineSpacing, float scale = 1)
		{
			lock (this.Lock)
			{
				_SetColors (color.ToSK(), outlineColor.ToSK(), borderThickness);
				canvas.DrawText (text, x, y + _yOffset, OutlinePaint);
				canvas.DrawText (text, x, y + _yOffset, OutlinePaint);
				canvas.DrawText (text, x, y + _yOffset, Paint);
				canvas.DrawText (text, x, y + _yOffset, Paint);
			}
		}

		/// <summary>
		/// Goes through the wrapping DrawTextOutlined on the Dips font, not through
		/// DrawTextOutlined_DS.
		/// </summary>
		public void	DrawTextOutlined_DSDIPS	(string text, SK.SKCanvas canvas, System.Drawing.Color color, System.Drawing.Color outlineColor
											, float x, float y
											, float borderThickness, float lineSpacing, float scale = 1)
		{
			Dips.DrawTextOutlined (text, canvas, color, outlineColor, x, y, borderThickness, lineSpacing, scale, false);
		}

		/// <summary>
		/// Bitmap overloads draw through the canvas returned by GetCanvas for that bitmap.
		/// </summary>
		public void	DrawText (string text, Bitmap bitmap, System.Drawing.Color color, float x, float y, float lineSpacing)
		{
			DrawText (text, bitmap.GetCanvas(), color, x, y, lineSpacing);
		}

		/// <summary>
		/// 99999 as maxWidth and maxHeight acts as no limit for wrapping.
		/// </summary>
		public void	DrawText (string text, SK.SKCanvas canvas, System.Drawing.Color color, float x, float y, float lineSpacing)
		{
			DrawText (text, canvas, color, x, y, 99999, 99999, false, lineSpacing);
		}

		public void	DrawText (string text, SK.SKColor color, SK.SKCanvas canvas, float x, float y, float lineSpacing)
		{
			DrawText (text, color, canvas, x, y, 99999, 99999, false, lineSpacing);
		}

		public void	DrawText (string text, SK.SKCanvas canvas, System.Drawing.Color color, float x, float y, bool isCentered, float lineSpacing)
		{
			DrawText (text, canvas, color, x, y, 99999, 99999, isCentered, lineSpacing);
		}

		public void	DrawText (string text, SK.SKCanvas canvas, System.Drawing.Color color, SK.SKRect area, float lineSpacing)
		{
			DrawText (text, canvas, color, area.Left, area.Top, area.Width, area.Height, false, lineSpacing);
		}

		public void	DrawText (string text, SK.SKCanvas canvas, System.Drawing.Color color, SK.SKRect area, bool isCentered, float lineSpacing)
		{
			DrawText (text, canvas, color, area.Left, area.Top, area.Width, area.Height, isCentered, lineSpacing);
		}

		public void	DrawText (string text, SK.SKCanvas canvas, System.Drawing.Color color, float x, float y, float maxWidth, float maxHeight, float lineSpacing)
		{
			DrawText (text, canvas, color, x, y, maxWidth, maxHeight, false, lineSpacing);
		}

		public void	DrawText (string text, Bitmap bitmap, System.Drawing.Color color, float x, float y, float maxWidth, float maxHeight, bool isCentered, float lineSpacing)
		{
			DrawText (text, bitmap.GetCanvas(), color, x, y, maxWidth, maxHeight, isCentered, lineSpacing);
		}

		public void	DrawText (string text, SK.SKCanvas canvas, System.Drawing.Color color, float x, float y, float maxWidth, float maxHeight, bool isCentered, float lineSpacing)
		{
			DrawText (text, canvas, color, x, y, maxWidth, maxHeight, isCentered, lineSpacing, 0);
		}

		/// <summary>
		/// The cast to int selects the int minDestY overload; passing the float on would call this
		/// same method again.
		/// </summary>
		public void	DrawText (string text, SK.SKCanvas canvas, System.Drawing.Color color, float x, float y, float maxWidth, float maxHeight, bool isCentered, float lineSpacing, float minDestY)
		{
			DrawText (text, canvas, color, x, y, maxWidth, maxHeight, isCentered, lineSpacing, (int) minDestY);
		}

		/// <summary>
		/// Takes an SKColor, so it sets the fill color directly without converting from
		/// System.Drawing.Color.
		/// </summary>
		public void	DrawText (string text, SK.SKColor color, SK.SKCanvas canvas, float x, float y, float maxWidth, float maxHeight, bool isCentered, float lineSpacing)
		{
			lock (this.Lock)
			{
				_SetColor (color);
				_DrawText (text, canvas, x, y, maxWidth, maxHeight, isCentered, lineSpacing, 0, false);
			}
		}

		public void	DrawText (string text, Bitmap bitmap, System.Drawing.Color color, float x, float y, float maxWidth, float maxHeight, bool isCentered, float lineSpacing, int minDestY)
		{
			DrawText (text, bitmap.GetCanvas(), color, x, y, maxWidth, maxHeight, isCentered, lineSpacing, minDestY);
		}

		public void	DrawText (string text, SK.SKCanvas canvas, System.Drawing.Color color, float x, float y, float maxWidth, float maxHeight, bool isCentered, float lineSpacing, int minDestY)
		{
			lock (this.Lock)
			{
				_SetColor (color.ToSK());
				_DrawText (text, canvas, x, y, maxWidth, maxHeight, isCentered, lineSpacing, minDestY, false);
			}
		}

		/// <summary>
		/// For each wrapped line: measures its width when centering or underlining, strips the
		/// cursor marker, draws outlined or plain text at y + _yOffset, draws the cursor, advances
		/// y, then underlines. With centering, a 150 px line in a 200 px maxWidth starts 25 px
		/// right of x; a line wider than maxWidth is not shifted.
		/// </summary>
		private void _DrawText	(string text, SK.SKCanvas canvas
								, float x, float y, float maxWidth, float maxHeight
								, bool isCentered, float lineSpacing, int minDestY, bool isOutlined = false)
		{
			// The per-line advance: caller factor times the font's LineSpacing.
			float	lineAdvance		= lineSpacing * LineSpacing;
			bool	isUnderlined	= IsUnderlined;
			float	lineWidth		= 0;
			float	underlineOffset	= isUnderlined ? _ConfigureUnderline() : 0;

			foreach (string line in _GetTextLines (text, maxWidth))
			{
				float lineX			= x;
				// The non-short-circuit | is used; both flags are plain bools, so the result is
				// the same as ||.
				if (isCentered | isUnderlined) {
					lineWidth		= Paint.MeasureText (line);
					if (isCentered) {
						float slack	= maxWidth - lineWidth;
						if (slack > 0)	lineX += 0.5f * slack;
					}
				}

				// '\u0001' marks the cursor position
				int		iCursor			= line.IndexOf ('\u0001');
				// drawnLine is the line with the marker removed and beforeCursor the text left of
				// it; with the marker at the end, only the part before it is drawn.
				string	drawnLine		= line;
				string	beforeCursor	= line;
				if (iCursor >= 0) {
					beforeCursor		= drawnLine.Substring (0, iCursor);
					drawnLine			= beforeCursor;
					if (iCursor < line.Length - 1)
						drawnLine	   += line.Substring (iCursor + 1);
				}

				// Each line's baseline is its top y plus _yOffset.
				float lineY			= y + _yOffset;
				if (isOutlined) {
					// The outline stroke is drawn 0.4 px lower, then the stroke-and-fill paint is
					// drawn on top so the outline shows around the glyphs.
					canvas.DrawText (drawnLine, lineX, lineY + 0.4f, OutlinePaint);
					canvas.DrawText (drawnLine, lineX, lineY,		 OutlineFillPaint);
				} else {
					canvas.DrawText (drawnLine, lineX, lineY,		 Paint);
				}

				// The cursor x is the width of the text before the marker, which is 0 when the
				// marker starts the line; it is drawn only while the shared flash flag is on.
				if (iCursor >= 0 && Drawing.IsNextCursorFlashOn) {
					float cursorX	= MeasureText (beforeCursor).Width;
					Drawing.DrawCursor (this, canvas, lineX + cursorX, lineY, Paint.Color, BaseHeight * 0.1f);
				}

				// y is advanced before underlining, so the underline sits just above the next
				// line's top: with y 0, LineSpacing 20 and Size 12, at about 18.96.
				y				   += lineAdvance;
				if (isUnderlined) {
					float underlineY = y - underlineOffset;
					canvas.DrawLine (lineX, underlineY, lineX + lineWidth, underlineY, UnderlinePaint);
				}
			}
		}

		/// <summary>
		/// Draws one line at top y using the same offsets as _DrawText: outline 0.4 px lower then
		/// outline-fill, or just the fill paint.
		/// </summary>
		private void _DrawTextLine (string line, float lineX, float y, SK.SKCanvas canvas, bool isOutlined)
		{
			if (isOutlined) {
				canvas.DrawText (line, lineX, y + _yOffset + 0.4f, OutlinePaint);
				canvas.DrawText (line, lineX, y + _yOffset,		   OutlineFillPaint);
				return;
			}
			canvas.DrawText (line, lineX, y + _yOffset, Paint);
		}

		/// <summary>
		/// DIPS overloads forward the same arguments to this font's Dips variant.
		/// </summary>
		public void	DrawTextDIPS (string text, SK.SKCanvas canvas, System.Drawing.Color color, float x, float y, float lineSpacing)
		{
			Dips.DrawText (text, canvas, color, x, y, 99999, 99999, false, lineSpacing);
		}

		public void	DrawTextDIPS (string text, SK.SKCanvas canvas, System.Drawing.Color color, float x, float y, bool isCentered, float lineSpacing)
		{
			Dips.DrawText (text, canvas, color, x, y, 99999, 99999, isCentered, lineSpacing);
		}

		public void	DrawTextDIPS (string text, SK.SKCanvas canvas, System.Drawing.Color color, SK.SKRect area, float lineSpacing)
		{
			Dips.DrawText (text, canvas, color, area.Left, area.Top, area.Width, area.Height, false, lineSpacing);
		}

		public void	DrawTextDIPS (string text, SK.SKCanvas canvas, System.Drawing.Color color, SK.SKRect area, bool isCentered, float lineSpacing)
		{
			Dips.DrawText (text, canvas, color, area.Left, area.Top, area.Width, area.Height, isCentered, lineSpacing);
		}

		public void	DrawTextDIPS (string text, SK.SKCanvas canvas, System.Drawing.Color color, float x, float y, float maxWidth, float maxHeight, float lineSpacing)
		{
			Dips.DrawText (text, canvas, color, x, y, maxWidth, maxHeight, false, lineSpacing);
		}

		public void	DrawTextDIPS (string text, SK.SKCanvas canvas, System.Drawing.Color color, float x, float y, float maxWidth, float maxHeight, bool isCentered, float lineSpacing)
		{
			Dips.DrawText (text, canvas, color, x, y, maxWidth, maxHeight, isCentered, lineSpacing, 0);
		}

		public void	DrawTextDIPS (string text, SK.SKCanvas canvas, System.Drawing.Color color, float x, float y, float maxWidth, float maxHeight, bool isCentered, float lineSpacing, int minDestY)
		{
			Dips.DrawText (text, canvas, color, x, y, maxWidth, maxHeight, isCentered, lineSpacing, minDestY);
		}

		/// <summary>
		/// Uses the family name hard-coded here and lets Loading find or load the font.
		/// </summary>
		public static iFont GetOrCreate (float emSize, FontStyle style)
		{
			return GetOrCreate ("Tahoma", emSize, style);
		}

		public static iFont GetOrCreate (string familyName, float emSize, FontStyle style)
		{
			return Loading.GetOrCreate (familyName, emSize, style);
		}

		#endregion DrawText - instance

		#region IEnumerator

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>Gets an enumerator for the characters in this font.</summary>
		/// <returns>Enumerator.</returns>
		public IEnumerator<Character> GetEnumerator()
		{
			// Skips slots whose Char is 0, which are the unset slots of the directly indexed
			// array.
			int maxIndex	= _characters.Length;
			for (int i = 0; i < maxIndex; i++)
			{
				Character d = _characters[i];
				if (d.Char != 0)
					yield return d;
			}
		}

		#endregion IEnumerator

		#region Character

		/// <summary>
		/// Per-glyph metrics plus the offset of its pixel words; Serialize writes it as 9 bytes.
		/// </summary>
		public struct Character
		{
			/// <summary>
			/// Stored in one byte, so the setter keeps only the low 8 bits of the code: code 256
			/// would read back as 0.
			/// </summary>
			public char Char
			{
				get { return (char) _charValue; }
				set { _charValue = (byte) value; }
			}

			private byte _charValue;
			public byte	 Height;
			public byte	 Width;
			public sbyte OffsetY;
			public sbyte OffsetX;
			public byte	 XAdvance;
			/// <summary>
			/// Index of the glyph's first word in PixelData; the loader's cast keeps only 16 bits,
			/// so offsets are exact only while PixelData has fewer than 65536 words.
			/// </summary>
			public ushort PixelDataOffset;

			public override string		ToString()
			{
				return Char.ToString();	
			}

			/// <summary>
			/// Pixels are packed row by row with no row padding, 16 per word starting at the low
			/// bits. For Width 10 and pixel (3, 2): offset 23, word 1 of the glyph, slot 7, shift
			/// 14; the 2 bits found index IntensityLevels.
			/// </summary>
			public int		GetPixelIntensity_2bpp(int x, int y, iFont font)
			{
				int		offset		= y * Width + x;
				int		index		= offset >> 4;
				int		subIndex	= offset - (index << 4);
				index						+= PixelDataOffset;
				int		shift				= subIndex * 2;
				var     bits				=  (int) ( font.PixelData [index]>>>shift ) & 0x3;
				int		intensity			= font.IntensityLevels[ bits ];
				return	intensity;
			}

			/// <summary>
			/// 8 pixels per word at 4 bits each. For Width 10 and pixel (3, 2): offset 23, word 2,
			/// slot 7, shift 28. The nibble times 16 is the intensity, e.g. 7 gives 112, except 15,
			/// which gives full 255.
			/// </summary>
			public int		GetPixelIntensity_4bpp(int x, int y, iFont font)
			{
				int		offset		= y * Width + x;
				int		index		= offset >> 3;
				int		subIndex	= offset - (index << 3);
				index						+= PixelDataOffset;
				int		shift				= subIndex * 4;
				uint	bits				= ( font.PixelData[index] >> shift ) & 0xf;

				int		intensity	= (int) bits << 4;
				if (bits == 15)	intensity = 255;		// max value

				return	intensity;
			}

			/// <summary>
			/// Reads the glyph rectangle from the atlas, quantizes each pixel to an index, writes
			/// the quantized grey back into the atlas, packs the indices into words and appends
			/// them to the font's PixelData, recording where they start. Each glyph starts on a new
			/// word because the packing state is local.
			/// </summary>
			public void		HydratePixelDataFromImage
											  (Bitmap		fontImage
											  ,	iFont		font
											  , System.Drawing.Rectangle
											   bounds
											  , int[]		intensityThresholds)
			{
				var		pixelIndices	= new List<uint>();

				// get pixel indices from bitmap data
				for (int y = 0; y < bounds.Height; y++)
				{
					for (int x = 0; x < bounds.Width;  x++)
					{
						System.Drawing.Color bitmapPixel  = fontImage.GetPixel(x+bounds.X, y+bounds.Y);
						uint    hiPixelIndex;
						// Only the red channel is read.
						int		intensity			= bitmapPixel.R; // assuming RG and B channels all have the same values
					if (Is4bpp)
						{	
						    // The top nibble of the red value, e.g. 100 gives 6 and 255 gives 15.
						    hiPixelIndex = (uint)(intensity >>> 4 & 0xF);       // Convert 0-255 to 0-15

							// Non-bold glyphs are pushed one step brighter before the remap below.
							if  (!font.IsBold)
								hiPixelIndex++;

							// Low values are pulled down and values from 10 up jump by one, so
							// indices 8, 9 and 10 are never produced. Example R 100 non-bold: 6,
							// plus 1 is 7, mapped to 5, intensity 80; bold: 6 maps to 4, intensity
							// 64. Non-bold R 255 becomes 16, which the default case keeps and the
							// clamp below turns into 15 and 255.
							switch (hiPixelIndex)
							{
							   default:								break;  // do nothing
								case  1 :	hiPixelIndex	= 0;	break;
								case  2 :	hiPixelIndex	= 0;	break;
								case  3 :	hiPixelIndex	= 1;	break;
								case  4 :	hiPixelIndex	= 2;	break;
								case  5 :	hiPixelIndex	= 3;	break;
								case  6 :	hiPixelIndex	= 4;	break;
								case  7 :	hiPixelIndex	= 5;	break;
								case  8 :	hiPixelIndex	= 6;	break;
								case  9 :	hiPixelIndex	= 7;	break;
								case 10 :	hiPixelIndex	= 11;	break;
								case 11 :	hiPixelIndex	= 12;	break;
								case 12 :	hiPixelIndex	= 13;	break;
								case 13 :	hiPixelIndex	= 14;	break;
								case 14 :	hiPixelIndex	= 15;	break;  // brightness max (15)
								case 15 :	hiPixelIndex	= 15;	break;  // brightness max (15)
							}
							// Nibble 15 becomes 255 rather than 240 so full coverage stays pure
							// white, matching GetPixelIntensity_4bpp.
							intensity					= ((int) hiPixelIndex) << 4;
							if (hiPixelIndex>=15)	{
								hiPixelIndex			= 15;
								intensity				= 255;		// max value
							}

						}	// Is 4bpp
						else
						{
							// Thresholds are tested from highest down: with {160, 80, 32}, red 100
							// is above 80 and becomes index 2.
							if (intensity > intensityThresholds[0]) {
								hiPixelIndex= 3;
								intensity	= 255;			// max value
							} else if (intensity > intensityThresholds[1]) {
								hiPixelIndex= 2;
								intensity	= 160;			// 255 * 2/3 (rounded)
							} else if (intensity > intensityThresholds[2]) {
								hiPixelIndex= 1;
								intensity	= 80;			//  255 * 1/3 (rounded)
							} else {
								hiPixelIndex= 0;
								intensity	= 0;
							}
						}
						// Indices are collected in row-major order, the order the
						// GetPixelIntensity methods assume.
						pixelIndices.Add(hiPixelIndex);

						// Update the bitmap pixel intensity to reduced levels based on the blackPoint.  This is mainly
						// to allow better visible debugging.
						System.Drawing.Color  setColor  = System.Drawing.Color.FromArgb(intensity, intensity, intensity);
						fontImage.SetPixel ( x + bounds.X
										   , y + bounds.Y
										   , setColor);
					}
				}

				// convert pixel indices to 32 bit values
				int     bpp		= (Is4bpp)  ?  4  :  2;
				// At 4 bits, a 3×3 glyph has 9 pixels: 1 + 9 × 4 / 32 = 2 words reserved.
				var		vals	= new List<uint>(1 + pixelIndices.Count * bpp / 32);	// Allocate enough room for all the pixels -- prevent enlargements


				uint    val     = 0;
                int     bits    = 0;
				foreach (uint v in pixelIndices)
				{
					// Each index is shifted into the next free bits from the low end; once 32 bits
					// are used the word is stored and a new one begun, so a 3×3 glyph at 4 bits
					// fills one word with 8 pixels and a second with 1.
					uint a = v << bits;
					val	  |= a; 	bits += bpp;

					if (bits >= 32)
					{	vals.Add(val);		val		= 0;		bits 	= 0;
					}
				}
				// Stores the last, partly filled word.
				if (bits > 0)
				{	vals.Add(val);		val		= 0;
				}

				// The offset is taken before appending, so it points at this glyph's first word.
				PixelDataOffset  = (ushort) font.PixelData.Count;
					font.PixelData.AddRange (vals);
			}

			#region BinaryStream serialization

			/// <summary>
			/// Layout: ushort code, Height, Width, OffsetY, OffsetX, XAdvance, ushort
			/// PixelDataOffset; Deserialize reads the same order. The code comes as a separate
			/// ushort because Char keeps only 8 bits.
			/// </summary>
			public void		Serialize		(ushort		charValue
											,BinaryWriter writer)
			{
				writer.Write(charValue);
				writer.Write(Height);
				writer.Write(Width);
				writer.Write(OffsetY);
				writer.Write(OffsetX);
				writer.Write(XAdvance);
				writer.Write(PixelDataOffset);
			}

			/// <summary>
			/// Object initializers assign in textual order, so the reads run in the same order
			/// Serialize wrote the fields.
			/// </summary>
			public	static	Character
							Deserialize(BinaryReader reader
										,out  ushort charValue
										)
			{
				charValue				= reader.ReadUInt16();
				var imageInfo = new Character()
								{
									Char			= (char) charValue,
									Height			= reader.ReadByte(),
									Width			= reader.ReadByte(),
									OffsetY			= reader.ReadSByte(),
									OffsetX			= reader.ReadSByte(),
									XAdvance		= reader.ReadByte(),
									PixelDataOffset	= reader.ReadUInt16()
								};
				return imageInfo;
			}

			#endregion BinaryStreamSerialization

		}	// struct Character



		#endregion


		#region Drawing - Public Static helpers

		public	struct	DrawTextResult
		{
			public int BlockWidth { get; set; }
			public int NTextLines { get; set; }
			public DrawTextResult (int blockWidth, int nTextLines) {	BlockWidth = blockWidth;  NTextLines = nTextLines;	}
		}

		/// <summary>
		/// Static helpers that fill in defaults and forward to the font's instance draw methods;
		/// also holds the shared cursor paint and the cursor flash flag.
		/// </summary>
		public	class Drawing
		{
			/// <summary>
			/// Outlined text at (x, y) in the font, for the map layers' labels.
			/// </summary>
			public static void DrawTextOutlined(string text, iFont font, SK.SKCanvas canvas, System.Drawing.Color color, System.Drawing.Color outlineColor,
				float x, float y, float outlineWidth = 1f, float renderScale = 1f, bool isCentered = false)
			{
				// Line spacing 1 and the render scale goes in as the scale argument.
				font.DrawTextOutlined(text, canvas, color, outlineColor, x, y, outlineWidth, 1f, renderScale, isCentered);
			}

			/// <summary>
			/// Outlined text into a bitmap; opacityText (0 to 1) scales the text colour's alpha.
			/// </summary>
			public static void DrawTextOutlined(string text, iFont font, Bitmap bitmap, System.Drawing.Color color, System.Drawing.Color outlineColor,
				float x, float y, float outlineWidth = 1f, float opacityText = 1f)
			{
				// Color alpha times opacity, clamped to 0..255: alpha 200 at 0.5 gives 100, at 2
				// gives 255, at a negative opacity gives 0.
				int alpha = Math.Max(0, Math.Min(255, (int)(color.A * opacityText)));
				font.DrawTextOutlined(text, bitmap.GetCanvas(), System.Drawing.Color.FromArgb(alpha, color), outlineColor, x, y, outlineWidth, 1f);
			}

			/// <summary>
			/// Text at (x, y) with normal line spacing.
			/// </summary>
			public static void DrawText(string text, iFont font, SK.SKCanvas canvas, System.Drawing.Color color, float x, float y)
			{
				font.DrawText(text, canvas, color, x, y, 1f);
			}

			public static void DrawText(string text, iFont font, Bitmap bitmap, System.Drawing.Color color, int x, int y)
			{
				font.DrawText(text, bitmap, color, x, y, 1f);
			}

			/// <summary>
			/// Forwards to the Rectangle overload with line spacing 1, which wraps within the
			/// area's width.
			/// </summary>
			public static void DrawText(string text, iFont font, SK.SKCanvas canvas, System.Drawing.Color color, System.Drawing.Rectangle area)
			{
				DrawText(text, font, canvas, color, area, 1f);
			}

			/// <summary>
			/// One paint shared by all fonts; DrawCursor sets its color and width on each call.
			/// </summary>
			static	SK.SKPaint s_CursorPaint=  new SK.SKPaint()
											{
												Color		 = SK.SKColors.Black,
												StrokeWidth	 = 3
											   };
			/// <summary>
			/// Read by _DrawText on every line with a cursor marker; the cursor is drawn only while
			/// this is true, so callers toggle it to blink.
			/// </summary>
			public	static	bool IsNextCursorFlashOn = true;

			#region DrawTextOutlined

			/// <summary>
			/// Integer outline width is passed as the border thickness, which the font scales by
			/// 0.7; scale is always 1.
			/// </summary>
			public static void	DrawTextOutlined   (string		text
										  	  ,iFont		font
										  	  ,Bitmap		bitmap
										  	  ,System.Drawing.Color	color
										  	  ,System.Drawing.Color	outlineColor
										  	  ,float			x
										  	  ,float			y
										 	  ,int				outlineWidth = 1
											  ,float			lineSpacing = 1f
											  , bool			isCentered = false)
			{
				font.DrawTextOutlined
										 (text
										 ,bitmap.GetCanvas()
										 ,color
										 ,outlineColor
										 ,x
										 ,y
										 ,outlineWidth
										 ,lineSpacing
										 ,1
										 ,isCentered
										 );
			}
			
			public static void	DrawTextOutlined   (string		text
										  	  ,iFont		font
										  	  ,SK.SKCanvas	canvas
										  	  ,System.Drawing.Color	color
										  	  ,System.Drawing.Color	outlineColor
										  	  ,float			x
										  	  ,float			y
										 	  ,int				outlineWidth = 1
											  ,float			lineSpacing = 1f
											  , bool			isCentered = false)
			{
				font.DrawTextOutlined
										 (text
										 ,canvas
										 ,color
										 ,outlineColor
										 ,x
										 ,y
										 ,outlineWidth
										 ,lineSpacing
										 ,1
										 ,isCentered
										 );
			}

			public static void	DrawTextOutlined   (string		text
										  	  ,iFont		font
										  	  ,Bitmap		bitmap
										  	  ,System.Drawing.Color	color
										  	  ,System.Drawing.Color	outlineColor
										  	  ,int				x
										  	  ,int				y
										 	  ,int				outlineWidth = 1
											  ,float			lineSpacing = 1f
											  , bool			isCentered = false)
			{
				font.DrawTextOutlined
										 (text
										 ,bitmap.GetCanvas()
										 ,color
										 ,outlineColor
										 ,x
										 ,y
										 ,outlineWidth
										 ,lineSpacing
										 ,1
										 ,isCentered
										 );
			}

			
			public static void	DrawTextOutlined   (string		text
										  	  ,iFont		font
										  	  ,SK.SKCanvas	canvas
										  	  ,System.Drawing.Color	color
										  	  ,System.Drawing.Color	outlineColor
										  	  ,int				x
										  	  ,int				y
										 	  ,int				outlineWidth = 1
											  ,float			lineSpacing = 1f
											  ,bool				isCentered = false)
			{
				font.DrawTextOutlined
										 (text
										 ,canvas
										 ,color
										 ,outlineColor
										 ,x
										 ,y
										 ,outlineWidth
										 ,lineSpacing
										 ,1
										 ,isCentered
										 );
			}

			public static void	DrawTextOutlined   (string		text
										  	  ,iFont		font
										  	  ,Bitmap		bitmap
										  	  ,System.Drawing.Color	color
										  	  ,System.Drawing.Color	outlineColor
										  	  ,System.Drawing.Rectangle
													rect
										 	  ,int				outlineWidth = 1
											  ,float			lineSpacing = 1f
											  , bool			isCentered = false)
			{
				font.DrawTextOutlined
										 (text
										 ,bitmap.GetCanvas()
										 ,color
										 ,outlineColor
										 ,rect
										 ,outlineWidth
										 ,lineSpacing
										 ,1
										 ,isCentered
										 );
			}

			public static void	DrawTextOutlined  (string		text
											,iFont			font
											,Bitmap			bitmap
										  	,System.Drawing.Color	color
										  	,System.Drawing.Color	outlineColor
										  	,int			x
										  	,int			y
										  	,int			maxWidth
										  	,int			maxHeight
										 	,int			outlineWidth = 1
											,float			lineSpacing = 1f
											, bool			isCentered = false)
			{
				font.DrawTextOutlined
										 (text
										 ,bitmap.GetCanvas()
										 ,color
										 ,outlineColor
										 ,x
										 ,y
										 ,maxWidth
										 ,maxHeight
										 ,outlineWidth
										 ,lineSpacing
										 ,1
										 ,isCentered
										 );
			}

			#endregion DrawTextOutlined


			#region DrawText

			/// <summary>
			/// Draws with no wrap limit (99999) and uncentered.
			/// </summary>
			public static void	DrawText	(			string			text
, iFont			font
, SK.						SKCanvas    canvas
, System.Drawing.Color color
, float			x
, float			y
, float			lineSpacing)
			{
				font.DrawText (text
					,canvas
					,color
					,x
					,y
					,99999
					,99999
					,false
					,lineSpacing);
			}

			public static void DrawText(string text, iFont font, Bitmap bitmap, System.Drawing.Color color
				, int x, int y
				, float lineSpacing = 1f)
			{
				font.DrawText(text
					,bitmap
					,color
					,x
					,y
					,99999
					,99999
					,false
					, lineSpacing);
			}

			public static void DrawText(string text, iFont font, Bitmap bitmap, System.Drawing.Color color, int x, int y, bool isCentered, float lineSpacing)
			{
				font.DrawText(text
					,bitmap
					,color
					,x
					,y
					,99999
					,99999
					,isCentered
					, lineSpacing);
			}

			/// <summary>
			/// Wraps within the area's width, starting at its top-left corner.
			/// </summary>
			public static void DrawText(string text, iFont font, SK.SKCanvas canvas, System.Drawing.Color color, System.Drawing.Rectangle area	, float lineSpacing)
			{
				font.DrawText (text
					,canvas
					,color
					,area.X
					,area.Y
					,area.Width
					,area.Height
					,false
					,lineSpacing
					,0);
			}

			public static void DrawText(string text, iFont font, Bitmap bitmap, System.Drawing.Color color, System.Drawing.Rectangle area, float lineSpacing = 1f)
			{
				font.DrawText(text
					,bitmap
					,color
					,area.X
					,area.Y
					,area.Width
					,area.Height
					,false
					, lineSpacing);
			}

			public static void DrawText(string text, iFont font, SK.SKCanvas canvas, System.Drawing.Color color, System.Drawing.Rectangle area, bool isCentered, float lineSpacing)
			{
				font.DrawText(text
					,canvas
					,color
					,area.X
					,area.Y
					,area.Width
					,area.Height
					,isCentered
					,lineSpacing
					);
			}

			public static void DrawText(string text, iFont font, Bitmap bitmap, System.Drawing.Color color, System.Drawing.Rectangle area, bool isCentered, float lineSpacing)
			{
				font.DrawText(text
					,bitmap
					,color
					,area.X
					,area.Y
					,area.Width
					,area.Height
					,isCentered
					, lineSpacing);
			}

			public static void DrawText(string text, iFont font, Bitmap bitmap, System.Drawing.Color color, int x, int y, int maxWidth, int maxHeight, float lineSpacing = 1f)
			{
				font.DrawText(text
					,bitmap
					,color
					,x
					,y
					,maxWidth
					,maxHeight
					,false
					,lineSpacing);
			}

			public static void DrawText(string text, iFont font, Bitmap bitmap, System.Drawing.Color color, int x, int y, int maxWidth, int maxHeight, bool isCentered, float lineSpacing)
			{
				font.DrawText(text
					,bitmap
					,color
					,x
					,y
					,maxWidth
					,maxHeight
					,isCentered
					,lineSpacing
					,0);
			}

			public static void DrawText(string text, iFont font, Bitmap bitmap, System.Drawing.Color color, int x, int y, int maxWidth, int maxHeight, bool isCentered, float lineSpacing, int minDestY)
			{
				font.DrawText(text
					,bitmap
					,color
					,x
					,y
					,maxWidth
					,maxHeight
					,isCentered
					,lineSpacing
					,minDestY);
			}

			/// <summary>
			/// Draws on the canvas of the graphics obtained from the BitmapData.
			/// </summary>
			public static void DrawText(string  text, iFont font, BitmapData bd, System.Drawing.Color color, int x, int y, int maxWidth, int maxHeight, bool isCentered, float lineSpacing, int minDestY)
			{
				font.DrawText(text
					,bd.GetGraphics().Canvas
					,color
					,x
					,y
					,maxWidth
					,maxHeight
					,isCentered
					,lineSpacing
					,minDestY);
			}

			public static void DrawText(string text, iFont font, SK.SKCanvas canvas, System.Drawing.Color color, int x, int y, int maxWidth, int maxHeight, bool isCentered, float lineSpacing, int minDestY)
			{
				font.DrawText(text
					,canvas
					,color
					,x
					,y
					,maxWidth
					,maxHeight
					,isCentered
					,lineSpacing
					,minDestY);
			}


			/// <summary>
			/// Draws a vertical line one LineHeight tall ending shiftUp below y. With LineHeight 20
			/// and BaseHeight 16: shiftUp = 0.5 × 4 + 1.6 = 3.6, so it runs from y + 3.6 up to y −
			/// 16.4. Called from _DrawText while that thread already holds font.Lock; C# lock is
			/// re-entrant, so taking it again does not block.
			/// </summary>
			public static void	DrawCursor		(iFont	font
												,SK.SKCanvas		
												 canvas
												, float x, float y
												, SK.SKColor color
												,float	penWidth)
			{
				SK.SKPaint	paint	= s_CursorPaint;
				lock (font.Lock)
				{
					paint.Color				= color;
					paint.StrokeWidth		= penWidth;
					float shiftUp			= 0.5f * (font.LineHeight - font.BaseHeight) + 0.1f * font.BaseHeight;
					float yAdj				= y + shiftUp;
					canvas.DrawLine(x, yAdj, x, yAdj - font.LineHeight, paint);
				}
			}

			#endregion DrawText
		}	// Class Drawing

		#endregion Drawing - Public Static helpers

		#region iFontsLoaderSaver

		/// <summary>
		/// Font loading and the process-wide caches: loaded fonts by FontID, fonts of each family
		/// sorted by size, and pixel words by .bin path.
		/// </summary>
		public static class Loading
		{
			/// <summary>
			/// The first int of a .bin file must match this or the binary load is refused.
			/// </summary>
			public const
				  int		FormatVersion = 100001;

			/// <summary>
			/// Fonts returned by GetOrCreate, keyed by FontID; a fallback font is stored under the
			/// requested ID.
			/// </summary>
			static	Dictionary<string, iFont>
							s_LoadedFonts = new Dictionary<string, iFont> ();

			/// <summary>
			/// Per family, loaded fonts in ascending Size.
			/// </summary>
			static	Dictionary<string, List<iFont>> 
							s_SortedFonts = new Dictionary<string, List<iFont>> ();

			/// <summary>
			/// Keyed by .bin path, so fonts loaded from the same file share one pixel list.
			/// </summary>
			static	Dictionary<string, List<uint>>
							s_PixelDataCache = new Dictionary<string, List<uint>> ();

			/// <summary>
			/// Added to only after parsing a text .fnt; binary loads set BytesUsed but do not add
			/// to this total.
			/// </summary>
			public static
					int		TotalFontBytesUsed = 0;

			public static iFont	GetOrCreate	(string  familyName
										, float  emSize
										, FontStyle style)
			{
				iFont font = null;
				return GetOrCreate(ref font,
									familyName,
									emSize,
									style);
			}

			public static iFont GetOrCreate (ref iFont font,
											  float emSize,
											  FontStyle style)
			{
				return GetOrCreate (ref font,
									"Tahoma",
									emSize,
									style);
			}

			/// <summary>
			/// A non-null font passed in is returned as is. Any exception during lookup or loading
			/// makes this return null.
			/// </summary>
			public static iFont	GetOrCreate	(ref iFont font,
											  string familyName,
											  float emSize,
											  FontStyle style)
			{
				if (font != null) return font;

				try
				{
					// Fractional sizes under 11 go to the nearest half and larger ones to the
					// nearest whole, so more sizes share one cached font: 7.3 gives 7.5, 12.6
					// gives 13. Math.Round rounds halves to even, so 7.25 gives 7 and 12.5 gives
					// 12.
					if (emSize != (int)emSize)
					{
						if (emSize < 11)
						    emSize = (float) Math.Round (2.0 * emSize) * 0.5f;
						else
						    emSize = (float) Math.Round (emSize);
					}

					string fontID = iFont._GetFontID (familyName, emSize, style);

					// Only a cache miss loads, and _Create stores the result in the cache by
					// default.
					if (!s_LoadedFonts.TryGetValue (fontID, out font)) {
						font = _Create(ref font, familyName, emSize, style, fontID);
					}
					return font;
				}
				catch
				{
					return null;
				}
			}

			/// <summary>
			/// Uses the hard-coded family; the public Create path does not store the font in the
			/// loaded-font cache.
			/// </summary>
			public static iFont Create(float emSize, FontStyle style)
			{
				string familyName = "Tahoma";
				string fontID	  = iFont._GetFontID (familyName, emSize, style);

				iFont font 		  = null;
				return Create(ref font, familyName, emSize, style, fontID);
			}

			public static iFont Create(ref iFont font,
										string familyName,
										float emSize,
										FontStyle style,
										string fontID)
			{
				return _Create(ref font, familyName, emSize, style, fontID, false);
			}

			/// <summary>
			/// Loads the font, or falls back to a smaller one. With caching, the fallback is stored
			/// under the requested ID; without it, an error is logged and a clone of the fallback
			/// is returned so the caller's copy has its own paints and lock. A successful load is
			/// cached only when allowed, but is added to its family's sorted list either way.
			/// </summary>
			private static iFont _Create(ref iFont font,
										string familyName,
										float emSize,
										FontStyle style,
										string fontID,
										bool storeToCache = true)
			{
				font = LoadFromFile(familyName,
									emSize,
									style);
				if (font == null)
				{
					font = _GetNextSmallestFont (familyName, emSize, style);
					if (storeToCache)
						s_LoadedFonts.Add (fontID, font);
					else {
						Log.Error ("iFont.Create() - not found!   Resort to using cached font... not allowed: {0}, {1}",
									emSize, 
									style); 
						font = font.Clone();
					}
					return font;
				}

				if (storeToCache)
					s_LoadedFonts[fontID]	 = font;

				List<iFont> fonts;	// group them with a sorted list for emergency swap-out for smaller fonts
				if (!s_SortedFonts.TryGetValue (familyName, out fonts))
				{
					fonts						 = new List<iFont>();
					s_SortedFonts.Add (familyName, fonts);
				}
				// Inserts before the first font of larger size, so equal sizes keep their load
				// order: [8, 10, 12] plus 11 gives [8, 10, 11, 12].
				for (int i = 0; i <= fonts.Count; i++)
				{
					if (i == fonts.Count) {
                        fonts.Add(font); break;
					} else {
				        iFont  testFont = fonts[i];
					    if (font.Size < testFont.Size)	{
						  fonts.Insert (i, font);  break;
					    }
					}
				}

				return												 font;
			}

			/// <summary>
			/// Steps the size down by one each pass and asks iFonts.GetFont for it, returning the
			/// first non-null result; familyName only appears in the log. From 7.5 the first try is
			/// 6.5, which rounds to even, 6.
			/// </summary>
			public static iFont _GetNextSmallestFont (string	   familyName
													 , float	   emSize
													 , FontStyle   style
													 )
			{
				Log.Warn ("Missing Font: {0}, {1}, {2}",
								 familyName, emSize, style);
				// The loop ends only when a font is returned.
				while (true)
				{	emSize--;
					iFont fallBackFont	= iFonts.GetFont ((int) Math.Round(emSize), style);
					if   (fallBackFont != null)	return fallBackFont;

					Log.Warn (	"Failed to load Font: {0}, {1}, {2}",
									familyName, emSize, style);
				}
			}

			public static bool LoadFromBinary(iFont font, string fontFilePath)
			{
				// The .bin sits next to the .fnt under its full name, e.g. "Sans_12.fnt.bin".
				fontFilePath += ".bin";
				if (!File.Exists(fontFilePath))   return false;

				Stream		stream = null;
				BinaryReader reader= null;
				try {       stream = new FileStream (fontFilePath, FileMode.Open, FileAccess.Read);
							// The shared call can hand back a different stream; the file stream is
							// then closed and the shared one read instead.
							Stream sharedStream
									= Utilities.MemoryStreams.GetShared("LoadFont", fontFilePath, stream, (int) stream.Length, false, out byte[] buffer);
							if (sharedStream != stream) {
								stream.Close();
								stream = sharedStream;
							}

							// After the version int come LineHeight, BaseHeight, the character
							// array length, the count of stored characters, each character as 9
							// bytes, the pixel word count, then the pixel words.
							reader					= new BinaryReader (stream);

				// Version info
					if (reader.ReadInt32() != FormatVersion)		
						return false;

				// Read global data
					font.LineHeight		= reader.ReadInt32();
					font.BaseHeight		= reader.ReadInt32();

					int  charDefArrayLength = reader.ReadInt32();
					// The array length is the highest code plus one, so each glyph is stored at
					// the index equal to its code.
					font._maxCharIndex	= charDefArrayLength - 1;
					font     ._characters	= new Character[charDefArrayLength];

				// Load Character Data
							int numDefinedChars = reader.ReadInt32();
					for (int i = 0; i < numDefinedChars; i++) {
						Character fontDef = Character.Deserialize(reader, out ushort charValue);
						font._characters [charValue] = fontDef;
					}

				// PixelData
							int numPixels	= reader.ReadInt32();
					font.PixelData			= null;

				// A path already in the cache reuses its list and skips reading the pixel words;
				// on a miss the out parameter has set the field to null and a new list is read and
				// cached.
				if (!s_PixelDataCache.TryGetValue (fontFilePath, out font.PixelData))
				{
					font.PixelData			= new List<uint>(numPixels);
					for (int i = 0; i < numPixels; i++) {
						uint pixelData		= reader.ReadUInt32();
						font.PixelData.Add(pixelData);
					}
					s_PixelDataCache.Add(fontFilePath, font.PixelData);
				}
					font.BytesUsed			= (int) ((IHasByteSize) font).GetByteSize();
				}
				catch (Exception ex)
				{
					Log.Error("iFont.LoadFromBinary() - failed with exception: {0}, {1}", fontFilePath, ex);
					return false;
				} finally  {
					// The finally block closes the reader and stream on every exit, including the
					// early return on a version mismatch.
					if	 (reader != null)		reader.Close();
					if	 (stream != null)		stream.Close();
				}
				return true;
			}

			/// <summary>
			/// Builds the font with its paints and metrics, then fills the glyph data from the .bin
			/// if present, otherwise by parsing the text .fnt and its atlas image.
			/// </summary>
			public  static iFont LoadFromFile(string 
												familyName
											 , float emSize
											 , FontStyle style)
			{
				var newFont			= new iFont(familyName, emSize, style);				// set up font with name, size, and style; but no loaded fnt data
				string fontID		= newFont.FontID;
				// Underlined fonts share the glyph files of their non-underlined style:
				// "Sans_12bu" loads "Sans_12b" and "Sans_12u" loads "Sans_12".
				if (fontID.EndsWith("u"))		fontID	= fontID.Substring(0, fontID.Length - 1);
				string fontFilepath	= Constants.FontsDir
									+ fontID
									+ ".fnt";
				if (LoadFromBinary (newFont, fontFilepath))
					return newFont;

				if (string.IsNullOrEmpty(fontFilepath)) return null;

	if (!File.Exists(fontFilepath)) return null;

				char maxChar		= '\0';
				IDictionary<char, Character> characters
									= new Dictionary<char, Character>();

				string fontFolder   = Path.GetDirectoryName(fontFilepath);

				string[] lines		= Utilities.Streams.ReadAllLines(fontFilepath);

				Bitmap	 fontImage	= _LoadFontImage (newFont, fontFilepath);

				newFont.PixelData   = new List<uint>();

				// The thresholds are used only when Is4bpp is false: sizes under 11 use lower
				// cut-offs, so lighter pixels still reach the higher levels.
				int[]   intensityThresholds
									= new[] { 160, 80, 32 };
				if (newFont.Size >= 11) {
					intensityThresholds
								    = new[] { 192, 120, 40 };
				}

				foreach (string line in lines)
				{
					// Each line splits at spaces into a type word and name=value pairs, e.g. "char
					// id=65 x=10 y=0 width=8 height=12 xoffset=0 yoffset=2 xadvance=9".
					string[] parts			= Split(line, ' ');
					if          (parts.Length  == 0)
						continue;

					string type				= parts[0];
					// Only "common" (line and base heights) and "char" lines are used; every other
					// line type is skipped.
					switch (type)
					{
						case "info" : continue;
						case "kerning" : continue;

						case "common":
						{
							newFont.LineHeight	= GetNamedInt(parts, "lineHeight");
							newFont.BaseHeight	= GetNamedInt(parts, "base");
							continue;
						}
						case "char": break;
						default:     continue;
					}

					// The glyph's rectangle in the atlas, read from its x, y, width and height
					// values.
					System.Drawing.Rectangle	bounds	= new ()
													{  X		= GetNamedInt (parts, "x"     ), 
													   Y		= GetNamedInt (parts, "y"     ),
													   Width	= GetNamedInt (parts, "width" ),   Height	= GetNamedInt (parts, "height")
													};
					var fontDef					= new Character
													{
														Char		= (char) GetNamedInt(parts, "id"),
														OffsetX		= (sbyte)GetNamedInt(parts, "xoffset"),
														OffsetY		= (sbyte)GetNamedInt(parts, "yoffset"),
														XAdvance	= (byte) GetNamedInt 
																			(parts, "xadvance"),
													};
								 fontDef.Width	= (byte)bounds.Width;
								 fontDef.Height	= (byte)bounds.Height;
					// Non-bold 'i' gets one extra pixel of advance.
					if (fontDef.Char == 'i' && !newFont.IsBold)
						++fontDef.XAdvance;

					if (fontDef.Char > maxChar)		maxChar	= fontDef.Char;
					
					fontDef.HydratePixelDataFromImage	(fontImage
														,newFont
														, bounds
														, intensityThresholds);
					// A second char line with the same id throws ArgumentException from
					// Dictionary.Add; GetOrCreate catches it and returns null.
					characters.Add (fontDef.Char, fontDef);
				}

				// Sized by the highest code: if '~' (126) is the highest, the array has 127 slots.
				// With no char lines, maxChar stays 0 and the array has one slot.
				newFont._characters				 = new Character[maxChar + 1];

				foreach (Character fontDef in characters.Values) 
				{
					newFont._characters[fontDef.Char] = fontDef;
				}

				newFont.CharacterCount			= characters.Count;
				newFont.BytesUsed				= (int) ((IHasByteSize) newFont).GetByteSize();
				// Adds this font's size estimate to the running total for all parsed fonts.
				TotalFontBytesUsed			   += newFont.BytesUsed;
				return newFont;
			}



			private	static Bitmap		_LoadFontImage	(iFont		font
														,string		fontFilepath)
			{
				// Loads only the first atlas page: "Sans_12.fnt" becomes "Sans_12_0.png".
				Bitmap fontImage			= Bitmaps.LoadFromFile (fontFilepath.Replace(".fnt", "_0.png"));	// main atlas
				return fontImage;
			}


			#region Helper functions

			private	static bool GetNamedBool	(string[] parts, string name)
			{	return GetNamedInt (parts, name) != 0;
			}

			/// <summary>
			/// An absent name yields "", which Convert.ToInt32 rejects with a FormatException.
			/// </summary>
			private	static	int GetNamedInt		(string[] parts, string name)
			{	return		Convert.ToInt32 (GetNamedString(parts, name));
			}

			/// <summary>
			/// Finds the first part whose name before '=' matches case-insensitively and returns
			/// what follows, without surrounding quotes: face="A B" gives A B. Returns "" when no
			/// part matches.
			/// </summary>
			private	static	string GetNamedString
											 (string[] parts, string name) 
			{
				string value = string.Empty;				
				name	   = name.ToLower();
				foreach (string part in parts) {
					int len = part.IndexOf("=");
					if (len != -1) {
						string wName = part.Substring(0, len).ToLower();
						string wValue = part.Substring(len + 1);
						if (wName == name) {
							if ((wValue.StartsWith("\"") && (wValue.EndsWith("\"")))) {
								// Trim quote
								wValue = wValue.Substring(1, wValue.Length - 2); 
							}

							value = wValue;
							break;
						}
					}
				}

				return value;
			}

			/// <summary>
			/// "3, 4" gives the point (3, 4); whitespace round each number is trimmed.
			/// </summary>
			private static System.Drawing.Point ParsePoint(string s)
			{
				string[] coords = s.Split(',');

				var point = new System.Drawing.Point() {
					X = Convert.ToInt32(coords[0].Trim()),
					Y = Convert.ToInt32(coords[1].Trim())
				};

				return point;
			}

			/// <summary>
			/// Without quotes the line splits normally, dropping empty pieces. With quotes it walks
			/// the delimiters, skipping one that falls inside the next quoted section: `info
			/// face="A B" size=12` gives info, face="A B" and size=12. This path keeps empty pieces
			/// from repeated spaces.
			/// </summary>
			private static string[] Split(string s, char delimiter)
			{	string[] parts;
				if (s.Contains("\""))
				{		List<string>  sList = new List<string>();
						int iPos= -1;
					do
					{	// Look for split chars outside of quoted sections
						int nextQuoteStart  = s.IndexOf("\"", iPos + 1 );
						int nextQuoteEnd    = s.IndexOf("\"", nextQuoteStart + 1 );
						int nextSplit       = s.IndexOf(delimiter, iPos + 1);


						if (nextSplit == -1) nextSplit = s.Length ;
						// A delimiter counts as quoted only when it lies between the next opening
						// quote and its closing one.
						bool insideQuote	= nextQuoteStart != -1   &&   nextSplit > nextQuoteStart   &&   nextSplit < nextQuoteEnd;

						if (insideQuote)
							nextSplit		= s.IndexOf(delimiter, nextQuoteEnd + 1);

						sList.Add(s.Substring(iPos + 1, nextSplit - iPos - 1));

						// Puts iPos just before the delimiter that follows the quoted section, so
						// the next search finds that delimiter.
						if (insideQuote)
							iPos			= nextSplit - 1;

						iPos				= s.IndexOf(delimiter, iPos + 1);
				
					} while (iPos != -1);
	
					parts					= sList.ToArray();
				}
				else
				{	parts					= s.Split(new char[] { delimiter }
														, StringSplitOptions.RemoveEmptyEntries);
				}
				return parts;
			}

			/// <summary>
			/// Copies any collection into a new array of its Count.
			/// </summary>
			private static T[] ToArray<T>(ICollection<T> values)
			{   var value  = new T[values.Count];
				values.CopyTo (value, 0);
				return   value;
			}

			#endregion Helper functions

		}	// iFont.Loading


		#endregion iFontsLoaderSaver
	}	//	Class iFont
}
