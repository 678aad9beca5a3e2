/*
 * Supplies GLSL ES 1.00 vertex and fragment sources for camera-facing text labels, and hands them
 * with the single attribute name to the ShaderSource base under the name "TextLabel". Each vertex
 * carries only a corner index and an instance index. The vertex shader uses these to fetch corner
 * offsets from VertexData, and the label's position, scale and packed texture rectangle from
 * per-instance uniform arrays, so up to 100 labels can share one draw.
 */
namespace lorriRo.Vision3D.Shaders
{
    class TextLabelShader : ShaderSource
    {
        /// <summary>
        /// InstanceUV packs both the start cell and the cell size as row*64+column, so a start of
        /// 130 decodes to row 2, column 2, and the final UV is scaled by 1/64 (0.015625). Label
        /// size grows with camera distance: camDist*0.0005 is clamped to 1..100, so at 4000 units
        /// scaleBoost is 2. Corners with index above 5 keep their raw world offset; the rest are
        /// lifted by 70*scaleBoost and shifted in clip space.
        /// </summary>
        public const string VERTEX = @"#version 100

attribute vec2 vertex;

varying vec2 UV;

// Values that stay constant for the whole mesh.
uniform vec3 CamPosWorld;
uniform mat4 MVP;
uniform vec2 Interval;

uniform vec4 VertexData[8]; // contains XY + UV offsets
uniform vec4 InstanceSpatial[100]; // contains the XYZ position + W = Scale
uniform vec2 InstanceUV[100]; // contains 16-pixel based UV coords for top-left and bottom-right corners

void main()
{
	//int vertexI = int(vertex);
	int vertexIndex = int(vertex.x); // vertexI & 0x7;
	int instanceIndex = int(vertex.y); // vertexI >> 3;

	vec4 vertData = VertexData[vertexIndex];
	vec4 instData = InstanceSpatial[instanceIndex];
	vec2 uvData = InstanceUV[instanceIndex];

	int uvStart = int(uvData.x);
	float vStart = float(uvStart / 64);
	float uStart = float(uvStart) - (64.0 * vStart); // Gets modulus 64

	int uvDim = int(uvData.y);
	int vDim = uvDim / 64;
	float uDimF = float(uvDim - (64 * vDim)); // Gets modulus 64
	float vDimF = float(vDim);

	float uOfs = uDimF * vertData.z; // float((instScaleAndImage >> 15) & 0x1F);
	float vOfs = float(vDim) * vertData.w; // float((instScaleAndImage >> 5) & 0x1F);

	//float vStart = float(instanceIndex / int(Interval.y));
	//float uIndex = vertex.y - (Interval.y * vStart); // finds modulus {Interval.y} more cheaply
	//float uStart = Interval.x * uIndex; // mod(float(instanceIndex), Interval.y);

	vec2 vertexPos = vertData.xy;

	float xScale = (vertexIndex > 3) ? 1.0 : uDimF;
	vertexPos.x *= xScale;
	vertexPos.y *= vDimF;

	vec3 instPos = instData.xyz;
	float instScale = instData.w; // float(instScaleAndImage >> 20);

	vec3 camOffset = instPos - CamPosWorld;
	float camDist = length(camOffset);
	float scaleBoost = max(1.0, min((camDist * 0.0005), 100.0));
	float scale = instScale * scaleBoost; 

	vec3 pos = instPos;

	// Merge this result into a single vec2, to avoid having to have two conditionals for (UVIndex == 4)
	float yOffset = (vertexIndex > 5) ? vertexPos.y : (70.0 * scaleBoost);
	pos.y += yOffset;

	// Output position of the vertex, in clip space : MVP * position
	gl_Position = MVP * vec4(pos, 1.0);

	// Now make it a billboard!  Size it in Camera Space, it's always facing the camera
	gl_Position.x += (vertexPos.x * scale);

	float yOffset2 = (vertexIndex > 5) ? 0.0 : (vertexPos.y * scale);
	gl_Position.y -= yOffset2;

	UV = 0.015625 * vec2(uStart + uOfs, vStart + vOfs); // + uvOffset);
}
";

        /// <summary>
        /// Writes the texture's RGB with alpha forced to 1, so any transparency in the texture is
        /// dropped.
        /// </summary>
        public const string PIXEL = @"#version 100

precision mediump float;

uniform sampler2D mainTexture;

varying vec2 UV;

void main()
{
	gl_FragColor = vec4(texture2D(mainTexture, UV).rgb, 1.0);
}
";

        public static string[] PARAMS = new string[] { "vertex" };


        public TextLabelShader() : base("TextLabel", PARAMS, VERTEX, PIXEL)
        {
        }
    }
}
