using System;
using SkiaSharp;

namespace lorriRo
{
    public partial class AviationMap
    {
        /// <summary>
        /// The ring that grows around a finger held on the map. When the hold has lasted
        /// HoldMilliseconds the animation completes and TapHoldComplete is raised once; the map
        /// acts on it when the finger lifts.
        /// </summary>
        public class TapHoldAnimator
        {
            public delegate void TapHoldCompleteEventHandler(int x, int y);

            public event TapHoldCompleteEventHandler TapHoldComplete;

            public const int HoldMilliseconds = 600;

            private int _x;
            private int _y;
            private Time _startTime;

            public bool IsAnimating { get; private set; }

            private bool _isCompleted;

            /// <summary>
            /// True once the hold has lasted HoldMilliseconds; the time is checked on every read
            /// as well as on every frame, so the hold completes even when no frame is drawn.
            /// </summary>
            public bool IsCompleted
            {
                get
                {
                    _CheckCompleted();
                    return _isCompleted;
                }
                set { _isCompleted = value; }
            }

            public void StartAnimation(int x, int y)
            {
                _x = x;
                _y = y;
                _startTime = Time.ApplicationTime;
                _isCompleted = false;
                IsAnimating = true;
                AviationMap.Instance?.ImageManager?.SetDirty("TapHoldStart");
            }

            /// <summary>
            /// Returns true when an animation was running.
            /// </summary>
            public bool StopAnimation()
            {
                bool wasAnimating = IsAnimating;
                IsAnimating = false;
                return wasAnimating;
            }

            /// <summary>
            /// Draws the ring onto the merged map image; returns true while the hold is still
            /// running, so the caller schedules the next frame.
            /// </summary>
            public bool Draw()
            {
                if (!IsAnimating)
                    return false;

                _CheckCompleted();
                long elapsed = (Time.ApplicationTime - _startTime).Milliseconds;
                float progress = Math.Min(1f, Math.Max(0f, elapsed / (float)HoldMilliseconds));

                var canvas = AviationMap.Instance.ImageManager.MergedImageG.Canvas;
                float radius = Constants.IsCompactLayout ? 30f : 40f;
                var oval = new SKRect(_x - radius, _y - radius, _x + radius, _y + radius);
                using (var paint = new SKPaint() { Style = SKPaintStyle.Stroke, StrokeWidth = 6, IsAntialias = true, StrokeCap = SKStrokeCap.Round })
                {
                    paint.Color = new SKColor(0, 0, 0, 96);
                    canvas.DrawOval(oval, paint);
                    paint.Color = _isCompleted ? SKColors.LimeGreen : SKColors.Yellow;
                    canvas.DrawArc(oval, -90f, 360f * progress, false, paint);
                }
                return !_isCompleted;
            }

            /// <summary>
            /// Completes a running hold whose time is up and raises TapHoldComplete once.
            /// </summary>
            private void _CheckCompleted()
            {
                if (!IsAnimating || _isCompleted)
                    return;
                if ((Time.ApplicationTime - _startTime).Milliseconds >= HoldMilliseconds)
                {
                    _isCompleted = true;
                    TapHoldComplete?.Invoke(_x, _y);
                }
            }
        }
    }
}
