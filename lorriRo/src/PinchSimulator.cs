/*
 * Drives a repeating simulated pinch zoom over a grid of map locations. StartPinchSimulation
 * centres the map on TestArea's minimum corner at TestScaleStart and begins a pinch. UpdatePinch
 * then reschedules itself every millisecond and moves an interpolation value between 1 and 0. This
 * slides the pinch centre from the start point to the screen centre while the scale goes from 1 to
 * 7, and then back again. Each time the value returns to 1, the pinch ends and the map steps to
 * the next grid cell; after a pause a new pinch starts. StopSimulation ends the loop.
 */
using lorriRo.Controls;
using System.Drawing;

namespace lorriRo
{
  public class PinchSimulator
  {
    private static PinchSimulator s_Instance;
    /// <summary>
    /// Created on first use and bound to the map control that exists at that moment.
    /// </summary>
    public static PinchSimulator Instance => s_Instance ?? (s_Instance = new PinchSimulator(AviationMapControl.Instance));

    public readonly AviationMapControl AvMapControl;
    private bool _isSimulationActive;
    private Point _startCtrPoint;
    private Point _screenCenter;

    private float _targetScale;
    private float _lerp;   // lerp == 1 => _startCtrPoint, lerp == 0 => _screenCeneter.
    private float _lerpIncr;

    private Time _timeOfLastUpdate;

    private Point _currentCenter;
    private float _currentScale;

    private Coordinate _currentCtrLoc;
    public GeoRectangle TestArea = new GeoRectangle(Coordinate.FromDegrees(35, -105), Coordinate.FromDegrees(45, -80));
    public Coordinate TestStep = Coordinate.FromDegrees(1, 1);
    public int TestScaleStart = 12000000;
    public const bool TestFullArea = true;

    public PinchSimulator(AviationMapControl avMapCtrl)
    {
      AvMapControl = avMapCtrl;
    }

    protected virtual void _UpdatePinch(Point ctrPos, double scale)
    {
    }

    public bool IsSimulationActive { get { return _isSimulationActive; } }

    public void StopSimulation()
    {
      _isSimulationActive = false;
      _PausePinch();
    }

    /// <summary>
    /// Zero means no pause; while a pause runs, the interpolation value does not change.
    /// </summary>
    Time _pauseExpiration;

    private void _PausePinch()
    {
      AviationMap.Instance.IsMultiTouch = false;
      AviationMap.Instance.OnPinchEnded(new Forms.PinchEventArgs(_screenCenter, 1));
    }

    private void _ResumePinch()
    {
      AviationMap.Instance.IsMultiTouch = true;
      AviationMap.Instance.OnPinchStarted(new Forms.PinchEventArgs(_screenCenter, 1));
    }

    private void _NextStep()
    {
      var ctr = _currentCtrLoc;
      ctr.Longitude += TestStep.Longitude;
      // For example, from longitude -80 the next value -79 is past the east edge, so longitude
      // returns to -105 and latitude rises by one degree. Latitude wraps back to the south edge in
      // the same way.
      if (ctr.Longitude.BaseUnits > TestArea.MaxCoordinate.Longitude.BaseUnits) {
        ctr.Longitude = TestArea.MinCoordinate.Longitude;

        ctr.Latitude += TestStep.Latitude;
        if (ctr.Latitude.BaseUnits > TestArea.MaxCoordinate.Latitude.BaseUnits)
          ctr.Latitude = TestArea.MinCoordinate.Latitude;

      }
      _InitStep(ctr);
    }

    private void _InitStep(Coordinate ctr)
    {
      _currentCtrLoc = ctr;
      AviationMap.Instance.SetCenterLocation(ctr, false, "StartPinchSim");
      AviationMap.Instance.SetScale(TestScaleStart);
    }


    public void StartPinchSimulation(Point ctrPoint, float targetScale = 5)
    {
      // The target scale used is 7 whatever value is passed.
      targetScale = 7;
      _isSimulationActive = true;
      _startCtrPoint = ctrPoint;
      _currentCenter = ctrPoint;
      _currentScale = 1;
      _targetScale = targetScale;
      _lerp = 1;
      _lerpIncr = 1.2f;
      _screenCenter = new Point(Constants.Width / 2, Constants.Height / 2);
      _timeOfLastUpdate = Time.ApplicationTime;

      _pauseExpiration = Time.Zero;

      _InitStep(TestArea.MinCoordinate);

      // Gives the map 200 ms on the first cell before the interpolation starts moving.
      _pauseExpiration = Time.ApplicationTime + Time.FromMilliseconds(200);

      _ResumePinch();
      UpdatePinch();
    }

    public void UpdatePinch()
    {
      if (!_isSimulationActive)
        return;

      var now = Time.ApplicationTime;
      var incrTime = now - _timeOfLastUpdate;
      _timeOfLastUpdate = now;

      if (_pauseExpiration.Milliseconds > 0) {
        if (now > _pauseExpiration) {
          _pauseExpiration = Time.Zero;
          // Only a pause at 1 follows an ended pinch, so only then is a new pinch started; a pause
          // at 0 keeps the current pinch going.
          if (_lerp >= 1)
            _ResumePinch();
        }
      }
      else
      {
        _lerp += _lerpIncr * incrTime.ToSecondsF();
        // Leaving the 0..1 range clamps the value, reverses its direction and starts a 400 ms
        // pause. At 1.2 per second, one leg takes about 0.83 s.
        if (_lerp < 0 || _lerp > 1) {
          _lerp = MathUtil.Clamp(_lerp, 0, 1);
          _lerpIncr *= -1;
          _pauseExpiration = Time.ApplicationTime + Time.FromMilliseconds(400);
          if (_lerp >= 1) {
            _PausePinch();
            _NextStep();
          }
        }
        else {
          var minusLerp = 1 - _lerp;
          // For example, start (100,200), screen centre (400,300) and lerp 0.5 give centre
          // (250,250) and scale 0.5 + 0.5 x 7 = 4.
          float x = _lerp * _startCtrPoint.X + minusLerp * _screenCenter.X;
          float y = _lerp * _startCtrPoint.Y + minusLerp * _screenCenter.Y;
          _currentCenter = new Point((int)x, (int)y);
          _currentScale = _lerp * 1 + minusLerp * _targetScale;
          AvMapControl.NotifyUpdatePinch(_currentCenter, _currentScale);
        }
      }

      // Keeps rescheduling until the active flag is cleared, which happens only in StopSimulation.
      Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(1), UpdatePinch);
    }
  }
}
