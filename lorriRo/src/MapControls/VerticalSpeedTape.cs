/*
 * Feeds GPS vertical speed in feet per minute into the base tape on the right side. The tape stays
 * anchored at zero and the box slides, and the bug marks the vertical speed to the target while
 * one is available. Labels step by 500, and readings round to tens, skipping changes up to 6.
 */
using System.Drawing;

namespace lorriRo.MapControls
{
  public class VerticalSpeedTape : BaseTapeInstr
  {
    private const int SkinnyWidth = 60;

    protected override string ImageNamePrefix
    {
      get { return "GrndSpd"; }  // Important, matching orange numbers. It doesn't matter on this axis. GndSpd and VSpd match. AirSpd and Alt match.
    }

    public override Size[] BarSizes
    {
      get { return s_BarSizes; }
    }

    public override void InitializeControl()
    {
      _usesBug = true;
      _isRightSide = true;
      _minDigits = 4;
      _roundInterval = 10;
      _moveValBox = true;
      _chunkSize = 500;
      _skewOffset = 2;
      // Six small digits means every box digit uses the small font.
      _smallFontDigits = 6;
      base.InitializeControl();
    }

    protected override bool OnRender()
    {
      // No target hides the bug; otherwise its value is updated each frame.
      int? vst = VerticalSpeedToTargetInstrument.CalcVST();
      _isBugShown = vst.HasValue;
      if (_isBugShown)
      {
        _bugValue = vst.Value;
      }

      int? vs = CurrentState.Gps.VerticalSpeedFPM;
      // A missing value is passed as 0 with the invalid flag, so the box shows dashes.
      int iVs = vs.HasValue ? vs.Value : 0;

      return _Render(iVs, vs.HasValue);
    }

    public override string InstrumentName
    {
      get { return "VerticalSpeedTape"; }
    }

    public override string LabelText
    {
      get { return "VSPD"; }
    }

    static Size[] s_BarSizes =
    {
      new Size(SkinnyWidth, 84),
      new Size(SkinnyWidth, 104),
      new Size(SkinnyWidth, 134),
      new Size(SkinnyWidth, 144),
      new Size(SkinnyWidth, 184),
      new Size(SkinnyWidth, 224),
      new Size(SkinnyWidth, 264),
      new Size(SkinnyWidth, 304),
      new Size(SkinnyWidth, 344),
    };
  }
}
