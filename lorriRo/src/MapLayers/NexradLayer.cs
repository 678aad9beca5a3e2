#nullable disable
using System;
using System.Collections.Generic;
using lorriRo.Adsb;
using SkiaSharp;

namespace lorriRo.MapLayers
{
    /// <summary>
    /// Radar received over ADS-B (FIS-B NEXRAD): each regional update of the device becomes a
    /// frame, the newest MaxFrames are kept, and the newest frame (or the animation's current
    /// one) is drawn bin by bin in the NEXRAD intensity colours, over the latest CONUS frame, at
    /// the radar opacity. It gives way to the internet radar layer when that holds newer images,
    /// unless the user forces it (IsShowForced).
    /// </summary>
    public class NexradLayer : Map.VectorLayer
    {
        #region Static
        public const int MaxFrames = 8;

        public static NexradLayer Instance { get; private set; }

        /// <summary>
        /// Set by the user to show the ADS-B radar even when the internet radar is newer.
        /// </summary>
        public static bool IsShowForced { get; set; }

        /// <summary>
        /// Time of the newest frame received, or DateTime.MinValue.
        /// </summary>
        public static DateTime MostRecentTimeStamp = DateTime.MinValue;

        /// <summary>
        /// Shows or hides the radar timestamp button: (text, line count, is animating).
        /// </summary>
        public static Action<string, int, bool> SetTimeStampVisibility;

        /// <summary>
        /// The newest frame is less than 4 hours old, as for the internet radar.
        /// </summary>
        public static bool IsAvailable
        {
            get { return MostRecentTimeStamp.Ticks > (Time.UtcNow - TimeSpan.FromHours(4)).Ticks; }
        }

        public static bool IsActiveLayer
        {
            get { return Instance != null && !Instance.IsOccludedByRadar; }
        }

        public static bool IsAnimatingNow
        {
            get { return Instance != null && Instance._animationTicksLeft > 0; }
        }

        /// <summary>
        /// Colours of the bin intensities 1 to 7 (0 is clear).
        /// </summary>
        private static readonly SKColor[] s_intensityColors =
        {
            SKColors.Transparent,
            new SKColor(0x00, 0xC8, 0x50),
            new SKColor(0x00, 0x90, 0x00),
            new SKColor(0xFF, 0xFF, 0x00),
            new SKColor(0xFF, 0x90, 0x00),
            new SKColor(0xFF, 0x00, 0x00),
            new SKColor(0xB0, 0x00, 0x00),
            new SKColor(0xFF, 0x00, 0xFF),
        };
        #endregion

        /// <summary>
        /// One received radar picture.
        /// </summary>
        public class Frame
        {
            public readonly DateTime TimeStampUTC;
            public readonly NexradImageData Data;
            public readonly bool IsConus;

            public Frame(NexradImageData data, bool isConus)
            {
                Data = data;
                IsConus = isConus;
                TimeStampUTC = data.WasTimeSet ? data.PreparationTime : Time.UtcNow;
            }
        }

        private readonly AdsbDevice _device;
        private readonly List<Frame> _frames = new List<Frame>();
        private Frame _conus;
        private int _frameIndex = -1;
        private int _animationTicksLeft;
        private lorriRo.Application.Timer _animationTimer;

        public NexradLayer(AdsbDevice device) : base(Map.VectorLayer.Type.Nexrad)
        {
            _device = device;
            Instance = this;
        }

        /// <summary>
        /// Starts taking the device's radar updates.
        /// </summary>
        public void Initialize()
        {
            _animationTimer = new lorriRo.Application.Timer("NexradAnimation", 300, _AnimationTimer_Tick);
            _animationTimer.Enabled = false;
            if (_device != null)
            {
                _device.NexradBlocksUpdated += data => _AddFrame(new Frame(data, false));
                _device.ConusBlocksUpdated += data => _AddFrame(new Frame(data, true));
            }
        }

        public int NumberOfImages
        {
            get { lock (_frames) return _frames.Count; }
        }

        /// <summary>
        /// The regional frame drawn now: the animation's frame while animating, else the newest.
        /// </summary>
        public Frame CurrentImage
        {
            get
            {
                lock (_frames)
                {
                    if (_frames.Count == 0)
                        return null;
                    int index = (_frameIndex >= 0 && _frameIndex < _frames.Count) ? _frameIndex : _frames.Count - 1;
                    return _frames[index];
                }
            }
        }

        /// <summary>
        /// True while the internet radar is the one shown (it has images at least as new, or the
        /// user forced it).
        /// </summary>
        public bool IsOccludedByRadar
        {
            get
            {
                var radar = Radar.MapLayer.Instance;
                return radar != null && Radar.MapLayer.IsAvailable && !radar.IsOccludedByNexrad;
            }
        }

        public bool CanAnimate
        {
            get { return NumberOfImages > 1 && !IsOccludedByRadar; }
        }

        /// <summary>
        /// Plays the frames from oldest to newest, iterations times, 300 ms a frame, then stays on
        /// the newest.
        /// </summary>
        public void Animate(int iterations)
        {
            int count = NumberOfImages;
            if (count < 2 || iterations <= 0)
                return;
            _frameIndex = 0;
            _animationTicksLeft = (int)Math.Min(int.MaxValue, (long)count * iterations);
            _animationTimer.Change(0, 300);
            _animationTimer.Enabled = true;
            OnLayerChanged(this);
        }

        public void StopAnimation()
        {
            _animationTicksLeft = 0;
            _frameIndex = -1;
            if (_animationTimer != null)
                _animationTimer.Enabled = false;
            OnLayerChanged(this);
        }

        private void _AnimationTimer_Tick(object sender, EventArgs e)
        {
            if (_animationTicksLeft <= 0)
            {
                StopAnimation();
                return;
            }
            _animationTicksLeft--;
            int count = NumberOfImages;
            _frameIndex = count == 0 ? -1 : (_frameIndex + 1) % count;
            if (_animationTicksLeft == 0)
                _frameIndex = -1;
            OnLayerChanged(this);
        }

        private void _AddFrame(Frame frame)
        {
            lock (_frames)
            {
                if (frame.IsConus)
                {
                    _conus = frame;
                }
                else
                {
                    _frames.Add(frame);
                    if (_frames.Count > MaxFrames)
                        _frames.RemoveAt(0);
                }
                if (frame.TimeStampUTC > MostRecentTimeStamp)
                    MostRecentTimeStamp = frame.TimeStampUTC;
            }
            OnLayerChanged(this);
        }

        public override void Render(Map map)
        {
            if (!Radar.IsShownOnMap || IsOccludedByRadar)
                return;
            var frame = CurrentImage;
            Frame conus;
            lock (_frames)
                conus = _conus;
            if (frame == null && conus == null)
                return;

            if (IsGLEnabled)
                AddRenderTask("Nexrad", null, () => _Render(map, conus, frame));
            else
                _Render(map, conus, frame);
        }

        private void _Render(Map map, Frame conus, Frame frame)
        {
            var canvas = map.ImageManager.BaseImageG.Canvas;
            byte alpha = (byte)(MathUtil.Clamp(Radar.MapLayer.Opacity, 0, 100) * 255 / 100);
            using (var paint = new SKPaint() { Style = SKPaintStyle.Fill, IsAntialias = false })
            {
                if (conus != null)
                    _DrawFrame(map, canvas, paint, conus, alpha);
                if (frame != null)
                    _DrawFrame(map, canvas, paint, frame, alpha);
            }

            var shown = frame ?? conus;
            string ageInfo = (IsAnimatingNow ? "Animated ADS-B NEXRAD:" : "ADS-B NEXRAD:" + (CanAnimate ? "*" : ""))
                + "\r\n" + shown.TimeStampUTC.ToString("HH:mmZ", CurrentState.DateTimeFormatter)
                + " (-" + (Time.UtcNow - shown.TimeStampUTC).TotalMinutes.ToString("#0") + " min)";
            SetTimeStampVisibility?.Invoke(ageInfo, 2, IsAnimatingNow);
            CurrentState.App.IsNexradShowing = true;
        }

        /// <summary>
        /// Each block is 4 rows of 32 bins, row 0 at the block's top (north) edge; CONUS rows are
        /// five times taller.
        /// </summary>
        private static void _DrawFrame(Map map, SKCanvas canvas, SKPaint paint, Frame frame, byte alpha)
        {
            var area = map.MapInfo.ExtendedGeoMbr;
            int binHeight = (1 << NexradBlock.BinHeightBaseUnitShifts) * (frame.IsConus ? 5 : 1);
            foreach (var block in frame.Data.Blocks.Values)
            {
                if (block.IsEmpty || !area.Intersects(new GeoRectangle(block.MinCoord, block.MaxCoord)))
                    continue;
                for (int row = 0; row < 4; row++)
                {
                    int top = block.MaxCoord.Latitude.BaseUnits - row * binHeight;
                    for (int col = 0; col < 32; col++)
                    {
                        int level = block.Bins[row * 32 + col];
                        if (level <= 0 || level >= s_intensityColors.Length)
                            continue;
                        int left = block.MinCoord.Longitude.BaseUnits + col * block.BinWidthBaseUnits;
                        int x1, y1, x2, y2;
                        map.Projection.CoordToScreenXY(Coordinate.FromBaseUnits(top, left), out x1, out y1);
                        map.Projection.CoordToScreenXY(Coordinate.FromBaseUnits(top - binHeight, left + block.BinWidthBaseUnits), out x2, out y2);
                        paint.Color = s_intensityColors[level].WithAlpha(alpha);
                        canvas.DrawRect(SKRect.Create(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1) + 1, Math.Abs(y2 - y1) + 1), paint);
                    }
                }
            }
        }
    }
}
