/*
 * Shows a five-page help sequence for data updating as full-screen pictures, one visible at a
 * time, stepped through with the Previous and Next buttons. _currentDisplayNum is the only page
 * state: each click hides the current picture, moves the index within 0..4 and shows the new one.
 * The Back button stays disabled until the last page has been reached, and then it closes the form
 * with a Cancel result.
 */
using Coordinate = System.Drawing.Point;
using static lorriRo.Charts;
using lorriRo.Updating;
using lorriRo.Controls;
using Color = System.Drawing.Color;

namespace lorriRo.Forms
{
    class DataUpdateHelpForm: iForm 
    {
        private iPictureBox[] _picHelps;
        private iButton _btnPrevious;
        private iButton _btnNext;
        private iButton _btnDone;
        private int _currentDisplayNum;

        public DataUpdateHelpForm(IForm owner):base(owner, false)    //owner
        {
            OnConstruct();
        }

        private void OnConstruct()
        {
            // Pictures start 20 pixels lower when map rendering is disabled and at the top
            // otherwise; the form frame uses the same offset.
            int picStart = CurrentState.App.IsMapRenderingDisabled ? 20 : 0;
            this.SetFrame(0, picStart, Constants.Width, Constants.Height);
            this._picHelps = new iPictureBox[5];

            // Pages are loaded from help0.png to help4.png under the Help/Updating images folder
            // and start hidden; _OnShowing reveals the current one.
            for(int i=0; i<5; i++)
            {
                _picHelps[i] = this.AddControl(new iPictureBox(new System.Drawing.Rectangle(0, picStart, Constants.Width, Constants.Height), iBrushes.Blue, null));
                _picHelps[i].Image = Bitmaps.LoadFromFile(Constants.ImagesDir + @"Help/Updating/help" + i + ".png");
                _picHelps[i].IsClickable = true;
                _picHelps[i].Visible = false;
            }
            
            this._btnPrevious = this.AddControl(new iButton("Previous", 50, 800, 200));
            _btnPrevious.Click += BtnPrevious_Click;
            this._btnNext = this.AddControl(new iButton("Next", 280, 800, 200));
            _btnNext.Click += BtnNext_Click;
            this._btnDone = this.AddControl(new iButton("Back", 510, 800, 200));
            _btnDone.Click += BtnDone_Click;

            // Back becomes usable only once Next has landed on the last page, so the user has to
            // page through the whole sequence before leaving.
            _btnDone.Enabled = false;
            _OnConstruct();
        }

        private void BtnPrevious_Click(iControl btn, System.Drawing.Point mouseLoc)
        {
            _picHelps[_currentDisplayNum].Visible = false;
            _currentDisplayNum--;
            // Clamps at the first page: clicking Previous on page 0 hides and then shows the same
            // picture again.
            if (_currentDisplayNum == -1)
            {
                _currentDisplayNum = 0;
            }
            _picHelps[_currentDisplayNum].Visible = true;
        }

        private void BtnNext_Click(iControl btn, System.Drawing.Point mouseLoc)
        {
            _picHelps[_currentDisplayNum].Visible = false;
            _currentDisplayNum++;
            
            // Clicking Next on the last page gives 5, which is pulled back to 4, so the same
            // picture is shown again.
            if (_currentDisplayNum == 5)
            {
                _currentDisplayNum = 4;
            }
            else
            {
                // Reaching page 4 enables Back, and it stays enabled if the user then pages
                // backwards.
                if (_currentDisplayNum == 4)
                {
                    _btnDone.Enabled = true;
                }
            }
            _picHelps[_currentDisplayNum].Visible = true;
        }

        private void BtnDone_Click(iControl btn, System.Drawing.Point mouseLoc)
        {
            // Cancel is the only result this form reports.
            this.iDialogResult = iDialogResult.Cancel;
            this.Close();
        }

        protected override bool _OnShowing()
        {
            // _currentDisplayNum starts at 0, so the first showing displays help0.
            _picHelps[_currentDisplayNum].Visible = true; 
            base._OnShowing();
            return true;
        }
    }
}
