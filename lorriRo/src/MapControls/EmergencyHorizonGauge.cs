/*
 * Shows the artificial horizon in a separate topmost window owned by the main application form,
 * instead of on the map screen. One lazily created instance is fixed at size index 2, the large
 * image set. Setting Visible opens or closes the window, and both paths move onto the UI thread
 * when called from elsewhere. Rendering reuses the HorizonInstrument drawing but points
 * ScreenPixels at a canvas over the window's FinalImage bitmap, clears it to black first, and asks
 * the window to repaint after drawing.
 */
using System;
using SkiaSharp;

namespace lorriRo.MapControls
{
    public class EmergencyHorizonGauge : HorizonInstrument
    {
        static EmergencyHorizonGauge s_Instance;
        lorriRo.Forms.IEmergencyArtificialHorizonForm _form;
        iSKCanvas _screenPixels;
        Bitmap _formBitmap;
        /// <summary>
        /// Checks s_Instance directly, so asking whether the gauge is visible never creates and
        /// initialises it.
        /// </summary>
        public static bool IsInstanceVisible
        {
            get
            {
                if (s_Instance == null)
                {
                    return false;
                }
                return EmergencyHorizonGauge.Instance.Visible;
            }
        }

        public static EmergencyHorizonGauge Instance
        {
            get
            {
                if (s_Instance == null)
                {
                    s_Instance = new EmergencyHorizonGauge();
                    // Size index 2 picks the large image set, and InitializeControl must run after
                    // it so the loaded images and offsets match that size.
                    s_Instance.Info = new InstrumentInfo(InstrumentType.ArtificialHorizon, 0, 0);
                    s_Instance.Info.Size = 2;
                    s_Instance.InitializeControl();
                }
                return s_Instance;
            }
        }

        private EmergencyHorizonGauge()
            :base()
        {
            this.Visible = false;
        }

        public override bool Visible
        {
            // Reads false while no window exists, even if the base flag is set.
            get { return base.Visible && (_form != null); }
            set
            {
                base.Visible = value;
                if (value)
                {
                    if (_form == null)
                    {
                        _ShowForm();
                    }
                }
                else if (_form != null)
                {
                    _CloseForm();
                }
            }
        }
        private void _ShowForm()
        {
            Log.Info("EHG.ShowForm(): {0}", _form);
            // When called off the UI thread, the same method is queued through Invoke and this
            // call returns at once, so the window is only built and shown on the UI thread.
            if (CurrentState.AppForm.InvokeRequired)
            {
                CurrentState.AppForm.Invoke("ShowEmergencyHorizonGauge", () =>
                {
                    _ShowForm();
                });
                return;
            }

            if (_form == null)
            {
                _form = lorriRo.UI.Instance.EmergencyArtificialHorizonForm_Create();
                lorriRo.IForm thisForm = (lorriRo.IForm)_form;
                thisForm.Owner = CurrentState.AppForm;
                thisForm.TopMost = true;
                thisForm.Show();
            }
        }

        private void _CloseForm()
        {
            if (CurrentState.AppForm.InvokeRequired)
            {
                CurrentState.AppForm.Invoke("EmHorizGauge.CloseForm", () =>
                {
                    _CloseForm();
                });
                return;
            }

            lorriRo.Forms.IEmergencyArtificialHorizonForm formTmp = _form;
            // The field is cleared before Close and Dispose, so Visible and OnRender already treat
            // the window as gone while it shuts down.
            _form = null;
            if (formTmp != null)
            {
                formTmp.Close();
                formTmp.Dispose();
            }
        }

        protected override void OnBeforeRender()
        {
            var formBitmap = _form?.FinalImage;
            // A new canvas is built only when the window hands out a different bitmap object, or
            // when none has been built yet; with no bitmap the method returns and the horizon
            // image is not drawn this frame.
            if ((!object.ReferenceEquals(_formBitmap, formBitmap)) || (_screenPixels == null))
            {
                if (formBitmap == null)
                {
                    return;
                }
                _formBitmap = formBitmap;
                _screenPixels = formBitmap.GetiCanvas();
            }
            try
            {
                if (_screenPixels == null)
                {
                    Log.ErrorLimited("EHG.OnBeforeRender() - null Graphics!: {0}", this);
                }
                else
                {
                    // Clears the previous frame from the reused window bitmap before the horizon
                    // is drawn over it.
                    _screenPixels.Clear(SKColors.Black);
                }
                base.OnBeforeRender();
            }
            catch (Exception err)
            {
                Log.ErrorLimited("EmergHorizGauge.OnBeforeRender() - exception: {0}", err);
            }
        }

        /// <summary>
        /// Redirects every draw in BaseGauge.Render and in the horizon code to the window's canvas
        /// instead of the map screen.
        /// </summary>
        protected override iSKCanvas ScreenPixels
        {
            get { return _screenPixels; }
        }

        protected override void OnRender()
        {
            base.OnRender();
            if (_form != null)
            {
                // Drawing only changed the bitmap, so the window is told to repaint its picture.
                _form.InvalidatePicture();
            }
            else
            {
                Log.WarnLimited("EHG.OnRender() - no form");
            }
        }
    }
}
