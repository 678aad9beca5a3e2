/*
 * Supplies GLSL ES 1.00 source for camera-facing textured quads, up to 64 per draw call. Each
 * instance position is projected with MVP, and then corner offsets are added in clip space.
 * Texture coordinates are picked from a shared UV table by image index.
 */
using System;
using OpenTK.Graphics.ES30;
using OpenTK;

namespace lorriRo.Vision3D.Shaders
{
	/// <summary>
	/// Used for 'Wide' Group of Line. Render in its own batch when drawing.
	/// </summary>
	class SpriteShader : ShaderSource
	{
		public const int MaxInstances = 64;       // Number of Instances we can draw at once
		public const string MaxInstancesStr = "64";

		/// <summary>
		/// The corner offset is added to gl_Position before the perspective divide, so it is
		/// divided by w like the projected centre. The quad therefore stays facing the camera and
		/// shrinks with distance. For example, offset 0.1 at w = 2 moves the point 0.05 in
		/// normalized device coordinates.
		/// </summary>
		public const string VERTEX = "#version 100\n" + @"
attribute vec2 vertex;

varying vec2 UV;

// Values that stay constant for the whole mesh.
uniform mat4 MVP;

uniform vec2 UVMap[80];
uniform vec2 VertexData[4]; // contains XY offsets
uniform vec3 InstancesPos[" + MaxInstancesStr + @"]; // contains the XYZ position + W = Scale
uniform vec2 InstancesScaleImg[" + MaxInstancesStr + @"]; // contains Scale (top 24 bits) and Img Index (lowest 8 bits)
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

		public const string PIXEL = "#version 100\n" + @"
precision mediump float;" + "\n" + @"


varying vec2 UV;

uniform sampler2D mainTexture;

void main()
{
	gl_FragColor = texture2D(mainTexture, UV).rgba;
}
";

		public static string[] PARAMS = { "vertex" };

		public SpriteShader() : base("Sprite", PARAMS, VERTEX, PIXEL)
		{
			// The string is what sizes the shader arrays; this check logs a critical message if it
			// drifts from the int constant.
			if (int.Parse(MaxInstancesStr) != MaxInstances)
				Log.Critical("SpriteShader.MaxInstances does not match: {0}, {1}", MaxInstancesStr, MaxInstances);
		}
	}
}
