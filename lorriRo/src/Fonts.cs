using System;
using System.Drawing;
using System.Collections.Generic;

namespace lorriRo {
    internal static class Fonts {
        private static FontSizeRating s_UserSelectedSize = FontSizeRating.Normal;

        /// <summary>Minimum font size as determined by user selection, language and screen size.</summary>
        public static FontSizeRating SmallestFontSize;

        private const int NumberOfSizes = 10;
        private const int NumberOfSizeIncrements = 9;

        public const float DefaultNormalEMSize = 14;

        private static float[] s_NormalPointSizes;
        private static float[] s_AdjustedPointSizeRatios;

        // ============================================================================

        static Fonts() {
            // Initial values
            s_UserSelectedSize = iFonts.IsLayoutEnlarged ? FontSizeRating.Large : FontSizeRating.Normal;
            // Small screens start one level higher, so AdjustUserSelectedSize cannot go below
            // Small.
            SmallestFontSize = Constants.IsSmallScreen ? FontSizeRating.Small : FontSizeRating.Smallest;
            InitializeBaseSizeArrays();
            UpdateNormalPointSize();
        }

        private static float _GetScalingFactor(FontSizeRating sizeRating) => sizeRating switch {
            FontSizeRating.Smallest => 0.6f,
            FontSizeRating.Smaller => 0.7f,
            FontSizeRating.Small => 0.85f,
            FontSizeRating.Normal or FontSizeRating.NormalSmall or FontSizeRating.NormalLarge => 1.0f,
            FontSizeRating.Large => 1.25f,
            FontSizeRating.Larger => 1.6f,
            FontSizeRating.Largest => 2.0f,
            _ => 1.0f,
        };

        /// <summary>User selected font size.  Doesn't take language, screen size, etc. into account.  Use this
        /// instead of iFonts.Size in UI (dialogs, settings pages, etc) to adjust all font size.</summary>
        public static FontSizeRating UserSelectedSize {
            get { return s_UserSelectedSize; }
            set {
                if (s_UserSelectedSize == value) {
                    return;
                }

                s_UserSelectedSize = value;
                // Sets the global scale factor used by iFonts. Normal and its neighbouring
                // variants all map to 1.0.
                iFonts.UserSizeFactor = _GetScalingFactor(s_UserSelectedSize);

                // Raised only when the value actually changes, because of the early return above.
                UserSelectedSizeChanged?.Invoke();
            }
        }
        public static event Action UserSelectedSizeChanged;

        /// <returns>Whether the UserSelectedSize was changed.</returns>
        public static bool AdjustUserSelectedSize(int increments) {
            FontSizeRating oldValue = UserSelectedSize;
            // Clamps the new level between SmallestFontSize and 9, the highest index in the
            // 10-entry size tables. Example: Normal (index 5, per the tables) plus 7 gives 12,
            // which clamps to 9.
            UserSelectedSize = (FontSizeRating)MathUtil.Clamp((int)UserSelectedSize + increments, (int)SmallestFontSize, NumberOfSizeIncrements);
            // Returns false when the clamp left the value unchanged, for example when already at
            // the top or bottom level.
            return UserSelectedSize != oldValue;
        }

        private static void RegisterPredefinedFonts() {
        }

        /// <summary>The size of a Normal font in pt./em.</summary>
        public static float NormalPointSize { get; private set; }
        public static float DefaultNormalPointSize => s_NormalPointSizes[(int)FontSizeRating.Normal];

        /// <summary>Updates the Normal point size from the user selected size.</summary>
        private static void UpdateNormalPointSize() {
            // Indexes the table by the enum value, so the ratings must stay within the 10 entries.
            NormalPointSize = s_NormalPointSizes[(int)UserSelectedSize];
        }

        private static void InitializeBaseSizeArrays() {
            // NormalPointSizes
            s_NormalPointSizes = new float[] {
                DefaultNormalEMSize,
                10.0f,
                11.0f,
                12.0f,
                13.0f,
                14.0f,
                16.0f,
                18.0f,
                20.0f,
                24.0f,
            };

            // PointSizeRatio
            s_AdjustedPointSizeRatios = new float[] {
                1.00f,
                0.60f,
                0.70f,
                0.80f,
                0.90f,
                1.00f,
                1.15f,
                1.30f,
                1.50f,
                1.75f,
            };
        }

        /// <summary>Generic font that the system can use to load an autoscaling font (/w AdaptiveFont), to quickly store a font,
        /// or to facilitate different text styles (like italic, bold, etc) without having a whole new set of fonts for each.</summary>
        public class AdaptiveFont {
            public static readonly float DefaultMinimumSizeRatio = 0.75f;
            public static readonly int DefaultMaxSizeIncrements = 2;
            // ^^ Probably be best to choose a value that results in 1 (there should always be a NON-USER-SIZE-INCREMENTAL version
            // of the font/font size)

            // Needed to auto-detect duplicates
            private static Dictionary<string, AdaptiveFont> s_RegisteredFonts = new();

            // ============================================================================

            public static implicit operator iFont(AdaptiveFont af) => af.BaseFont;

            public string FullName { get; private set; }
            public Fonts.Size Size { get; private set; }
            public Fonts.FontFamily FontFamily { get; private set; }
            public System.Drawing.FontStyle Style { get; private set; }
            public float MinimumSizeRatio { get; private set; }
            public int MaxSizeIncrements { get; private set; }

            public float TargetPointSize;
            public float IncrementalRatio { get; private set; }

            iFont[] _scaledFonts;
            private FontSizeRating _sizeRatingUsedForScaledFonts;

            // ----------------------------------------------------------------------------

            public iFont BaseFont => ScaledFonts[0];
            public iFont[] ScaledFonts {
                get {
                    // The fonts are rebuilt lazily the first time they are read after the user
                    // size changes. That keeps them in step with Size.SizeEM without each
                    // AdaptiveFont subscribing to the change event.
                    if (UserSelectedSize != _sizeRatingUsedForScaledFonts) {
                        GenerateFonts();
                    }
                    return _scaledFonts;
                }
            }

            private AdaptiveFont(string fullName, Fonts.Size size, Fonts.FontFamily fontFamily, System.Drawing.FontStyle style, float minimumSizeRatio, int maxSizeIncrements) {
                FullName = fullName;
                FontFamily = fontFamily;
                Style = style;

                Size = size;

                MinimumSizeRatio = minimumSizeRatio;    // Scaling down
                MaxSizeIncrements = maxSizeIncrements;  // Scaling up
                // A minimumSizeRatio of 1 gives log10 of 0, so every step ratio is 1. GetOrCreate
                // sets the step count to 0 in that case so the division below never uses a zero
                // ratio with extra fonts.
                double scalingRange = Math.Log10(MinimumSizeRatio);
                // Splits the step-down range into equal geometric steps. With the defaults (0.75
                // and 2 steps) the ratio is 10^(log10(0.75)/2), about 0.866, so the sizes run
                // 100%, 86.6%, 75%.
                IncrementalRatio = (float)Math.Pow(10, scalingRange / MaxSizeIncrements);

                // Index 0 holds the full-size font, and each higher index is one step smaller.
                _scaledFonts = new iFont[MaxSizeIncrements + 1]; // Plus 1 for the 100%
                GenerateFonts();
            }

            private void GenerateFonts() {
                iFonts.Intialize();     // Just making sure the fonts are initialized before we call GetOrCreate

                // This is recorded before the loop, so a later read under the same rating returns
                // the cached array instead of regenerating it.
                _sizeRatingUsedForScaledFonts = UserSelectedSize;
                // SizeEM already includes the user's selected level, because Size updates it on
                // UserSelectedSizeChanged.
                float size = Size.SizeEM;

                for (int i = 0; i <= MaxSizeIncrements; i++) {
                    var font = iFont.Loading.GetOrCreate(FontFamily.Name, size, Style);
                    _scaledFonts[i] = font;
                    size *= IncrementalRatio;
                }
            }

            static public AdaptiveFont GetOrCreate(Fonts.Size size, Fonts.FontFamily family, System.Drawing.FontStyle style) {
                return AdaptiveFont.GetOrCreate(size, family, style, DefaultMinimumSizeRatio, DefaultMaxSizeIncrements);
            }

            static public AdaptiveFont GetOrCreate(float emSize, Fonts.FontFamily family, System.Drawing.FontStyle style) {
                return AdaptiveFont.GetOrCreate(Fonts.Size.FromEMSize(emSize), family, style, DefaultMinimumSizeRatio, DefaultMaxSizeIncrements);
            }

            static public AdaptiveFont GetOrCreate(Fonts.Size size, Fonts.FontFamily fontFamily, System.Drawing.FontStyle style, float minimumSizeRatio) {
                return AdaptiveFont.GetOrCreate(size, fontFamily, style, minimumSizeRatio, DefaultMaxSizeIncrements);
            }

            static public AdaptiveFont GetOrCreate(Fonts.Size size, Fonts.FontFamily fontFamily, System.Drawing.FontStyle style, float minimumSizeRatio, int maxSizeIncrements) {
                // With no step-down range, the extra increments would all repeat the base size.
                // Forcing 0 also makes these requests share one registry name.
                if (minimumSizeRatio == 1f)
                    maxSizeIncrements = 0;
                // The name is the key for deduplication. Two requests with the same family, style,
                // size ratio and scaling settings get the same instance.
                string fullName = GenerateFullName(size, fontFamily, style, minimumSizeRatio, maxSizeIncrements);

                if (s_RegisteredFonts.TryGetValue(fullName, out AdaptiveFont found)) {
                    return found;
                }

                AdaptiveFont adaptiveFont = new AdaptiveFont(fullName, size, fontFamily, style, minimumSizeRatio, maxSizeIncrements);
                s_RegisteredFonts[fullName] = adaptiveFont;
                return adaptiveFont;
            }

            static private string GenerateFullName(Fonts.Size size, Fonts.FontFamily family, System.Drawing.FontStyle style, float minimumSizeRatio, int maxSizeIncrements) {
                // The key uses the size ratio, not the current point size. A font registered
                // before a user size change therefore stays the same entry afterward.
                string name = family.Name + "_" + style.ToString() + "x" + size.SizeAdjustmentRatio.ToString();
                // The suffix is added only for non-default scaling, so default fonts keep the
                // shorter name.
                if (minimumSizeRatio != DefaultMinimumSizeRatio || maxSizeIncrements != DefaultMaxSizeIncrements) {
                    name += "_" + (100 * minimumSizeRatio) + "%_#" + maxSizeIncrements;
                }

                return name;
            }
        }


        /// <summary>Many elements fill their bounds with a rendering context that give their drawing context to the element, so
        /// the element doesn't have to be aware of its parent(s).  This struct defines the supported contexts.</summary>
        public struct Context {
            public int Index;

            private static Dictionary<string, Context> s_ContextTable = new(InitialRegistryCapacity);
            private static List<string> s_ContextNames = new List<string>(InitialRegistryCapacity);

            /// <summary>
            /// The const is compile-time, so the dictionary and list above can use it even though
            /// it is declared after them.
            /// </summary>
            private const int InitialRegistryCapacity = 100;

            /// <summary>
            /// Registered first, when the struct's static fields initialize, so it normally gets
            /// index 0. Its name is enclosed in angle brackets so no normal context name collides
            /// with it.
            /// </summary>
            public static readonly Context Invalid = Context.Create("<INVALID_CONTEXT>");

            // ============================================================================

            public string Name => s_ContextNames[Index];

            private Context(int index) {
                Index = index;
            }

            /// <summary>Retrieves the Context with the name specified.  No exception is ever thrown; if the
            /// context is not registered yet, an error is logged and the context is created.</summary>
            /// <returns>The established context.</returns>
            public static Context Get(string contextName) {
                if (!s_ContextTable.TryGetValue(contextName, out var fontContext)) {
                    fontContext = _Create(contextName);
                    Log.Error("Fonts.Context.Get('{0}') - failed to find Context.  Recovered by creating it: {1}", contextName, fontContext);
                }

                return fontContext;
            }

            /// <summary>Used to register a new font context, you can never overwrite an existing one.
            /// If the context already exists, an error is logged and the existing one is returned.</summary>
            public static Context Create(string contextName) {
                if (!s_ContextTable.TryGetValue(contextName, out var fontContext)) {
                    fontContext = _Create(contextName);
                } else {
                    Log.Error("Fonts.Context.Create('{0}') - Context already exists!: {1}", contextName, fontContext);
                }

                return fontContext;
            }

            public static Context GetOrCreate(string contextName) {
                if (!s_ContextTable.TryGetValue(contextName, out var fontContext)) {
                    fontContext = _Create(contextName);
                }

                return fontContext;
            }

            /// <summary>Creates a context without Exception, ever. Controlled creation methods like Context.Create and
            /// Context.GetOrCreate check for existence first, then pass to this method.</summary>
            internal static Context _Create(string contextName) {
                // The index is the position the name is about to take in s_ContextNames. Name
                // relies on the list and the table staying in step.
                var fontContext = new Context(s_ContextNames.Count);

                try {
                    // The name is appended to the list before the table insert. If the insert
                    // fails on a duplicate, the list keeps an extra entry that no Context points
                    // to.
                    s_ContextNames.Add(contextName);
                    s_ContextTable.Add(contextName, fontContext);
                    return fontContext;
                } catch (System.Exception) {
                    // A null name makes Dictionary.Add throw. An empty name cannot be looked up
                    // meaningfully, so both cases fall back to Invalid.
                    fontContext = !string.IsNullOrEmpty(contextName) ? s_ContextTable[contextName] : Invalid;
                    Log.Critical("Fonts.Context._Create('{0}') - Duplicate name already registered, or null Name detected!: {1}", contextName, fontContext);
                    return fontContext;
                }
            }
        }

        public static class Contexts {
            /// <summary>
            /// Goes straight to _Create, with no check for an existing name. A name that collides
            /// is reported by _Create's catch block.
            /// </summary>
            private static Context Create(string contextName) => Fonts.Context._Create(contextName);

            public static readonly Context DialogRowLabel = Create("DialogLabel");
            public static readonly Context DialogRowInfo = Create("DialogInfo");
            public static readonly Context DialogHeader = Create("DialogHeader");
        }

        public class FontFamily {
            public string Name { get; private set; }

            public FontFamily(string name) {
                Name = name;
            }
        }

        /// <summary>Defines a preset font size that will be either auto-scaled OR changed in the settings like the rest of the app.  Use
        /// standard defined sizes (Smallest, Small, Normal, etc) instead of creating your own unless you have a good reason.</summary>
        public class Size {
            private static Dictionary<float, Size> s_RegisteredSizes = new(NumberOfSizes);
            private static Size[] s_StandardSizes = new Size[NumberOfSizes];

            public static readonly Size Smallest = Size.FromSize(FontSizeRating.Smallest);
            public static readonly Size Smaller = Size.FromSize(FontSizeRating.Smaller);
            public static readonly Size Small = Size.FromSize(FontSizeRating.Small);
            public static readonly Size NormalSmall = Size.FromSize(FontSizeRating.NormalSmall);
            public static readonly Size Normal = Size.FromSize(FontSizeRating.Normal);
            public static readonly Size NormalLarge = Size.FromSize(FontSizeRating.NormalLarge);
            public static readonly Size Large = Size.FromSize(FontSizeRating.Large);
            public static readonly Size Larger = Size.FromSize(FontSizeRating.Larger);
            public static readonly Size Largest = Size.FromSize(FontSizeRating.Largest);
            public static readonly Size NotSpecified = Size.FromSize(FontSizeRating.NotSpecified);

            public string Name { get; private set; }
            public FontSizeRating Rating { get; private set; }
            public float SizeAdjustmentRatio { get; private set; }
            public float SizeEM { get; private set; }

            public static event Action SizesUpdated;

            static Size() {
                // Subscribed from Size's static constructor, so it runs only once the Size class
                // has been used.
                UserSelectedSizeChanged += UpdateRegisteredSizes;
            }

            /// <summary>
            /// Custom sizes have no rating, so the constructor is given NotSpecified and its
            /// duplicate warning stays quiet.
            /// </summary>
            private Size(float sizeAdjustmentRatio) : this("Custom(" + sizeAdjustmentRatio.ToString() + ")", FontSizeRating.NotSpecified, sizeAdjustmentRatio) {
            }

            private Size(string name, FontSizeRating rating, float sizeAdjustmentRatio) {
                Name = name;
                Rating = rating;
                SizeAdjustmentRatio = sizeAdjustmentRatio;

                // Keyed by ratio, so a second size with the same ratio is built but not
                // registered. It then misses updates from UpdateRegisteredSizes.
                if (!s_RegisteredSizes.ContainsKey(sizeAdjustmentRatio)) {
                    s_RegisteredSizes.Add(SizeAdjustmentRatio, this);
                } else {
                    // Standard sizes can share a ratio (for example, the first and sixth entries
                    // are both 1.00), and that case logs a warning.
                    if (name != FontSizeRating.NotSpecified.ToString()) {
                        Log.Warn("Size.Construct() - duplicate SizeAdjustmentRatio encountered for non-standard font size: {0}, {1}, {2}", name, rating, sizeAdjustmentRatio);
                    }
                }

                // Reads NormalPointSize, so the size arrays and the normal point size must be set
                // before any Size is constructed.
                UpdatePointSize();
            }

            public void UpdatePointSize() {
                // Example: with NormalPointSize 14 and a ratio of 1.15, SizeEM is 16.1.
                SizeEM = NormalPointSize * SizeAdjustmentRatio;
            }

            // ============================================================================

            public static implicit operator FontSizeRating(Size size) {
                return size.Rating;
            }
            public static implicit operator Size(FontSizeRating rating) {
                // Returns null until FromSize has filled that slot. The static fields above fill
                // every defined rating.
                return s_StandardSizes[(int)rating];
            }

            /// <summary>Retrieves the registered size with the given ratio, or creates a new 'Custom' size
            /// if it's not found.</summary>
            public static Size FromSizeRatio(float sizeAdjustmentRatio) {
                if (s_RegisteredSizes.TryGetValue(sizeAdjustmentRatio, out Size found)) {
                    return found;
                }

                return new Size(sizeAdjustmentRatio);
            }

            public static Size FromEMSize(float normalPointSize) {
                // Divides by the default Normal size, not the user-selected one. Example: 16.8 /
                // 14 gives ratio 1.2, which then scales with the user's level.
                return Size.FromSizeRatio(normalPointSize / DefaultNormalPointSize);
            }

            public static Size FromSize(FontSizeRating rating) {

                // Reads the ratio from s_AdjustedPointSizeRatios, so InitializeBaseSizeArrays must
                // run before the first lookup.
                Size foundSize = s_StandardSizes[(int)rating];
                if (foundSize == null) {
                    float ptSizeRatio = s_AdjustedPointSizeRatios[(int)rating];
                    foundSize = new Size(rating.ToString(), rating, ptSizeRatio);
                    s_StandardSizes[(int)rating] = foundSize;
                }

                return foundSize;
            }

            private static void UpdateRegisteredSizes() {
                // The normal point size must be updated before the loop, because every
                // UpdatePointSize reads it.
                Fonts.UpdateNormalPointSize();

                foreach (var size in s_RegisteredSizes.Values) {
                    size.UpdatePointSize();
                }
            }
        }
    }
}
