/*
 * Supplies GLSL source for route lines faded by forward distance. camDist is the absolute
 * projection of the horizontal camera offset onto the 2D CamForward, so points far to the side but
 * level with the camera count as near. Opacity and depth bias come from that value, and the bias
 * is then scaled to 42%. The fragment stage multiplies LineColor's alpha by opacity.
 */
namespace lorriRo.Vision3D.Shaders
{
    class RouteShader : ShaderSource
    {
        static public string[] PARAMS = new string[] { "vertexPos" };

        /// <summary>
        /// CamForward lies in the xz plane, and camDist is a true distance only when CamForward has
        /// unit length. A point 300 ahead and 400 to the side yields 300. With Bias zero at camDist
        /// 120, the bias is 0.1 times 0.42, about 0.042.
        /// </summary>
        public const string VERTEX =
"#version 100\n\r\n" +
"attribute vec3 vertexPos;\r\n" +
"\r\n" +
"varying float opacity;\r\n" +
"\r\n" +
"// Values that stay constant for the whole mesh.\r\n" +
"uniform vec3 CamPosWorld;\r\n" +
"uniform vec2 CamForward;\r\n" +
"uniform mat4 MVP;\r\n" +
"uniform vec2 Bias;\r\n" +
"uniform vec2 Fadeout;\r\n" +
"\r\n" +
"void main()\r\n" +
"{\r\n" +
"	vec3 camOffset = vertexPos - CamPosWorld;\r\n" +
"   vec2 camHorizOffset = camOffset.xz;\r\n" +
"	float camDist = dot(camHorizOffset, CamForward);\r\n" +
"	camDist = abs(camDist);\r\n" +
"	//float camDist = length(camHorizOffset);\r\n" +
"	opacity = 1.0 - smoothstep(Fadeout.x, Fadeout.y, camDist);\r\n" +
"\r\n" +
"	float depthBias = Bias.y + ((camDist > 2000.0) ? 0.0 : (20.0 / (80.0 + camDist)));\r\n" +
"	depthBias = depthBias + (Bias.x / camDist); // fixed amount offset\r\n" +
"	depthBias = depthBias * 0.42;\r\n" +
"\r\n" +
"   vec3 depthOffset = depthBias * camOffset;\r\n" +
"\r\n" +
"   vec3 pos = vertexPos - depthOffset;\r\n" +
"\r\n" +
"	// Output position of the vertex, in clip space : MVP * position\r\n" +
"	gl_Position = MVP * vec4(pos, 1.0);\r\n" +
"}\r\n";

        public const string PIXEL =
"#version 100\n\r\n" +
"precision mediump float;\n\r\n" +
"\r\n" +
"\r\n" +
"varying float opacity;\r\n" +
"\r\n" +
"uniform vec4 LineColor;\r\n" +
"\r\n" +
"void main()\r\n" +
"{\r\n" +
"	gl_FragColor = LineColor;\r\n" +
"	gl_FragColor.w *= opacity;\r\n" +
"}\r\n";

        public RouteShader() : base("Route", PARAMS, VERTEX, PIXEL)
        {
        }
    }
}
