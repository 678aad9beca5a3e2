/*
 * Creates the Android dialog that backs each form when the form is built. Construct picks the GL
 * dialog for the main application form and the plain dialog for any other, and gives either one a
 * transparent window background. Because the dialog must be created on the UI thread, a caller on
 * another thread posts the creation and blocks until it has run. Once a dialog exists, the form
 * hooks its own Disposed handler.
 */
using System;
using System.Threading;

using Android.Graphics.Drawables;

using lorriRo.Controls;
using lorriRo.Platforms;


namespace lorriRo.Forms
{
    internal partial class iForm : iContainerControl
    {
        protected bool _wasOnConstructCalled;
        public FormPanel DrawnPanel;

        internal bool _wasClosed;
        internal bool _isClosing;

        /// <summary>
        /// Every constructor chain ends here, so the dialog exists before any subclass constructor
        /// body runs, unless its creation failed.
        /// </summary>
        protected iForm(bool isMainAppForm = false)
        {
            Name = GetType().Name;
            IsMainAppForm = isMainAppForm;
            Construct();

            if (DrawnPanel != null)
            {
                DrawnPanel.InitializeComponent();
            }
        }

        public void Construct()
        {
            try
            {
                if (_dialog == null)
                {
                    Action create = () =>
                    {
                        if (IsMainAppForm)
                            _dialog = new _iForm.DialogGL(MainActivity.Instance, this);
                        else
                            _dialog = new _iForm.Dialog(MainActivity.Instance, this);
                        ((Android.App.Dialog)_dialog).Window.SetBackgroundDrawable(new ColorDrawable(Android.Graphics.Color.Transparent));
                    };
                    // Already on the UI thread the dialog is built at once. Any other thread posts
                    // the build and waits on the event, which is set even if creation throws.
                    if (CurrentState.IsUIThread)
                    {
                        create();
                    }
                    else
                    {
                        var done = new ManualResetEventSlim(false);
                        UI.InvokeFromUI("iForm.Construct", () =>
                        {
                            try
                            {
                                create();
                            }
                            finally
                            {
                                done.Set();
                            }
                        });
                        // Without a UI or an activity the action is dropped and never runs.
                        if (UI.Instance != null && MainActivity.Instance != null)
                            done.Wait();
                    }
                }

                // As a fallback, waits up to 7 × 70 ms = 490 ms more for the dialog to appear, for
                // example when the wait above was skipped.
                int retries = 7;
                while ((_dialog == null) && (retries > 0))
                {
                    retries--;
                    Thread.Sleep(70);
                }

                // A failed creation is only logged, and the form is left with no dialog.
                if (_dialog == null)
                {
                    Log.Error("iForm.Construct() - dialog failed to construct: {0}", Name);
                }
                else
                {
                    InitializeComponent();
                    Disposed += iForm_Disposed;
                }
            }
            catch (Exception wtf)
            {
                Log.Error("iForm.Construct() - failed: {0}, {1}", Name, wtf);
            }
        }

        [System.Diagnostics.DebuggerStepThrough]
        private void InitializeComponent()
        {
        }
    }
}
