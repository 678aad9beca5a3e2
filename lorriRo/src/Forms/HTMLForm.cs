/*
 * Full-screen form that shows a local HTML file in a ScrollableHtmlPanel below a dark red title
 * bar. ShowHTMLForm keeps a single visible instance: it closes the one recorded in ActiveInstance,
 * which _OnShowing sets. Every OnDraw schedules another panel draw and Refresh 200 ms later. The
 * scroll helpers keep their own offset and write it negated to a WebView.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Text;

using SkiaSharp;

using Android.Webkit;   // WebView

using lorriRo.Controls;
using lorriRo.Data;
using lorriRo.Forms;

namespace lorriRo.Forms
{
    /// <summary>
    /// HTMLForm.cs
    /// </summary>
    internal class HTMLForm : iForm
    {
        protected static UIStyle RRRRRR_STYLE = new UIStyle(iFonts.Tahoma16Bold, iColors.UI.InfoForms.DataText, iBrushes.Purple);

        string _webFilePath;
        /// <summary>
        /// Vertical scroll offset in pixels, stored as a positive value and wrapped back to 0 above
        /// 1000.
        /// </summary>
        int _YScroll;

        /// <summary>
        /// ShowHTMLForm
        /// </summary>
        public static void ShowHTMLForm(IForm parent, string filepath)
        {
            // Close any open instance.
            HTMLForm.ActiveInstance?.Close();

            UI.Instance.HideContextOptions();

            // With no parent given, the current modal form becomes the owner, so the new form sits
            // over it.
            if ((parent == null) && (iForm.CurrentModalForm != null))
            {
                parent = iForm.CurrentModalForm;
            }

            HTMLForm chatForm = new HTMLForm(parent, filepath);
            chatForm.Show();
        }

        /// <summary>
        /// Set only in _OnShowing, so an instance that was built but never shown is not closed by
        /// the next ShowHTMLForm.
        /// </summary>
        private static HTMLForm ActiveInstance
        {
            get;
            set;
        }


        public HTMLForm(IForm owner, string filepath)
            : base(owner, true)
        {
            this._webFilePath = filepath;
            this.OnConstruct();
        }

        private ScrollableHtmlPanel _mainHtmlPanel => this.MainScrollPanel as ScrollableHtmlPanel;

        private void OnConstruct()
        {
            this.SetFullSizeFrame();
            this._noTitleBarCloseButton = false;

            this.CreateTopRow();

            // The panel starts 2 px under the title bar and fills the rest of the form; a title
            // bottom of 40 on a 600-high form gives y = 42 and height 558.
            int y = this._titleBar.Bottom + 2;

            // The base form holds the panel as MainScrollPanel, and _mainHtmlPanel casts it back,
            // so this assignment must come before SetWebFilePath.
            this.MainScrollPanel = new ScrollableHtmlPanel(this, 0, y, this.Width, this.Height - y, true, true);
            this._mainHtmlPanel.SetWebFilePath(this._webFilePath);

            this._OnConstruct();
        }

        protected override bool _OnShowing()
        {
            ActiveInstance = this;

            this.BindFormData();

            return base._OnShowing();
        }
        protected override void _OnShown()
        {
            base._OnShown();
        }

        protected override void OnDraw(Graphics g, Bitmap bitmap, int x, int y)
        {
            base.OnDraw(g, bitmap, x, y);

            // Hacky!!!!!
            this.DelayedInvalidate(200);
        }

        private void DelayedInvalidate(long milliseconds)
        {
            // _inval runs after the delay, drawing the panel and refreshing the form.
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(milliseconds), this._inval);
        }
        private void _inval()
        {
            this.DrawnPanel.Draw("RRRRRRRRRRR");
            this.Refresh();
        }

        private void CreateTopRow()
        {
            this.TitleBarBackground = iBrushes.Red_Darker;

            this.TitlebarText = "Test HTML";
        }




        void _IncrementYScroll(WebView wv, int increment)
        {
            this._YScroll += increment;
            // Wraps around, e.g. 990 plus 20 gives 1010, which resets to 0.
            if (this._YScroll > 1000)
            {
                this._YScroll = 0;
            }

            this._SetYScroll(wv, this._YScroll);
        }
        void _SetYScroll(WebView wv, int yScroll)
        {
            this._YScroll = yScroll;
            // The stored positive offset is written as a negative ScrollY on the view.
            wv.ScrollY = -yScroll;
        }

        private void DebugWriteLine(string message)
        {
        }


    } // class HTMLForm
} // namespace iFly.Forms
