/*
 * A base for controls that hold an ordered list of child controls and draw them offset by their
 * own frame. It chooses a background brush by priority from disabled, pressed, selected and
 * highlighted state. Turning highlighting on swaps in a highlight gradient and text color and
 * saves the old ones for restoring later. Adding or inserting a child passes this control's
 * Context to a child that has none. Style sets are kept per type and per name, and are merged with
 * the parent's resolved sets into cached dictionaries. Version counters trigger a rebuild of those
 * caches when a parent changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;




using static lorriRo.Utilities;





namespace lorriRo.Controls
{
    internal abstract class iContainerControl : iControl, IControlParent, IStyleContext
    {
        public const bool UseNewLogic = false;
        public const bool S_BGUsesGradient = true;

        /// <summary>
        /// Priority order is disabled, then pressed, then selected, then highlighted, then normal.
        /// For example, when pressed and PressedRichBackground is null, it tries Selected, then
        /// Highlighted, then Normal. The disabled case has no fallback and may return null.
        /// </summary>
        public iRichBrush CurrentRichBackground()
        {
            if (!Enabled)
            {
                return DisabledRichBackground;
            }
            if (IsMouseDown)
            {
                return PressedRichBackground!=null ? PressedRichBackground : SelectedRichBackground!=null ? SelectedRichBackground : HighlightedRichBackground!=null ? HighlightedRichBackground : NormalRichBackground;
            }
            if (IsSelected && SelectedRichBackground!=null)
            {
                return SelectedRichBackground;
            }
            if (Highlighted)
            {
                return HighlightedRichBackground!=null ? HighlightedRichBackground : SelectedRichBackground!=null ? SelectedRichBackground : NormalRichBackground;
            }
            return NormalRichBackground;
        }
        public static iBrush ButtonBackgroundBrush = iBrush.Create(iColors.UI.ButtonBackground);
        public static iBrush ButtonBackgroundBrush_Discolored = iBrush.Create(iColors.UI.ButtonBackground_Discolored);
        public static iBrush ButtonBackgroundBrush_Disabled = iBrush.Create(iColors.UI.ButtonDisabledBackground);
        public static iBrush ButtonMouseDownBackgroundBrush = iBrush.Create(iColors.UI.ButtonDownBackground);

        /// <summary>
        /// These static brushes are shared defaults; the instance fields below start out pointing
        /// at them.
        /// </summary>
        internal static iRichBrush NormalRichBackground_Discolored = iRichBrush.Create(ButtonBackgroundBrush_Discolored);
        private static iRichBrush NormalRichBackground_Default = iRichBrush.Create(ButtonBackgroundBrush);
        private static iRichBrush DisabledRichBrush_Default = iRichBrush.Create(ButtonBackgroundBrush_Disabled);
        private static iRichBrush PressedRichBackground_Default = iRichBrush.Create(ButtonMouseDownBackgroundBrush);
        private static iRichBrush HighlightedRichBackground_Default = iRichBrush.Create(ButtonMouseDownBackgroundBrush);


        public iRichBrush NormalRichBackground = NormalRichBackground_Default;
        public iRichBrush DisabledRichBackground = DisabledRichBrush_Default;

        /// <summary>
        /// Highlighted, pressed and selected all start as the same pressed-style brush, so they
        /// look alike until they are set separately.
        /// </summary>
        public iRichBrush HighlightedRichBackground = PressedRichBackground_Default;

        public iRichBrush PressedRichBackground = PressedRichBackground_Default;
        public iRichBrush SelectedRichBackground = PressedRichBackground_Default;



        /// <summary>
        /// The setter only stores the flag; gradients change only when ApplyBGUsesGradient runs.
        /// </summary>
        public bool BGUsesGradient
        {
            get { return _bgUsesGradient; }
            set
            {
                if (value != _bgUsesGradient)
                {
                    _bgUsesGradient = value;
                }
            }
        }
        protected bool _bgUsesGradient = true;

        public iGradientColor BGGradient
        {
            get { return _bgGradientColor; }
            set { _bgGradientColor = value; }
        }

        protected iGradientColor _bgGradientColor;

        public iGradientColor BGHighlightGradient
        {
            get { return _bgHighlightGradient; }
            set { _bgHighlightGradient = value; }
        }

        protected iGradientColor _bgHighlightGradient;

        public iGradientColor BGPressedGradient
        {
            get { return _bgPressedGradient; }
            set { _bgPressedGradient = value; }
        }
        protected iGradientColor _bgPressedGradient;

        public iGradientColor BGDisabledGradient
        {
            get { return _bgDisabledGradient; }
            set { _bgDisabledGradient = value; }
        }
        protected iGradientColor _bgDisabledGradient;


        iGradientColor _unhighlightedBGGradient;
        iColor _unhighlightedTextColor;

        /// <summary>
        /// With the flag off, this leaves the current gradients as they are.
        /// </summary>
        protected void ApplyBGUsesGradient()
        {
            if (BGUsesGradient)
            {
                BGGradient = iColors.UI.ButtonBackgroundGradient;
                BGHighlightGradient = iColors.UI.HighlightedButtonBackgroundGradient;
                BGPressedGradient = iColors.UI.ButtonDownGradient;
                BGDisabledGradient = iColors.UI.ButtonDisabledGradient;
            }
        }


        bool _isHighlighted;

        /// <summary>
        /// Turning the highlight on saves the current gradient and text color and swaps in the
        /// highlight ones. Turning it off restores the saved values. The early return on an
        /// unchanged value keeps the saved values from being replaced by the highlight values.
        /// </summary>
        public bool Highlighted
        {
            get
            {
                return _isHighlighted;
            }
            set
            {
                if (value == _isHighlighted)
                {
                    return;
                }
                _isHighlighted = value;


                // This only logs the mismatch; the swap below still happens.
                if (!BGUsesGradient)
                {
                    Log.CodingError("iButton.Highlighted: Written assuming iButton uses Gradient; not a gradient button.");
                }

                if (value)
                {
                    _unhighlightedBGGradient = BGGradient;
                    _unhighlightedTextColor = TextColor;

                    BGGradient = iColors.UI.HighlightedButtonBackgroundGradient;
                    TextColor = iColors.UI.HighlightedButtonText;
                    return;
                }

                // If nothing was saved, for example when BGGradient was null before highlighting,
                // the highlight gradient stays in place after turning the highlight off.
                if (_unhighlightedBGGradient != null)
                {
                    BGGradient = _unhighlightedBGGradient;
                }
                if (_unhighlightedTextColor != null)
                {
                    TextColor = _unhighlightedTextColor;
                }
            }
        }


        bool _IsSelected;

        /// <summary>
        /// OnSetSelected runs only on an actual change.
        /// </summary>
        public bool IsSelected
        {
            get { return _IsSelected; }
            set
            {
                if (value!=_IsSelected)
                {
                    _IsSelected = value;
                    OnSetSelected(value);
                }
            }
        }

        protected virtual void OnSetSelected(bool value)
        {
           
        }
        /// <summary>
        /// Null until the first child is added; HasChildren and DrawnControlsCount treat null as
        /// empty.
        /// </summary>
        public List<iControl> DrawnControls
        {
            get;
            protected set;
        }

        public override bool HasChildren
        {
            get
            {
                return DrawnControls != null && DrawnControls.Count > 0;
            }
        }

        public int DrawnControlsCount
        {
            get
            {
                return DrawnControls == null ? 0 : DrawnControls.Count;
            }
        }

        public List<iControl> EnsureDrawnControls()
        {
            if (DrawnControls == null)
            {
                DrawnControls = new List<iControl>();
            }
            return DrawnControls;
        }


        public void AddControls(params iControl[] children)
        {
            foreach (iControl child in children)
            {
                AddControl(child);
            }
        }


        /// <summary>
        /// Adding a child that is already in the list does nothing, not even a Context update. A
        /// new child inherits Context only if it has none of its own. Returns the child so calls
        /// can be chained.
        /// </summary>
        public T AddControl<T>(T child) where T : iControl
        {
            if (DrawnControls == null)
            {
                DrawnControls = new List<iControl>();
            }
            if (!DrawnControls.Contains(child))
            {
                DrawnControls.Add(child);

                if (Context != null && child.Context == null)
                {
                    child.Context = Context;
                }
            }
            return child;
        }

        /// <summary>
        /// This also moves an existing child, because the child is removed before the index is
        /// applied. Removal shifts the later indices. An index at or past the count appends and a
        /// negative index inserts at the front. For example, with children A, B, C,
        /// InsertControl(2, A) leaves B, C and then appends A.
        /// </summary>
        public T InsertControl<T>(int index, T child) where T : iControl
        {
            if (DrawnControls == null)
            {
                DrawnControls = new List<iControl>();
            }
            if (DrawnControls.Contains(child))
            {
                DrawnControls.Remove(child);
            }
            if (index >= DrawnControls.Count)
            {
                AddControl(child);
            }
            else
            {
                DrawnControls.Insert(Math.Max(index, 0), child);
                if (Context!=null && child.Context == null)
                {
                    child.Context = Context;
                }
            }
            return child;
        }


        internal iLabel AddLabel(iLabel child)
        {
            AddControl(child);
            return child;
        }


        internal iButton AddButton(iButton child)
        {
            AddControl(child);
            return child;
        }
        internal iButton AddButton(string name, int x, int y, int width, System.Action<iControl, Point> clickHandler)
        {
            iButton button = new iButton(name, x, y, width);
            button.Click += clickHandler;
            AddControl(button);
            return button;
        }


        public void RemoveAllControls()
        {
            if (DrawnControls!=null)
            {
                DrawnControls.Clear();
            }
        }
        /// <summary>
        /// DrawnControls stays null until a child is added, so call this only after at least one
        /// AddControl or InsertControl.
        /// </summary>
        public void RemoveControl(iControl ctrl)
        {
            DrawnControls.Remove(ctrl);
        }



        /// <summary>
        /// Draws only the children; the container adds no painting of its own here.
        /// </summary>
        protected override void OnDraw(Graphics g, Bitmap bitmap, int x, int y)
        {
            _OnDraw_DrawChildControls(g, bitmap, x, y);
        }
        /// <summary>
        /// Children are drawn in list order, so later ones paint over earlier ones. Their positions
        /// are relative to this frame; for example, a frame at (10, 20) drawn at x=5, y=0 gives
        /// children an origin of (15, 20).
        /// </summary>
        protected void _OnDraw_DrawChildControls(Graphics g, Bitmap bitmap, int x, int y)
        {
            if (DrawnControls != null && DrawnControls.Count > 0)
            {
                int offsetX = x + _frame.Left, offsetY = y + _frame.Top;

                foreach (iControl control in DrawnControls)
                {
                    control.Draw(g, bitmap, offsetX, offsetY);
                }
            }
        }


        #region UIStyle
        /// <summary>
        /// This control's own style sets, keyed by control type; ResolvedClassStyleSets adds the
        /// parent's entries to these.
        /// </summary>
        public Dictionary<Type, UIStyle_Set> ClassStyleSets { get; } = new Dictionary<Type, UIStyle_Set>();
        public Dictionary<string, UIStyle_Set> NamedStyleSets { get; } = new Dictionary<string, UIStyle_Set>();


        override public IStyleContext StyleParent { get { return _StyleParent; } }

        protected IStyleContext _StyleParent;


        #region UIStyle
        /// <summary>
        /// Resolved UIStyle dictionary: this control's own style sets, mixed with those parent style sets
        /// whose keys are not in this control's own dictionary.
        /// </summary>
        public Dictionary<Type, UIStyle_Set> ResolvedClassStyleSets { get { EnsureResolved();  return _ResolvedClassStyleSets; } }
        Dictionary<Type, UIStyle_Set> _ResolvedClassStyleSets;
        public Dictionary<string, UIStyle_Set> ResolvedNamedStyleSets { get { EnsureResolved(); return _ResolvedNamedStyleSets; } }
        Dictionary<string, UIStyle_Set> _ResolvedNamedStyleSets;

        /// <summary>
        /// Version of ResolvedXXXXXStyleSets; updated after calling EnsureResolved - possibly via ResolvedUIStyleDictionary.
        /// </summary>
        public int ResolvedVersion { get; private set; }
        bool _resolvedStylesAreDirty;
        int _parentResolvedVersion;
        /// <summary>
        /// The parent is resolved first, recursively. A rebuild happens when the parent rebuilt,
        /// the parent's version is newer than the one last seen, or the caches are being created.
        /// For example, a parent version of 3 against a stored 2 marks the caches dirty, rebuilds
        /// them, and increases ResolvedVersion. Edits to this control's own dictionaries alone do
        /// not mark the caches dirty. Returns true only when a rebuild happened.
        /// </summary>
        public bool EnsureResolved()
        {
            if (StyleParent != null)
            {
                if (StyleParent.EnsureResolved() || StyleParent.ResolvedVersion > _parentResolvedVersion)
                {
                    _resolvedStylesAreDirty = true;
                }
                // The parent's version is recorded even when no rebuild follows, so the same
                // parent version never triggers a second rebuild.
                _parentResolvedVersion = StyleParent.ResolvedVersion;
            }
            if (_ResolvedClassStyleSets == null)
            {
                _resolvedStylesAreDirty = true;
                _ResolvedClassStyleSets = new Dictionary<Type, UIStyle_Set>();
            }
            if (_ResolvedNamedStyleSets == null)
            {
                _resolvedStylesAreDirty = true;
                _ResolvedNamedStyleSets = new Dictionary<string, UIStyle_Set>();
            }
            if (_resolvedStylesAreDirty)
            {
                _resolvedStylesAreDirty = false;
                _DoResolveClassStyleSets();
                _DoResolveNamedStyleSets();
                ResolvedVersion++;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Own entries win over the parent's entries with the same key, and null entries are
        /// skipped. The parent's resolved sets are read, so entries from grandparents are merged
        /// in as well.
        /// </summary>
        void _DoResolveClassStyleSets()
        {
            _ResolvedClassStyleSets.Clear();

            foreach (var kvp in this.ClassStyleSets)
            {
                if (kvp.Value != null)
                {
                    _ResolvedClassStyleSets[kvp.Key] = kvp.Value;
                }
            }

            if (StyleParent != null)
            {
                foreach (var kvp in StyleParent.ResolvedClassStyleSets)
                {
                    if (kvp.Value != null && !_ResolvedClassStyleSets.ContainsKey(kvp.Key))
                    {
                        _ResolvedClassStyleSets[kvp.Key] = kvp.Value;
                    }
                }
            }
        }

        /// <summary>
        /// The type pattern also rejects null values, so null entries are skipped in the same way
        /// as in the class-keyed merge.
        /// </summary>
        void _DoResolveNamedStyleSets()
        {
            _ResolvedNamedStyleSets.Clear();

            foreach (var kvp in this.NamedStyleSets)
            {
                if (kvp.Value is UIStyle_Set uiss)
                {
                    _ResolvedNamedStyleSets[kvp.Key] = uiss;
                }
            }

            if (StyleParent != null)
            {
                foreach (var kvp in StyleParent.ResolvedNamedStyleSets)
                {
                    if (kvp.Value != null && !_ResolvedNamedStyleSets.ContainsKey(kvp.Key))
                    {
                        _ResolvedNamedStyleSets[kvp.Key] = kvp.Value;
                    }
                }
            }
        }
        #endregion UIStyle


        #endregion UIStyle
    }
}
