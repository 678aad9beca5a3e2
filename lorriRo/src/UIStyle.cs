/*
 * Holds the font, text color, background brush and border pen for drawing UI elements, and lazily
 * builds a single default style set bound to itself. An implicit conversion returns that set
 * wherever a UIStyle_Set is expected. Equality is by reference, so two styles with equal members
 * stay distinct.
 */
namespace lorriRo
{
    public class UIStyle
    {
        private UIStyle_Set _defaultNormalSet;

        /// <summary>
        /// font
        /// </summary>
        public iFont Font { get; set; }

        /// <summary>
        /// color of text
        /// </summary>
        public iColor TextColor { get; set; }

        /// <summary>
        /// background brush
        /// </summary>
        public iBrush BackgroundBrush { get; set; }

        /// <summary>
        /// border pen
        /// </summary>
        public iPen BorderPen { get; set; }

        public UIStyle_Set DefaultNormalSet
        {
            // The assignment inside ?? caches the set, so later reads and conversions return the
            // same instance.
            get { return _defaultNormalSet ?? (_defaultNormalSet = new UIStyle_Set("_DefaultNormal", this, null, null, null, null)); }
        }

        /// <summary>
        /// ctor
        /// </summary>
        public UIStyle(iFont font, iColor textColor, iBrush bgBrush = null, iPen borderPen = null)
        {
            Font = font;
            TextColor = textColor;
            BackgroundBrush = bgBrush;
            BorderPen = borderPen;
        }

        /// <summary>
        /// Creates a copy of this style
        /// </summary>
        public UIStyle Clone()
        {
            // The clone starts with an empty cache and builds its own default set on first use.
            return new UIStyle(Font, TextColor, BackgroundBrush, BorderPen);
        }

        /// <summary>
        /// override
        /// </summary>
        public override bool Equals(object obj)
        {
            return (object)this == obj;
        }

        /// <summary>
        /// Style Compare
        /// </summary>
        public static bool operator ==(UIStyle s1, UIStyle s2)
        {
            // The casts to object compare references without calling this operator again.
            return (object)s1 == (object)s2;
        }

        public static bool operator !=(UIStyle s1, UIStyle s2)
        {
            return !(s1 == s2);
        }

        /// <summary>
        /// override
        /// </summary>
        public override int GetHashCode()
        {
            // The identity-based hash matches the reference equality used above.
            return base.GetHashCode();
        }

        public static implicit operator UIStyle_Set(UIStyle style)
        {
            // A null style throws here, because the property is read on it.
            return style.DefaultNormalSet;
        }
    }
}
