/*
 * Supplies GLSL source for textured meshes with no fading or bias. The vertex stage passes UV
 * through and projects vertexPos with MVP, and the fragment stage outputs the texture sample
 * including its alpha.
 */
namespace lorriRo.Vision3D.Shaders
{
    class RealviewShader : ShaderSource
    {
        /// <summary>
        /// Order matches the two attribute declarations, vertexPos then UV.
        /// </summary>
        static public string[] PARAMS = new string[] { "vertexPos", "UV" };

        public const string VERTEX =
"#version 100\n\r\n" +
"attribute vec3 vertexPos;\r\n" +
"attribute vec2 UV;\r\n" +
"\r\n" +
"varying vec2 UVout;\r\n" +
"\r\n" +
"// Values that stay constant for the whole mesh.\r\n" +
"uniform mat4 MVP;\r\n" +
"\r\n" +
"void main()\r\n" +
"{\r\n" +
"	UVout = UV;\r\n" +
"	vec3 pos = vertexPos;\r\n" +
"\r\n" +
"	// Output position of the vertex, in clip space : MVP * position\r\n" +
"	gl_Position = MVP * vec4(pos, 1);\r\n" +
"}\r\n";

        public const string PIXEL =
"#version 100\n\r\n" +
"precision mediump float;\n\r\n" +
"\r\n" +
"\r\n" +
"varying vec2 UVout;\r\n" +
"\r\n" +
"uniform sampler2D mainTexture;\r\n" +
"\r\n" +
"void main()\r\n" +
"{\r\n" +
"	gl_FragColor = texture2D (mainTexture, UVout).rgba;\r\n" +
"}\r\n";


        public RealviewShader() : base("Realview", PARAMS, VERTEX, PIXEL)
        {
        }
    }
}
