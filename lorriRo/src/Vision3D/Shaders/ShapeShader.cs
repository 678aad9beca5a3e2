/*
 * Supplies GLSL ES 1.00 source for small textured 3D meshes, batched up to 64 per draw call. Each
 * vertex carries a vertex index and an instance index, which look up a shared local shape and a
 * per-instance position plus yaw. The vertex stage rotates, grows the shape with camera distance,
 * then projects it with MVP; the fragment stage scales texture color.
 */
using System;
using OpenTK.Graphics.ES30;
using OpenTK;

namespace lorriRo.Vision3D.Shaders
{
	/// <summary>
	/// Used for 3D Bugs and Shapes.   Render in its own batch when drawing.
	/// </summary>
	class ShapeShader : ShaderSource
	{
		public const int MaxInstances = 64;				// Number of Instances we can draw at once
		public const string MaxInstancesStr = "64";

		/// <summary>
		/// Sizes both VertexPositions and VertexUVs in the shader, so a shape can use at most 16
		/// indexed vertices.
		/// </summary>
		public const int MaxVertexEntries = 16;
		public const string MaxVertexEntriesStr = "16";

		/// <summary>
		/// Yaw is the negated InstanceData.w: w = pi/2 maps local (1,0,0) to (0,0,1). Scale is
		/// clamp-like: with Scaling (0.01,4), distance 200 gives 2, distance 50 gives 1 (never
		/// below 1), and distance 1000 stops at 4.
		/// </summary>
		public const string VERTEX = "#version 100\n" + @"
attribute vec2 vertex; // x=Vertex Index,  y=Normal Index,   z=InstanceIdx

varying vec2 uvOut;

// Values that stay constant for the whole mesh.
uniform mat4 MVP;
uniform vec3 CamPosWorld;
uniform vec2 Scaling;
uniform vec4 InstanceData[" + MaxInstancesStr + @"]; // Transform for each Model

uniform vec3 VertexPositions[" + MaxVertexEntriesStr + @"]; // Local position of each Vertex in shape .   Expecting 8 (nose duplicated twice, for UV Map)
uniform vec2 VertexUVs[" + MaxVertexEntriesStr + @"]; // UV map for each vertex.   Expecting 8

void main()
{
	int vertexIndex = int(vertex.x);
	int instanceIndex = int(vertex.y);

	vec4 instData = InstanceData[instanceIndex];
	vec3 vertexPos = VertexPositions[vertexIndex];
	uvOut = VertexUVs[vertexIndex];
	vec3 instPos = instData.xyz;

	// Rotate the Vertex in local space
	float yaw = -instData.w;
	float sinYaw = sin(yaw);
	float cosYaw = cos(yaw);
	float posX = (cosYaw * vertexPos.x) + (sinYaw * vertexPos.z);
	float posZ = (-sinYaw * vertexPos.x) + (cosYaw * vertexPos.z);
	vec3 pos = vec3(posX, vertexPos.y, posZ);

	// Now we need to scale up the size as you move further away
	vec3 camOffset = instPos - CamPosWorld;
	float camDist = length(camOffset);
	float scale = max(1.0, min((camDist * Scaling.x), Scaling.y));
	pos = scale * pos;

	// Now shift 'pos' to World Location
	pos = pos + instPos;

	//vec3 eyeOffset = pos - CamPosWorld;
	//float eyeDist = length(eyeOffset);
	//vec3 eyeDir = normalize(eyeOffset);

	// Output position of the vertex, in clip space : instanceMatrix * position
	gl_Position = MVP * vec4(pos, 1.0);
}
";

		/// <summary>
		/// Multiplies texture RGB by ColorScaling and forces alpha to 1, so texture transparency is
		/// ignored.
		/// </summary>
		public const string PIXEL = "#version 100\n" + @"
precision mediump float;" + "\n" + @"
varying vec2 uvOut;

uniform float ColorScaling;
uniform sampler2D mainTexture;

void main()
{
	gl_FragColor = vec4(ColorScaling * texture2D(mainTexture, uvOut).rgb, 1.0);
}
";

		public static string[] PARAMS = { "vertex" };

		public ShapeShader() : base("Shape", PARAMS, VERTEX, PIXEL) {}
	}
}
