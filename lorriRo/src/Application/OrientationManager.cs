/*
 * Infers the physical device orientation from sensor angles and offers a single prompt when the
 * device is held against the current screen mode. Sensor events are coalesced into one evaluation
 * per tick, IsPortraitXBiased chooses which two values to read, and __EvaluateOrientation
 * classifies them as portrait, landscape or neither. A mismatch with the screen must first be
 * recorded as the last result, seen again, and outlast a 2-second timer before the box appears.
 * The static s_HasShownRotateAdvice flag then stops all further evaluation for the rest of the
 * process.
 */
using Android.Content.Res;
using Android.Hardware;
using Android.Runtime;
using System;
using System.Collections.Generic;

namespace lorriRo.Application
{
    public class OrientationManager
    {
        /// <summary>
        /// Zero means not armed; it is set 2 s ahead on the first repeated mismatch.
        /// </summary>
        Time _timeToShowRotateAdvice = Time.Zero;
        Time _timeToRecord;
        /// <summary>
        /// Last classification other than neither; a mismatch is counted only when it equals this.
        /// </summary>
        public DisplayOrientationMode LastOrientationResult;
        int _steadyOrientationCount;

        /// <summary>
        /// Chooses which sensor value holds the portrait angle; it stays null until it is set once
        /// from _isPortraitBiased and the screen orientation.
        /// </summary>
        public bool? IsPortraitXBiased;

        /// <summary>
        /// Latest classification: true for portrait, false for landscape, null for neither.
        /// </summary>
        bool? _isPortraitBiased;

        float _ratio;
        /// <summary>
        /// Static, so once set it stops evaluation for every instance for the rest of the process.
        /// </summary>
        static bool s_HasShownRotateAdvice;

        bool _isFirstSensorChanged = true;

        float _orientationX;
        float _orientationY;

        float _bias;
        float _normalAngle;

        /// <summary>
        /// Set once from the sign of the landscape value in the first evaluated event.
        /// </summary>
        public bool? IsInverted;

        /// <summary>
        /// True while an evaluation is queued; further sensor events in the same tick only update
        /// _lastSensorEvent.
        /// </summary>
        bool _queueCallbackToSensorChanged;
        SensorEvent _lastSensorEvent;

        public OrientationManager()
        {       
        }

        void LogAtStartup(string msg)
        {
            // Logs only during the first 60 s of application time.
            if (Time.ApplicationTime.Milliseconds < 60 * 1000) 
                Log.Info("OrientationMgr: " + msg);
        }

        /// <summary>
        /// Re-evaluates from the last sensor event. With none yet, an unknown orientation and a map
        /// that has already drawn, it feeds angles that classify as the current screen mode;
        /// portrait gives 90 and 1, a ratio of 90 and Portrait.
        /// </summary>
        public void OnConfigurationChanged(Orientation newOrientation)
        {
            LogAtStartup("Orientation:OnConfigurationChanged: " + newOrientation.ToString());

            if (_lastSensorEvent != null)
            {
                _EvaluateOrientation(_lastSensorEvent);
            }
            else if (_isPortraitBiased == null && AviationMap.Instance != null && AviationMap.Instance.RenderScreenCount > 0)
            {
                //this will occur immediately when orientation changed with Orientation property set to 'Auto' (Sensor).
                if (Constants.IsPortraitMode)
                    __EvaluateOrientation(90, 1); //can happen quickly, even when Sensor is not accurately detecting orientation.
                else
                    __EvaluateOrientation(1, 90); //can happen quickly, even when Sensor is not accurately detecting orientation.
            }

            bool isLandscape = newOrientation == Orientation.Landscape;
            _EvalPortraitXBiased(isLandscape);
        }

        void _EvalPortraitXBiased(bool isLandscape)
        {
            // Sets IsPortraitXBiased only once, and only after a portrait or landscape
            // classification exists. Example: a landscape screen with _isPortraitBiased true gives
            // false, which swaps the sensor indexes to 2 and 1.
            if (IsPortraitXBiased != null || _isPortraitBiased == null)
                return;

            //              -1,0(1)  +1,0(0)                  -1,0(0)   +1,0(1)
            //    Top             *  Bottom     _ratio > 3   Front
            //                                                Back             *

            //              -1,0(0)  +1,0(1)                  -1,0(1)   +1,0(0)
            //    Top             *  Bottom     _ratio < .5  Front               *
            //                                                           Back
            //

            if (isLandscape)
                IsPortraitXBiased = !_isPortraitBiased;
            else
                IsPortraitXBiased = _isPortraitBiased;
        }

        public void OnAccuracyChanged(Sensor sensor, [GeneratedEnum] SensorStatus accuracy)
        {
        }

        public void OnSensorChanged(SensorEvent e)
        {
            _lastSensorEvent = e;

            if (!_queueCallbackToSensorChanged)
            {
                _queueCallbackToSensorChanged = true;

                Platform.Instance.ExecuteOnNextTick(() =>
                {
                    _queueCallbackToSensorChanged = false;
                    // Evaluates the event that queued the callback; newer events from the same
                    // tick are kept only in _lastSensorEvent.
                    _EvaluateOrientation(e);
                });
            }
        }

        void _EvaluateOrientation(SensorEvent e)
        {
            _EvalPortraitXBiased(Constants.IsLandscapeMode);

            var vals = new List<float>(e.Values);

            int indexPB = 1;
            int indexLS = 2;

            // By default values[1] is read as the portrait angle and values[2] as the landscape
            // angle; only an explicit false swaps them.
            if (IsPortraitXBiased != null && IsPortraitXBiased.Value == false)
            {
                indexPB = 2;
                indexLS = 1;
            }

            float portraitBias = vals[indexPB];
            float landscapeBias = vals[indexLS];

            if (IsInverted == null)
                IsInverted = vals[indexLS] < 0; 

            // Events in the first 3 s still set IsInverted but are not classified.
            if (Time.ApplicationTime > Time.FromSeconds(3)) // do not evaluate in the first 3 seconds.
                __EvaluateOrientation(portraitBias, landscapeBias);
        }

        void __EvaluateOrientation(float portraitBias, float lsBias)
        {
            if (s_HasShownRotateAdvice)
                return;

            try
            {
                // Folds each angle into 0 to 90; for example, -150 becomes 150 and then 30.
                portraitBias = Math.Abs(portraitBias);

                if (portraitBias > 90)
                    portraitBias = 180 - portraitBias;

                lsBias = Math.Abs(lsBias);

                if (lsBias > 90)
                    lsBias = 180 - lsBias;

                // A floor of 1 keeps the ratio finite when the landscape angle is near zero.
                if (lsBias < 1f)
                    lsBias = 1f;

                DisplayOrientationMode eval = DisplayOrientationMode.AutoDetect;

                _ratio = portraitBias / lsBias;
                _bias = Math.Max(portraitBias, lsBias);

                // Example: portrait 80 and landscape 10 give a ratio of 8 and Portrait; 60 and 40
                // give 1.5 and fall through to neither.
                if (_ratio > 3f && portraitBias > 55)
                {
                    _isPortraitBiased = true;
                    eval = DisplayOrientationMode.Portrait;

                    if (LastOrientationResult != DisplayOrientationMode.Portrait)
                        LogAtStartup("EvalOrient-HighPortraitBias: " + _ratio + ", " + portraitBias);
                }
                else if (_ratio < .5 && lsBias > 55)
                {
                    _isPortraitBiased = false;
                    eval = DisplayOrientationMode.Landscape;
                    if (LastOrientationResult != DisplayOrientationMode.Landscape)
                        LogAtStartup("EvalOrient-HighLandscapeBias: " + _ratio + ", " + lsBias);
                }
                else
                {
                    // A neither result clears the steady count but leaves LastOrientationResult
                    // and the timer unchanged.
                    _isPortraitBiased = null;

                    _steadyOrientationCount = 0;
                    return;
                }

                //we're currently physically changing orientation.
                if (((eval == DisplayOrientationMode.Portrait && Constants.IsLandscapeMode) || (eval == DisplayOrientationMode.Landscape && Constants.IsPortraitMode)) && LastOrientationResult == eval)
                {
                    // Counted only when the reading disagrees with the screen mode and equals the
                    // previous result, so the first mismatch goes to the else branch and is only
                    // recorded there.
                    _steadyOrientationCount += 1;
                    LogAtStartup("EvalOrient: " + LastOrientationResult + ", " + _steadyOrientationCount);

                    if (_timeToShowRotateAdvice.Milliseconds == 0)
                    {
                        _timeToShowRotateAdvice = Time.ApplicationTime + Time.FromSeconds(2);
                    }
                    else if (Time.ApplicationTime > _timeToShowRotateAdvice)
                    {
                        // Set before the 7-second check, so a rotation that early suppresses the
                        // box for good.
                        s_HasShownRotateAdvice = true;

                        if (Time.ApplicationTime < Time.FromSeconds(7))
                        {
                            Log.WarnLimited("OrientationMgr - rotated too soon - ignoring.");
                            return;
                        }

                        UI.Instance.ShowOrientationChangedBox(eval);
                    }
                }
                else
                {
                    Log.Warn("EvalOrientation - Changed: {0} => {1}", LastOrientationResult, eval);

                    // An agreeing or newly changed result is recorded and the advice timer is
                    // disarmed.
                    LastOrientationResult = eval;
                    _timeToShowRotateAdvice = Time.Zero;
                }
            }
            catch (Exception ex)
            {
                Log.WarnLimited("OrientationMgr.EvalOrientation() - failed: {0}", ex);
            }
        }
    }
}
