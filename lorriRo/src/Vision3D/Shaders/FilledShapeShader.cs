/*
 * Supplies GLSL ES 1.00 source for filled shapes. The vertex stage pulls each vertex slightly
 * toward the camera by a distance-based depth bias, and it computes a forward-projected distance.
 * The fragment stage turns that distance into both an opacity fade and a blend from NearColor to
 * LineColor. The constructor passes the name, the attribute list and both sources to ShaderSource.
 */
namespace lorriRo.Vision3D.Shaders
{
    class FilledShapeShader : ShaderSource
    {
        /// <summary>
        /// Names of the vertex attributes, matching the declarations in VERTEX; here only
        /// vertexPos.
        /// </summary>
        static public string[] PARAMS = new string[] { "vertexPos" };

        /// <summary>
        /// fadeDist is the horizontal camera-to-vertex direction (y zeroed) dotted with CamForward,
        /// times a tenth of the full 3D distance. A vertex 1000 units straight ahead gives 100, and
        /// one directly beside the camera gives about 0. For the depth bias at camDist 120 with
        /// Bias zero, 2/(80+120) is 0.01, so the vertex moves 1% of the way toward the camera.
        /// Beyond 2000 only Bias contributes.
        /// </summary>
        public const string VERTEX =
"#version 100\n\r\n" +
"attribute vec3 vertexPos;\r\n" +
"\r\n" +
"varying float fadeDist;\r\n" +
"\r\n" +
"// Values that stay constant for the whole mesh.\r\n" +
"uniform vec3 CamPosWorld;\r\n" +
"uniform vec3 CamForward;\r\n" +
"uniform mat4 MVP;\r\n" +
"uniform vec2 Bias;\r\n" +
"\r\n" +
"void main()\r\n" +
"{\r\n" +
"	vec3 camOffset = vertexPos - CamPosWorld;\r\n" +
"	float camDist = length(camOffset);\r\n" +
"	//opacity = 1.0 - smoothstep(Fadeout.x, Fadeout.y, camDist);\r\n" +
"\r\n" +
"	// Find Direction from camera to this vertex.\r\n" +
"	vec3 ed = vertexPos - CamPosWorld;\r\n" +
"	float eyeDist = length(ed);\r\n" +
"\r\n" +
"	ed.y = 0.0;\r\n" +
"	vec3 edNorm = normalize(ed);\r\n" +
"	float dotNorm = dot(edNorm, CamForward);\r\n" +
"	fadeDist = 0.1 * eyeDist * dotNorm; // scaling it down to 1/10th, due to Nexus7 limitation of 64K max size for floats!\r\n" +
"\r\n" +
"	float depthBias = Bias.y + ((camDist > 2000.0) ? 0.0 : (2.0 / (80.0 + camDist)));\r\n" +
"	depthBias = depthBias + (Bias.x / camDist); // fixed amount offset\r\n" +
"\r\n" +
"   vec3 depthOffset = depthBias * camOffset;\r\n" +
"\r\n" +
"   vec3 pos = vertexPos - depthOffset;\r\n" +
"\r\n" +
"	// Output position of the vertex, in clip space : MVP * position\r\n" +
"	gl_Position = MVP * vec4(pos, 1.0);\r\n" +
"\r\n" +
"}\r\n";

        /// <summary>
        /// Both smoothstep ranges are in the tenth-scale units of fadeDist, so Fadeout and
        /// ColorFadeDist are a tenth of world distance. The color is pure NearColor below
        /// ColorFadeDist.x and pure LineColor above ColorFadeDist.y.
        /// </summary>
        public const string PIXEL =
"#version 100\n\r\n" +
"precision mediump float;\n\r\n" +
"\r\n" +
"varying float fadeDist;\r\n" +
"\r\n" +
"uniform vec3 LineColor;\r\n" +
"uniform vec2 Fadeout;\r\n" +
"uniform vec3 NearColor;\r\n" +
"uniform vec2 ColorFadeDist;\r\n" +
"\r\n" +
"void main()\r\n" +
"{\r\n" +
"	float opacity = 1.0 - smoothstep(Fadeout.x, Fadeout.y, fadeDist);\r\n" +
"	//gl_FragColor = vec4(LineColor, opacity); // vec4(0.7, 0.7, 0.7, 1.0);\r\n" +
"\r\n" +
"	//vec3 darkColor = vec3(0.75, 0.5, 0.3);\r\n" +
"	float lerp = smoothstep(ColorFadeDist.x, ColorFadeDist.y, fadeDist); // 1000.0, 140000.0, fadeDist);\r\n" +
"	float invLerp = 1.0 - lerp;\r\n" +
"	vec3 color = (lerp * LineColor) + (invLerp * NearColor);\r\n" +
"\r\n" +
"	gl_FragColor = vec4 (color, opacity);\r\n" +
"}\r\n";


        public FilledShapeShader() : base("FilledShape", PARAMS, VERTEX, PIXEL)
        {
        }
    }
}
