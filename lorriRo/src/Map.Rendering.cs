/*
 * Render is the public entry point for drawing one map request. It wraps the internal _Render in
 * debug timer events, so the time spent rendering and the delay between requests are measured
 * separately.
 */
using System;
using Math = System.Math;
using Waypoint = lorriRo.Waypoint;
using lorriRo.MapLayers;

namespace lorriRo
{
    public partial class Map : IDisposable
        {

        public int RenderCallCount;

        public int TerrainAlertLevel;

        public Map.RenderResults Render(Map.RenderRequest request, Action onRenderComplete = null)
        {
            // The delay event is ended here and restarted after _Render returns, so it covers only
            // the gap between one request and the next.
            DebugTimer.EndEvent("_03.RenderReqDelay");
            DebugTimer.StartEvent("_03b.RenderReqTime");
            Map.RenderResults result = this._Render(request, onRenderComplete);
            DebugTimer.EndEvent("_03b.RenderReqTime");
            DebugTimer.StartEvent("_03.RenderReqDelay");
            return result;
        }

        #region Labels
        public bool IsThrobbing = true;
        #endregion
    } // END class Map
}
