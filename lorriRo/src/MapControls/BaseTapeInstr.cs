/*
 * Draws a scrolling vertical tape instrument straight onto the screen canvas: a tiled tick strip
 * with numeric labels that slides with the value, a pointer box whose digits roll like an
 * odometer, an optional bug marker, and a label strip below. Subclasses supply the bar sizes and
 * an OnRender that reads their own value and passes it to _Render with a validity flag.
 * InitializeControl must run first: it sizes the control from BarSizes[Info.Size], loads the
 * images once, then computes the box centre and the X of each digit, which OnLocationChanged
 * recomputes. Each _Render call eases the shown value toward the input, advances the digit roll by
 * elapsed time through _StartNextRoll, and repaints every part. The roll state lives in fields
 * between calls.
 */
using System;
using System.Drawing;

namespace lorriRo.MapControls
{
  public abstract class BaseTapeInstr : InstrumentControl
  {
    #region Abstract/Virtual Methods & Properties

    /// <summary>
    /// Name segment that __GetImagePath puts ahead of "Tape" when usePrefix is true.
    /// </summary>
    protected abstract string ImageNamePrefix { get; }

    /// <summary>
    /// Called by Render each frame; implementations work out their value and return what _Render
    /// returns.
    /// </summary>
    protected abstract bool OnRender();

    /// <summary>
    /// Selectable bar sizes; InitializeControl indexes this with Info.Size, so the valid sizes run
    /// from 0 to MaxSize.
    /// </summary>
    public abstract Size[] BarSizes { get; }

    public override int MaxSize { get { return BarSizes.Length - 1; } }

    #endregion Abstract/Virtual Methods & Properties

    #region Members (Non-Control)

    /// <summary>
    /// Box background cache indexed by digit count and filled lazily by _GetBoxImage; seven slots
    /// cover counts 0 to MaxDigits.
    /// </summary>
    Bitmap[] _boxImages = new Bitmap[7];

    /// <summary>
    /// Tape area size, replaced from BarSizes in InitializeControl; the control's full height adds
    /// BottomGap and BottomHeight below it.
    /// </summary>
    public Size BarSize = new Size(50, 100);

    /// <summary>
    /// Height of the label strip drawn under the tape.
    /// </summary>
    public int BottomHeight = 16;
    protected int _maxValueScrolling = 20; // Max amount of digits that can be scrolled. This is designed to increment by 1, every X units.. Ex: 30 ticks for alt, 16 for speeds, etc.

    AlphaBitmap _ticksImage;
    AlphaBitmap _bugImage;
    Bitmap _blackImage;
    Bitmap _bottomBG;

    AlphaBitmap _boxArrowImage;

    protected bool _isRightSide = true;

    byte _bgAlpha = 96;
    /// <summary>
    /// Sets the tape scale: one chunk of value spans 10 * _yScale pixels, so 40 pixels at 4.
    /// </summary>
    int _yScale = 4;  // i.e. 100 *1000 / (20 * 4) = 100 * 1000 / 80 = 5000/4 = 1250..

    /// <summary>
    /// Eased value from the previous frame; the next _Render steps from it toward the new input.
    /// </summary>
    int _lastRenderVal;

    /// <summary>
    /// Fewest digits the box is sized for; digit X positions are laid out for this count.
    /// </summary>
    protected int _minDigits = 2;

    int _maxRoll = 21; // Should be Height of val font

    int _digitWidth = 16;
    int _digitWidthSmall = 11;

    /// <summary>
    /// One box digit slot, where index 0 is the ones digit: the character shown now, the one
    /// rolling in, and its screen X.
    /// </summary>
    struct DigitInfo
    {
      public char Current;
      public char Next;
      public int X;
    }
    DigitInfo[] _digitInfos = new DigitInfo[MaxDigits];

    /// <summary>
    /// _isTransparent picks the masked ticks image in SetupImages; _wasTransparent records the mode
    /// the images were built in.
    /// </summary>
    bool _isTransparent;
    bool _wasTransparent;
    /// <summary>
    /// Top offset that vertically centres the arrow box in the bar; the bug is also clamped against
    /// it.
    /// </summary>
    int _ctrYOffset;
    /// <summary>
    /// Pixels between the bottom of the tape and the label strip.
    /// </summary>
    public int BottomGap;

    string _basePath;

    protected bool _usesBug;
    protected bool _isBugShown;
    protected bool _moveValBox;

    /// <summary>
    /// Value whose digits the box shows now and the value rolling in; int.MinValue means none and
    /// is shown as "---".
    /// </summary>
    int _currVal = int.MinValue;
    int _nextVal = int.MinValue;

    /// <summary>
    /// Time of the last render, used to turn elapsed milliseconds into roll pixels.
    /// </summary>
    Time _timeLastRender = Time.ApplicationTime;
    /// <summary>
    /// Validity seen on the previous frame, so a change between valid and invalid is handled once.
    /// </summary>
    bool _wasValid = true;

    #endregion Members (Non-Control)

    #region Parameters

    internal iFont _numFont = iFonts.Tahoma12;
    internal iFont _valFont = iFonts.Tahoma18Bold;
    internal iFont _valFontSmall = iFonts.Tahoma14Bold;

    protected int _smallFontYOffset = 3;

    /// <summary>
    /// Value span between neighbouring tape labels.
    /// </summary>
    protected int _chunkSize = 10;
    /// <summary>
    /// Digit capacity of the box; it sizes _digitInfos and bounds every digit loop.
    /// </summary>
    const int MaxDigits = 6;

    #endregion Parameters

    #region Directional Setup

    private string _GetImagePath(bool usePrefix, string suffix)
    {
      return __GetImagePath(usePrefix, suffix, "");
    }

    private string _GetMaskPath(bool usePrefix, string suffix)
    {
      return __GetImagePath(usePrefix, suffix, "_Mask");
    }

    /// <summary>
    /// Builds paths such as _basePath + "TapeTicksL_Mask.png" for suffix "Ticks", left facing and a
    /// mask; the optional prefix goes before "Tape" and the facing letter follows the suffix.
    /// </summary>
    private string __GetImagePath(bool usePrefix, string suffix, string finalSuffix)
    {
      string prefix = usePrefix ? ImageNamePrefix : "";
      string facing = _isRightSide ? "R" : "L";
      return _basePath + prefix + "Tape" + suffix + facing + finalSuffix + ".png";
    }

    /// <summary>
    /// Steps must stay in this order: _size must be set before SetupImages, which sizes the black
    /// strip from Size.Width, and the arrow image and measured digit width must exist before the
    /// box offset and digit positions are computed.
    /// </summary>
    public override void InitializeControl()
    {
      if (_basePath == null)
      {
        // Default image folder used while none has been assigned.
        _basePath = Constants.ImagesDir + "TapeInstr/";
      }
      IsRenderedDirectToScreen = true;
      SupportsOpacity = false;

      // Info.Size must lie between 0 and MaxSize, or this lookup throws.
      BarSize = BarSizes[Info.Size];

      _size = new Size(BarSize.Width, BarSize.Height + BottomGap + BottomHeight);

      _isTransparent = true;

      ForcedRefreshMills = 500; // 2 times per second.

      SetupImages();
      // Example: a 104-pixel bar with a 24-pixel arrow image gives an offset of 40.
      _ctrYOffset = (BarSize.Height - _boxArrowImage.Height) / 2;

      _SetDigitLocations();
    }

    /// <summary>
    /// Builds images only on the first call, guarded by _bottomBG being null; later calls only
    /// record the transparency mode.
    /// </summary>
    private void SetupImages()
    {
      if (_bottomBG == null)
      {
        if (_isTransparent)
        {
          // Transparent mode pairs the ticks image with its mask file.
          _ticksImage = new AlphaBitmap(_GetImagePath(false, "Ticks"), _GetMaskPath(false, "Ticks"), false);
        }
        else
        {
          _ticksImage = new AlphaBitmap(_GetImagePath(false, "Ticks"));
        }
        _boxArrowImage = new AlphaBitmap(_GetImagePath(false, "Box"), _GetMaskPath(false, "Box"), false);
        // Fills the bar width not taken by the ticks strip, at the strip's height, so the two can
        // be tiled side by side.
        _blackImage = new Bitmap(Size.Width - _ticksImage.Width, _ticksImage.Height);
        // Black strip with a white top line, drawn beneath the tape to hold the label.
        _bottomBG = new Bitmap(Size.Width, BottomHeight, Bitmaps.PixelFormat, SkiaSharp.SKAlphaType.Unpremul);

        if (_usesBug)
        {
          _bugImage = new AlphaBitmap(_GetImagePath(false, "Bug"));
          _bugImage.TransparentColor = System.Drawing.Color.Magenta;
        }

        using (Graphics g = Graphics.FromImage(_blackImage))
        {
          g.FillRectangle(iBrushes.Black, new Rectangle(0, 0, _blackImage.Width, _blackImage.Height));
        }
        using (Graphics g = Graphics.FromImage(_bottomBG))
        {
          g.FillRectangle(iBrushes.Black, new Rectangle(0, 0, _bottomBG.Width, _bottomBG.Height));
          g.DrawLine(iPens.White, 0, 0, _bottomBG.Width, 0);
        }

        _numFont = iFonts.Tahoma11Bold;       // Max digit height is 18. Height = 17, Width = 10.
        _valFont = iFonts.Tahoma18Bold;
        // The size of a "0" in the value font sets the roll distance (_maxRoll) and the normal
        // digit width used by the box and the digit layout.
        _fontSize = _valFont.MeasureText("0", 999);
        _maxRoll = _fontSize.Height;
        _digitWidth = _fontSize.Width;
        _smallFontYOffset = 3; // 21 - 17;
      }
      _wasTransparent = _isTransparent;
    }

    /// <summary>
    /// Returns the cached box background for a digit count, raising counts below _minDigits to it.
    /// The width is 4 pixels plus each digit's width, with the lowest _smallFontDigits digits at
    /// the small width; 4 digits all small gives 4 + 44 = 48. White lines close the top, the bottom
    /// and the side away from the arrow.
    /// </summary>
    private Bitmap _GetBoxImage(int digits)
    {
      if (digits < _minDigits)
      {
        digits = _minDigits;
      }
      Bitmap result = _boxImages[digits];
      if (result == null)
      {
        int smallDigits = Math.Min(digits, _smallFontDigits);
        int normalDigits = digits - smallDigits;
        result = new Bitmap(4 + normalDigits * _digitWidth + smallDigits * _digitWidthSmall, _boxArrowImage.Height);
        using (Graphics g = Graphics.FromImage(result))
        {
          int bottomY = result.Height - 1;
          int rightX = result.Width - 1;
          g.FillRectangle(iBrushes.Black, new Rectangle(0, 0, result.Width, result.Height));
          g.DrawLine(iPens.White, 0, 0, rightX, 0);
          g.DrawLine(iPens.White, 0, bottomY, rightX, bottomY);
          if (_isRightSide)
          {
            g.DrawLine(iPens.White, rightX, 0, rightX, bottomY);
          }
          else
          {
            g.DrawLine(iPens.White, 0, 0, 0, bottomY);
          }
        }
        _boxImages[digits] = result;
      }
      return result;
    }

    protected override void OnLocationChanged()
    {
      base.OnLocationChanged();
      _SetDigitLocations();
    }

    /// <summary>
    /// Walks leftward from a start X, giving each digit index its X, so index 0 is the rightmost.
    /// On the right side the start is 10 pixels in plus the width of _minDigits digits; on the left
    /// side it is 13 pixels in from the right edge. With _minDigits 4, all small, the start is X +
    /// 54 and the ones digit sits at X + 43.
    /// </summary>
    private void _SetDigitLocations()
    {
      // Resets the small width to its fixed value before the layout uses it.
      _digitWidthSmall = 11;
      int smallDigits = Math.Min(_minDigits, _smallFontDigits);
      int normalDigits = _minDigits - smallDigits;
      int x = _isRightSide ?
        Location.X + 10 + normalDigits * _digitWidth + smallDigits * _digitWidthSmall :
        Location.X + Size.Width - 13;

      for (int i = 0; i < MaxDigits; i++)
      {
        int digitWidth = i < _smallFontDigits ? _digitWidthSmall : _digitWidth;
        x -= digitWidth;
        _digitInfos[i].X = x;
      }
    }

    #endregion Directional Setup

    /// <summary>
    /// Screen draw entry point; the subclass reads its value in OnRender.
    /// </summary>
    public override bool Render()
    {
      return OnRender();
    }

    /// <summary>
    /// Loads digit characters for a roll from currVal to nextVal and picks how many low digits
    /// move. When _roundInterval is above 1 and a number is shown, changes up to 5/8 of the
    /// interval are ignored (up to 6 for an interval of 10), and both ends are rounded to the
    /// interval, so 1234 becomes 1230.
    /// </summary>
    private void _StartNextRoll(int currVal, int nextVal)
    {
      _rollingDigits = 0;
      if (currVal != int.MinValue && _roundInterval > 1 && _digitInfos[0].Current != '-')
      {
        if (Math.Abs(nextVal - currVal) <= (_roundInterval * 5) >> 3) // 5/8
        {
          _rollDir = 0;
          _rollProgress = 0;
          return;
        }
        // Math.Round sends exact halves to the even neighbour, so 1225 becomes 1220 and 1215
        // becomes 1220.
        currVal = (int)Math.Round((float)currVal / _roundInterval) * _roundInterval;
        nextVal = (int)Math.Round((float)nextVal / _roundInterval) * _roundInterval;
      }
      _currVal = currVal;
      _nextVal = nextVal;
      string currText = _currVal == int.MinValue ? "---" : _currVal.ToString();
      string nextText = _nextVal == int.MinValue ? "---" : _nextVal.ToString();
      _currDigitCount = currText.Length;
      _nextDigitCount = nextText.Length;
      // Characters are stored from the right, so "1230" fills indexes 0 to 3 with '0','3','2','1'.
      // Slots past a value's length keep old characters, but the draw loops stop at the digit
      // counts.
      for (int i = 0; i < MaxDigits; i++)
      {
        if (i < _currDigitCount)
        {
          _digitInfos[i].Current = currText[currText.Length - i - 1];
        }
        if (i < _nextDigitCount)
        {
          _digitInfos[i].Next = nextText[nextText.Length - i - 1];
        }
      }
      // A change in length rolls every digit; otherwise the roll covers the ones digit up to the
      // highest digit that differs, so 1230 to 1250 rolls two digits.
      if (_currDigitCount != _nextDigitCount)
      {
        _rollingDigits = Math.Max(_currDigitCount, _nextDigitCount);
      }
      else
      {
        for (int i = 0; i < _currDigitCount; i++)
        {
          DigitInfo dInfo = _digitInfos[i];
          if (dInfo.Next != dInfo.Current)
          {
            _rollingDigits = i + 1;
          }
        }
      }
      // Uses the rounded ends, so it can be 0 when both round to the same value (1215 and 1222
      // both give 1220), which leaves the roll idle.
      _rollDir = Math.Sign(nextVal - currVal);
      _rollProgress = 0;
    }

    /// <summary>
    /// Roll state kept between frames: direction (-1, 0 or +1), count of low digits moving, pixels
    /// moved so far, and the digit counts of the current and incoming values.
    /// </summary>
    int _rollDir;
    int _rollingDigits;
    int _rollProgress;
    int _currDigitCount;
    int _nextDigitCount;
    int _digitsShown;
    Size _fontSize;
    /// <summary>
    /// Fraction of a pixel carried between frames, so short frames still add up to whole pixels.
    /// </summary>
    float _rollRemainder;
    /// <summary>
    /// Shared paint whose colour alpha dims the black background strips; _Render sets its colour
    /// each frame.
    /// </summary>
    static SkiaSharp.SKPaint _bgPaint = new SkiaSharp.SKPaint { FilterQuality = SkiaSharp.SKFilterQuality.Low };

    /// <summary>
    /// A value of 1 or less turns off rounding and the small-change dead band in _StartNextRoll.
    /// </summary>
    protected int _roundInterval;
    /// <summary>
    /// Count of low digits drawn in the small value font at the small width.
    /// </summary>
    protected int _smallFontDigits;

    protected int _skewOffset;

    /// <summary>
    /// Value the bug marker points at while _isBugShown is set.
    /// </summary>
    protected int _bugValue;

    /// <summary>
    /// Paints one frame for input val, showing "---" while isValid is false. It eases the value,
    /// updates the digit roll, then draws the tape strips and ticks, the labels, the bug, the box
    /// with its digits, and the label text and selection outline.
    /// </summary>
    protected bool _Render(int val, bool isValid)
    {
      if (isValid)
      {
        val.ToString();
      }
      bool isFullyRendered = false;  // Enough to tell DrawingRenderer that some screen pixel updates might be needed
      iSKCanvas g = ScreenPixels;

      int digitCt = Location.Y;
      int y = Location.Y;
      int x = Location.X;
      int yInc = _ticksImage.Height;
      int destW;
      int subImgX;

      int rightX = Location.X + (BarSize.Width - _ticksImage.Width);
      int rightTextX = Location.X + BarSize.Width - 14;

      // Eases toward the input: from 100 toward 200 it jumps to 180, then to 186 (1 + 20/4), then
      // 190, and so on, moving at least 1 per frame.
      int lastValDelta = val - _lastRenderVal;
      int lastValSign = Math.Sign(lastValDelta);
      int lastValAbs = Math.Abs(lastValDelta);
      if (lastValAbs > 0)
      {
        if (lastValAbs > _maxValueScrolling)
        {
          val -= lastValSign * _maxValueScrolling;
        }
        else
        {
          int inc = 1 + (lastValAbs >> 2);
          val = _lastRenderVal + lastValSign * inc;
        }
      }
      if (isValid != _wasValid)
      {
        if (isValid)
        {
          // Becoming valid loads the digits from the last value to the new one straight away, with
          // no roll animation.
          _currDigitCount = 3;
          _StartNextRoll(_currVal, val);
          _rollDir = 0;
        }
        else
        {
          // Becoming invalid fills every slot with '-' and shows three of them.
          _currDigitCount = 3;
          for (int i = 0; i < MaxDigits; i++)
          {
            _digitInfos[i].Current = '-'; // --- is the initial value.
          }
        }
        _wasValid = isValid;
      }
      // While idle, a new valid value starts a roll; an invalid input leaves the dashes in place.
      if (_rollDir == 0)
      {
        if (isValid && val != _currVal)
        {
          _StartNextRoll(_currVal, val);
        }
      }
      else
      {
        // Rolls at 0.12 pixels per millisecond, so a 50 ms frame moves 6 pixels.
        int timeDelta = (int)(Time.ApplicationTime.Milliseconds - _timeLastRender.Milliseconds);
        float movePixelsF = 0.12f * timeDelta + _rollRemainder;
        int movePixels = (int)movePixelsF;
        _rollRemainder = movePixelsF - movePixels;
        _rollProgress += movePixels * _rollDir;
        // A full font height of travel ends the roll: the incoming digits become current, then
        // rolling either stops or starts again toward val.
        if (Math.Abs(_rollProgress) >= _maxRoll)
        {
          // Roll next val into curr val's place.
          _currVal = _nextVal;
          for (int i = 0; i < MaxDigits; i++)
          {
            _digitInfos[i].Current = _digitInfos[i].Next;
          }
          _currDigitCount = _nextDigitCount;
          if (_currVal == val)
          {
            _rollDir = 0;
            _rollProgress = 0;
            _rollingDigits = 0;
          }
          else
          {
            _StartNextRoll(_currVal, val);
          }
        }
      }
      _timeLastRender = Time.ApplicationTime;
      _lastRenderVal = val;

      int iTickMark = _moveValBox ? 0 : val; // For bug and box locations. Align boxes with an upcoming tick mark.

      // Finds the label row at or above the bar top. With val 100 on a 104-pixel speed bar, valAtY
      // is 113, digitAtY is 12 and yValue is 120.
      int valAtY = iTickMark + _chunkSize * BarSize.Height / (20 * _yScale); // max number on numberTape at y
      int digitAtY = (valAtY + _chunkSize - 1) / _chunkSize;
      int yValue = digitAtY * _chunkSize;
      int height = y + BarSize.Height;

      // Odd cases are messing up. Need 2 width graduations.
      int offStep = BarSize.Height == BarSize.Height >> 3 << 3 ? 4 : 2;  // Most heights divide into 4 without remainder. Some divide into 2.

      // Continuing the example: 40 * 7 / 10 + 4 gives 32, since 104 is a multiple of 8 and so gets
      // offStep 4.
      int offsetPixels = 10 * _yScale * (yValue - valAtY) / _chunkSize + offStep;     // offset in pixels from top of chunk
      // Keeps the offset within one ticks image height and moves the label index by one to match.
      if (offsetPixels >= _ticksImage.Height)
      {
        offsetPixels -= _ticksImage.Height;
        digitAtY--;
      }
      else if (offsetPixels < 0)
      {
        offsetPixels += _ticksImage.Height;
        digitAtY++;
      }

      // Box width follows the longer of the current and incoming values, and never drops below
      // _minDigits.
      _digitsShown = Math.Max(_currDigitCount, _nextDigitCount);
      if (_digitsShown < _minDigits)
      {
        _digitsShown = _minDigits;
      }
      Bitmap boxImage = _GetBoxImage(_digitsShown);

      // White at alpha 96, so the black strips are drawn partly see-through.
      _bgPaint.Color = new SkiaSharp.SKColor(255, 255, 255, _bgAlpha);

      y = Location.Y;
      int final_blackImageX = _isRightSide ? x + _ticksImage.Width : x;
      // First tile: the lower part of the black and ticks images, starting offsetPixels down,
      // placed at the bar top.
      SkiaSharp.SKRect final_srcRect = iRect.Create(0, offsetPixels, _blackImage.Width, _blackImage.Height - offsetPixels);
      SkiaSharp.SKRect final_dstRect = iRect.Create(final_blackImageX, y, final_srcRect.Width, final_srcRect.Height);
      g.DrawBitmap(_blackImage, final_srcRect, final_dstRect, _bgPaint);

      destW = _isRightSide ? x : rightX;
      final_srcRect = iRect.Create(0, offsetPixels, _ticksImage.Width, _ticksImage.Height - offsetPixels);
      final_dstRect = iRect.Create(destW, y, final_srcRect.Width, final_srcRect.Height);
      g.DrawBitmap(_ticksImage.Bitmap, final_srcRect, final_dstRect, Bitmap.ImgPaint);

      g.DrawBitmap(_bottomBG, x, y + BarSize.Height + BottomGap, _bgPaint);

      // Whole tiles follow while one still fits above the bar bottom; the leftover height is then
      // drawn from the top of the images.
      y = Location.Y + (_ticksImage.Height - offsetPixels);
      digitCt = y + _ticksImage.Height;
      while (digitCt < height)
      {
        g.DrawBitmap(_blackImage, final_blackImageX, y, _bgPaint);
        g.DrawBitmap(_ticksImage.Bitmap, destW, y, Bitmap.ImgPaint);
        y += yInc;
        digitCt = y + _ticksImage.Height;
      }
      int wrapUpH = height - y;

      final_srcRect = iRect.Create(0, 0, _blackImage.Width, wrapUpH);
      final_dstRect = iRect.Create(final_blackImageX, y, final_srcRect.Width, final_srcRect.Height);
      g.DrawBitmap(_blackImage, final_srcRect, final_dstRect, _bgPaint);

      final_srcRect = iRect.Create(0, 0, _ticksImage.Width, wrapUpH);
      final_dstRect = iRect.Create(destW, y, final_srcRect.Width, final_srcRect.Height);
      g.DrawBitmap(_ticksImage.Bitmap, final_srcRect, final_dstRect, Bitmap.ImgPaint);

      int numberY = digitAtY;
      // Labels start 7 pixels above the first tile boundary, one per tile, each one chunk lower
      // than the one above; the clip keeps them 2 pixels inside the bar.
      y = Location.Y - offsetPixels - 7;

      digitCt = y + _ticksImage.Height;

      subImgX = 0;

      try
      {
        g.Save();
        g.ClipRect(iRect.CreateLTRB(0, Location.Y + 2, g.Width(), height - 2));

        while (y < height)
        {
          int numberYInitial = numberY;
          // Negative labels are shifted 4 pixels; textW estimates 10 pixels per character so
          // labels on the left side end at rightTextX.
          subImgX = numberY < 0 ? 4 : 0;
          string numberText = (numberYInitial * _chunkSize).ToString();
          int textW = 1 + numberText.Length * 10;
          int xx = _isRightSide ? final_blackImageX + 2 - subImgX : rightTextX - textW + subImgX;
          int numberH = height - y;

          iFont.Drawing.DrawText(numberText, _numFont, g, iColors.White, xx, y, 100, numberH, false, 1, Location.Y);
          numberY--;

          y += yInc;
          digitCt = y + _ticksImage.Height;
        }
      }
      finally
      {
        g.Restore();
      }

      // Draw bug
      int boxLoc = Location.Y + _ctrYOffset;

      // With _moveValBox the tape stays anchored at 0 and the box slides instead: it moves up by
      // val * tick height / chunk, clamped to 4 pixels past the centre offset either way.
      int boxYOffset = 0;
      if (_moveValBox)
      {
        boxYOffset = (val - iTickMark) * _ticksImage.Height / _chunkSize;
        // Never ever ever exceed 14 (-14), and prefer 7
        int maxYOff = 4 + ((BarSize.Height - _boxArrowImage.Height) >> 1); // 7, for AHRS
        boxYOffset = MathUtil.Clamp(boxYOffset, -maxYOff, maxYOff);
        boxLoc -= boxYOffset;
      }

      // The bug sits 10 * _yScale pixels per chunk from the centre: on a tape anchored at 0 with
      // chunk 500, a bug of 500 sits 40 pixels above the centre.
      if (_usesBug && _isBugShown)
      {
        int bugYOff;

        if (_moveValBox)
        {
          bugYOff = -_bugValue * (_yScale * 10) / _chunkSize;  // Magic
        }
        else
        {        
          bugYOff = (val - _bugValue) * (_yScale * 10) / _chunkSize;  // Magic
        }
        int bugX = _isRightSide ? -2 : Size.Width - _bugImage.Width + 2;

        // Tape model:
        int hhh = _bugImage.Height;
        int maxH = _ctrYOffset + 22;
        // Limited to 22 pixels past the box offset. Past -_ctrYOffset, rows are cut from the top
        // of the image and it starts at the bar top; past +_ctrYOffset, rows are cut from its
        // bottom.
        bugYOff = MathUtil.Clamp(bugYOff, -maxH, maxH);

        int imgY = 0;
        if (bugYOff > _ctrYOffset)
        {
          hhh -= bugYOff - _ctrYOffset;
        }
        else if (bugYOff < -_ctrYOffset)
        {
          int delta = -_ctrYOffset - bugYOff;
          hhh -= delta;
          imgY = delta;
          bugYOff += delta;
        }

        final_srcRect = iRect.Create(0, imgY, _bugImage.Width, hhh);
        final_dstRect = iRect.Create(x + bugX, Location.Y + _ctrYOffset + bugYOff, final_srcRect.Width, final_srcRect.Height);
        g.DrawBitmap(_bugImage.Bitmap, final_srcRect, final_dstRect, Bitmap.ImgPaint);
      }

      // The compact landscape layout nudges the box 2 pixels left.
      int boxXOffset = Constants.IsCompactLayout && Constants.IsLandscapeMode ? -2 : 0;
      int boxX = _isRightSide ? x + (2 + boxXOffset) : Location.X + Size.Width - 10;

      g.DrawBitmap(_boxArrowImage.Bitmap, boxX, boxLoc, Bitmap.ImgPaint);
      // The box background sits past the arrow: to its right on the right side, to its left on the
      // left side.
      int boxImageX = _isRightSide ? boxX + _boxArrowImage.Width : boxX - boxImage.Width;
      g.DrawBitmap(boxImage, boxImageX, boxLoc, Bitmap.ImgPaint);

      int boxYValText = boxLoc + 1;

      int rightX2 = 0;

      // On the right side, digits beyond _minDigits widen the box rightward, so every digit shifts
      // right by that many widths; 5 small digits with _minDigits 4 shift 11 pixels.
      if (_isRightSide)
      {
        if (_digitsShown > _minDigits)
        {
          int widthPer = _digitsShown > _smallFontDigits ? _digitWidth : _digitWidthSmall;
          rightX2 = (_digitsShown - _minDigits) * widthPer;
        }
        rightX2 += boxXOffset;
      }

      // Incoming digits start one font height away and slide in, from above when the value rises
      // and from below when it falls, while outgoing digits move by _rollProgress; the clip keeps
      // both inside the box, 2 pixels from its edges.
      if (_rollDir != 0)
      {
        int yyyyCurr = boxLoc + 2;
        int yyyyNext = boxYValText - _rollDir * _maxRoll + _rollProgress;
        int yyyyCurr2 = boxYValText + _rollProgress;
        try
        {
          g.Save();
          g.ClipRect(iRect.Create(0, yyyyCurr, g.Width(), _boxArrowImage.Height - 4));
          for (int i = 0; i < _rollingDigits; i++)
          {
            DigitInfo dInfo = _digitInfos[i];
            iFont font = _valFont;
            int yOffForSmaller = 0;
            if (i < _smallFontDigits)
            {
              font = _valFontSmall;
              yOffForSmaller = _smallFontYOffset;
            }

            if (i < _nextDigitCount)
            {
              int hh = _rollDir < 0 ?
                _boxArrowImage.Height - (_maxRoll + _rollProgress + yOffForSmaller) - 3 :
                _boxArrowImage.Height;
              // A '-' is shifted 4 pixels right.
              subImgX = rightX2 + (dInfo.Next == '-' ? 4 : 0);
              iFont.Drawing.DrawText(dInfo.Next.ToString(), font, g, iColors.White, dInfo.X + subImgX, yyyyNext + yOffForSmaller, 999, hh, false, 1, yyyyCurr);
            }
            if (i < _currDigitCount)
            {
              int hh = _rollDir > 0 ?
                _boxArrowImage.Height - _rollProgress - yOffForSmaller - 3 :
                _boxArrowImage.Height;
              subImgX = rightX2 + (dInfo.Current == '-' ? 4 : 0);
              iFont.Drawing.DrawText(dInfo.Current.ToString(), font, g, iColors.White, dInfo.X + subImgX, yyyyCurr2 + yOffForSmaller, 999, hh, false, 1, yyyyCurr);
            }
          }
        }
        finally
        {
          g.Restore();
        }
      }
      // Digits above the rolling ones are drawn still, on the box text line.
      for (int i = _rollingDigits; i < _currDigitCount; i++)
      {
        iFont font = _valFont;
        int yOffForSmaller = 0;
        if (i < _smallFontDigits)
        {
          font = _valFontSmall;
          yOffForSmaller = _smallFontYOffset;
        }
        DigitInfo dInfo = _digitInfos[i];
        subImgX = rightX2 + (dInfo.Current == '-' ? 4 : 0);
        iFont.Drawing.DrawText(dInfo.Current.ToString(), font, g, iColors.White, dInfo.X + subImgX, boxYValText + yOffForSmaller, 999, 999, false, 1, 0);
      }

      // Draw label
      iFont.Drawing.DrawText(LabelText, iFonts.Tahoma10Bold, g, iColors.Gray_Lighter3,
        new Rectangle(x, Location.Y + BarSize.Height + 1, _bottomBG.Width - 4, _bottomBG.Height), true, 1);


      // The selection outline is drawn last, so it sits over everything else.
      _DrawSelectedOutline(ScreenPixels);

      return isFullyRendered;
    }

    /// <summary>
    /// Text form shows the GPS speed through GetSpeedText.
    /// </summary>
    public override void GetInstrumentText(ref string text, ref string subText)
    {
      GetSpeedText(CurrentState.Gps.Speed, ref text, ref subText);
    }

    /// <summary>
    /// True only when the EFIS view is active, it shows the arc or the flight is in progress, and
    /// no mouse press is down.
    /// </summary>
    public override bool IsRelevant
    {
      get
      {
        // Show the VerticalSpeedTape on the PFD, If we are NOT on the Map or Chart (ie. PFD, AHRS, etc.)
        if (EFIS.Instance.IsActive && (EFIS.IsShowingArc || FlightPhaseManager.Instance.IsInFlight) && !EFIS.Instance.IsMouseDown)
        {
          return true;
        }
        return false;
      }
    }
  }
}
