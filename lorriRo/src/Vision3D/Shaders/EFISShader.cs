/*
 * Defines three GLSL ES 1.00 programs, each registered through ShaderSource with a name, attribute
 * names, and vertex and pixel source. The two Efis shaders place flat screen-space overlay quads:
 * they shift them vertically by Scale.z × tan(Pitch − CamPitch), rotate them by Roll and scale
 * them by Scale.xy. The yaw variant also adds a yaw offset and a head-pitch offset. The sprite
 * shader draws up to 64 camera-facing billboards per draw call from uniform arrays selected by
 * each vertex's attribute values.
 */
namespace lorriRo.Vision3D.Shaders
{
    class EfisComponentShader : ShaderSource
    {
        public EfisComponentShader()
            : base("Efis", PARAMS, VERTEX, PIXEL)
        {

        }

        /// <summary>
        /// The attribute names must match those declared in VERTEX.
        /// </summary>
        public static string[] PARAMS = new string[] { "vertexPos", "UV" };

        /// <summary>
        /// Example: with Scale.z 1, Pitch 0.1 and CamPitch 0, y moves up by tan(0.1) ≈ 0.1003
        /// before the roll rotation. A Pitch of exactly 0.0 gives no shift whatever CamPitch is.
        /// </summary>
        public const string VERTEX =
            "#version 100\n" +
            @"
attribute vec2 vertexPos;
attribute vec2 UV;

varying vec2 UVout;

// Values that stay constant for the whole mesh.
uniform float CamPitch;
uniform float Roll;
uniform float Pitch;
uniform vec3 Scale;

void main()
{
	UVout = UV;
	vec2 pos = vertexPos;

	float pitchDiff = Pitch - CamPitch;
	float tanPitch = (Pitch == 0.0) ? 0.0 : tan(pitchDiff);
	float yOffset = Scale.z * tanPitch;
	pos.y += yOffset;

	float sinRoll = sin(Roll);
	float cosRoll = cos(Roll);

	float posX = (cosRoll * pos.x) + (-sinRoll * pos.y);
	float posY = (sinRoll * pos.x) + (cosRoll * pos.y);

	posX *= Scale.x;
	posY *= Scale.y;

	gl_Position = vec4(posX, posY, 0.5, 1.0);
}
";
        public const string PIXEL =
            "#version 100\n" +
            @"
precision mediump float;" + "\n" + @"


varying vec2 UVout;

uniform sampler2D mainTexture;

void main()
{
	gl_FragColor = texture2D(mainTexture, UVout).rgba;
}
";
    }

    class EfisComponentYawShader : ShaderSource
    {
        public EfisComponentYawShader()
            : base("EfisYaw", PARAMS, VERTEX, PIXEL)
        {

        }

        public static string[] PARAMS = new string[] { "vertexPos", "UV" };

        /// <summary>
        /// The yaw and head-pitch offsets are added after the roll rotation, so they move the quad
        /// straight across or up the screen without being rotated; e.g. Yaw 0.1 with Scale.z 1 adds
        /// about 0.1003 to x before scaling.
        /// </summary>
        public const string VERTEX =
            "#version 100\n" +
            @"
attribute vec2 vertexPos;
attribute vec2 UV;

varying vec2 UVout;

// Values that stay constant for the whole mesh.
uniform float CamPitch;
uniform float HeadPitch;
uniform float Roll;
uniform float Pitch;
uniform float Yaw;
uniform vec3 Scale;

void main()
{
	UVout = UV;
	vec2 pos = vertexPos;

	float tanYaw = tan(Yaw);
	float xOffset = Scale.z * tanYaw;

	float pitchDiff = Pitch - CamPitch;
	float tanPitch = (Pitch == 0.0) ? 0.0 : tan(pitchDiff);

	float yOffset = Scale.z * tanPitch;
	pos.y += yOffset;

	float sinRoll = sin(Roll);
	float cosRoll = cos(Roll);

	float posX = (cosRoll * pos.x) + (-sinRoll * pos.y);
	float posY = (sinRoll * pos.x) + (cosRoll * pos.y);

	float headPitch = Scale.z * tan(HeadPitch);
	
	// Now Apply the Head Tracker offset (yaw, pitch only)
	posY += headPitch;
	posX += xOffset;

	posX *= Scale.x;
	posY *= Scale.y;

	gl_Position = vec4(posX, posY, 0.5, 1.0);
}
";
        public const string PIXEL =
            "#version 100\n" +
            @"
precision mediump float;" + "\n" + @"


varying vec2 UVout;

uniform sampler2D mainTexture;

void main()
{
	gl_FragColor = texture2D(mainTexture, UVout).rgba;
}
";
    }


    class EfisSpriteShader : ShaderSource
    {
        public EfisSpriteShader()
            : base("EfisSprite", PARAMS, VERTEX, PIXEL)
        {
            // Logs a critical error if the two constants disagree.
            if (int.Parse(MaxInstancesStr) != MaxInstances)
            {
                Log.Critical("SpriteShader.MaxInstances does not match: {0}, {1}", MaxInstancesStr, MaxInstances);
            }

        }

        public static string[] PARAMS = new string[] { "vertex" };
        /// <summary>
        /// Matches the 64-entry InstancesPos and InstancesScaleImg arrays in VERTEX; an instance
        /// index of 64 or more falls outside them.
        /// </summary>
        public const int MaxInstances = 64;
        public const string MaxInstancesStr = "64";

        /// <summary>
        /// vertex.x selects the corner (0–3) in VertexData and vertex.y selects the instance. The
        /// instance centre is projected by MVP, and the corner offset times instScale is then added
        /// in clip space, with y subtracted. UV comes from UVMap[img + corner], so img is the first
        /// of an image's four UV entries; e.g. img 8, corner 2 reads UVMap[10].
        /// </summary>
        public const string VERTEX =
            "#version 100\n" +
            @"
attribute vec2 vertex;

varying vec2 UV;

// Values that stay constant for the whole mesh.
uniform mat4 MVP;

uniform vec2 UVMap[80];
uniform vec2 VertexData[4]; // contains XY offsets
uniform vec3 InstancesPos[64]; // contains the XYZ position + W = Scale
uniform vec2 InstancesScaleImg[64]; // contains Scale (top 24 bits) and Img Index (lowest 8 bits)
// RRRR3D - TODO - optimize InstancesScaleImg to 2-bytes, instead of 8.

void main()
{
	//int vertexI = int(vertex);
	int vertexIndex = int(vertex.x); // vertexI & 0x3;
	int instanceIndex = int(vertex.y); // vertexI >> 2;

	vec2 vertexPos = VertexData[vertexIndex];
	vec3 instPos = InstancesPos[instanceIndex];
	vec2 instScaleAndImage = InstancesScaleImg[instanceIndex];

	float instScale = instScaleAndImage.x; // >> 8);
	int img = int(instScaleAndImage.y); // & 0xFF;

	//vec3 basePos = vec3(vertexPos.xy, 0); // vec3(vertexPos.x * cosYaw, vertexPos.y, vertexPos.x * sinYaw);
	//vec3 pos = (instScale * basePos) + instPos; // first scale it, then offset it

	// Output position of the vertex, in clip space : MVP * position
	gl_Position = MVP * vec4(instPos, 1.0);

	// Now make it a billboard!  Size it in Camera Space, it's always facing the camera
	gl_Position.x += (vertexPos.x * instScale);
	float yOffset2 = (vertexPos.y * instScale);

	gl_Position.y -= yOffset2;
	UV = UVMap[img + vertexIndex].xy;
}
";
        /// <summary>
        /// Outputs the texture sample unchanged, alpha included.
        /// </summary>
        public const string PIXEL =
            "#version 100\n" +
            @"
precision mediump float;" + "\n" + @"


varying vec2 UV;

uniform sampler2D mainTexture;

void main()
{
	gl_FragColor = texture2D(mainTexture, UV).rgba;
}
";
    }
}
