/*
 * Ties the visibility of a control that has no overlay to a small demo-controls form. Becoming
 * visible creates the form if needed, resets it and shows it over the app form. Becoming hidden
 * closes and drops it, so the next show creates a fresh one.
 */
using lorriRo.Forms;

namespace lorriRo.MapControls
{
    public class SimulationControl : MapControl
    {
        IForm _demoForm;

        public override void InitializeControl()
        {
        }

        public override bool Render()
        {
            return false;
        }

        public override bool Visible
        {
            get { return base.Visible; }
            set
            {
                // Only real changes act, so setting the same value twice doesn't reopen or reset
                // the form.
                if (base.Visible != value)
                {
                    base.Visible = value;
                    if (this.Visible)
                    {
                        if (_demoForm == null)
                            _demoForm = UI.Instance.DemoControlsSmall_Create();

                        UI.Instance.DemoControlsSmall_Reset();
                        _demoForm.Show(CurrentState.AppForm);
                    }
                    else if (_demoForm != null)
                    {
                        _demoForm.Close();
                        _demoForm = null;
                    }
                }
            }
        }

        /// <summary>
        /// Getter only; it always returns false.
        /// </summary>
        public override bool Clickable
        {
            get { return false; }
        }
    }
}
