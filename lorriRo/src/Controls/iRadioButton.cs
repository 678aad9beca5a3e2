/*
 * Radio buttons drawn as an icon followed by text, grouped in a ButtonSet that keeps at most one
 * selected. Each button's _isSelected flag holds the state, and only the set's SelectedButton
 * setter and DetermineSelectedButton change it across the list, clearing extra selections. Every
 * button registers itself with its set when constructed. The set also tracks the pressed button so
 * that, while it is held, the selected button can show the unselected icon and the pressed one the
 * selected icon.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace lorriRo.Controls
{
    class iRadioButton : iControl
    {
        public int Indent;
        public ButtonSet Set { get; private set;} 
        public bool IsSelected { get { return _isSelected; } }
        public bool HasBorder = true;
        /// <summary>
        /// Set to keep the pressed look off this button, so its icon always shows the real
        /// selection, also while another button of the set is pressed.
        /// </summary>
        public bool IsImmunedFromMouseDown = false;
		/// <summary>
		/// Both icons are loaded once in the static constructor and shared by all buttons.
		/// </summary>
		static public AlphaBitmap SelectedIcon;
		static public AlphaBitmap UnSelectedIcon;
		private AlphaBitmap _currentIcon;

		static iRadioButton()
		{
			SelectedIcon = AlphaBitmap.CreateWithMask(Constants.ImagesDir + "Radio_Selected.png", false);
			SelectedIcon.UsesNightModeBitmap = true;
			UnSelectedIcon = AlphaBitmap.CreateWithMask(Constants.ImagesDir + "Radio_UnSelected.png", false);
			UnSelectedIcon.UsesNightModeBitmap = true;
		}

        public iRadioButton(ButtonSet set, string text, Rectangle rect)
            : this (set, text, rect, iFonts.UI.RadioButton)
        {  }

        public iRadioButton(ButtonSet set, string text, Rectangle rect, iFont font)
        {
            // Registration happens before Init; AddButton ignores a button already in the list.
            Set = set;
            Set.AddButton(this);
            IsClickable = true;
            TextIndent = 5;
            Init(text, font, rect, null, iControl.DefaultTextColor);

            IsTextCentered = false;
        }

        public static ButtonSet CreateSet(string setName)
        {
            return new ButtonSet(setName);
        }

        protected bool _isSelected;
        public void Select()
        {
            // Selection goes through the set so the other buttons are cleared and SelectionChanged
            // is raised; an already selected button does nothing.
            if (! _isSelected)
                Set.SelectedButton = this;
        }

        protected override void OnClick(int x, int y)
        {
            // The set decides whether click handlers see the old selection (HandleOnClickFirst) or
            // the new one.
            if (Set.HandleOnClickFirst)
            {
                base.OnClick(x, y);
                Select();
            }
            else
            {
                Select();
                base.OnClick(x, y);
            }
        }

        internal override void _FindTextRectangle()
        {
			// The icon is chosen first because TextIndent depends on its width.
			this._SetCurrentIcon();
            base._FindTextRectangle();
        }

		private void _SetCurrentIcon()
		{
			this._currentIcon = this.IsSelected ? SelectedIcon : UnSelectedIcon;
			// Overwrites the TextIndent of 5 set in the constructor; e.g. Indent 10 with a
			// 20-pixel icon gives text starting at 35.
			TextIndent = Indent + _currentIcon.Width + 5;
		}

        protected override void OnMouseDown(int x, int y)
        {
            // Recorded so other buttons of the set can draw differently while this one is held.
            Set.MouseDownButton = this;
            base.OnMouseDown(x, y);
        }

        protected override void OnMouseUp(int x, int y)
        {
            // Cleared only if this button is still the recorded one, so a later press by another
            // button is kept.
            if (Set.MouseDownButton == this)
                Set.MouseDownButton = null;
            base.OnMouseUp(x, y);
        }

        protected override void OnDraw(Graphics g, Bitmap targetBitmap, int xOffset, int yOffset)
        {
			// where we actually draw is offset by the xOffset and yOffset position of our parent
			LocationOffset = new Point(xOffset, yOffset);

			this._SetCurrentIcon();

			// Centres the icon vertically: frame height 30 with a 20-pixel icon gives y 5.
			var y = (this.Height - _currentIcon.Height) / 2;
			var isMouseDown = (this.IsMouseDown && (!this.IsImmunedFromMouseDown));
			// A pressed button previews the selected icon unless it is immune.
			var icon = isMouseDown ? SelectedIcon : this._currentIcon;
			// The selected button shows as unselected while a different, non-immune button of the
			// set is held down.
			if (((this.IsSelected) && (this.Set.MouseDownButton != null)) && ((this.Set.MouseDownButton != this) && (!this.Set.MouseDownButton.IsImmunedFromMouseDown)))
				icon = UnSelectedIcon;
			// The icon is drawn 2 pixels right of Indent, sized by the current icon.
			ImageUtility.DrawImage(icon, targetBitmap, g, new Rectangle(this.Left + this.Indent + xOffset + 2, this.Top + yOffset + y, this._currentIcon.Width, this._currentIcon.Height));

            // Text for the radio button
            if (!String.IsNullOrEmpty(Text))
            {
                if (_textRectangle.Height == 0)
                    _FindTextRectangle();
                var rect = _textRectangle;
                rect.X += xOffset;
                rect.Y += yOffset;
                // Disabled buttons use the disabled text colour.
                var textColor = Enabled ? this.TextColor : ForeColor_Disabled;
                iFont.Drawing.DrawText(Text, Font, targetBitmap, textColor, rect, IsTextCentered, TextLineSpacing);
            }

            if (isMouseDown)
            {
				// A red outline marks the button as pressed.
				g.DrawRectangle(iPens.Red_Dark_Width2, new Rectangle(this.Left + xOffset, this.Top + yOffset, this.Width, this.Height));
            }

            base.OnDraw(g, targetBitmap, xOffset, yOffset);
        }

        /// <summary>
        /// For managing a set of RadioButtons, determining which is selected, etc.
        /// </summary>
        public class ButtonSet
        {
            public string Name { get; private set; }
            public event Action<iRadioButton> SelectionChanged;
            public bool ForceSelection = true;  // if user pressing causes them to lose selection, this causes them to reselect the previously selected button
            /// <summary> When set, the base click handling runs before the button becomes selected</summary>
            public bool HandleOnClickFirst;
            /// <summary>
            /// Backing field; the getter hands it out only while that button still reports
            /// IsMouseDown, so a released button reads as null.
            /// </summary>
            private iRadioButton _mouseDownButton;
            public List<iRadioButton> Buttons = new List<iRadioButton>();

            public ButtonSet(string name)
            {
                Name = name;
            }

            ~ButtonSet()
            {
                // The finalizer only empties the list; the buttons still hold their reference to
                // this set.
                RemoveAllButtons();
            }

            public iRadioButton MouseDownButton
            {
                get
                {
                    if ((_mouseDownButton != null) && (_mouseDownButton.IsMouseDown))
                        return _mouseDownButton;
                    return null;
                }
                set
                {
                    _mouseDownButton = value;
                }
            }

            /// <summary>
            /// We support SelectedIndex in addition to SelectedButton independently because sometimes we want to set the UI
            /// selection based on an index, with no need to refer to the particular button object.
            /// </summary>
            public int SelectedIndex
            {
                get
                {
                    // Gives -1 when nothing is selected, which is possible only with
                    // ForceSelection off or no buttons.
                    return Buttons.IndexOf(SelectedButton);
                }
                set
                {
                    // An out-of-range index means no selection; with ForceSelection on, the setter
                    // then reselects the first button.
                    if (value >= 0 && value < Buttons.Count)
                        SelectedButton = Buttons[value];
                    else
                        SelectedButton = null;
                }
            }

            public iRadioButton SelectedButton
            {
                get
                {
                    return DetermineSelectedButton();
                }
                set
                {
                    // DetermineSelectedButton may itself clear extra flags or select the first
                    // button before the comparison.
                    var oldButton = DetermineSelectedButton();
                    if (value == oldButton)
                        return;
                    // The variable is reused: after the loop it holds the button newly selected
                    // here, or null if value is null or not in the list.
                    oldButton = null;
                    for (var i = 0; i < Buttons.Count; i++)
                    {
                        var v = Buttons[i];
                        if (v == value)
                        {
                            if (! v.IsSelected)
                            {
                                v._isSelected = true;
                                oldButton = v;
                            }
                        }
                        else if (v.IsSelected)
                        {
                            v._isSelected = false;
                        }
                    }
                    // With nothing selected, the first button is selected again, yet the event
                    // still receives null.
                    if (ForceSelection && oldButton == null && Buttons.Count > 0)
                        Buttons[0]._isSelected = true;
                    if (SelectionChanged != null)
                        SelectionChanged(oldButton);  // gets the last selected button
                }
            }

            iRadioButton DetermineSelectedButton()
            {
                // Keeps the first selected button in list order and clears any later ones, so the
                // set always ends with at most one.
                iRadioButton selected = null;
                for (var i = 0; i < Buttons.Count; i++)
                {
                    var v = Buttons[i];
                    if (selected == null && v.IsSelected)
                    {
                        selected = v;
                    }
                    else if (v.IsSelected)
                    {
                        v._isSelected = false;
                    }
                }
                // Enforces a selection on read: with ForceSelection on and none selected, the
                // first button becomes selected.
                if (ForceSelection && selected == null && Buttons.Count > 0)
                {
                    selected = Buttons[0];
                    selected._isSelected = true;
                }
                return selected;
            }

            public void AddButton(iRadioButton btn)
            {
                if (! Buttons.Contains(btn))
                    Buttons.Add(btn);
            }

            public void RemoveAllButtons()
            {
                Buttons.Clear();
            }
		}
	}
}
