/*
 * A map button that swaps among default, pressed, disabled and night-mode bitmaps and can pulse
 * its opacity. SetImage picks the bitmap from the enabled, pressed and night-mode state, and it
 * reruns on every image setter, enable change and dirty mark. The disabled and night images are
 * built on demand by darkening the default image; ConfigureImage builds the pressed image. Press
 * tracking is shared across all instances through static fields under one lock, so only one
 * control is held down at a time, and a timer releases it after two seconds.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;

using static lorriRo.Platform;

namespace lorriRo.MapControls
{
    public class MapPictureBox : MapControl
    {
        AlphaBitmap _clickImage;
        AlphaBitmap _disabledImage;
        bool _mouseDown;
        AlphaBitmap _defaultImage;
        AlphaBitmap _nightModeImage;

        /// <summary>
        /// Loaded by the first ConfigureImage call and shared by all instances.
        /// </summary>
        private static Bitmap s_ButtonDownEffect;

        /// <summary>
        /// Parameters read by _DarkenBitmap. The pixel callback has a fixed signature, so each
        /// image creator sets them right before calling _AlterBitmap.
        /// </summary>
        uint _darkenMF;
        int _darkenShift;

        /// <summary>
        /// Controls registered by InitializeControl that PreloadClickImages has not yet handled.
        /// </summary>
        private static List<MapPictureBox> s_PictureBoxesCreated = new List<MapPictureBox>();

        /// <summary>
        /// The one control currently held down across all instances. With the counter below, it
        /// lets a delayed release tell whether its press is still the current one.
        /// </summary>
        static MapPictureBox s_MouseDownControl;
        static Point s_MouseDownPos;
        static int s_MouseDownCount;
        static object s_MouseDownControlLock = new object();

        /// <summary>
        /// Reads each registered control's click bitmap once, so it is loaded before the first
        /// press. The list is copied and cleared first, so a second call covers only controls
        /// initialized since the first.
        /// </summary>
        public static void PreloadClickImages()
        {
            var pbc = new List<MapPictureBox>(s_PictureBoxesCreated);
            s_PictureBoxesCreated.Clear();

            foreach (var pb in pbc)
            {
                if (pb._clickImage != null)
                    _ = pb._clickImage.Bitmap; // just prefetch the bitmap
            }
        }

        public override void InitializeControl()
        {
            AddOverlay("PictureBoxControl:" + this.Name, null, AlphaFactor, Location.X, Location.Y);
            SetImage();

            // The check keeps a control that is initialized twice from appearing twice in the
            // list.
            if (!s_PictureBoxesCreated.Contains(this))
                s_PictureBoxesCreated.Add(this);
        }

        /// <summary>
        /// Builds the disabled bitmap once from DefaultImage; later calls return at once while it
        /// exists. The new bitmap reuses the default image's alpha factors.
        /// </summary>
        private void CreateDisabledImage()
        {
            if (_disabledImage != null)
                return;

            AlphaBitmap dImg = DefaultImage;
            Bitmap im = Bitmaps.Create(dImg.Name + "_Disabled", _defaultImage.Width, dImg.Height, Bitmaps.PixelFormat, SkiaSharp.SKAlphaType.Unpremul);

            // 3 and 3 reach ImageUtility.DarkenImage through _DarkenBitmap; the night image uses 5
            // with the same shift.
            _darkenMF = 3;
            _darkenShift = 3;
            _AlterBitmap(dImg.Bitmap, im, _DarkenBitmap);
            _disabledImage = new AlphaBitmap(dImg.Name + "_Disabled", im);
            _disabledImage.AlphaFactors = dImg.AlphaFactors;
        }

        /// <summary>
        /// Same pattern as CreateDisabledImage, except that the AlphaBitmap allocates its own
        /// bitmap and the first darkening parameter differs.
        /// </summary>
        private void CreateNightModeImage()
        {
            if (_nightModeImage != null)
                return;

            AlphaBitmap dImg = DefaultImage;
            _nightModeImage = new AlphaBitmap(dImg.Name + "_NightMode", dImg.Width, dImg.Height);
            _nightModeImage.AlphaFactors = dImg.AlphaFactors;

            _darkenMF = 5;
            _darkenShift = 3;
            _AlterBitmap(dImg.Bitmap, _nightModeImage.Bitmap, _DarkenBitmap);
        }

        /// <summary>
        /// Assigns the default image, which runs SetImage, then builds the pressed image: the
        /// default is inverted into it and the button-down effect is laid over the result. Both
        /// steps run only when the effect bitmap's height equals the default image's height;
        /// otherwise the pressed image gets no pixels from either step.
        /// </summary>
        public void ConfigureImage(AlphaBitmap defaultImage)
        {
            if (s_ButtonDownEffect == null)
                s_ButtonDownEffect = Bitmaps.LoadFromFile(Constants.ImagesDir + "ButtonDownEffect.png");

            DefaultImage = defaultImage;
            _clickImage = new AlphaBitmap(defaultImage.Name + "_Down", defaultImage.Width, defaultImage.Height);
            _clickImage.AlphaFactors = defaultImage.AlphaFactors;

            if (s_ButtonDownEffect.Height == _clickImage.Height)
            {
                BitmapData bd = null;
                try
                {
                    bd = s_ButtonDownEffect.LockBits(new Rectangle(0, 0, s_ButtonDownEffect.Width, s_ButtonDownEffect.Height), ImageLockMode.ReadOnly, Bitmaps.PixelFormat);

                    // Order matters: the inversion writes every pixel, so running it second would
                    // erase the effect.
                    _AlterBitmap(defaultImage.Bitmap, _clickImage.Bitmap, _InvertBitmap);
                    // The effect is read straight from the locked pixel buffer of the shared
                    // bitmap.
                    _AlterBitmap(bd.Scan0, _clickImage.Bitmap, _ApplyOutlineEffect);
                }
                finally { s_ButtonDownEffect.UnlockBits(bd); }
            }
        }

        /// <summary>
        /// Runs a pixel callback from one bitmap's raw pixels into another. A null source is logged
        /// and leaves the destination untouched.
        /// </summary>
        protected void _AlterBitmap(Bitmap srcImg, Bitmap dstImg, Action<IntPtr, IntPtr, int, int> method)
        {
            if (srcImg == null)
            {
                Log.CodingError("MapPBC._AlterBitmap() -null: {0}", this.Name);
                return;
            }

            // The source is read through _sbitmap's pixel pointer without locking; the destination
            // is locked in the overload below.
            IntPtr sPtr = srcImg._sbitmap.GetPixels();
            _AlterBitmap(sPtr, dstImg, method);
        }

        /// <summary>
        /// Locks the whole destination for read and write, then passes both pointers, with the
        /// destination's width and height, to the callback. It unlocks in finally whenever the lock
        /// succeeded. The source must hold at least as many pixels as the destination, since
        /// callbacks walk width × height values from both.
        /// </summary>
        protected void _AlterBitmap(IntPtr srcPtr, Bitmap dstImg, Action<IntPtr, IntPtr, int, int> method)
        {
            Rectangle rect = new Rectangle(0, 0, dstImg.Width, dstImg.Height);
            BitmapData bd = null;

            try
            {
                bd = dstImg.LockBits(rect, ImageLockMode.ReadWrite, Bitmaps.PixelFormat);
                IntPtr dPtr = bd.Scan0;

                method(srcPtr, dPtr, dstImg.Width, dstImg.Height);
            }
            finally
            {
                if (bd != null)
                    dstImg.UnlockBits(bd);
            }
        }

        /// <summary>
        /// Walks both buffers linearly as 32-bit pixels, width × height of them with no row
        /// padding. The counters only count; the pointers do the addressing.
        /// </summary>
        unsafe private void _ApplyOutlineEffect(IntPtr srcPtr, IntPtr dstPtr, int width, int height)
        {
            uint* mapPixelsU32Ptr = (uint*)srcPtr;
            uint* dstPixelU32Ptr = (uint*)dstPtr;

            int hCount = height - 1;
            int wCount;
            for (; hCount >= 0; hCount--)
            {
                wCount = width - 1;
                for (; wCount >= 0; wCount--)
                {
                    uint clr = *mapPixelsU32Ptr;
                    // Effect pixels equal to 0xFFFF00FF are skipped, so the inverted pixel
                    // underneath stays visible there; every other value replaces it.
                    if (clr != 0xFFFF00ff)
                        *dstPixelU32Ptr = clr;

                    dstPixelU32Ptr++;
                    mapPixelsU32Ptr++;
                } // next width
            } // next height
        }

        /// <summary>
        /// Pixel-for-pixel copy using the same linear walk as _ApplyOutlineEffect.
        /// </summary>
        unsafe private void _Copy(IntPtr srcPtr, IntPtr dstPtr, int width, int height)
        {
            uint* mapPixelsU32Ptr = (uint*)srcPtr;
            uint* dstPixelU32Ptr = (uint*)dstPtr;

            int hCount = height - 1;
            int wCount;
            for (; hCount >= 0; hCount--)
            {
                wCount = width - 1;
                for (; wCount >= 0; wCount--)
                {
                    uint clr = *mapPixelsU32Ptr;
                    *dstPixelU32Ptr = clr;

                    dstPixelU32Ptr++;
                    mapPixelsU32Ptr++;
                } // next width
            } // next height
        }

        private void _DarkenBitmap(IntPtr srcPtr, IntPtr dstPtr, int width, int height)
        {
            ImageUtility.DarkenImage(srcPtr, dstPtr, width, height, _darkenMF, _darkenShift, 2);
        }

        private void _InvertBitmap(IntPtr srcPtr, IntPtr dstPtr, int width, int height)
        {
            ImageUtility.InvertImage(srcPtr, dstPtr, width, height, 5);
        }

        /// <summary>
        /// Each image setter reruns SetImage, so a replaced bitmap shows at once when the overlay
        /// exists.
        /// </summary>
        public AlphaBitmap DefaultImage
        {
            get { return _defaultImage; }
            set
            {
                _defaultImage = value;
                SetImage();
            }
        }

        public AlphaBitmap NightModeImage
        {
            get { return _nightModeImage; }
            set
            {
                _nightModeImage = value;
                SetImage();
            }
        }

        public AlphaBitmap ClickImage
        {
            get { return _clickImage; }
            set
            {
                _clickImage = value;
                SetImage();
            }
        }

        public AlphaBitmap DisabledImage
        {
            get { return _disabledImage; }
            set
            {
                _disabledImage = value;
                SetImage();
            }
        }

        /// <summary>
        /// Acts only while this control is pressed, so a synthetic release from ReleaseMouseDown
        /// and a real one cannot both reach the base handler. The static owner is cleared only if
        /// it still points at this control.
        /// </summary>
        public override void OnMouseUp(MapControl mapControl, int x, int y)
        {
            lock (s_MouseDownControlLock)
            {
                if (_mouseDown)
                {
                    _mouseDown = false;
                    SetImage();

                    base.OnMouseUp(mapControl, x, y);

                    if (s_MouseDownControl == this)
                        s_MouseDownControl = null;
                }
            }
        }

        public override void OnMouseDown(MapControl mapControl, int x, int y)
        {
            // A second press on the control already held is ignored. A press on another control
            // first releases the held one through its OnMouseUp.
            if (s_MouseDownControl != this)
            {
                ReleaseMouseDown();

                if (Enabled)
                {
                    _mouseDown = true;
                    SetImage();

                    base.OnMouseDown(mapControl, x, y);

                    s_MouseDownControl = this;
                    // Each accepted press gets a new count. The lambda captures it, so the 2000 ms
                    // timer can recognise that a later press has happened.
                    s_MouseDownCount++;

                    int mdCount = s_MouseDownCount;
                    Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(2000), ()
                        => ReleaseMouseDownAfterTimeout(mdCount));
                }
            }
        }

        /// <summary>
        /// Releases only if this control is still held by the same press. Example: a press sets the
        /// count to 5 and is released, then another press sets it to 6. When the first timer fires
        /// with 5 it does nothing; the second timer releases two seconds after its own press.
        /// </summary>
        private void ReleaseMouseDownAfterTimeout(int mdCount)
        {
            lock (s_MouseDownControlLock)
            {
                if (s_MouseDownControl == this && mdCount == s_MouseDownCount)
                    ReleaseMouseDown();
            }
        }

        /// <summary>
        /// Synthesizes a mouse up for whichever control is held, at the stored press position.
        /// OnMouseUp takes the same lock again, which a C# lock allows on the same thread.
        /// </summary>
        public static void ReleaseMouseDown()
        {
            lock (s_MouseDownControlLock)
            {
                var mdControl = s_MouseDownControl;

                if (mdControl != null)
                {
                    mdControl.OnMouseUp(s_MouseDownControl, s_MouseDownPos.X, s_MouseDownPos.Y);
                }
            }
        }

        protected override void OnEnabledChanged()
        {
            base.OnEnabledChanged();
            SetImage();
        }

        protected override void OnDirty()
        {
            base.OnDirty();
            SetImage();
        }

        /// <summary>
        /// Does nothing until InitializeControl has created the overlay. The order is: disabled,
        /// then pressed if a click image exists, then night mode, then default. The disabled and
        /// night images are created on first need.
        /// </summary>
        public void SetImage()
        {
            if (Overlays.Count > 0)
            {
                if (!Enabled)
                {
                    if (_disabledImage == null)
                        CreateDisabledImage();
                    Overlays[0].AlphaBitmap = DisabledImage;
                }
                else if (_mouseDown && ClickImage != null)
                    Overlays[0].AlphaBitmap = ClickImage;
                else if (CurrentState.IsNightMode)
                {
                    if (_nightModeImage == null)
                        CreateNightModeImage();
                    Overlays[0].AlphaBitmap = NightModeImage;
                }
                else
                    Overlays[0].AlphaBitmap = DefaultImage;
            }
        }
  

        Time _timeForNextThrobUpdate = Time.MinimumValue;
        bool _isThrobbing;

        /// <summary>
        /// Eleven steps: two dips to 64, then seven at full opacity, so each cycle is two quick
        /// pulses followed by a pause.
        /// </summary>
        static int[] s_ThrobAlphas = new int[]
        { 
            255, 64, // pulse once
            255, 64, // again
            255, 255, 255, 255, 255, 255, 255,
        };

        int _throbCycleIndex;

        public bool IsThrobbing
        {
            get { return _isThrobbing; }
            set
            {
                if (_isThrobbing != value)
                { 
                    _isThrobbing = value;
                    // Refreshes faster while throbbing so each table step shows. Resetting to full
                    // opacity keeps a stopped throb from leaving the button dimmed.
                    ForcedRefreshMills = _isThrobbing ? 250 : 1000;
                    AlphaFactor = 255;
                    _throbCycleIndex = -1; // trigger next timeout interval
                }
            }
        }

        public override bool Render()
        {
            if (IsThrobbing && Enabled && Time.ApplicationTime >= _timeForNextThrobUpdate)
            {
                // The next step is due 100 ms short of the refresh interval, which is 150 ms at
                // 250, so each forced render normally advances one step. A full 11-step cycle
                // lasts about 2.75 s.
                _timeForNextThrobUpdate = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + (ForcedRefreshMills - 100));

                _throbCycleIndex++;
                if (_throbCycleIndex >= s_ThrobAlphas.Length)
                    _throbCycleIndex = 0;

                // Only a changed alpha reports the control dirty; repeated 255 steps return false.
                if (s_ThrobAlphas[_throbCycleIndex] != AlphaFactor)
                {
                    AlphaFactor = s_ThrobAlphas[_throbCycleIndex];
                    return true;
                }

                return false; // nop
            }
            else if (IsThrobbing && !Enabled)
            {
                // kill throbbing if control gets disabled while throbbing
                IsThrobbing = false;
                return true; // dirty
            }

            return false; // not dirty
        }
    }
}
