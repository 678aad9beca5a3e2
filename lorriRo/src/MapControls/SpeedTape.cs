/*
 * Feeds airspeed, or ground speed when airspeed is unsupported or missing, into the base tape on
 * the left side with no bug. OnRender converts knots to the unit chosen in the settings and
 * records a unit label and a source label, which LabelText alternates between. A missing speed is
 * passed as invalid, so the box shows dashes.
 */
using System;
using System.Drawing;

namespace lorriRo.MapControls
{
  public class SpeedTape : BaseTapeInstr
  {
    private const int SkinnyWidth = 60;

    protected override string ImageNamePrefix
    {
      get
      {
        if (CurrentState.Settings.SupportAirspeed && CurrentState.Aircraft.IndicatedAirspeed.HasValue)
        {
          return "AirSpeed";
        }
        else
        {
          return "GrndSpd";
        }
      }
    }

    public override Size[] BarSizes
    {
      get { return s_BarSizes; }
    }

    public override void InitializeControl()
    {
      _usesBug = false;
      _isRightSide = false;

      base.InitializeControl();
    }

    protected override bool OnRender()
    {
      // Config mode widens the box to three digits.
      _minDigits = CurrentState.InstConfigMode ? 3 : 2;

      Speed? spd;
      if (CurrentState.Settings.SupportAirspeed && CurrentState.Aircraft.IndicatedAirspeed.HasValue)
      {
        spd = CurrentState.Aircraft.IndicatedAirspeed;
        _labelText2 = "Airspd";
      }
      else
      {
        spd = CurrentState.Aircraft.Speed;
        _labelText2 = "GndSpd";
      }

      // A missing speed becomes 0 knots, but the validity flag still reports it as missing.
      int knots = spd.HasValue ? spd.Value.Knots : 0;

      if (CurrentState.Settings.DistanceDisplayMode == Distance.DisplayModeEnum.NauticalMiles)
      {
        _labelText1 = "KNOTS";
        return _Render(knots, spd.HasValue);
      }
      else if (CurrentState.Settings.DistanceDisplayMode == Distance.DisplayModeEnum.Miles)
      {
        _labelText1 = "MPH";
        // 100 knots becomes 115 mph.
        int scaled = (int)Math.Round(knots * 1.15077945);
        return _Render(scaled, spd.HasValue);
      }
      else
      {
        _labelText1 = "KPH";
        int scaled = (int)Math.Round(knots * Utilities.Geo.KilometerPerNautical);
        return _Render(scaled, spd.HasValue);
      }
    }

    public override string InstrumentName
    {
      get { return "GroundSpeedTape"; }
    }

    string _labelText1 = "";
    string _labelText2 = "";

    public override string LabelText
    {
      get
      {
        // Switches every three seconds: seconds 0 to 2 show the unit, 3 to 5 the source.
        return Time.Now.Second / 3 % 2 == 0 ? _labelText1 : _labelText2;
      }
    }

    /// <summary>
    /// Nine sizes, so MaxSize is 8.
    /// </summary>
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
