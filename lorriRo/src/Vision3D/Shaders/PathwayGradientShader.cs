/*
 * Supplies GLSL source for pathway meshes with a distance gradient. The vertex stage computes a
 * depth-biased position and a forward distance, fadeDist, whose vertical weight is tunable. The
 * fragment stage fades opacity and blends NearColor toward LineColor over that same distance.
 */
namespace lorriRo.Vision3D.Shaders
{
    class PathwayGradientShader : ShaderSource
    {
        static public string[] PARAMS = new string[] { "vertexPos" };

        /// <summary>
        /// Instead of being zeroed, ed.y is multiplied by GradientDistAmp before normalizing. A
        /// value of 0 gives the pure horizontal direction and 1 the true 3D direction. Larger
        /// values lower dotNorm for vertices well above or below the camera, which shrinks
        /// fadeDist. The distance term of the bias uses 20 rather than 2, so at camDist 120 the
        /// vertex moves 10% toward the camera.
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
"uniform float GradientDistAmp;\r\n" +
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
"	ed.y *= GradientDistAmp;\r\n" +
"\r\n" +
"	vec3 edNorm = normalize(ed);\r\n" +
"	float dotNorm = dot(edNorm, CamForward);\r\n" +
"	fadeDist = 0.1 * eyeDist * dotNorm; // scaled down to 1/10th for Nexus7 limitation of 64K float size\r\n" +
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

        /// <summary>
        /// Opacity falls from 1 at Fadeout.x to 0 at Fadeout.y. The color is NearColor below
        /// ColorFadeDist.x and LineColor above ColorFadeDist.y, both measured in the tenth-scale
        /// fadeDist units.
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
"	//gl_FragColor = vec4(LineColor, opacity);\r\n" +
"\r\n" +

"	float opacity = 1.0 - smoothstep(Fadeout.x, Fadeout.y, fadeDist);\r\n" +
"\r\n" +
"	float lerp = smoothstep(ColorFadeDist.x, ColorFadeDist.y, fadeDist);\r\n" +
"	float invLerp = 1.0 - lerp;\r\n" +
"	vec3 color = (lerp * LineColor) + (invLerp * NearColor);\r\n" +
"	gl_FragColor = vec4 (color, opacity);\r\n" +
"}\r\n";

        public PathwayGradientShader() : base("PathwayGradient", PARAMS, VERTEX, PIXEL)
        {
        }
    }
}
