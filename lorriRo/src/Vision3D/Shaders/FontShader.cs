/*
 * Supplies GLSL source for batched text glyphs drawn as screen-space quads. Each vertex carries
 * only a corner index and an instance index. The vertex stage looks up the corner offset, instance
 * position, scale and image index from uniform arrays, then takes the UV from UVMap, and the
 * fragment stage samples mainTexture directly. The constructor checks that the text and integer
 * instance limits agree and logs a critical message if they differ.
 */
using System;

namespace lorriRo.Vision3D.Shaders
{
    class FontShader : ShaderSource
    {
        static public string[] PARAMS = new string[] { "vertex" };

        /// <summary>
        /// Equals the 64 used for the InstancesPos and InstancesScaleImg array sizes in VERTEX;
        /// MaxInstancesStr holds the same value as text.
        /// </summary>
        public const int MaxInstances = 64;
        public const string MaxInstancesStr = "64";

        /// <summary>
        /// vertex.x selects one of four VertexData corners and vertex.y selects the instance. Image
        /// index img reads UVMap[img] to UVMap[img+3], so with 80 entries img stays at or below 76.
        /// Output z is fixed at 0.5, and the y offset is subtracted, so a positive corner y moves
        /// down on screen.
        /// </summary>
        public const string VERTEX =
"#version 100\n\r\n" +
"attribute vec2 vertex;\r\n" +
"\r\n" +
"varying vec2 UV;\r\n" +
"\r\n" +
"// Values that stay constant for the whole mesh.\r\n" +
"uniform vec2 Scale;\r\n" +
"uniform vec2 UVMap[80];\r\n" +
"uniform vec2 VertexData[4]; // contains XY offsets\r\n" +
"uniform vec2 InstancesPos[64]; // contains the XYZ position + W = Scale\r\n" +
"uniform vec2 InstancesScaleImg[64]; // contains Scale (top 24 bits) and Img Index (lowest 8 bits)\r\n" +
"\r\n" +
"void main()\r\n" +
"{\r\n" +
"	int vertexIndex = int(vertex.x);\r\n" +
"	int instanceIndex = int(vertex.y);\r\n" +
"\r\n" +
"	vec2 vertexPos = VertexData[vertexIndex];\r\n" +
"	vec2 instPos = InstancesPos[instanceIndex];\r\n" +
"	vec2 instScaleAndImage = InstancesScaleImg[instanceIndex];\r\n" +
"\r\n" +
"	float instScale = instScaleAndImage.x;\r\n" +
"	int img = int(instScaleAndImage.y);\r\n" +
"\r\n" +
"	instPos.x += (vertexPos.x * instScale * Scale.x);\r\n" +
"	float yOffset2 = (vertexPos.y * instScale * Scale.y);\r\n" +
"	instPos.y -= yOffset2;\r\n" +
"	gl_Position = vec4(instPos, 0.5, 1.0);\r\n" +
"	UV = UVMap[img + vertexIndex].xy;\r\n" +
"}\r\n";

        public const string PIXEL =
"#version 100\n\r\n" +
"precision mediump float;\n\r\n" +
"\r\n" +
"varying vec2 UV;\r\n" +
"\r\n" +
"uniform sampler2D mainTexture;\r\n" +
"\r\n" +
"void main()\r\n" +
"{\r\n" +
"	gl_FragColor = texture2D(mainTexture, UV).rgba;\r\n" +
"}\r\n";

        public FontShader() : base("Font", PARAMS, VERTEX, PIXEL)
        {
            if (int.Parse(MaxInstancesStr) != MaxInstances)
            {
                Log.Critical("SpriteShader.MaxInstances does not match: {0}, {1}", MaxInstancesStr, MaxInstances);
            }
        }
    }
}
