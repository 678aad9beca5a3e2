/*
 * Holds Map's render-time state and helpers. Status flags are derived from the renderer's frame
 * counter, application time and the current app state. RenderLayerV times one vector layer's
 * Render call and logs exceptions instead of rethrowing them. _AddLayerResult collects each result
 * and tracks the slowest one. Labels queued by AddLabel stay in a list until PurgeLabels draws
 * them all at once and starts a fresh list. Dispose releases the image manager and the transparent
 * overlay with its graphics.
 */
using System;

namespace lorriRo
{
    public partial class Map
    {
        public Map.RenderResults LastResult
        {
            get;
            private set;
        }

        public bool IsAwaitingRender
        {
            get
            {
                // A render is pending while the renderer's frame counter is still below the frame
                // number stored in _awaitingMapGLFrame.
                return Renderer.Frame < _awaitingMapGLFrame;
            }
        }

        public bool IsProcessingRequest
        {
            get
            {
                // The flag expires on its own: once application time passes the stored expiration,
                // it reads false again without another set.
                return Time.ApplicationTime < _isProcessingRequestExpiration;
            }
            set
            {
                // Setting true opens a 3000 ms window from now; setting false moves the expiration
                // back to Time.Zero.
                _isProcessingRequestExpiration = value ? (Time.ApplicationTime + Time.FromMilliseconds(3000L)) : Time.Zero;
            }
        }

        public bool IsPanningMap
        {
            get
            {
                // Counts as panning only in quick-draw mode while no route waypoint is being
                // edited.
                return this.QuickDrawMode && CurrentState.FlightPlan.Route.Edited.Waypoint is null;
            }
        }

        public bool IsNightMode
        {
            get
            {
                return CurrentState.IsNightMode;
            }
        }

        private int _awaitingMapGLFrame;

        private Time _isProcessingRequestExpiration;

        private Map.LayerResult _slowestResult;

        private string _previousSlowestResultName;

        public bool RenderThrobbingLayer()
        {
            return true;
        }

        private void _AddLayerResult(List<Map.LayerResult> layerResults, Map.LayerResult result)
        {
            // _slowestResult is not reset here, so it keeps the slowest result across calls. The
            // first result always fills it, and a later result with equal time does not replace
            // it.
            if (this._slowestResult == null || result.Milliseconds > this._slowestResult.Milliseconds)
            {
                    this._slowestResult = result;
            }
            layerResults.Add(result);
        }

        public bool IsGLOnly
        {
            get
            {
                return this.ImageManager.IsGLOnly;
            }
        }

        private Map.LayerResult RenderLayerV(Map.VectorLayer layer, lorriRo.Application.Stopwatch hpTimer)
        {
            Map.LayerResult layerResult = new Map.LayerResult();
            layerResult.LayerName = layer.Name;
            try
            {
                // Elapsed time is the difference between two millisecond readings of the shared
                // high-precision timer, taken around the layer's Render call.
                int mills = hpTimer.GetMills();
                layer.Render(this);
                layerResult.Milliseconds = hpTimer.GetMills() - mills;
            }
            catch (Exception ex)
            {
                // If ErrorLimited returns false, a shorter warning with only the exception message
                // is logged instead of the full exception.
                if (!Log.ErrorLimited("Map.RenderLayerV() - exception: {0}, {1}", new object[]
                {
                        layer,
                        ex
                }))
                {
                    Log.Warn("Map.RenderLayerV() - exception: {0}, {1}", new object[]
                    {
                            layer,
                            ex.Message
                    });
                }
            }
            // When Render throws, the result still carries the layer name, but Milliseconds keeps
            // its default of 0.
            return layerResult;
        }

        private void PurgeLabels()
        {
            // All queued labels are drawn before the list is replaced. Assigning a new list
            // instead of clearing the old one leaves any caller that still holds the old list with
            // its contents intact.
            Map.Drawing.DrawLabels(this.Labels, this);
            this.Labels = new List<Map.Label>();
        }

        internal void AddLabel(string labelText, Coordinate location, Map.LabelImportance importance, Map.LabelSize size, iBrush drawBrush, iBrush backgroundBrush, iPen borderPen)
        {
            Map.Label label = new Map.Label();
            label.DrawBrush = drawBrush;
            label.BackgroundBrush = backgroundBrush;
            label.BorderPen = borderPen;
            label.Importance = importance;
            label.GeoLocation = location;
            label.Text = labelText;
            label.Size = size;
            this.Labels.Add(label);
        }

        /// <summary>
        /// The image manager is disposed and set to null. The overlay and its graphics are only
        /// disposed and keep their references. MapInfo and both projections are set to null, so the
        /// coordinate helpers cannot run after this.
        /// </summary>
        public void Dispose()
        {
            this.MapInfo = null;
            this.Projection = null;
            this.ZeroProjection = null;
            if (this.ImageManager != null)
            {
                this.ImageManager.Dispose();
                this.ImageManager = null;
            }
            TransparentLayer transOverlay = this.TransOverlay;
            if (transOverlay != null)
            {
                transOverlay.Dispose();
            }
            Graphics transOverlayG = this.TransOverlayG;
            if (transOverlayG == null)
            {
                return;
            }
            transOverlayG.Dispose();
        }
    }
}
