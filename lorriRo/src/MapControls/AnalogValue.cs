using System;
using System.Collections.Generic;

/// Originally, needles used table of values. The AnalogValue created to can animate values changes to eliminate apparent stutters.
///  A separate timer ramps the CurrentValue to the TargetValue by applying an acceleration ratio (some consider this a decay function).//
///  There is one mod to the above: a SnapThreshold. When CurrentValue is near enough to TargetValue, CurrentValue is set to TargetValue.

namespace lorriRo.MapControls
{
    public class AnalogValue
    {
        /// <summary>
        /// Throttled to one step every 60 ms however often it is called. The animation rate
        /// therefore follows time, not the frame rate.
        /// </summary>
        public static void UpdateAllInstances()
        {
            if(Time.ApplicationTime < s_TimeForNextIncrement)
                return;
            s_TimeForNextIncrement = Time.ApplicationTime + Time.FromMilliseconds(60);

            foreach(var av in Instances)
            {
                av.Update();
            }
        }
        private static Time s_TimeForNextIncrement = Time.MinimumValue;


        /// <summary>
        /// A "virtual" property, equivalent to proper a get/set property, except this changes arrive through constructing and updating the TargetValue directly.
        /// </summary>
        public double CurrentValue { get; private set; }

        /// <summary>
        /// Specifies the value that CurrentValue ramps toward.
        /// </summary>
        public double TargetValue;
        double _prevTargetValue;

        bool _isLinear;
        double _linearIncrement;
        double _linearIncrementRatio;
        int _linearIncrementsToTarget;
        int _linearIncrementsRemaining;

        double _accelerationRatio;
        double _accelerationRatioInverse;
        double _snapThreshold;

        public double MaxAbsDelta;

        public string Name { get; private set; }

        public void SnapToTarget()
        {
            CurrentValue = TargetValue;
            _prevTargetValue = TargetValue;
        }

        /// <summary>
        /// Sentinel value meaning the target was never set. The first target is taken at once with
        /// no ramp. A real target exactly equal to this value would be treated as unset.
        /// </summary>
        const double UninitializedValue = 0.4242424242424242;

        public static List<AnalogValue> Instances = new List<AnalogValue>();

        /// <summary>
        /// Unlike CreateAccelerated, this always makes a new instance, even when one with the same
        /// name already exists.
        /// </summary>
        public static AnalogValue CreateLinear(string name, int incrementCount)
        {
            var av = new AnalogValue(name);
            av._isLinear = true;
            av._linearIncrementsToTarget = incrementCount;
            av._linearIncrementRatio = 1.0 / av._linearIncrementsToTarget;
            return av;
        }
        public static AnalogValue CreateAccelerated(string name, double acclerationRatio, double snapThreshold)
        {
            AnalogValue av = _FindExisting(name);
            // Returns the existing instance unchanged; the new ratio and threshold are ignored.
            if(av == null)
            {
                av = new AnalogValue(name);
                av._isLinear = false;
                av._accelerationRatio = acclerationRatio;
                av._accelerationRatioInverse = 1.0 - acclerationRatio;
                av._snapThreshold = snapThreshold;
            }
            return av;
        }
        static AnalogValue _FindExisting(string name)
        {
            foreach(var av in Instances)
            {
                if(av.Name == name)
                    return av;
            }
            return null;
        }
        AnalogValue(string name)
        {
            Name = name;
            CurrentValue = 0.0;
            TargetValue = UninitializedValue;
            _prevTargetValue = UninitializedValue;

            // Every instance is kept in the static list, which holds a strong reference to it.
            Instances.Add(this);
        }
        ~AnalogValue()
        {
            Instances.Remove(this);
        }

        public override string ToString()
        {
            return "AnalValue[" + Name + ", Cur=" + CurrentValue + ", Targ=" + TargetValue + "]";
        }

        public void Update()
        {
            if (_isLinear)
                _UpdateLinear();
            else
                _UpdateAccelerated();
        }
        void _UpdateLinear()
        {
            if(TargetValue != _prevTargetValue) // user has changed the target
            {
                if(_prevTargetValue == UninitializedValue) // wasn't initialized, no animation required
                {
                    _linearIncrementsRemaining = 0;
                    CurrentValue = TargetValue;
                }
                else
                {
                    // The step is fixed when the target changes. With 20 increments and a 60 ms
                    // tick the ramp takes about 1.2 s.
                    _linearIncrement = _linearIncrementRatio * (TargetValue - CurrentValue);
                    _linearIncrementsRemaining = _linearIncrementsToTarget;
                }
                _prevTargetValue = TargetValue;
            }
            else if(_prevTargetValue == UninitializedValue) // target not yet set
                return;

            if(_linearIncrementsRemaining > 0)
            {
                --_linearIncrementsRemaining;
                // The last step sets the exact target so rounding drift does not build up.
                if(_linearIncrementsRemaining > 0)
                    CurrentValue += _linearIncrement;
                else
                    CurrentValue = TargetValue;
            }
        }
        void _UpdateAccelerated()
        {
            if (TargetValue != CurrentValue)
            {
                if (_prevTargetValue == UninitializedValue)
                    CurrentValue = TargetValue;
                _prevTargetValue = TargetValue;

				double absDelta = Math.Abs(TargetValue - CurrentValue);
                if (absDelta < _snapThreshold)
                    CurrentValue = TargetValue;
                else if (MaxAbsDelta != 0.0 && absDelta > MaxAbsDelta)
                {
                    if (CurrentValue < TargetValue)
                        CurrentValue += MaxAbsDelta * 2;
                    else
                        CurrentValue -= MaxAbsDelta * 2;
                }
                else
                    CurrentValue = _accelerationRatio * TargetValue + _accelerationRatioInverse * CurrentValue;
            }
        }
    }
}
