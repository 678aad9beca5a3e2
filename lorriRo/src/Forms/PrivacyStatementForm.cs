/*
 * Shows a fixed privacy statement as a scrollable full-screen form that has a close button in the
 * title bar and another at the end of the text. The constructor builds the layout at once, reading
 * a static string array of an intro paragraph followed by header and body pairs. Each entry
 * becomes a label whose height is measured from the text, and labels are stacked inside a scroll
 * panel by advancing a y cursor.
 */
using lorriRo.Controls;
using System.Drawing;

namespace lorriRo.Forms
{
    internal class PrivacyStatementForm : iForm
    {
        /// <summary>
        /// Unlike the login form, this always returns a new instance, with no check for one that is
        /// already open.
        /// </summary>
        public static PrivacyStatementForm Create()
        {
            return new PrivacyStatementForm(null);
        }

        /// <summary>
        /// Layout runs directly from the constructor, so the form is fully built before Create
        /// returns.
        /// </summary>
        protected PrivacyStatementForm(IForm owner)
            : base(owner, true)
        {
            _OnConstruct();
        }

        private void _OnConstruct()
        {
            this.SetFullSizeFrame();
            TitlebarText = "MelleNor - Privacy Statement";

            AddCloseButton();

            int y = _titleBar.Bottom + 5;

            int x = 10;

            var bigFont = iFonts.Tahoma14Bold;
            var bigSzFont = iFonts.GetSizedFont(bigFont);

            var curFont = iFonts.Tahoma14;
            var curSzFont = iFonts.GetSizedFont(curFont);

            // The scroll panel fills the width less a 10-pixel margin on each side and stops 10
            // pixels above the bottom. y is then reset to 10 because later coordinates are
            // relative to the panel, not the form.
            MainScrollPanel = new Controls.ScrollablePanel(this, x, y, Constants.Width - 2 * x, Height-y-10, false, true);

            y = 10;

            int textBoxWidth = MainScrollPanel.Width - 20;

            // Starting at -1 skips a header for the intro. The extra ++i inside the body moves
            // from a header index to its body. Trace: i=-1 gives body 0, then i=1 gives header 1
            // and body 2, and so on up to header 9 and body 10, after which i is 11 and the loop
            // ends.
            for( int i = -1; i < s_PolicyText.Length; ++i)
            {
                if (i >= 0)
                {
                    string label = s_PolicyText[i];
                    var hdrSz = bigSzFont.MeasureText(label, textBoxWidth);

                    // Header labels get 5 pixels beyond their measured height, and the body that
                    // follows starts directly below with no gap.
                    y = MainScrollPanel.AddDrawnControl(new iLabel(label, new Rectangle(x, y, textBoxWidth, hdrSz.Height+5), 0, bigFont, null, iColors.Orange_Dark)).Bottom;
                }
                ++i;

                string text = s_PolicyText[i];
                var textSz = curSzFont.MeasureText(text, textBoxWidth);
                 // Body labels get 20 extra pixels of height plus a 20-pixel gap after them, which
                 // spaces each section apart from the next header.
                 y = MainScrollPanel.AddDrawnControl(new iLabel(text, 
                    new Rectangle(x, y, textBoxWidth, 20+textSz.Height), 0, curFont)).Bottom + 20;
            }

            // The Close button is added inside the scroll panel after the last body, so it scrolls
            // with the text and is reached at the end.
            MainScrollPanel.AddDrawnControl(new iButton("Close", 10, y, 160)).Click += new System.Action<iControl, Point>(this._btnClose_Click);

            // The base construction step runs only after the scroll panel holds all of its
            // content.
            base._OnConstruct();
        }

        private void _btnClose_Click(iControl ctrl, Point p)
        {
            Close();
        }


        private static iColor s_HdrColor = new iColor(iColors.Orange_Dark, iColors.Orange_Dark);

        /// <summary>
        /// The entries must keep this order: entry 0 is the intro body, then headers sit at odd
        /// indexes with their bodies at the following even index. The count must stay odd (11
        /// here), because the loop reads a body right after every header.
        /// </summary>
        private static string[] s_PolicyText = 
        {
            "MelleNor is committed to protecting your privacy and developing technology that gives you the most powerful and safe product experience. "+
            "This Statement of Privacy applies to the \"iFly EFB\" application and governs data collection and usage. "+
            "By using this \"iFly EFB\" application, you consent to the data practices described in this statement.",

            "Collection of your Personal Information",

            "MelleNor collects personally identifiable information, such as your e-mail address, name, home or work address or telephone number. "+
            "MelleNor also collects anonymous demographic information, which is not unique to you, such as your ZIP code, age, gender, preferences, interests and favorites.\r\n\r\n"+
            "There is also information about your device hardware and software that is automatically collected by MelleNor. This information can include: your IP address, subscription type, and application usage information. "+
            "This information is used by MelleNor for the operation of the service, to maintain quality of the service, and to provide general statistics "+
            "regarding use of this application.",
            
            "Use of your Personal Information",

            "MelleNor collects and uses your personal information to operate the \"iFly EFB\" application, data server, and web site, and to deliver the services you have requested. "+
            "MelleNor also uses your personally identifiable information to inform you of other products or services available from MelleNor and its affiliates. "+
            "MelleNor may also contact you via surveys to conduct research about your opinion of current services or of potential new services that may be offered.\r\n\r\n"+
            "MelleNor does not sell, rent or lease its customer lists to third parties. "+
            "MelleNor may, from time to time, contact you on behalf of external business partners about a particular offering that may be of interest to you. In those cases, "+
            "your unique personally identifiable information (e-mail, name, address, telephone number) is not transferred to the third party. In addition, MelleNor "+
            "may share data with trusted partners to help us perform statistical analysis, send you email or postal mail, provide customer support, or arrange for deliveries. All such third "+
            "parties are prohibited from using your personal information except to provide these services to MelleNor, and they are required to maintain the confidentiality of your "+
            "information.\r\n\r\n"+
            "MelleNor does not use or disclose sensitive personal information, such as race, religion, or political affiliations, without your explicit consent.\r\n\r\n"+
            "MelleNor will disclose your personal information, without notice, only if required to do so by law or in the good faith belief that such action is necessary to: "+
            "(a) conform to the edicts of the law or comply with legal process served on MelleNor or the site; (b) protect and defend the rights or property of MelleNor; "+ 
            "and, (c) act under exigent circumstances to protect the personal safety of users of MelleNor, or the public.",

            "Security of your Personal Information",

            "MelleNor secures your personal information from unauthorized access, use or disclosure. MelleNor secures the personally identifiable information you "+
            "provide on computer servers in a controlled, secure environment, protected from unauthorized access, use or disclosure. "+
            "When personal information (such as a credit card number) is transmitted to other Web sites, it is protected through the use of encryption, such as the Secure Socket Layer "+
            "(SSL) protocol.",

            "Changes to this Statement",

            "MelleNor will occasionally update this Statement of Privacy to reflect company and customer feedback. "+
            "MelleNor encourages you to periodically review this Statement to be informed of how MelleNor is protecting your information.",

            "Contact Information",

            "MelleNor welcomes your comments regarding this Statement of Privacy. If you believe that MelleNor has not adhered to this Statement, please "+
            "contact MelleNor at admin@company.example. We will use commercially reasonable efforts to promptly determine and remedy the problem."
        };
    }


}
