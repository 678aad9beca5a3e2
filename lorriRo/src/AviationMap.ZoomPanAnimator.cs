using System;

namespace lorriRo
{
    public partial class AviationMap
    {
        /// <summary>
        /// Moves the map smoothly to a new centre and scale: the centre moves in a straight line
        /// and the scale changes geometrically over a few steps of StepMilliseconds; the last step
        /// lands exactly on the target.
        /// </summary>
        public class ZoomPanAnimator
        {
            public const int StepMilliseconds = 30;
            public const int Steps = 10;

            private readonly AviationMap _map;
            private Coordinate _from;
            private Coordinate _to;
            private int _fromScale;
            private int _toScale;
            private bool _useModifiedCenter;
            private int _step;
            private int _stepSize;
            private int _generation;

            public ZoomPanAnimator(AviationMap map)
            {
                _map = map;
            }

            public bool IsAnimating { get; private set; }

            /// <summary>
            /// Starts the move to center at newScale. With useModifiedCenter the centre is placed
            /// at the centre modifier's screen point. A target off screen is jumped to at once
            /// unless forceAnimation is set. speed 1 takes all Steps; 2 takes half as many, and so
            /// on.
            /// </summary>
            public void Start(Coordinate center, int newScale, bool useModifiedCenter, bool forceAnimation, int speed)
            {
                Stop();
                _from = _CurrentCenter(useModifiedCenter);
                _to = center;
                _fromScale = _map.Scale;
                _toScale = newScale;
                _useModifiedCenter = useModifiedCenter;
                _step = 0;
                _stepSize = Math.Max(1, speed);

                int x, y;
                _map.Projection.CoordToScreenXY(center, out x, out y);
                bool onScreen = x >= 0 && y >= 0 && x < Constants.Width && y < Constants.Height;
                if (!onScreen && !forceAnimation)
                {
                    _Apply(_to, _toScale);
                    return;
                }

                IsAnimating = true;
                int generation = _generation;
                Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(StepMilliseconds), () => _Tick(generation));
            }

            public void Stop()
            {
                IsAnimating = false;
                _generation++;
            }

            private Coordinate _CurrentCenter(bool useModifiedCenter)
            {
                return useModifiedCenter ? _map.GetModifiedCenterLocation(_map.CenterLocation) : _map.CenterLocation;
            }

            private void _Tick(int generation)
            {
                // A tick of an animation that was stopped or replaced does nothing.
                if (!IsAnimating || generation != _generation)
                    return;

                _step = Math.Min(Steps, _step + _stepSize);
                double t = _step / (double)Steps;
                if (_step >= Steps)
                {
                    IsAnimating = false;
                    _Apply(_to, _toScale);
                    return;
                }

                var c = Coordinate.FromBaseUnits(
                    _from.Latitude.BaseUnits + (int)((_to.Latitude.BaseUnits - (long)_from.Latitude.BaseUnits) * t),
                    _from.Longitude.BaseUnits + (int)((_to.Longitude.BaseUnits - (long)_from.Longitude.BaseUnits) * t));
                int scale = (int)Math.Round(_fromScale * Math.Pow(_toScale / (double)_fromScale, t));
                _Apply(c, scale);
                Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(StepMilliseconds), () => _Tick(generation));
            }

            private void _Apply(Coordinate center, int scale)
            {
                _map.SetScale(scale);
                if (_useModifiedCenter)
                    _map.SetModifiedCenterLocation(center);
                else
                    _map.SetCenterLocation(center, true, "ZoomPanAnimator");
            }
        }
    }
}
