/*
 * Builds GLSL ES 1.00 source for shaded height-coloured terrain that fades into the sky color with
 * distance. The vertex stage scales grid-space positions to world space and passes height, grid
 * coordinates, opacity and brightness. The fragment source is assembled at run time from
 * EfisSettings: five colour literals, and in grid mode two line-width values, are substituted into
 * one of two templates. The result is cached in a static field until that field is null again.
 */
using System;
using OpenTK.Graphics.ES30;

namespace lorriRo.Vision3D.Shaders
{
	/// <summary>
	/// Used for rendering Terrain and Markers onto it.   Since a Terrain may have many markers, but uses a single texture, we can combine it all into a single draw call.
	/// Render in its own batch when drawing.
	/// </summary>
	class TerrainShader : ShaderSource
	{
		/// <summary>
		/// YOffset is added only to the WorldPosY varying, so it shifts which colour band a vertex
		/// falls in without moving the geometry. EyeDirection_world is taken before edNorm.y is
		/// zeroed; that zeroed copy then measures distance along CamForward in the horizontal plane
		/// for the Fadeout ramp. Brightness is 0.2 + 0.8·cos², so cos 0.5 gives 0.4 and a facing
		/// surface at most 1.0, times BrightnessFactor.
		/// </summary>
		public const string VERTEX = "#version 100\n" + @"
attribute vec3 vertexPos;
attribute vec3 vertexNormal; // Normal-XYZ of Vertex in world space

varying float WorldPosY; // World Position of this vertex, used for color coding
varying vec2 Coord;
varying float lineTransparency;
varying float opacity;
varying float brightness;

// Values that stay constant for the whole mesh.
uniform vec3 CamPosWorld;
uniform vec3 CamForward;
uniform mat4 MVP;
uniform vec3 Scaling;
uniform vec3 OriginXZ;
uniform vec2 Fadeout;
uniform float YOffset;
uniform float BrightnessFactor;

void main()
{
	float xw = OriginXZ.x + (vertexPos.x * Scaling.x);
	float zw = OriginXZ.z - (vertexPos.z * Scaling.z);
	WorldPosY = vertexPos.y * Scaling.y;
	vec3 vertexPosition = vec3(xw, WorldPosY, zw);

	WorldPosY += YOffset;

	// Output position of the vertex, in clip space : MVP * position
	gl_Position = MVP * vec4(vertexPosition, 1);
	vec3 Normal_world = vertexNormal; //normalize(vec3(nX, nY, nZ));

	Coord = 0.5 * vec2(vertexPos.xz); 

	// Find Direction from camera to this vertex.
	vec3 ed = vertexPosition - CamPosWorld;
	vec3 edNorm = normalize(ed);
	float eyeDist = length(ed);
	lineTransparency = 1.0 + (20.0 * smoothstep(40000.0, 1200000.0, eyeDist));

	edNorm.y = (-edNorm.y) + 0.8; // Invert Y, then bias it upwards to ground facing up is always brighter
	vec3 EyeDirection_world = normalize(edNorm);

	edNorm.y = 0.0;
	edNorm = normalize(edNorm);
	float dotNorm = dot(edNorm, CamForward);
	float fadeDist = eyeDist * dotNorm;
	opacity = 1.0 - smoothstep(Fadeout.x, Fadeout.y, fadeDist);

	float cosCam = dot(Normal_world, EyeDirection_world);
	float cosFactor = 0.8 * cosCam * cosCam;
	brightness = BrightnessFactor * clamp((0.2 + cosFactor), 0.2, 1.1); // Ambient + Diffuse
}
";


		/// <summary>
		/// Shared prefix of the fragment source; it ends mid-statement at "baseColor =", so it must
		/// be followed by one of the _PIXEL2 templates. It enables the derivatives extension
		/// because the templates call fwidth.
		/// </summary>
		public const string _PIXEL1 = "#version 100\n" + @"
#ifdef GL_OES_standard_derivatives
	# extension GL_OES_standard_derivatives : enable
#endif
precision mediump float;" + "\n" + @"

uniform vec3 CamDirection_world;
uniform float SuperSafeThreshold;
uniform float SafeThreshold;
uniform float DangerThreshold;
uniform float SuperDangerThreshold;
uniform vec3 SkyColor;

varying float WorldPosY;
varying vec2 Coord;
varying float lineTransparency;
varying float opacity;
varying float brightness;

void main()
{
	bool isGreen = (WorldPosY < SafeThreshold);
	vec3 baseColor = ";

		/// <summary>
		/// A null value means the string must be rebuilt from settings on the next read of PIXEL.
		/// </summary>
		private static string s_PIXEL;
		private static string s_PIXEL_NoGrid;

		/// <summary>
		/// Bands, by height: below SuperSafe {0}, below Safe {1}, below Danger {2}, above
		/// SuperDanger {4}, else {3}. Coord is half of grid position, so lines fall every 2 grid
		/// units. Near a line, lineFactor runs from 0.6 at its centre to 0.96 at 1.2 pixel-widths
		/// away, darkening the lines.
		/// </summary>
		public const string _PIXEL2 = @"
		((isGreen) ? ((WorldPosY < SuperSafeThreshold) ? vec3({0}) : vec3({1})) : 
		((WorldPosY < DangerThreshold) ? vec3({2}) : 
			((WorldPosY > SuperDangerThreshold) ? vec3({4}) : vec3({3})))); 

	vec2 grid = abs(fract(Coord - 0.5) - 0.5) / fwidth(Coord);
	float line = min(grid.x, grid.y);
	float lineFactor = (line < 1.2) ? (0.2 * (3.0 + (1.5 * line))) : 1.0;
	lineFactor = clamp(lineFactor, 0.0, 1.1);

	vec3 finalColor = baseColor * brightness * lineFactor;
	float invOpacity = 1.0 - opacity;

	finalColor = (finalColor * opacity) + (SkyColor * invOpacity); // Fade into Sky at Far distance
	gl_FragColor = vec4 (finalColor.xyz, 1.0);
}
";

		/// <summary>
		/// Reads PIXEL before constructing so the fragment source is built or logged as failed
		/// first. The constructor is private, so callers outside the class obtain instances here.
		/// </summary>
		public static TerrainShader Create()
		{
			// Primes the method to build the PIXEL variable.
			var test = TerrainShader.PIXEL;

			return new TerrainShader();
		}

		/// <summary>
		/// Grid-mode template: {5} sets the base line width, and {6} widens lines as height moves
		/// from Safe to Danger. Here lineFactor is inverted. Between lines it becomes 0, so only
		/// the lines are lit: 0.49 at their centre, falling to about 0.18.
		/// </summary>
		public const string _PIXEL2_Inverted = @"
		((isGreen) ? ((WorldPosY < SuperSafeThreshold) ? vec3({0}) : vec3({1})) : 
		((WorldPosY < DangerThreshold) ? vec3({2}) : 
			((WorldPosY > SuperDangerThreshold) ? vec3({4}) : vec3({3})))); 

	float baseLineWidth = {5};
	float lineWidth = (WorldPosY < SafeThreshold) ? baseLineWidth : (baseLineWidth + ({6} * smoothstep(SafeThreshold, DangerThreshold, WorldPosY)));

	vec2 grid = abs(fract(Coord - 0.5) - 0.5) / (lineWidth * fwidth(Coord));
	float line = min(grid.x, grid.y);
	float lineFactor = (line < 1.2) ? (0.17 * (3.0 + (1.5 * line))) : 1.0;
	lineFactor = 1.0 - lineFactor;
	lineFactor = clamp(lineFactor, 0.0, 1.1);

	vec3 finalColor = baseColor * brightness * lineFactor;
	float invOpacity = 1.0 - opacity;

	finalColor = (finalColor * opacity) + (SkyColor * invOpacity); // Fade into Sky at Far distance
	gl_FragColor = vec4 (finalColor.xyz, 1.0);
}
";

		/// <summary>
		/// GridMode chooses the inverted template, which is the only one that takes {5} and {6}.
		/// Replace substitutes the literal brace tokens in order, so each settings string is
		/// inserted into GLSL as is.
		/// </summary>
		public static string PIXEL
		{
			get
			{
				// This means it was changed, and needs a refresh
				if (s_PIXEL == null)
				{
					var s = EfisSettings.Instance;
					var colors = s.TerrainColors;
					try
					{
						string _pixel2;
						if (s.GridMode)
						{
							_pixel2 = _PIXEL2_Inverted;
							for (int i = 0; i < 5; i++)
								_pixel2 = _pixel2.Replace("{" + i + "}", colors[i]);

							_pixel2 = _pixel2.Replace("{5}", s.GridLineWidth);
							_pixel2 = _pixel2.Replace("{6}", s.GridWidthVariance);
						}
						else
						{
							_pixel2 = _PIXEL2;
							for (int i = 0; i < 5; i++)
								_pixel2 = _pixel2.Replace("{" + i + "}", colors[i]);
						}

						s_PIXEL = _PIXEL1 + _pixel2;
					}
					catch (Exception e)
					{
						// Any exception while building is logged and an empty string is cached, so
						// later reads return it without retrying until the field is reset to null.
						Log.Error("TerrainShader.PIXEL() - format failed: {0}, {1}, {2}, {3}, {4} : {5}", colors[0], colors[1], colors[2], colors[3], colors[4], e);
						s_PIXEL = "";
					}

				}

				return s_PIXEL;
			}
		}
		/// <summary>
		/// Builds from the same templates and settings as PIXEL, but keeps its result in a separate
		/// cache field.
		/// </summary>
		public static string PIXEL_NoGrid
		{
			get
			{
				// This means it was changed, and needs a refresh
				if (s_PIXEL_NoGrid == null)
				{
					var s = EfisSettings.Instance;
					var colors = s.TerrainColors;
					try
					{
						string _pixel2;
						if (s.GridMode)
						{
							_pixel2 = _PIXEL2_Inverted;
							for (int i = 0; i < 5; i++)
								_pixel2 = _pixel2.Replace("{" + i + "}", colors[i]);

							_pixel2 = _pixel2.Replace("{5}", s.GridLineWidth);
							_pixel2 = _pixel2.Replace("{6}", s.GridWidthVariance);
						}
						else
						{
							_pixel2 = _PIXEL2;
							for (int i = 0; i < 5; i++)
								_pixel2 = _pixel2.Replace("{" + i + "}", colors[i]);
						}

						s_PIXEL_NoGrid = _PIXEL1 + _pixel2;
					}
					catch (Exception e)
					{
						Log.Error("TerrainShader.PIXEL() - format failed: {0}, {1}, {2}, {3}, {4} : {5}", colors[0], colors[1], colors[2], colors[3], colors[4], e);
						s_PIXEL_NoGrid = "";
					}

				}

				return s_PIXEL_NoGrid;
			}
		}

		/// <summary>
		/// Names the two vertex attributes declared in VERTEX, in declaration order.
		/// </summary>
		public static string[] PARAMS = { "vertexPos", "vertexNormal" };

		private TerrainShader() : base("Terrain", PARAMS, VERTEX, PIXEL) { }

	}
}
