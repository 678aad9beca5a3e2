/*
 * Supplies GLSL source for runways that widen with distance and use a repeating texture. Each
 * vertex is pushed sideways by a boost based on the distance from the camera to its runway centre.
 * The fragment stage wraps the V coordinate before sampling.
 */
namespace lorriRo.Vision3D.Shaders
{
    class RunwayShader : ShaderSource
    {
        static public string[] PARAMS = new string[] { "vertexPos", "UV", "sidewaysXZ", "runwayCenter" };

        /// <summary>
        /// widenBoost is 0 until camDist reaches about 14286, then grows linearly to 2 at about
        /// 42857 and stays there; at 28571 it is 1, adding one full sidewaysXZ. Measuring from
        /// runwayCenter gives every vertex of one runway the same boost.
        /// </summary>
        public const string VERTEX =
"#version 100\n\r\n" +
"attribute vec3 vertexPos;\r\n" +
"attribute vec2 UV;\r\n" +
"attribute vec2 sidewaysXZ;\r\n" +
"attribute vec3 runwayCenter;\r\n" +
"\r\n" +
"varying vec2 UVout;\r\n" +
"\r\n" +
"// Values that stay constant for the whole mesh.\r\n" +
"uniform vec3 CamPosWorld;\r\n" +
"uniform mat4 MVP;\r\n" +
"\r\n" +
"void main()\r\n" +
"{\r\n" +
"	UVout = UV;\r\n" +
"\r\n" +
"	vec3 camOffset = runwayCenter - CamPosWorld;\r\n" +
"	float camDist = length(camOffset);\r\n" +
"	float widenBoost = max(1.0, min((camDist * 0.00007), 3.0)) - 1.0;\r\n" +
"\r\n" +
"	vec3 pos = vertexPos;\r\n" +
"	pos.xz += widenBoost * sidewaysXZ;\r\n" +
"\r\n" +
"	// Output position of the vertex, in clip space : MVP * position\r\n" +
"	gl_Position = MVP * vec4(pos, 1.0);\r\n" +
"}\r\n";

        /// <summary>
        /// V is wrapped into 0.001 to 0.2495, so one quarter-height strip of the texture repeats
        /// along the runway, and alpha is forced to 1.
        /// </summary>
        public const string PIXEL =
"#version 100\n\r\n" +
"precision mediump float;\n\r\n" +
"\r\n" +
"uniform sampler2D mainTexture;\r\n" +
"\r\n" +
"varying vec2 UVout;\r\n" +
"\r\n" +
"void main()\r\n" +
"{\r\n" +
"	vec2 uv = vec2(UVout.x, 0.001 + mod(UVout.y, 0.2485));\r\n" +
"	gl_FragColor = vec4(texture2D (mainTexture, uv).rgb, 1.0);\r\n" +
"}\r\n";

        public RunwayShader() : base("Runway", PARAMS, VERTEX, PIXEL)
        {
        }
    }
}
