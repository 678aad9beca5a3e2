/*
 * A clickable control that flips a boolean on each click and draws a matching icon to the left of
 * its text. Icon bitmaps are loaded once per checked-icon name into a static cache that all
 * instances share. When Checked changes, the new value is stored first and CheckedChanged is
 * raised; if a handler throws, the exception is logged. Before text layout and on every draw,
 * _SetCurrentIcon picks the icon for the checked and enabled state and sets TextIndent from that
 * icon's width. OnDraw then paints the icon, the text, and an outline when the control is pressed
 * or a BorderPen is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using static lorriRo.Utilities;


namespace lorriRo.Controls
{
    internal class iCheckBox : iControl
    {
        /// <summary>
        /// Passes a null font and an empty type suffix, so the icon names become "CheckBox_Checked"
        /// and "CheckBox_UnChecked", loaded with masks.
        /// </summary>
        public iCheckBox(string text, Rectangle area) : this(text, null, area, "")
        {
        }

        /// <summary>
        /// The suffix goes between "CheckBox" and the state part, so a suffix X gives
        /// "CheckBoxX_Checked" and "CheckBoxX_UnChecked". The masked variant is always used.
        /// </summary>
        public iCheckBox(string text, iFont font, Rectangle rect, string checkBoxType) :
            this(text, font, rect, "CheckBox" + checkBoxType + "_Checked", "CheckBox" + checkBoxType + "_UnChecked", true)
        { }

        /// <summary>
        /// The key is the checked-icon name alone. The first constructor call for a name decides
        /// the unchecked icon and the mask handling used by every later box with that name.
        /// </summary>
        private static Dictionary<string, CheckboxIconPair> IconPairs = new Dictionary<string, CheckboxIconPair>();

        CheckboxIconPair _iconPair;

        /// <summary>
        /// When false, the icon is not painted, but _SetCurrentIcon still sets TextIndent from the
        /// icon's width, so the text keeps its space.
        /// </summary>
        public bool ShowCheckboxIcon = true;
        /// <summary>
        /// Set to keep the pressed look off, so the icon always shows the real checked state.
        /// </summary>
        public bool IsImmunedFromMouseDown = false;

        /// <summary>
        /// Outlines the control only while the pressed look is not showing; the pressed look draws
        /// its own dark red outline.
        /// </summary>
        public iPen BorderPen;

        public bool HasBorder = true;

        /// <summary>
        /// Distance from the control's left edge to the icon. The outline rectangle starts after
        /// this plus SelectionRectangleLeftMargin.
        /// </summary>
        public int ImageLeftMargin = 2;
       
        public int SelectionRectangleLeftMargin = 4;

        /// <summary>
        /// Added to the icon width to give TextIndent; for example, a 20-pixel icon gives an indent
        /// of 25.
        /// </summary>
        public int TextIndentOffset = 5;

        public iCheckBox(string text, iFont font, Rectangle rect, string checkedIcon, string uncheckedIcon, bool useMask)
        {
            // Passes no background brush and no text color; the text is left-aligned after the
            // icon.
            Init(text, font, rect, null, null);
            IsTextCentered = false;

            IsClickable = true;

            // Reuses cached bitmaps, so icon files are read from disk only for the first box with
            // this checked-icon name.
            if (!IconPairs.TryGetValue(checkedIcon, out _iconPair))
            {
                _iconPair = new CheckboxIconPair(checkedIcon, uncheckedIcon, useMask);
                IconPairs.Add(checkedIcon, _iconPair);
            }
        }


        bool _checked;
        public bool Checked
        {
            get { return _checked; }
            set
            {
                // Setting the current value again does nothing and raises no event.
                if (_checked != value)
                {
                    _checked = value;
                    if (CheckedChanged!=null)
                    {
                        // The new value is already stored, so a throwing handler is logged and the
                        // checkbox stays in its new state.
                        try
                        {
                            CheckedChanged(this);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("iCheckBox.CheckChanged() - failed with exception: {0}, {1}", this, ex);
                        }
                    }
                }
            }
        }



        AlphaBitmap _currentIcon;
        public event Action<iCheckBox> CheckedChanged;

        /// <summary>
        /// Holds the enabled and optional disabled bitmaps for one icon name pair. Instances live
        /// in the static cache and are shared between checkboxes.
        /// </summary>
        class CheckboxIconPair
        {
            public AlphaBitmap Checked, Unchecked;
            public AlphaBitmap Checked_Disabled, Unchecked_Disabled;
            public CheckboxIconPair(string checkedIcon, string uncheckedIcon, bool useMask)
            {
                // Disabled variants are optional and found by file existence. When one is missing,
                // that field stays null and _SetCurrentIcon falls back to the enabled icon.
                string checked_disabledIcon = Constants.ImagesDir + checkedIcon+"_disabled.png";
                bool has_CheckedDisabled = Paths.FileExists(checked_disabledIcon);
                string unchecked_disabledIcon = Constants.ImagesDir + uncheckedIcon + "_disabled.png";
                bool has_UncheckedDisabled = Paths.FileExists(unchecked_disabledIcon);


                // In the masked path, each disabled image reuses the mask file of its enabled
                // icon, so both share the same transparency shape.
                if (useMask)
                {
                    Checked = AlphaBitmap.CreateWithMask(Constants.ImagesDir + checkedIcon + ".png", false);
                    Unchecked = AlphaBitmap.CreateWithMask(Constants.ImagesDir + uncheckedIcon + ".png", false);
                    if (has_CheckedDisabled)
                    {
                        Checked_Disabled = new AlphaBitmap(checked_disabledIcon, Constants.ImagesDir + checkedIcon + "_mask.png", false);
                    }
                    if (has_UncheckedDisabled)
                    {
                        Unchecked_Disabled = new AlphaBitmap(unchecked_disabledIcon, Constants.ImagesDir + uncheckedIcon + "_mask.png", false);
                    }
                }
                else
                {
                    Checked = new AlphaBitmap(Constants.ImagesDir + checkedIcon + ".png");
                    Unchecked = new AlphaBitmap(Constants.ImagesDir + uncheckedIcon + ".png");
                    if (has_CheckedDisabled)
                    {
                        Checked_Disabled = new AlphaBitmap(checked_disabledIcon);
                    }
                    if (has_UncheckedDisabled)
                    {
                        Unchecked_Disabled = new AlphaBitmap(unchecked_disabledIcon);
                    }
                }
                // A missing main image is logged here; nothing is thrown.
                if (Checked == null || Unchecked == null)
                {
                    Log.Warn("Checkbox Icon images not found: {0}, {1}, {2}, {3}",
                        checkedIcon, uncheckedIcon, Checked, Unchecked);
                }

                // Marks every bitmap that was loaded to use night-mode rendering; null slots are
                // skipped.
                _SetNightMode(Checked, Unchecked, Checked_Disabled, Unchecked_Disabled);
            }

            private void _SetNightMode(params AlphaBitmap[] bitmaps)
            {
                foreach(AlphaBitmap bitmap in bitmaps)
                {
                    if (bitmap != null)
                    {
                        bitmap.UsesNightModeBitmap = true;
                    }
                }
            }
        }

        protected override void OnClick(int x, int y)
        {
            // Toggles before the base click runs, so Click handlers see the new state, and
            // CheckedChanged fires before them.
            Checked = !Checked;
            base.OnClick(x, y);
        }

        internal override void _FindTextRectangle()
        {
            // Refreshes the icon and TextIndent first, so the base text layout uses the indent for
            // the current state's icon.
            _SetCurrentIcon();
            base._FindTextRectangle();
        }

        void _SetCurrentIcon()
        {
            if (Checked)
            {
                // When disabled, the disabled variant is used only if it loaded; otherwise the
                // normal checked icon is shown.
                _currentIcon = !Enabled && _iconPair.Checked_Disabled != null ? _iconPair.Checked_Disabled : _iconPair.Checked;
            }
            else
            {
                _currentIcon = !Enabled && _iconPair.Unchecked_Disabled != null ? _iconPair.Unchecked_Disabled : _iconPair.Unchecked;
            }
            TextIndent = _currentIcon.Width + TextIndentOffset;
        }


        protected override void OnDraw(Graphics g, Bitmap bitmap, int x, int y)
        {
            LocationOffset = new Point(x, y);

            _SetCurrentIcon();
            // Centres the icon vertically; for example, a control 30 high with a 20-high icon
            // gives an offset of 5.
            int yOffsetForIcon = (Height - _currentIcon.Height)/2;

            // IsImmunedFromMouseDown turns off both the pressed icon and the pressed outline.
            bool useMouseDownBmp = IsMouseDown && !IsImmunedFromMouseDown;

            if (ShowCheckboxIcon)
            {
                // While pressed, the checked icon is shown whatever the real state, but it is
                // drawn at the current icon's size.
                AlphaBitmap alphaBitmapToUse = useMouseDownBmp ? _iconPair.Checked : _currentIcon;
                if (alphaBitmapToUse.Bitmap != null)
                {
                    ImageUtility.DrawImage(alphaBitmapToUse, bitmap, g, new Rectangle(Left + x + ImageLeftMargin, Top + y + yOffsetForIcon, _currentIcon.Width, _currentIcon.Height));
                }
            }

            if (!string.IsNullOrEmpty(Text))
            {
                // A zero height means the text rectangle has not been laid out yet, so it is
                // computed on first draw.
                if (_textRectangle.Height == 0)
                {
                    _FindTextRectangle();
                }

                Rectangle rect = _textRectangle;
                rect.X += x;
                rect.Y += y;

                iColor color = Enabled ? TextColor : ForeColor_Disabled;
                iFont.Drawing.DrawText(Text, Font, bitmap, color, rect, IsTextCentered, TextLineSpacing);
            }

            // For example, Width 100 with margins 2 and 4 gives an outline starting 6 pixels in,
            // 92 wide, and 2 pixels shorter than the control.
            if (useMouseDownBmp)
            {
                g.DrawRectangle(iPens.Red_Dark_Width2, new Rectangle(Left + x + ImageLeftMargin + SelectionRectangleLeftMargin, Top + y + 1, Width - ImageLeftMargin - SelectionRectangleLeftMargin-2, Height-2));
            }
            else if (BorderPen != null)
            {
                g.DrawRectangle(BorderPen, new Rectangle(Left + x + ImageLeftMargin + SelectionRectangleLeftMargin, Top + y + 1, Width - ImageLeftMargin - SelectionRectangleLeftMargin-2, Height - 2));
            }
           

            base.OnDraw(g, bitmap, x, y);
        }
    }
}
