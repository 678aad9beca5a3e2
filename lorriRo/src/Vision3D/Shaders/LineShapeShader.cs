/*
 * Supplies GLSL source for flat single-color shapes placed in the world. Each 2D offset is scaled
 * by Scaling, rotated about the vertical axis by the yaw, moved to Position and projected with
 * MVP. The fragment stage writes the uniform Color unchanged.
 */
namespace lorriRo.Vision3D.Shaders
{
    class LineShapeShader : ShaderSource
    {
        static public string[] PARAMS = new string[] { "vertex" };

        public const int MaxInstances = 64;
        public const string MaxInstancesStr = "64";

        public const int MaxVertexEntries = 16;
        public const string MaxVertexEntriesStr = "16";

        /// <summary>
        /// Local z starts at zero, so the rotation reduces to x times cos for X and x times minus
        /// sin for Z, with yaw in radians. At yaw pi/2, an offset (1,0) with Scaling 1 ends at
        /// (0,0,-1) before Position is added.
        /// </summary>
        public const string VERTEX =
"#version 100\n\r\n" +
"attribute vec2 vertexOffset; // xy-local position offset\r\n" +
"\r\n" +
"// Values that stay constant for the whole mesh.\r\n" +
"uniform mat4 MVP;\r\n" +
"uniform vec2 Scaling;\r\n" +
"uniform vec3 Position;\r\n" +
"uniform vec2 PitchYaw;\r\n" +
"\r\n" +
"void main()\r\n" +
"{\r\n" +
"	vec3 vertexPos = vec3(vertexOffset.x * Scaling.x, vertexOffset.y * Scaling.y, 0);\r\n" +
"\r\n" +
"	// Rotate the Vertex in local space\r\n" +
"	float yaw = PitchYaw.y;\r\n" +
"	float sinYaw = sin(yaw);\r\n" +
"	float cosYaw = cos(yaw);\r\n" +
"	float posX = (cosYaw * vertexPos.x) + (sinYaw * vertexPos.z);\r\n" +
"	float posZ = (-sinYaw * vertexPos.x) + (cosYaw * vertexPos.z);\r\n" +
"	vec3 pos = vec3(posX, vertexPos.y, posZ);\r\n" +
"\r\n" +
"	// Now shift 'pos' to World Location\r\n" +
"	pos = pos + Position;\r\n" +
"\r\n" +
"	// Output position of the vertex, in clip space : instanceMatrix * position\r\n" +
"	gl_Position = MVP * vec4(pos, 1.0);\r\n" +
"}\r\n";

        public const string PIXEL =
"#version 100\n\r\n" +
"precision mediump float;\n\r\n" +
"\r\n" +
"uniform vec4 Color;\r\n" +
"\r\n" +
"void main()\r\n" +
"{\r\n" +
"	gl_FragColor = Color;\r\n" +
"}\r\n";

        public LineShapeShader() : base("LineShape", PARAMS, VERTEX, PIXEL)
        {
        }
    }
}
