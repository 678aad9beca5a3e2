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

            public bool IsCompleted { get; set; }

            public void StartAnimation(int x, int y)
            {
                _x = x;
                _y = y;
                _startTime = Time.ApplicationTime;
                IsCompleted = false;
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

                long elapsed = (Time.ApplicationTime - _startTime).Milliseconds;
                float progress = Math.Min(1f, Math.Max(0f, elapsed / (float)HoldMilliseconds));
                if (progress >= 1f && !IsCompleted)
                {
                    IsCompleted = true;
                    TapHoldComplete?.Invoke(_x, _y);
                }

                var canvas = AviationMap.Instance.ImageManager.MergedImageG.Canvas;
                float radius = Constants.IsCompactLayout ? 30f : 40f;
                var oval = new SKRect(_x - radius, _y - radius, _x + radius, _y + radius);
                using (var paint = new SKPaint() { Style = SKPaintStyle.Stroke, StrokeWidth = 6, IsAntialias = true, StrokeCap = SKStrokeCap.Round })
                {
                    paint.Color = new SKColor(0, 0, 0, 96);
                    canvas.DrawOval(oval, paint);
                    paint.Color = IsCompleted ? SKColors.LimeGreen : SKColors.Yellow;
                    canvas.DrawArc(oval, -90f, 360f * progress, false, paint);
                }
                return !IsCompleted;
            }
        }
    }
}
