/*
 * Supplies GLSL source for pathway lines faded by plain 3D camera distance. The vertex stage
 * computes opacity from camDist and Fadeout, then pulls the vertex toward the camera by a depth
 * bias. The fragment stage outputs LineColor with that opacity.
 */
namespace lorriRo.Vision3D.Shaders
{
    class PathwayShader : ShaderSource
    {
        static public string[] PARAMS = new string[] { "vertexPos" };

        /// <summary>
        /// camDist is not scaled here, so Fadeout is in full world units. With Fadeout (500, 1000),
        /// a vertex 750 away gets opacity 0.5.
        /// </summary>
        public const string VERTEX =
"#version 100\n\r\n" +
"attribute vec3 vertexPos;\r\n" +
"\r\n" +
"varying float opacity;\r\n" +
"\r\n" +
"// Values that stay constant for the whole mesh.\r\n" +
"uniform vec3 CamPosWorld;\r\n" +
"uniform mat4 MVP;\r\n" +
"uniform vec2 Bias;\r\n" +
"uniform vec2 Fadeout;\r\n" +
"\r\n" +
"void main()\r\n" +
"{\r\n" +
"	vec3 camOffset = vertexPos - CamPosWorld;\r\n" +
"	float camDist = length(camOffset);\r\n" +
"	opacity = 1.0 - smoothstep(Fadeout.x, Fadeout.y, camDist);\r\n" +
"\r\n" +
"	float depthBias = Bias.y + ((camDist > 2000.0) ? 0.0 : (20.0 / (80.0 + camDist)));\r\n" +
"	depthBias = depthBias + (Bias.x / camDist); // fixed amount offset\r\n" +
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
"uniform vec3 LineColor;\r\n" +
"\r\n" +
"void main()\r\n" +
"{\r\n" +
"	gl_FragColor = vec4 (LineColor, opacity);\r\n" +
"}\r\n";

        public PathwayShader() : base("Pathway", PARAMS, VERTEX, PIXEL)
        {
        }
    }
}
