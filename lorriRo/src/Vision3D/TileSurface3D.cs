namespace lorriRo.Vision3D
{
    /// <summary>
    /// Surfaces drawn over the terrain tiles (the runways), and the vertex attribute slots their
    /// shader binds, in the order of RunwayShader.PARAMS.
    /// </summary>
    public static class TileSurface3D
    {
        public enum Attributes
        {
            VertexPos = 0,
            VertexUV = 1,
            SideWaysXZ = 2,
            RunwayCenter = 3,
        }
    }
}
