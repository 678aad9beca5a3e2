/*
 * A horizontal slider that snaps between the entries of a fixed array instead of moving over a
 * numeric range. The thumb position is held as a raw pixel value from 0 to MaxValue. The selected
 * index comes from dividing it by a per-tick step kept in 8-bit fixed point (pixels times 256).
 * Drags either step the index by whole ticks while the pointer stays near the thumb, or move the
 * raw value directly; taps near the thumb's ends step by one. OnDraw records the thumb and
 * slow-box positions that the mouse handlers read, so the mouse logic relies on an earlier draw.
 */
using System;

namespace lorriRo.Controls
{
    /// <summary>
    /// Unlike the normal iSlider which uses numbers within a range, the iSliderSelections uses a list of items
    /// and the user can slide between the items.  Currently used as an On/Off switch, but can be generalized later.
    /// </summary>
    internal class iSliderSelections<T> : iControl
        where T : struct
    {
        /// <summary>
        /// Pixels of drag per index step in slow movement.
        /// </summary>
        private const int MinStartTickPixels = 12;
        private static iGradientColor BackgroundDown = new("BackgroundDown", iColors.Yellow_VeryPale, 0.2f);
        private static iGradientColor BackgroundDown_Night = new("BackgroundDownNight", iColors.Blue_DarkPale, 0.2f);
        private static iGradientColor BlueGradient = new("BlueGradient", new iColor(iColors.Blue, iColors.Blue_Dark), 0.7f);
        private static iGradientColor BlackSolid = new("BlackSolid", iColors.Black, iColors.Black);
        public iBrush BarBrush;
        public iPen BorderPen = iPens.Black_Width2;
        public int FastIntervalIncrement = 1;
        /// <summary>
        /// Replaceable hooks. The slow one gets the current index and a step count; the fast one
        /// gets the current index and the proposed index. The defaults add the steps and accept the
        /// proposal.
        /// </summary>
        public System.Func<int, int, int> GetNextSelectedIndex_SlowMovement = _GetNextSelectedIndex_SlowMovement;
        public System.Func<int, int, int> GetNextSelectedIndex_FastMovement = _GetNextSelectedIndex_FastMovement;
        public int MinValue;
        public int MaxValue;
        public int AbsMaxValue { get; private set; }
        private int _tickCount;
        /// <summary>
        /// Pixels per tick times 256. It is divided into shifted raw values, so it must never be
        /// zero.
        /// </summary>
        private int _tickXStep_s8;
        /// <summary>
        /// Static, so every instance shares it and each constructor sets it again from the shared
        /// thumb image.
        /// </summary>
        private static int s_HalfThumbWidth;
        private static AlphaBitmap s_ThumbImg => iSliderBar.ThumbImg;
        public T[] Values;
        public int MaxIndex;
        private int _fullBarWidth;
        private Func<T, string> _getDisplayText;
        private int _selectionIndex;
        private int _rawValue;
        private int _mouseDownX;
        private int _mouseDownRawValue;
        private int _markerX;
        private int _tickXStart;
        public bool IsQuickRefreshDisabled;

        public iSliderSelections(System.Drawing.Rectangle rect, iBrush backgroundBrush, iBrush barBrush, int defaultIndex, Func<T, string> getDispText, T[] options)
        {
            Values = options;
            MaxIndex = Values.Length - 1;
            _getDisplayText = getDispText;
            // At least 1, so a one-entry array does not divide by zero.
            _tickCount = Math.Max(1, MaxIndex);
            BaseFont = iFonts.Tahoma14Bold;
            s_HalfThumbWidth = s_ThumbImg.Width / 2;
            // MaxValue is the travel of the thumb. Example: width 200 with a 40-pixel thumb gives
            // 200 - 2 - 40 = 158.
            MaxValue = rect.Width - 2 - 2 * s_HalfThumbWidth;
            // Example: MaxValue 158 with two values (one tick) gives 158 * 256 = 40448.
            _tickXStep_s8 = (MaxValue << 8) / _tickCount;
            if (_tickXStep_s8 == 0)
            {
                Log.WarnLimited("iSliderSelections() - zero tickstep: {0}, {1}", MaxValue, _tickCount);
                // Forced to 1 so SetRawValue can still divide.
                _tickXStep_s8 = 1;
            }

            _fullBarWidth = rect.Width - 6;
            // This runs before Init, so the rect here is the constructor argument and not Frame.
            // defaultIndex is scaled by the tick step to a raw pixel value, with rounding.
            SetRawValue(defaultIndex * _tickXStep_s8 + 128 >> 8, false);
            Init("", null, rect, backgroundBrush, null);
            BarBrush = barBrush;
            IsClickable = true;
        }

        public int SelectionIndex
        {
            get => _selectionIndex;
            set
            {
                // The index is clamped into the array, then turned into its raw pixel value. +
                // binds tighter than >>, so this is (index * step + 128) >> 8; index 1 with step
                // 40448 gives 158.
                if (value < 0)
                    value = 0;
                else if (value >= Values.Length)
                    value = Values.Length - 1;
                int newRaw = value * _tickXStep_s8 + 128 >> 8;
                SetRawValue(newRaw, false);
                // SetRawValue may already have set the index and raised SelectionIndexChanged.
                // This assignment covers the case where the index derived from the raw value
                // differs, and it raises no event.
                if (value != _selectionIndex)
                {
                    _selectionIndex = value;
                }
            }
        }

        public T GetValueOfIndex(int selectionIndex)
        {
            return Values[MathUtil.Clamp(selectionIndex, 0, Values.Length - 1)];
        }

        public T SelectedValue
        {
            get
            {
                // Out of range gives default(T) instead of throwing.
                if (_selectionIndex >= Values.Length)
                {
                    return default;
                }
                return Values[_selectionIndex];
            }
        }

        public int RawValue => _rawValue;

        public void SetRawValue(int newRawValue, bool clampToIntervals, bool isFastDrag = false)
        {
            try
            {
                // The raw value is clamped to 0..MaxValue. The index is then the shifted raw value
                // divided by the step, with half a raw unit added. Example: step 40448 gives index
                // 0 for raw 157 and index 1 for raw 158.
                _rawValue = MathUtil.Clamp(newRawValue, 0, MaxValue);
                int bestSelection = ((_rawValue << 8) + 128) / _tickXStep_s8;
                bestSelection = MathUtil.Clamp(bestSelection, 0, MaxIndex);
                if (clampToIntervals)
                {
                    // Moves only in whole multiples of FastIntervalIncrement away from the current
                    // index. Example: increment 5, current 10 and proposal 13 give delta 0, so the
                    // index stays 10; a proposal of 17 gives delta 1, so the index becomes 15.
                    int deltaIndex = (bestSelection - _selectionIndex) / FastIntervalIncrement;
                    if (Math.Abs(deltaIndex) < 1)
                    {
                        bestSelection = _selectionIndex;
                    }
                    else
                    {
                        bestSelection = _selectionIndex + (deltaIndex * FastIntervalIncrement);
                    }
                }

                if (isFastDrag)
                {
                    bestSelection = GetNextSelectedIndex_FastMovement(_selectionIndex, bestSelection);
                }

                // Hook results below 0 are raised to 0. A change marks the gesture as not a click
                // and raises SelectionIndexChanged.
                if (bestSelection < 0)
                {
                    bestSelection = 0;
                }
                if (bestSelection != _selectionIndex)
                {
                    _selectionIndex = bestSelection;
                    DisqualifyClick();
                    if (SelectionIndexChanged != null)
                    {
                        SelectionIndexChanged(_selectionIndex);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("iSliderSelections().SetRawValue() - failed: {0}, {1}, {2}, {3}, {4}, {5}", _rawValue, newRawValue, _tickXStep_s8, FastIntervalIncrement, clampToIntervals, e);
            }
        }

        public event System.Action<int> SelectionIndexChanged;

        protected override void OnMouseDown(int x, int y)
        {
            // Anchors the drag: later moves are measured from this x and raw value.
            _mouseDownX = x;
            _mouseDownRawValue = RawValue;
            base.OnMouseDown(x, y);
        }

        private bool _wasLastMovementSlow;
        private int _minSlowBoxX;
        private int _maxSlowBoxX;

        protected override void OnClick(int x, int y)
        {
            base.OnClick(x, y);
            // We have to index the at the edges, but not in the middle
            if (x < _minSlowBoxX + 20)
            {
                SelectionIndex--;
            }
            else if (x > _maxSlowBoxX - 20)
            {
                SelectionIndex++;
            }
        }

        protected override void OnMouseMove(int x, int y)
        {
            base.OnMouseMove(x, y);
            int mouseDx = x - _mouseDownX;
            // If user has dragged way to the LEFT ON, then just set selection to ON
            if (x <= AbsLocation.X + 15 && Math.Abs(mouseDx) > 8)
            {
                SetRawValue(MinValue, false);
                _mouseDownX = x;
                _mouseDownRawValue = RawValue;
                if (!IsQuickRefreshDisabled)
                {
                    Context.QuickRefresh(this);
                }
                return;
            }
            // If user has dragged way to the RIGHT OFF, then just set selection to OFF
            if (x > Width + AbsLocation.X - 15 && Math.Abs(mouseDx) > 8)
            {
                SetRawValue(MaxValue, false);
                _mouseDownX = x;
                _mouseDownRawValue = RawValue;
                if (!IsQuickRefreshDisabled)
                {
                    Context.QuickRefresh(this);
                }
                return;
            }
            // 3072 is MinStartTickPixels (12) in the same times-256 form, so slow stepping applies
            // only when a tick is narrower than 12 pixels. It also needs the pointer moving right
            // while left of the slow box's far end, or moving left while right of its near end.
            if (_tickXStep_s8 < 3072 && (mouseDx > 0 && x < _maxSlowBoxX || mouseDx < 0 && x > _minSlowBoxX))
            {
                _wasLastMovementSlow = true;
                // Every 12 pixels steps the index once. The anchor advances only by the pixels
                // used, so the remainder carries over: a drag of 30 pixels steps 2 and leaves 6.
                int indexInc = mouseDx / MinStartTickPixels;
                if (indexInc != 0)
                {
                    DisqualifyClick();
                    SelectionIndex = GetNextSelectedIndex_SlowMovement(SelectionIndex, indexInc);
                    _mouseDownX += indexInc * MinStartTickPixels;
                    _mouseDownRawValue = RawValue;
                }
                return;
            }
            // The first move after slow stepping only re-anchors, so the pixels counted during
            // slow steps are not applied to the raw value again.
            if (_wasLastMovementSlow)
            {
                _wasLastMovementSlow = false;
                _mouseDownX = x;
                _mouseDownRawValue = RawValue;
                return;
            }
            // Fast movement shifts the raw value by the drag distance and lets SetRawValue snap it
            // to the interval and pass it through the fast hook.
            int newRawValue = _mouseDownRawValue + mouseDx;
            newRawValue = MathUtil.Clamp(newRawValue, MinValue, MaxValue);
            if (RawValue != newRawValue)
            {
                SetRawValue(newRawValue, true, true);
                _mouseDownX = x;
                _mouseDownRawValue = RawValue;
            }
        }

        private static int _GetNextSelectedIndex_SlowMovement(int currentIndex, int indexIncr)
        {
            return currentIndex + indexIncr;
        }

        private static int _GetNextSelectedIndex_FastMovement(int currentIndex, int newIndex)
        {
            return newIndex;
        }

        protected override void OnDraw(Graphics g, Bitmap bitmap, int x, int y)
        {
            LocationOffset = new System.Drawing.Point(x, y);
            System.Drawing.Rectangle outRect = new System.Drawing.Rectangle(Frame.X + x, Frame.Y + y, Frame.Width, Frame.Height);
            // A gradient background shows only while the slider is pressed, with a separate
            // night-mode gradient.
            iGradientColor bkgrdBrush = IsMouseDown ? (CurrentState.IsNightMode) ? BackgroundDown_Night : BackgroundDown : null;
            if (bkgrdBrush != null)
            {
                ImageUtility.GradientFill(bitmap, outRect, bkgrdBrush);
            }
            else if (BackgroundBrush != null)
            {
                g.FillRectangle(BackgroundBrush.ToGraphicsBrush(true), outRect);
            }
            BorderPen = null; // Remove border if drawn
            if (BarBrush != null && RawValue >= 0)
            {
                int selSy = Top + y + 2;
                _tickXStart = Left + x + 4;
                // The filled width comes from the selected index rather than the raw value, so the
                // bar snaps to ticks. The last index uses MaxValue exactly to avoid a rounding
                // gap.
                int selWidth = _tickXStep_s8 * SelectionIndex + 128 >> 8;
                if (SelectionIndex == MaxIndex)
                {
                    selWidth = MaxValue;
                }
                int barHeight = 20;
                int outerBarYOfs = 12;
                // Draws a black outer bar, the filled inner bar, and 3-pixel-wide black end caps
                // 42 pixels tall at both ends.
                ImageUtility.GradientFill(bitmap, new System.Drawing.Rectangle(_tickXStart, selSy + outerBarYOfs, _fullBarWidth, barHeight), BlackSolid);
                System.Drawing.Rectangle innerRect = new System.Drawing.Rectangle(_tickXStart - 1, selSy + outerBarYOfs + 1, selWidth + 1, barHeight - 2);
                ImageUtility.GradientFill(bitmap, innerRect, BarBrush.CurrentBrush.Color, 0, BlueGradient);
                ImageUtility.GradientFill(bitmap, new System.Drawing.Rectangle(_tickXStart - 3, selSy, 3, 42), BlackSolid);
                ImageUtility.GradientFill(bitmap, new System.Drawing.Rectangle(_tickXStart + _fullBarWidth - 1, selSy, 3, 42), BlackSolid);
                // Thumb and slow-box positions are stored here for OnClick and OnMouseMove. The
                // slow box starts 3 pixels past the thumb's left and runs 90 pixels.
                _markerX = Left + x + selWidth + 2;
                ImageUtility.DrawImage(s_ThumbImg, bitmap, g, new System.Drawing.Rectangle(_markerX, selSy - 1, s_ThumbImg.Width, s_ThumbImg.Height));
                _minSlowBoxX = _markerX + 3;
                _maxSlowBoxX = _minSlowBoxX + 90;

                string text = _getDisplayText(SelectedValue);
                // The text "[OFF]" is drawn in dark red. All labels are centred in a 76-pixel span
                // that starts 8 pixels right of the thumb's left edge.
                iColor textColor = text == "[OFF]" ? iColors.Red_Dark : iColors.Black;
                iFont font = BaseFont;
                int textWidth = font.MeasureText(text).Width;
                int startX = (76 - textWidth) / 2;
                iFont.Drawing.DrawText(text, font, bitmap, textColor, _markerX + 8 + startX, selSy + 9);
            }
            if (BorderPen != null)
            {
                g.DrawRectangle(BorderPen.ToGraphicsPen(), outRect);
            }
            if (!string.IsNullOrEmpty(Text) && Font != null)
            {
                // The text rectangle is cached and computed again only while its height is zero.
                if (_textRectangle.Height == 0)
                {
                    _FindTextRectangle();
                }
                System.Drawing.Rectangle txtRect = _textRectangle;
                txtRect.X = txtRect.X + x;
                txtRect.Y = txtRect.Y + y;

                iFont.Drawing.DrawText(Text, Font, bitmap, TextColor, txtRect, IsTextCentered, TextLineSpacing);
            }

            base.OnDraw(g, bitmap, x, y);
        }
    }
}
