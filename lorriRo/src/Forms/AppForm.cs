/*
 * Hosts the main Android form: it applies the screen brightness setting, starts the application
 * and routes touch and pinch input to the current aviation map. Setting ScreenBrightness clamps
 * the value and, on the UI thread, replaces a zero-size, non-modal dialog whose window attributes
 * carry the brightness override. The constructor publishes the static Instance and takes its GL
 * image view from MainActivity. Startup prepares the platform object, licensing and pixel format
 * before handing off to the application's own startup handler.
 */
using System;

using SkiaSharp;

using SkiaSharp.Views.Android;

using System.Drawing.Imaging;

using lorriRo.Application;

using lorriRo.Platforms;

namespace lorriRo.Forms
{
    class AppForm : iForm, IMouseEventListener, IPinchEventListener
    {
        /// <summary>
        /// Recreated on every brightness change; the previous dialog is dismissed first so that
        /// only one override window is shown at a time.
        /// </summary>
        private Android.App.Dialog _brightnessDialog;

        public static AppForm Instance { get; private set; }

        public int ScreenBrightness
        {
            get => _screenBrightness;
            set
            {
                if (_screenBrightness == value)
                    return;

                // Stored range is -1 to 100, where any negative value means no override.
                _screenBrightness = MathUtil.Clamp(value, -1, 100);

                UI.InvokeFromUI("SetScreenBrightness",
                    () =>
                    {
                        if (_brightnessDialog != null)
                            _brightnessDialog.Dismiss();

                        // The window is borderless, lets touches pass through to the windows
                        // behind it, has no dimming, sits at the top-left and is sized 0 by 0, so
                        // its only visible effect is the brightness override.
                        _brightnessDialog = new Android.App.Dialog(MainActivity.Instance);

                        var dlgBrightness = _brightnessDialog;
                        dlgBrightness.RequestWindowFeature((int)Android.Views.WindowFeatures.NoTitle);
                        dlgBrightness.SetContentView(MainActivity.Instance.ResourceLayout_Main);
                        dlgBrightness.SetCanceledOnTouchOutside(false);

                        var flags = Android.Views.WindowManagerFlags.NotTouchModal;
                        dlgBrightness.Window.SetFlags(flags, flags);

                        dlgBrightness.Window.ClearFlags(Android.Views.WindowManagerFlags.DimBehind);

                        var lpWindow = dlgBrightness.Window.Attributes;

                        lpWindow.Gravity = Android.Views.GravityFlags.Top | Android.Views.GravityFlags.Left;
                        lpWindow.VerticalMargin = 0f;
                        lpWindow.HorizontalMargin = 0f;
                        lpWindow.X = 0;
                        lpWindow.Y = 0;
                        lpWindow.DimAmount = 0.0f;

                        if (_screenBrightness < 0)
                        {
                            // -1 tells Android to use the system brightness preference instead of
                            // an override.
                            lpWindow.ScreenBrightness = -1.0f;
                        }
                        else
                        {
                            // Maps 0 to 100 onto an index into _brightnesses: for example 45 / 10
                            // = 4 selects entry 4, and 100 selects the last entry, 10; that entry
                            // divided by 255 gives the 0 to 1 fraction Android expects.
                            var numBrightness = MathUtil.Clamp(_screenBrightness / 10, 0, 10);
                            var brightness = (float)_brightnesses[numBrightness] / 0xFF;
                            lpWindow.ScreenBrightness = brightness;
                        }

                        // The modified attributes are assigned back so that the window applies
                        // them.
                        dlgBrightness.Window.Attributes = lpWindow;

                        dlgBrightness.Window.SetLayout(0, 0);

                        _brightnessDialog.Show();
                    }
                    );
            }
        }
        int _screenBrightness = -1;

        public AppForm() : base(true)
        {
            // Instance is set before anything else so other code can reach the form during
            // construction.
            Instance = this;

            _dialogGL._imgView = MainActivity._imgView;

            Log.Info($"{nameof(AppForm)}() Constructed, but not yet loaded.");

            InitializeComponent();
            Visible = true;

            BootLog.Instance.Add("Main() constructor completed");
        }

        public void ReplaceImageView(SKGLSurfaceView newImgView)
        {
            // Any failure is logged and not rethrown, so the caller continues even if disposal
            // fails.
            try
            {
                if (_dialogGL._imgView != null)
                {
                    _dialogGL._imgView.Dispose();
                }

                _dialogGL._imgView = MainActivity._imgView;
            }
            catch (Exception ex)
            {
                Log.Error("AppForm.{0}() - exception: {1}", nameof(ReplaceImageView), ex);
            }
        } // void ReplaceImageView(SKGLSurfaceView newImgView)

        void InitializeComponent()
        {
        } // InitializeComponent();

        internal new AppLogic App => CurrentState.App;

        public bool Startup()
        {
            var platformID = System.Environment.OSVersion.Platform;

            EnsurePlatformInstance();

            Licensing.License.Initialize();

            Bitmaps.SetPixelFormat(PixelFormat.Format32bppRgb, 32);

            // The returned value is whatever the application's startup handler returns.
            return App.OnAppForm_Startup(null);
        } // bool Startup()

        public static void EnsurePlatformInstance()
        {
            // Creates the Android platform object only once; later calls keep the existing
            // instance.
            if (Platform.Instance == null)
            {
                Platform.Instance = new Platform_Droid();
            }
        } // void EnsurePlatformInstance()


        IPinchEventListener IMouseEventListener.PinchListener => this;

        public _iForm.UIView View => lorriRo.Controls.AviationMapControl.Instance._imgView;

        /// <summary>
        /// False whenever no map view exists yet.
        /// </summary>
        protected bool IsPinchGestureSupported => (View != null) && View.MultipleTouchEnabled;

        bool IPinchEventListener.OnPinchStarted(PinchEventArgs e)
        {
            return CurrentState.AviationMap.OnPinchStarted(e);
        }
        void IPinchEventListener.OnPinchEnded(PinchEventArgs e)
        {
            CurrentState.AviationMap.OnPinchEnded(e);
        }
        void IPinchEventListener.OnPinchUpdated(PinchEventArgs e)
        {
            CurrentState.AviationMap.OnPinchUpdated(e);
        }

        System.Drawing.Rectangle IMouseEventListener.ScreenArea => View.Frame;

        void IMouseEventListener.OnMouseUp(iMouseEventArgs e)
        {
            CurrentState.AviationMap.OnMouseUp("EvtListener", e);
        }
        void IMouseEventListener.OnMouseMoved(iMouseEventArgs e)
        {
            CurrentState.AviationMap.OnMouseMove(e);
        }
        /// <summary>
        /// A press while a popup menu or the map mode form is open closes that form and
        /// disqualifies the next context options, but the press is still passed on to the map.
        /// </summary>
        void IMouseEventListener.OnMouseDown(iMouseEventArgs e)
        {
            if (PopupMenuForm.Instance != null)
            {
                AviationMap.Instance.DisqualifyNextContextOptions(true);
                PopupMenuForm.HandleMouseDownOutsideBounds();
            }

            if (ConfigureMapModeForm.Instance != null)
            {
                AviationMap.Instance.DisqualifyNextContextOptions(true);
                ConfigureMapModeForm.Instance.Close();
            }

            CurrentState.AviationMap.OnMouseDown("Mouse", e);
        }


        /// <summary>
        /// Eleven entries, indexed by brightness / 10 in the ScreenBrightness setter.
        /// </summary>
        static byte[] _brightnesses = new byte[] { 0x03, 0x07, 0x0C, 0x12, 0x1A, 0x25, 0x33, 0x46, 0x64, 0x8C, 0xFF };
    }
}
