/*
 * Reports debug mode as on whenever the lines layer's current debug mode is nonzero.
 */
namespace lorriRo
{
    public static class DEBUGMODE
    {
        public static bool ON
        {
            get { return lorriRo.MapLayers.LinesLayer.CurrentDebugMode != 0; }
        }
    }
}
