/*
 * Draws a battery gauge instrument. On each render it polls the battery state, and only when the
 * charge state, percentage, night mode or selection has changed does it let the base class redraw
 * the frame and label, then blit one of four bar icons below the label. The icon bitmaps and
 * darkened night copies are loaded once into static dictionaries shared by all instances. While
 * charging, a separate charging image is alpha-blended over the icon through locked bitmap data.
 * The pixel pointer of the target overlay bitmap is cached and rebuilt only when the overlay
 * bitmap object is replaced.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace lorriRo.MapControls
{
    public class BatteryLevel : InstrumentControl
    {
        public enum BatteryIcons
        {
            Empty, OneBar, TwoBars, ThreeBars, Charging,
        }
        private bool _lastCharging;
        private bool _wasSelected;
        private bool _wasNightMode;
        /// <summary>
        /// Starts false, so the first Render always draws whatever the other cached values hold;
        /// because it is public, setting it back to false from outside forces the next redraw.
        /// </summary>
        public bool _rendered;
        /// <summary>
        /// Render indexes these dictionaries directly, so each of the four bar icons must be
        /// present or the lookup throws.
        /// </summary>
        static Dictionary<BatteryIcons, Bitmaps.Bitbank> _iconBitmaps = new Dictionary<BatteryIcons, Bitmaps.Bitbank>();
        static Dictionary<BatteryIcons, Bitmaps.Bitbank> _iconBitmapsNight = new Dictionary<BatteryIcons, Bitmaps.Bitbank>();
        static Bitmap _chargingBitmap;
        private int _lastPercentRemaining = -1;

        public override int MaxSize
        {
            get
            {
                return 0;
            }
        }
        public override bool CanChangeColor
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Loads the day icons and a darkened night copy of each once for all battery instruments.
        /// </summary>
        static BatteryLevel()
        {
            // The guard keeps the icons from being added twice, since Dictionary.Add throws on a
            // duplicate key.
            if (_iconBitmaps.Count == 0)
            {
                _AddIcon(Constants.ImagesDir, BatteryIcons.Empty, "BatteryLevel0.png");
                _AddIcon(Constants.ImagesDir, BatteryIcons.OneBar, "BatteryLevel1.png");
                _AddIcon(Constants.ImagesDir, BatteryIcons.TwoBars, "BatteryLevel2.png");
                _AddIcon(Constants.ImagesDir, BatteryIcons.ThreeBars, "BatteryLevel3.png");
                _AddIcon(Constants.ImagesDir, BatteryIcons.Charging, "BatteryCharging.png");

                _chargingBitmap = Bitmaps.LoadFromFile(Constants.ImagesDir + "BatteryCharging.png");
            }
        }

        private static void _AddIcon(string baseDir, BatteryIcons icon, string name)
        {
            // Each icon goes into both dictionaries under the same key, so day and night lookups
            // in Render use matching icons.
            Bitmaps.Bitbank bb = ImageUtility.LoadBitbankFromFile(baseDir + name);
            _iconBitmaps.Add(icon, bb);

            // The night copy gets its own buffer with the same dimensions as the day icon, and
            // DarkenImage writes into it from the day pixels.
            Bitmaps.Bitbank bbDark = new Bitmaps.Bitbank("BatteryLevel", bb.Width, bb.Height);
            ImageUtility.DarkenImage(bb.pBits, bbDark.pBits, bb.Width, bb.Height, 3, 2, 0);
            _iconBitmapsNight.Add(icon, bbDark);
        }

        public override bool Render()
        {
            bool rendered = false;

            // Refreshes the battery readings before they are compared with the cached values
            // below.
            Battery.Update(false);

            // Redraws only on a change in charge state, percent, night mode or selection, or
            // before the first draw.
            this.IsDirty = !_rendered || Battery.Charging != this._lastCharging || Battery.PercentRemaining != _lastPercentRemaining || CurrentState.IsNightMode != _wasNightMode || this.IsSelected != _wasSelected;
            if (this.IsDirty)
            {

                // Cached values are updated before drawing, so the next Render compares against
                // what is being drawn now.
                _lastCharging = Battery.Charging;
                _lastPercentRemaining = Battery.PercentRemaining;
                _rendered = true;
                _wasNightMode = CurrentState.IsNightMode;

                // The base draws the frame and label first; the icon is then blitted over it at
                // (2,15), below the label strip.
                base.Render();

                const int ICON_LEFT = 2;
                const int ICON_TOP = 15;
                BatteryIcons bi;
                // Thresholds: below 25 empty, 25-49 one bar, 50-79 two, 80 and up three.
                if (Battery.PercentRemaining < 25)
                {
                    bi = BatteryIcons.Empty;
                }
                else if (Battery.PercentRemaining < 50)
                {
                    bi = BatteryIcons.OneBar;
                }
                else if (Battery.PercentRemaining < 80)
                {
                    // For example, 65 percent fails the first two tests and selects two bars.
                    bi = BatteryIcons.TwoBars;
                }
                else
                {
                    bi = BatteryIcons.ThreeBars;
                }

                Bitmaps.Bitbank bbTarget = GetTargetBitmap();
                Bitmaps.Bitbank bbIcon;
                if (CurrentState.IsNightMode)
                {
                    bbIcon = _iconBitmapsNight[bi];
                }
                else
                {
                    bbIcon = _iconBitmaps[bi];
                }

                // Copies the icon pixels into the overlay at the icon offset, using the width,
                // height and pitch of both buffers.
                ImageUtility.Blit16Bit(bbTarget.pBits, ICON_LEFT, ICON_TOP, bbTarget.Width, bbTarget.Height, bbTarget.Pitch, bbIcon.pBits, bbIcon.Width, bbIcon.Height, bbIcon.Pitch);

                // The null check keeps LockBits off a target reference that GetTargetBitmap has
                // not set.
                if (Battery.Charging &&
                    _targetReference != null)
                {
                    // Overlay the transparency overlay if we are charging
                    BitmapData bmpData = null;
                    // Both start null so the finally block can tell which locks were taken; if the
                    // second LockBits throws, the first bitmap is still unlocked.
                    BitmapData bmpChargingData = null;

                    try
                    {
                        bmpData = _targetReference.LockBits(new Rectangle(0, 0, _targetReference.Width, _targetReference.Height), ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
                        bmpChargingData = _chargingBitmap.LockBits(new Rectangle(0, 0, _chargingBitmap.Width, _chargingBitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, Bitmaps.PixelFormat);

                        // Magenta in the charging image is treated as transparent and the rest is
                        // blended at alpha 200.
                        ImageUtility.AlphaBlend(_finalImage.Bitmap, bmpData, _chargingBitmap, bmpChargingData, ICON_LEFT, ICON_TOP, 200, System.Drawing.Color.Magenta);
                    }
                    finally
                    {
                        if (bmpData != null)
                        {
                            _targetReference.UnlockBits(bmpData);
                        }
                        if (bmpChargingData != null)
                        {
                            _chargingBitmap.UnlockBits(bmpChargingData);
                        }
                    }
                }

                rendered = true;
                this.IsDirty = false;
                // Storing the selection only here means a selection change alone triggers a redraw
                // on the next call.
                _wasSelected = IsSelected;

                // The selection rectangle is drawn last so the icon does not cover it.
                using (Graphics gSel = Graphics.FromImage(_targetReference))
                {
                    this.AddSelectionRectangle(gSel);
                }
            }

            return rendered;
        }




        /// <summary>
        /// Compared by reference with the overlay bitmap, so a replaced bitmap invalidates the
        /// cached layout in _bbTarget.
        /// </summary>
        private Bitmap _targetReference;
        private Bitmaps.Bitbank _bbTarget;
        /// <summary>
        /// Caches the pixel pointer and layout of the overlay bitmap and rebuilds them only when
        /// the bitmap object changes. The pointer is read while locked and then used after
        /// unlocking.
        /// </summary>
        private Bitmaps.Bitbank GetTargetBitmap()
        {
            // InitializeControl can swap _finalImage for a cached layer's bitmap; this reference
            // comparison catches that and rebuilds the cached layout.
            if (_targetReference == null || _targetReference != _finalImage.Bitmap)
            {
                _targetReference = _finalImage.Bitmap;

                BitmapData bmpData = _targetReference.LockBits(new Rectangle(0, 0, _targetReference.Width, _targetReference.Height),
                                                              ImageLockMode.ReadWrite,
                                                              Bitmaps.PixelFormat);

                _bbTarget = new Bitmaps.Bitbank();
                _bbTarget.pBits = bmpData.Scan0;
                _bbTarget.Width = bmpData.Width;
                _bbTarget.Height = bmpData.Height;
                _bbTarget.Pitch = bmpData.Stride;
                _bbTarget.BitsPerPixel = Bitmaps.PixelFormatBitSize;

                _targetReference.UnlockBits(bmpData);
            }

            return _bbTarget;
        }


        /// <summary>
        /// Empty text: this instrument shows only its label and the icon.
        /// </summary>
        public override void GetInstrumentText(ref string text, ref string subText)
        {
        }
        public override string InstrumentName
        {
            get
            {
                return "Battery Level";
            }
        }
        /// <summary>
        /// Always relevant, so visibility depends only on the base setting, the global hide flag
        /// and config mode.
        /// </summary>
        public override bool IsRelevant
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Drawn by the base Render in the label strip above the icon.
        /// </summary>
        public override string LabelText
        {
            get
            {
                return "Battery";
            }
        }


    }
}
