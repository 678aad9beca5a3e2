/*
 * Shows a movable, centered dialog that asks whether to accept an incoming flight plan and offers
 * to auto-accept later changes. The constructor stores the plan name and sending device id, then
 * builds the layout. Accept stores the checkbox state and sets or clears the shared source device
 * on FlightPlan before closing with OK. Ignore just closes with Cancel.
 */
using lorriRo.Controls;
using System.Drawing;
namespace lorriRo.Forms;
internal class AcceptPlanPrompt : iForm
{
    private string _planName;
    private string _planText;
    private iCheckBox _cbAcceptChanges;
    /// <summary>
    /// Starts true for each new dialog, so the checkbox opens checked.
    /// </summary>
    private bool s_AutoAcceptChanges = true;
    private string _sourceDevID;
    public AcceptPlanPrompt(string name, string planText, string sourceDevId)
        : base(false)
    {
        _planName = name;
        _planText = planText;
        _sourceDevID = sourceDevId;
        OnConstruct();
    }
    private void OnConstruct()
    {
        ConfigureMoveableDialog(0, 0, 460, 325, "Accept Flight Plan?");
        CenterDialog();

        int x = 10;
        int y = _titleBar.Bottom + 5;

        iLabel label = AddControl(new iLabel($"Tap 'Accept Plan' to accept the incoming Flight Plan named:\n\n   '{_planName}'.",
            new Rectangle(x, y, Width - 20, 120), 0, iFonts.Tahoma16));
        label.IsTextVerticallyCentered = false;

        y = label.Bottom + 10;
        _cbAcceptChanges = AddControl(new iCheckBox("Auto-Accept Changes", new Rectangle(x, y, 400, 50)));
        _cbAcceptChanges.Checked = s_AutoAcceptChanges;
        y += 70;


        // Leaves 10 px at each edge and 10 px between the two buttons, e.g. (460 - 30) / 2 = 215
        // px each.
        int buttonWidth = (Width - 30) / 2;

        AddButton("Ignore", x, y, buttonWidth, BtnCancel_Click);
        x += buttonWidth + 10;
        AddButton("Accept Plan", x, y, buttonWidth, BtnAcceptPlan_Click).Highlighted = true;

        _OnConstruct();
    }
    private void BtnAcceptPlan_Click(iControl ctrl, Point mouseLoc)
    {
        s_AutoAcceptChanges = _cbAcceptChanges.Checked;
        // Unchecking stores null, which clears any device already recorded there.
        FlightPlan.SharedFlightPlanSourceDevice = s_AutoAcceptChanges ? _sourceDevID : null;
        iDialogResult = iDialogResult.OK; Close();
    }
    private void BtnCancel_Click(iControl ctrl, Point mouseLoc)
    { iDialogResult = iDialogResult.Cancel; Close(); }
}
