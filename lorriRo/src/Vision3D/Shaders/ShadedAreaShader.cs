/*
 * Supplies GLSL ES 1.00 source for drawing up to 64 textured quads in one call. Quads are placed
 * directly in clip space with no camera matrix, and the source is handed to ShaderSource with one
 * vertex attribute name.
 */
using System;
using OpenTK.Graphics.ES30;

namespace lorriRo.Vision3D.Shaders
{
	/// <summary>
	/// Used for the 5-segment Ribbon display.   Render in its own batch when drawing.
	/// </summary>
	class ShadedAreaShader : ShaderSource
	{
		/// <summary>
		/// Must equal MaxInstancesStr, which is spliced into the instance array sizes in VERTEX;
		/// the constructor logs a critical message when the two differ.
		/// </summary>
		public const int MaxInstances = 64;
		public const string MaxInstancesStr = "64";

		/// <summary>
		/// vertex.x selects a corner from VertexData and vertex.y an instance. For example, instPos
		/// (0.2,0.3), corner (1,1), instScale 0.1 and Scale (0.5,1) give x 0.25 and y 0.2, so a
		/// positive corner Y moves the vertex down; UVs are read from UVMap[img + corner].
		/// </summary>
		public const string VERTEX = "#version 100\n" + @"
attribute vec2 vertex;

varying vec2 UV;

// Values that stay constant for the whole mesh.
uniform vec2 Scale;
uniform vec2 UVMap[80];
uniform vec2 VertexData[4]; // contains XY offsets
uniform vec2 InstancesPos[" + MaxInstancesStr + @"]; // contains the XYZ position + W = Scale
uniform vec2 InstancesScaleImg[" + MaxInstancesStr + @"]; // contains Scale (top 24 bits) and Img Index (lowest 8 bits)

void main()
{
	int vertexIndex = int(vertex.x);
	int instanceIndex = int(vertex.y);

	vec2 vertexPos = VertexData[vertexIndex];
	vec2 instPos = InstancesPos[instanceIndex];
	vec2 instScaleAndImage = InstancesScaleImg[instanceIndex];

	float instScale = instScaleAndImage.x;
	int img = int(instScaleAndImage.y);

	instPos.x += (vertexPos.x * instScale * Scale.x);
	float yOffset2 = (vertexPos.y * instScale * Scale.y);
	instPos.y -= yOffset2;
	gl_Position = vec4(instPos, 0.5, 1.0);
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

		public ShadedAreaShader() : base("ShadedArea", PARAMS, VERTEX, PIXEL)
		{
			if (int.Parse(MaxInstancesStr) != MaxInstances)
				Log.Critical("SpriteShader.MaxInstances does not match: {0}, {1}", MaxInstancesStr, MaxInstances);
		}
	}
}
