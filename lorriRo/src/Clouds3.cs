/*
 * Stores, downloads, decodes and draws gridded cloud forecasts. Database installs zipped region
 * files listed in an index, and for a coordinate it finds the Region whose area contains it. Each
 * Region reads one hour slice at a time into a shared buffer of 19-byte Cloud records. Layer
 * samples that grid for the current view under Database.DataLock. Region.GenImg turns the loaded
 * slice into one byte per cell for the current mode, and Renderable uploads that into a Skia
 * runtime shader that blends neighbouring cells and colours them from a palette. Layer's
 * constructor must set Database.DataFolder before Database.Instance can exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using SkiaSharp;

using lorriRo.Data;
using lorriRo.Forms;
using static lorriRo.Clouds.CloudLayerEntry;

namespace lorriRo
{
	public unsafe partial class Clouds
	{
		/// <summary>
		/// Must equal the number of _layerN fields in Cloud, the rows of CloudLayerMbars and the
		/// entries of both getter arrays. SerializedByteSize and the pointer-based layer accessors
		/// depend on it.
		/// </summary>
		public const int LayerCount = 16;
		public const int MaxLayerIndex = LayerCount - 1;

		public const bool DEBUGMODE = true;
		public const bool DEBUG_LAYERS = true;

		public const byte CoverageZeroThreshold = 30;
		/// <summary>
		/// Count of hour slots 0..48. Region.MetaDataList is allocated with the same number written
		/// as a literal, so the two must change together.
		/// </summary>
		public const int MaxHourSlices = 49;

		private static float s_RenderAlpha = 0.7f;
		private static float[] s_RotateData = { 0f, 1f };

		/// <summary>
		/// SkSL used for the coverage, visibility and flight-rule modes. It adds cUOffset/cVOffset
		/// to the fragment position to get a texel coordinate. It samples the blue channel (.z) of
		/// the texel under it and of the next texels in x, in y and diagonally, then blends them
		/// with weights from findLerp, which bends the fraction f to pow(f, 4 - 3.75f). For example
		/// f = 0.5 gives about 0.23, so a cell's value holds until close to the next centre. A zero
		/// corner scales alpha by (1 - weight)^3. A combined alpha under 0.01 is discarded, and the
		/// rest is raised to the power 0.125 before the palette lookup at 0.5 + 255 × value.
		/// </summary>
		private static string SkiaShaderSource =
			"\r\n" +
			"\tin fragmentProcessor val_map;\r\n" +
			"\tin fragmentProcessor palette_map;\r\n" +
			"\r\n" +
			"\tuniform float cUOffset;\r\n" +
			"\tuniform float cVOffset;\r\n" +
			"\tuniform float cDarken; // Used to uniformly darked the entire result (for Night Time, etc).\r\n" +
			"    uniform float cAlpha; // Overall Transparency for Relief and Alert Highlights (can be throbbed)\r\n" +
			"\tuniform float3 cTint;\r\n" +
			"\r\n" +
			"\t// Values to interpret the Elevations\r\n" +
			"\tuniform float cMinVis;\r\n" +
			"\r\n" +
			"float smoothstep(float a, float b, float x) {\r\n" +
			"        float t = clamp((x - a) / (b - a), 0.0, 1.0);\r\n" +
			"        return t * t * (3.0 - 2.0 * t);\r\n" +
			"    }\r\n" +
			"float smoothstepFAST(float min, float max, float val) {\r\n" +
			"\treturn (val <= min) ? 0.0 : (val >= max) ? 1.0 : ((val - min) / (max - min));\r\n" +
			"}\r\n" +
			"\r\n" +
			"float sampleVal(float2 fc)\r\n" +
			"{\r\n" +
			"\treturn sample(val_map, fc).z;\r\n" +
			"}\r\n" +
			"float gza(float val, float lerp) // Get Zero Alpha\r\n" +
			"{\r\n" +
			"\treturn (val <= 0) ? pow((1.0 - lerp), 3.0) : 1.0;\r\n" +
			"}\r\n" +
			"float findLerp(float v1, float v0)\r\n" +
			"{\r\n" +
			"\tfloat lerp = v1 - v0;\r\n" +
			"\t//return pow(lerp, 2.0 - (1.5 * lerp));\r\n" +
			"\t//return pow(lerp, 1.5 - (0.83333 * lerp));\r\n" +
			"\t//return pow(lerp, 3.0 - (2.6667 * lerp));\r\n" +
			"\treturn pow(lerp, 4.0 - (3.75 * lerp));\r\n" +
			"\t//return pow(lerp, 10.0 - (9.90 * lerp));\r\n" +
			"}\r\n" +
			"\r\n" +
			"float4 main(float2 cf) \r\n" +
			"{\r\n" +
			"\tfloat2 fc = float2(cUOffset + cf.x, cVOffset + cf.y);\r\n" +
			"\tfloat fcx0 = floor(fc.x);\r\n" +
			"\tfloat fcy0 = floor(fc.y);\r\n" +
			"\r\n" +
			"\t// These are 'lerps'.\r\n" +
			"\tfloat lpX = findLerp(fc.x, fcx0);\r\n" +
			"\tfloat lpY = findLerp(fc.y, fcy0);\r\n" +
			"\r\n" +
			"\tfloat iLpX = 1.0 - lpX;\r\n" +
			"\tfloat iLpY = 1.0 - lpY;\r\n" +
			"\r\n" +
			"\tconst float UVIncr = 1.0;\r\n" +
			"\r\n" +
			"\tfc = float2(fcx0 + 0.5, fcy0 + 0.5);\r\n" +
			"\tfloat v00 = sampleVal(fc);\r\n" +
			"\tfc.x += UVIncr;\r\n" +
			"\tfloat v10 = sampleVal(fc);\r\n" +
			"\tfc.y += UVIncr;\r\n" +
			"\tfloat v11 = sampleVal(fc);\r\n" +
			"\tfc.x -= UVIncr;\r\n" +
			"\tfloat v01 = sampleVal(fc);\r\n" +
			"\r\n" +
			"\tfloat lerp00 = iLpX * iLpY;\r\n" +
			"\tfloat lerp10 = lpX * iLpY;\r\n" +
			"\tfloat lerp01 = iLpX * lpY;\r\n" +
			"\tfloat lerp11 = lpX * lpY;\r\n" +
			"\r\n" +
			"\tfloat val = (v00 * lerp00) + (v10 * lerp10) + (v01 * lerp01) + (v11 * lerp11);\r\n" +
			"\tfloat alpha = gza(v00, lerp00) * gza(v10, lerp10) * gza(v01, lerp01) * gza(v11, lerp11);\r\n" +
			"\r\n" +
			"\tif (alpha < 0.01)\r\n" +
			"\t\tdiscard;\r\n" +
			"\r\n" +
			"\talpha = pow(alpha, 0.125);\r\n" +
			"\r\n" +
			"\r\n" +
			"\t// Read the Palette Color associated with this Value\r\n" +
			"\tconst float PaletteMax = 255.0;\r\n" +
			"\tconst float PaletteOffset = 0.5;\r\n" +
			"\r\n" +
			"\tfloat palettePixel = PaletteMax * val;\r\n" +
			"\tfloat paletteU = PaletteOffset + (palettePixel);\r\n" +
			"\tvec2 paletteUV = vec2(paletteU, 0.0);\r\n" +
			"\tfloat4 color = sample(palette_map, paletteUV).rgba;\r\n" +
			"\r\n" +
			"\t// Now Darken and adjust Transparency\r\n" +
			"\talpha *= cAlpha;\r\n" +
			"\tcolor.a = alpha * smoothstepFAST(cMinVis, 1.0 + cMinVis, palettePixel);\r\n" +
			"\tfloat darken = cDarken * alpha;\r\n" +
			"\tcolor.rgb *= darken; // Darken the entire result\r\n" +
			"\r\n" +
			"\tcolor.rgb *= cTint;\r\n" +
			"\r\n" +
			"\treturn color;\r\n" +
			"}\r\n";

		/// <summary>
		/// Variant used by the altitude modes. It samples green and blue together (.yz). GenImg
		/// writes green as 255 where a cell has a value and 0 elsewhere, so after the same
		/// four-texel blend (with the milder curve pow(f, 2 - 1.5f)) the green result is the share
		/// of covered neighbours. Fragments with less than 0.7 of that share are discarded. The
		/// share is square-rooted into alpha, and darkening uses alpha squared.
		/// </summary>
		private static string SkiaShaderAltSource =
			"\r\n" +
			"\tin fragmentProcessor val_map;\r\n" +
			"\tin fragmentProcessor palette_map;\r\n" +
			"\r\n" +
			"\tuniform float cUOffset;\r\n" +
			"\tuniform float cVOffset;\r\n" +
			"\tuniform float cDarken; // Used to uniformly darked the entire result (for Night Time, etc).\r\n" +
			"    uniform float cAlpha; // Overall Transparency for Relief and Alert Highlights (can be throbbed)\r\n" +
			"\tuniform float3 cTint; // NOT USED -- just to be consistent with Coverage Shader\r\n" +
			"\r\n" +
			"\t// Values to interpret the Elevations\r\n" +
			"\tuniform float cMinVis;\r\n" +
			"\r\n" +
			"float2 sampleVal(float2 fc)\r\n" +
			"{\r\n" +
			"\treturn sample(val_map, fc).yz;\r\n" +
			"}\r\n" +
			"float findLerp(float v1, float v0)\r\n" +
			"{\r\n" +
			"\tfloat lerp = v1 - v0;\r\n" +
			"\treturn pow(lerp, 2.0 - (1.5 * lerp));\r\n" +
			"}\r\n" +
			"\r\n" +
			"float4 main(float2 cf) \r\n" +
			"{\r\n" +
			"\tfloat2 fc = float2(cUOffset + cf.x, cVOffset + cf.y);\r\n" +
			"\tfloat fcx0 = floor(fc.x);\r\n" +
			"\tfloat fcy0 = floor(fc.y);\r\n" +
			"\r\n" +
			"\t// These are 'lerps'.\r\n" +
			"\tfloat lpX = findLerp(fc.x, fcx0);\r\n" +
			"\tfloat lpY = findLerp(fc.y, fcy0);\r\n" +
			"\t//float lpX = fc.x - fcx0;\r\n" +
			"\t//float lpY = fc.y - fcy0;\r\n" +
			"\tfloat iLpX = 1.0 - lpX;\r\n" +
			"\tfloat iLpY = 1.0 - lpY;\r\n" +
			"\r\n" +
			"\tconst float UVIncr = 1.0;\r\n" +
			"\r\n" +
			"\tfc = float2(fcx0 + 0.5, fcy0 + 0.5);\r\n" +
			"\tfloat2 v00 = sampleVal(fc);\r\n" +
			"\tfc.x += UVIncr;\r\n" +
			"\tfloat2 v10 = sampleVal(fc);\r\n" +
			"\tfc.y += UVIncr;\r\n" +
			"\tfloat2 v11 = sampleVal(fc);\r\n" +
			"\tfc.x -= UVIncr;\r\n" +
			"\tfloat2 v01 = sampleVal(fc);\r\n" +
			"\r\n" +
			"\tfloat lerp00 = iLpX * iLpY;\r\n" +
			"\tfloat lerp10 = lpX * iLpY;\r\n" +
			"\tfloat lerp01 = iLpX * lpY;\r\n" +
			"\tfloat lerp11 = lpX * lpY;\r\n" +
			"\r\n" +
			"\tfloat2 result = (v00 * lerp00) + (v10 * lerp10) + (v01 * lerp01) + (v11 * lerp11);\r\n" +
			"\tfloat val = result.y;\r\n" +
			"\tfloat alpha = result.x;\r\n" +
			"\r\n" +
			"\tif (alpha < 0.7)\r\n" +
			"\t\tdiscard;\r\n" +
			"\r\n" +
			"\talpha = pow(alpha, 0.5);\r\n" +
			"\r\n" +
			"\t// Read the Palette Color associated with this Value\r\n" +
			"\tconst float PaletteMax = 255.0;\r\n" +
			"\tconst float PaletteOffset = 0.5;\r\n" +
			"\r\n" +
			"\tfloat palettePixel = PaletteMax * val;\r\n" +
			"\tfloat paletteU = PaletteOffset + (palettePixel);\r\n" +
			"\tvec2 paletteUV = vec2(paletteU, 0.0);\r\n" +
			"\tfloat4 color = sample(palette_map, paletteUV).rgba;\r\n" +
			"\r\n" +
			"\t// Now Darken and adjust Transparency\r\n" +
			"\talpha *= cAlpha;\r\n" +
			"\tcolor.a = alpha;\r\n" +
			"\tfloat darken = cDarken * alpha * alpha;\r\n" +
			"\tcolor.rgb *= darken; // Darken the entire result\r\n" +
			"\r\n" +
			"\treturn color;\r\n" +
			"}\r\n";

		/// <summary>
		/// Rows run top down: index 0 is the highest layer and index 15 the lowest, which the
		/// highest/lowest layer searches and the high, mid and low coverage bands rely on. The
		/// static constructor reads the feet column and the thickness column, which is positive
		/// only in row 0.
		/// </summary>
		public static readonly (int, int, int)[] CloudLayerMbars =
		{   //MbarBase, Feet MSL, LayerThickness IF LAYER0 (-1 otherwise)
			(100, 27000, 60000),
			(400, 24000, 27000),
			(450, 21000, -1),
			(500, 18000, -1),

			(550, 16000, -1),
			(600, 14000, -1),
			(650, 12000, -1),
			(700, 10000, -1),

			(750, 8000, -1),
			(800, 6500, -1),
			(850, 5000, -1),
			(900, 3500, -1),

			(925, 2500, -1),
			(950, 1750, -1),
			(975, 1000, -1),
			(1000, 500, -1),
		};

		/// <summary>
		/// Item1 is the layer's lowered, clamped and 250-rounded base in feet. Item2, despite its
		/// name, is the span from this base to the next higher layer's lowered base, plus 250 ft.
		/// CloudLayerEntryFull and FindCloudLayerIndexForAlt add a layer's deviation to Item1.
		/// </summary>
		public static readonly (int minFtFromMSL250, int maxFtFromMSL)[] CloudLayer_Alts;
		/// <summary>
		/// The same base as Item1 of CloudLayer_Alts, in 250 ft units. The layer searches add the
		/// decoded deviation to it to get a cloud altitude in 250 ft units.
		/// </summary>
		public static readonly int[] CloudLayer_MinAlt250;
		/// <summary>
		/// Builds each layer's lowest altitude (in 250 ft units) and its thickness from
		/// CloudLayerMbars, walking from the top layer down.
		/// </summary>
		static Clouds()
		{
			CloudLayer_Alts = new (int, int)[CloudLayerMbars.Length];
			CloudLayer_MinAlt250 = new int[CloudLayerMbars.Length];
			// Holds the thickness for row 0 and afterwards the previous row's lowered base. Row
			// 0's positive thickness column overwrites the starting 0 before it is used.
			int layerThickness = 0;
			for (int i = 0; i < CloudLayerMbars.Length; i++)
			{
				var (_, layerBaseFt, curLayer0Thickness) = CloudLayerMbars[i];
				// Each base is lowered 4000 ft so adjacent layers overlap. For example, layer 15
				// (500 ft) becomes -3500 and is then clamped to 0.
				layerBaseFt -= 4000; //THICKEN TO ENSURE NO GAP
				if (curLayer0Thickness > 0)
				{
					layerThickness = curLayer0Thickness;
				}
				// Thickness is the previous (higher) layer's lowered base minus this one's, plus
				// 250. For layer 2: 250 + 20000 - 17000 = 3250 ft.
				int maxFtFromMsl = 250 + layerThickness - layerBaseFt;

				// Carries this layer's unclamped lowered base into the next iteration as the upper
				// bound of the layer below.
				layerThickness = layerBaseFt;
				if (layerBaseFt < 0) layerBaseFt = 0; // ensure all layer 0 vals have same value

				// Rounds to the nearest 250 ft step. The cap of 223 keeps base plus a 5-bit
				// deviation (223 + 31 = 254) within a byte.
				int minFtFromMsl250 = (layerBaseFt + 125) / 250;
				if (minFtFromMsl250 > 223) minFtFromMsl250 = 223;
				layerBaseFt = minFtFromMsl250 * 250;

				// Worked values: layer 0 lowers 27000 to 23000, giving MinAlt250 92 and Alts
				// (23000, 250 + 60000 - 23000 = 37250). Layer 11 lowers 3500 to -500, which gives
				// 250 + 1000 + 500 = 1750 as its span and a base clamped to 0.
				CloudLayer_MinAlt250[i] = minFtFromMsl250;
				CloudLayer_Alts[i] = (layerBaseFt, maxFtFromMsl);
			}
			return;
		}

		/// <summary>
		/// One grid cell of one hour slice, laid out as the 19-byte record of a region file:
		/// visibility, ceiling, packed total and convective coverage, then 16 layer bytes from the
		/// highest layer to the lowest. Each layer byte keeps coverage in its top three bits
		/// (multiples of 32 out of 256). Its low five bits hold a deviation above the layer base,
		/// counted in 250 ft units, or in 1000 ft units for layer 0.
		/// </summary>
		public struct Cloud
		{
			/// <summary>
			/// All bytes are zero, so IsNull is true. Lookups that find no region, no loaded slice
			/// or an index outside the grid return this value.
			/// </summary>
			public static readonly Cloud Null = new Cloud();

			/// <summary>
			/// Decoded by _GetVis_Meters and _GetVis_Miles and encoded by _SetVis. Merges keep the
			/// lower visibility.
			/// </summary>
			public byte _vis;
			/// <summary>
			/// Index into Region.CeilingByteToFt. Merges treat 0 as missing, and MergeWith_HRRR
			/// treats 1..139 as a real ceiling.
			/// </summary>
			public byte _cloudCeiling;

			/// <summary>
			/// The high nibble holds total coverage and the low nibble convective coverage. Each
			/// uses 0 for no data and 1..15 for (n-1)*7 percent.
			/// </summary>
			public byte _coveragesEncoded;	// TotalCvgRaw:4, ConvCvgRaw:4 -- ranges 0-14 (15 or less)

			/// <summary>
			/// The 16 layer bytes must stay declared one after another starting at _layer0.
			/// GetLayer, GetLayerValue, SetLayerValue and GetMaxLayerCoverage256 index them through
			/// a pointer to _layer0.
			/// </summary>
			private byte _layer0;
			private byte _layer1;
			private byte _layer2;
			private byte _layer3;
			private byte _layer4;
			private byte _layer5;
			private byte _layer6;
			private byte _layer7;
			private byte _layer8;
			private byte _layer9;
			private byte _layer10;
			private byte _layer11;
			private byte _layer12;
			private byte _layer13;
			private byte _layer14;
			private byte _layer15;


			/// <summary>
			/// Visibility byte: 0 means no data. Values 1..210 step 77 m each; above 210 the step
			/// is 770 m.
			/// </summary>
			public const int VisIncrM = 77;
			/// <summary>
			/// 77 m expressed in statute miles, so the miles decoders follow the same steps as the
			/// metre ones.
			/// </summary>
			public const double VisIncrMi = 0.0478456;
			public const float InvVisIncr = 1f / VisIncrM;

			public const int VisIncr10M = 10 * VisIncrM;
			public const float InvVis10Incr = 1f / VisIncr10M;
			/// <summary>
			/// Ten times VisIncrMi, the step used above the 10 mile point.
			/// </summary>
			public const double VisIncr10Mi = 0.478456;
			public const double InvVis10MiIncr = 1.0 / VisIncr10Mi;

			public const int Vis1MileI = 21;
			/// <summary>
			/// Byte 210 decodes by the fine rule to 77 × 209 = 16093 m, and byte 211 decodes by the
			/// coarse rule to Vis10ThreshM = 16170 m, so the two ranges join without a gap.
			/// </summary>
			public const int Vis10MileI = 210;
			public const int Vis10MileIP1 = 211;
			public const int Vis10ThreshM = Vis10MileI * VisIncrM;
			public const double Vis10ThreshMi = Vis10MileI * VisIncrMi;

			/// <summary>
			/// Must match the read order in the byte[] constructor and in Serialize, and
			/// Region.BytesPerRecord (19).
			/// </summary>
			public const int SerializedByteSize =
				+1      //_vis
				+ 1     //_cloudCeiling
				+ 1     //_coveragesEncoded
				+ LayerCount;

			/// <summary>
			/// Matches the nibble value 0, which the coverage decoders return as -1 (no data).
			/// </summary>
			public const int InvalidCoverage = 0;

			/// <summary>
			/// The getter shifts the high nibble down to 0..15. The setter masks the value to four
			/// bits, so 16 or more wraps (17 stores 1), and it keeps the convective nibble.
			/// </summary>
			public byte _totalCoverage16
			{
				get { return (byte)(_coveragesEncoded >> 4); }
				// MaxLayerIndex (15) doubles as the 4-bit nibble mask here.
				set { _coveragesEncoded = (byte)(((value & MaxLayerIndex) << 4) | (_coveragesEncoded & MaxLayerIndex)); }
			}
			/// <summary>
			/// Low nibble. The setter keeps the high nibble through the 0xF0 mask and wraps values
			/// above 15 the same way.
			/// </summary>
			public byte _convCoverage16
			{
				get { return (byte)(_coveragesEncoded & MaxLayerIndex); }
				set { _coveragesEncoded = (byte)((value & MaxLayerIndex) | (_coveragesEncoded & 0xF0)); }
			}

			public byte _totalCoverage256
			{
				// Returns the nibble left in place, so the value is coverage16 * 16 and lands in
				// the 0..240 byte range used by the shaders.
				get { return (byte)(_coveragesEncoded & 0xF0); }
			}

			/// <summary>
			/// Moves the convective nibble into the high position so both 256-scale getters share
			/// one range. For example, nibble 8 gives 128.
			/// </summary>
			public byte _convCoverage256
			{
				get { return (byte)((_coveragesEncoded & MaxLayerIndex) << 4); }
			}

			/// <summary>
			/// _layer0 and _layer1 double as scratch storage for the base and top from the merge
			/// source; MergeWith_HRRR reads them before layer data is merged.
			/// </summary>
			public byte _tempCloudBase
			{
				get { return _layer0; }
				set { _layer0 = value; }
			}

			public byte _tempCloudTop
			{
				get { return _layer1; }
				set { _layer1 = value; }
			}

			/// <summary>
			/// Layer 0 decoded with its deviation rescaled to 250 ft units, where raw deviations
			/// above 7 saturate at 31.
			/// </summary>
			public CloudLayerEntry RawLayer0 => CloudLayerEntry.DecodeHighest(_layer0);

			/// <summary>
			/// These decode a layer into absolute feet through CloudLayer_Alts. Only Layer00 goes
			/// through DecodeHighest, which rescales the layer 0 deviation before it is added to
			/// the base.
			/// </summary>
			public CloudLayerEntryFull Layer00 => CloudLayerEntryFull.DecodeHighest(_layer0);
			public CloudLayerEntryFull Layer01 => CloudLayerEntryFull.Decode(1, _layer1);
			public CloudLayerEntryFull Layer02 => CloudLayerEntryFull.Decode(2, _layer2);
			public CloudLayerEntryFull Layer03 => CloudLayerEntryFull.Decode(3, _layer3);
			public CloudLayerEntryFull Layer04 => CloudLayerEntryFull.Decode(4, _layer4);
			public CloudLayerEntryFull Layer05 => CloudLayerEntryFull.Decode(5, _layer5);
			public CloudLayerEntryFull Layer06 => CloudLayerEntryFull.Decode(6, _layer6);
			public CloudLayerEntryFull Layer07 => CloudLayerEntryFull.Decode(7, _layer7);
			public CloudLayerEntryFull Layer08 => CloudLayerEntryFull.Decode(8, _layer8);
			public CloudLayerEntryFull Layer09 => CloudLayerEntryFull.Decode(9, _layer9);
			public CloudLayerEntryFull Layer10 => CloudLayerEntryFull.Decode(10, _layer10);
			public CloudLayerEntryFull Layer11 => CloudLayerEntryFull.Decode(11, _layer11);
			public CloudLayerEntryFull Layer12 => CloudLayerEntryFull.Decode(12, _layer12);
			public CloudLayerEntryFull Layer13 => CloudLayerEntryFull.Decode(13, _layer13);
			public CloudLayerEntryFull Layer14 => CloudLayerEntryFull.Decode(14, _layer14);
			public CloudLayerEntryFull Layer15 => CloudLayerEntryFull.Decode(MaxLayerIndex, _layer15);

			/// <summary>
			/// Layer 0 deviation is stored in coarser units, so it is scaled by 4 here, as
			/// DecodeHighest does.
			/// </summary>
			static byte _GetLayer0_AltDev250(Cloud cloud) { return (byte)(DecodeAltDev250(cloud._layer0) << 2); }
			/// <summary>
			/// Layers 1 to 15 return the raw 5-bit deviation, 0..31, and return 0 whenever the
			/// layer has no coverage. The layer 0 getter above shifts by 2 without the clamp that
			/// DecodeHighest applies, so it can reach 124.
			/// </summary>
			static byte _GetLayer1_AltDev250(Cloud cloud) { return DecodeAltDev250(cloud._layer1); }
			static byte _GetLayer2_AltDev250(Cloud cloud) { return DecodeAltDev250(cloud._layer2); }
			static byte _GetLayer3_AltDev250(Cloud cloud) { return DecodeAltDev250(cloud._layer3); }
			static byte _GetLayer4_AltDev250(Cloud cloud) { return DecodeAltDev250(cloud._layer4); }
			static byte _GetLayer5_AltDev250(Cloud cloud) { return DecodeAltDev250(cloud._layer5); }
			static byte _GetLayer6_AltDev250(Cloud cloud) { return DecodeAltDev250(cloud._layer6); }
			static byte _GetLayer7_AltDev250(Cloud cloud) { return DecodeAltDev250(cloud._layer7); }
			static byte _GetLayer8_AltDev250(Cloud cloud) { return DecodeAltDev250(cloud._layer8); }
			static byte _GetLayer9_AltDev250(Cloud cloud) { return DecodeAltDev250(cloud._layer9); }
			static byte _GetLayer10_AltDev250(Cloud cloud) { return DecodeAltDev250(cloud._layer10); }
			static byte _GetLayer11_AltDev250(Cloud cloud) { return DecodeAltDev250(cloud._layer11); }
			static byte _GetLayer12_AltDev250(Cloud cloud) { return DecodeAltDev250(cloud._layer12); }
			static byte _GetLayer13_AltDev250(Cloud cloud) { return DecodeAltDev250(cloud._layer13); }
			static byte _GetLayer14_AltDev250(Cloud cloud) { return DecodeAltDev250(cloud._layer14); }
			static byte _GetLayer15_AltDev250(Cloud cloud) { return DecodeAltDev250(cloud._layer15); }

			/// <summary>
			/// Coverage stays in the top three bits, so each getter returns 0, 32, 64 … 224.
			/// </summary>
			static byte _GetLayer0_Cvg256(Cloud cloud) { return DecodeCvg256(cloud._layer0); }
			static byte _GetLayer1_Cvg256(Cloud cloud) { return DecodeCvg256(cloud._layer1); }
			static byte _GetLayer2_Cvg256(Cloud cloud) { return DecodeCvg256(cloud._layer2); }
			static byte _GetLayer3_Cvg256(Cloud cloud) { return DecodeCvg256(cloud._layer3); }
			static byte _GetLayer4_Cvg256(Cloud cloud) { return DecodeCvg256(cloud._layer4); }
			static byte _GetLayer5_Cvg256(Cloud cloud) { return DecodeCvg256(cloud._layer5); }
			static byte _GetLayer6_Cvg256(Cloud cloud) { return DecodeCvg256(cloud._layer6); }
			static byte _GetLayer7_Cvg256(Cloud cloud) { return DecodeCvg256(cloud._layer7); }
			static byte _GetLayer8_Cvg256(Cloud cloud) { return DecodeCvg256(cloud._layer8); }
			static byte _GetLayer9_Cvg256(Cloud cloud) { return DecodeCvg256(cloud._layer9); }
			static byte _GetLayer10_Cvg256(Cloud cloud) { return DecodeCvg256(cloud._layer10); }
			static byte _GetLayer11_Cvg256(Cloud cloud) { return DecodeCvg256(cloud._layer11); }
			static byte _GetLayer12_Cvg256(Cloud cloud) { return DecodeCvg256(cloud._layer12); }
			static byte _GetLayer13_Cvg256(Cloud cloud) { return DecodeCvg256(cloud._layer13); }
			static byte _GetLayer14_Cvg256(Cloud cloud) { return DecodeCvg256(cloud._layer14); }
			static byte _GetLayer15_Cvg256(Cloud cloud) { return DecodeCvg256(cloud._layer15); }

			/// <summary>
			/// Position equals layer index, so GenImg can pick the focused layer's coverage with
			/// GetLayerGetter_Cvg256(focus).
			/// </summary>
			static Func<Cloud, byte>[] s_CloudLayerGetters_Cvg256 = {
				_GetLayer0_Cvg256,
				_GetLayer1_Cvg256,
				_GetLayer2_Cvg256,
				_GetLayer3_Cvg256,
				_GetLayer4_Cvg256,
				_GetLayer5_Cvg256,
				_GetLayer6_Cvg256,
				_GetLayer7_Cvg256,
				_GetLayer8_Cvg256,
				_GetLayer9_Cvg256,
				_GetLayer10_Cvg256,
				_GetLayer11_Cvg256,
				_GetLayer12_Cvg256,
				_GetLayer13_Cvg256,
				_GetLayer14_Cvg256,
				_GetLayer15_Cvg256
			};
			/// <summary>
			/// Deviation getters in the same layer order.
			/// </summary>
			static Func<Cloud, byte>[] s_CloudLayerGetters_Alt250 = {
				_GetLayer0_AltDev250,
				_GetLayer1_AltDev250,
				_GetLayer2_AltDev250,
				_GetLayer3_AltDev250,
				_GetLayer4_AltDev250,
				_GetLayer5_AltDev250,
				_GetLayer6_AltDev250,
				_GetLayer7_AltDev250,
				_GetLayer8_AltDev250,
				_GetLayer9_AltDev250,
				_GetLayer10_AltDev250,
				_GetLayer11_AltDev250,
				_GetLayer12_AltDev250,
				_GetLayer13_AltDev250,
				_GetLayer14_AltDev250,
				_GetLayer15_AltDev250,
			};

			/// <summary>
			/// Plain array indexing: an index outside 0..15 throws IndexOutOfRangeException. GenImg
			/// calls this only while ShowCloudLayers holds, that is, when the focus is 0 or more.
			/// </summary>
			public static Func<Cloud, byte> GetLayerGetter_Cvg256(int layerIndex)
			{
				return s_CloudLayerGetters_Cvg256[layerIndex];
			}
			public static Func<Cloud, byte> GetLayerGetter_AltDev250(int layerIndex)
			{
				return s_CloudLayerGetters_Alt250[layerIndex];
			}

			/// <summary>
			/// Yields top down with plain Decode, so the layer 0 entry keeps its deviation in 1000
			/// ft units. GetHighestCloudLayer multiplies it by 4 itself.
			/// </summary>
			public IEnumerable<CloudLayerEntry> GetLayers()
			{
				yield return CloudLayerEntry.Decode(_layer0);
				yield return CloudLayerEntry.Decode(_layer1);
				yield return CloudLayerEntry.Decode(_layer2);
				yield return CloudLayerEntry.Decode(_layer3);
				yield return CloudLayerEntry.Decode(_layer4);
				yield return CloudLayerEntry.Decode(_layer5);
				yield return CloudLayerEntry.Decode(_layer6);
				yield return CloudLayerEntry.Decode(_layer7);
				yield return CloudLayerEntry.Decode(_layer8);
				yield return CloudLayerEntry.Decode(_layer9);
				yield return CloudLayerEntry.Decode(_layer10);
				yield return CloudLayerEntry.Decode(_layer11);
				yield return CloudLayerEntry.Decode(_layer12);
				yield return CloudLayerEntry.Decode(_layer13);
				yield return CloudLayerEntry.Decode(_layer14);
				yield return CloudLayerEntry.Decode(_layer15);
			}

			/// <summary>
			/// Bottom-up order, used by the searches that start from the lowest layer. The running
			/// index in those callers counts down from 15 to stay aligned.
			/// </summary>
			public IEnumerable<CloudLayerEntry> GetLayersReversed()
			{
				yield return CloudLayerEntry.Decode(_layer15);
				yield return CloudLayerEntry.Decode(_layer14);
				yield return CloudLayerEntry.Decode(_layer13);
				yield return CloudLayerEntry.Decode(_layer12);
				yield return CloudLayerEntry.Decode(_layer11);
				yield return CloudLayerEntry.Decode(_layer10);
				yield return CloudLayerEntry.Decode(_layer9);
				yield return CloudLayerEntry.Decode(_layer8);
				yield return CloudLayerEntry.Decode(_layer7);
				yield return CloudLayerEntry.Decode(_layer6);
				yield return CloudLayerEntry.Decode(_layer5);
				yield return CloudLayerEntry.Decode(_layer4);
				yield return CloudLayerEntry.Decode(_layer3);
				yield return CloudLayerEntry.Decode(_layer2);
				yield return CloudLayerEntry.Decode(_layer1);
				yield return CloudLayerEntry.Decode(_layer0);
			}

			/// <summary>
			/// Indices are 0-based offsets from _layer0 and rely on the 16 layer bytes being
			/// declared contiguously. Only the top 3 coverage bits are compared.
			/// </summary>
			public byte GetMaxLayerCoverage256(int startIndex, int endIndex)
			{
				byte res = 0;
				fixed (byte* vals = &_layer0)
				{
					for (int i = startIndex; i <= endIndex; i++)
					{
						// For example, layer bytes 0x45 (coverage 64) and 0xA3 (coverage 160) give
						// 160. The deviation bits are dropped before comparing.
						byte c = (byte)(vals[i] & 0b1110_0000);
						if (c > res) res = c;
					}
				}
				return res;
			}

			/// <summary>
			/// No bounds check: index must be 0..MaxLayerIndex or the read falls outside the
			/// struct.
			/// </summary>
			public CloudLayerEntry GetLayer(int index)
			{
				fixed (byte* data = &_layer0)
				{
					byte b = data[index];
					return new CloudLayerEntry() { _EncodedValue = b };
				}
			}
			/// <summary>
			/// Raw byte without decoding, with the same index rule as GetLayer.
			/// </summary>
			public byte GetLayerValue(int index)
			{
				fixed (byte* data = &_layer0)
				{
					return data[index];
				}
			}
			/// <summary>
			/// Writes into this struct value only. A Cloud returned by Region.GetData is built from
			/// the cache bytes, so changing it does not alter the cache.
			/// </summary>
			public void SetLayerValue(int index, CloudLayerEntry layer)
			{
				fixed (byte* data = &_layer0)
				{
					byte b = layer._EncodedValue;
					data[index] = b;
				}
			}

			/// <summary>
			/// Scans from layer 0 (the highest) downward and returns the first layer at or above
			/// minCvg256. The altitude is in 250 ft units; (0,0) means none found.
			/// </summary>
			public (byte cvg, byte altMin250) GetHighestCloudLayer(int maxLayerIndex = MaxLayerIndex, byte minCvg256 = 128)
			{
				int lyrIndex = 0;
				foreach (var layer in GetLayers())
				{
					byte cvg = layer._Coverage256;
					if (cvg >= minCvg256)
					{
						// Worked example: layer 2 has MinAlt250 68 (17000 ft), and a deviation of
						// 3 gives 71, which is 17750 ft. For layer 0, MinAlt250 92 plus deviation
						// 2 × 4 gives 100, or 25000 ft. With this table the largest sum is 92 + 31
						// × 4 = 216, so the byte cast keeps the value.
						int baseAlt250 = CloudLayer_MinAlt250[lyrIndex];
						int deviFromMin = layer._AltMinDev250;
						// Layer 0 deviation is stored in units of 1000 ft (4 × 250).
						if (lyrIndex == 0) deviFromMin *= 4;
						int altMinFt250 = baseAlt250 + deviFromMin;
						return (cvg, (byte)altMinFt250);
					}
					// The layer at maxLayerIndex is still tested before the loop stops, so the
					// default 15 scans all 16 layers.
					if (lyrIndex >= maxLayerIndex) break;
					lyrIndex++;
				}
				return (0, 0);
			}

			public byte GetBaseAlt250() {
				// Searches from the lowest layer up, but stops at layer 3, so the top three layers
				// never count as a base.
				var tuple = GetLowestCloudLayer(3, 2);  //2->1% (and above)
				// Item2 is 0 when no qualifying layer is found, and GenImg passes that through as
				// an empty cell.
				return tuple.Item2;
			}
			public byte GetTopAlt250()
			{
				// Threshold is 70 out of 256 coverage.
				var tuple = GetHighestCloudLayer(MaxLayerIndex, 70);  //70->28% (and above)
				return tuple.Item2;
			}

			public (byte cvg, byte altMin250) GetLowestCloudLayer(int minLayerIndex = 0, byte minCvg256 = 128)
			{
				int lyrIndex = MaxLayerIndex;
				foreach (var layer in GetLayersReversed())
				{
					byte cvg = layer._Coverage256;
					if (cvg >= minCvg256)
					{
						int baseAlt250 = CloudLayer_MinAlt250[lyrIndex];
						int deviFromMin = layer._AltMinDev250;
						if (lyrIndex == 0) deviFromMin *= 4;
						int altMinFt250 = baseAlt250 + deviFromMin;
						return (cvg, (byte)altMinFt250);
					}
					// Layer minLayerIndex itself is tested before the loop stops, so the default 0
					// scans all layers.
					if (lyrIndex <= minLayerIndex) break;
					lyrIndex--;

				}
				return (0, 0);
			}

			public double VisibilityMiles
			{
				get
				{
					// A _vis of 0 gives -1, which falls into the two-decimal branch and stays -1.
					var miles = _GetVis_Miles(_vis);
					// More than 10 miles rounds to whole miles, 1–10 miles to one decimal, and
					// under 1 mile to two decimals.
					int roundTo = miles > 10 ? 0 : (miles > 1 ? 1 : 2);
					return Math.Round(miles, roundTo);
				}
			}

			public int VisibilityMeters
			{
				get { return _GetVis_Meters(_vis); }
				// The setter encodes through _SetVis, with its rounding and byte clamp.
				set { _vis = _SetVis(value); }
			}

			public int CloudCeiling
			{
				// Raw ceiling byte looked up in the table that Region builds in its static
				// constructor.
				get { return _GetAltCeil(_cloudCeiling); }
			}

			/// <summary>
			/// Each table has 256 entries, one per raw byte, so any byte value is a valid index.
			/// </summary>
			internal static int _GetAltBase(byte b)
			{
				return Region.BaseByteToFt[b];
			}
			internal static int _GetAltTop(byte b)
			{
				return Region.TopByteToFt[b];
			}
			internal static int _GetAltCeil(byte b)
			{
				return Region.CeilingByteToFt[b];
			}

			// Returns -1 for no data
			private int _GetVis_Meters(byte b)
			{
				if (b == 0) return -1;
				// Beyond 10 miles each step is 770 m. For example, byte 212 gives 16170 + 770 =
				// 16940 m.
				if (b > Vis10MileI) return Vis10ThreshM + (VisIncr10M * (b - Vis10MileIP1));
				// Bytes 1..210 step 77 m up from 0. For example, byte 66 gives 77 × 65 = 5005 m.
				return VisIncrM * (b - 1);
			}

			private double _GetVis_Miles(byte b)
			{
				if (b == 0) return -1;
				// Same segments as _GetVis_Meters, in miles. For example, byte 211 gives 210 ×
				// 0.0478456 ≈ 10.05 miles.
				if (b > Vis10MileI) return Vis10ThreshMi + (VisIncr10Mi * (b - Vis10MileIP1));
				return VisIncrMi * (b - 1);
			}

			/// <summary>
			/// Inverse of _GetVis_Meters: 0 m encodes as 1, and a 5000 m value gives 1 + 65 = 66.
			/// The result is clamped to a byte.
			/// </summary>
			private byte _SetVis(int iVal)
			{
				if (iVal > Vis10ThreshM)
				{
					// Worked example: 20000 m is (20000 - 16170) / 770 ≈ 4.97 steps, rounded to 5.
					// So b = 215 and the stored byte is 216, which decodes to 16170 + 770 × 5 =
					// 20020 m.
					int b = Vis10MileI + (int)Math.Round((iVal - Vis10ThreshM) * InvVis10Incr);
					return (byte)MathUtil.Clamp(1 + b, 0, 255);
				}

				int a = (int)Math.Round(iVal * InvVisIncr);
				return (byte)MathUtil.Clamp(1 + a, 0, 255);
			}

			public int TotalCoverage
			{
				get { return _GetCvg100_from16(_totalCoverage16); }
				// The setter stores a nibble through _SetCvg100_to16. A negative percent stores 0,
				// the no-data value.
				set { _totalCoverage16 = _SetCvg100_to16(value); }
			}

			public int ConvCoverage
			{
				get { return _GetCvg100_from16(_convCoverage16); }
				// Convective coverage uses the same 7 percent scale as total coverage.
				set { _convCoverage16 = _SetCvg100_to16(value); }
			}

			// Register: 4 bits, (value-1)*7 = Actual, 0 for no data
			private int _GetCvg100_from16(byte b)
			{
				// Nibble 0 means no data and reads as -1. Callers such as ToString print that
				// value unchanged.
				if (b == 0) return -1;
				// Decoded steps are 7 percent each, so the maximum is 14 * 7 = 98.
				return (b - 1) * 7;
			}

			private byte _SetCvg100_to16(int val)
			{
				// A negative percent is the no-data value and stores nibble 0. The clamp caps the
				// step at 14, so 100% stores 15 and reads back as 98.
				if (val < 0) return 0;
				// 0.143 ≈ 1/7. For example, 50% gives 1 + 7.15 → byte 8, which decodes to 49%.
				return (byte)(1 + MathUtil.Clamp(val * 0.143f, 0f, 14f));
			}

			/// <summary>
			/// Layer bytes are not checked, so a cell with layers but no vis, ceiling or coverage
			/// still counts as null.
			/// </summary>
			public bool IsNull { get { return (_vis == 0 && _coveragesEncoded == 0 && _cloudCeiling == 0); } }
			public bool HasData { get { return !IsNull; } }

			/// <summary>
			/// Reads the 19 bytes starting at pos, in the same order Serialize writes them. pos is
			/// a copy, so callers advance their own offset, as GetData_NextFast does by
			/// BytesPerRecord. Fewer than 19 bytes after pos throws IndexOutOfRangeException.
			/// </summary>
			public Cloud(byte[] data, int pos)
			{
				_vis = data[pos++];
				_cloudCeiling = data[pos++];
				_coveragesEncoded = data[pos++];
				_layer0 = data[pos++];
				_layer1 = data[pos++];
				_layer2 = data[pos++];
				_layer3 = data[pos++];
				_layer4 = data[pos++];
				_layer5 = data[pos++];
				_layer6 = data[pos++];
				_layer7 = data[pos++];
				_layer8 = data[pos++];
				_layer9 = data[pos++];
				_layer10 = data[pos++];
				_layer11 = data[pos++];
				_layer12 = data[pos++];
				_layer13 = data[pos++];
				_layer14 = data[pos++];
				_layer15 = data[pos++];
				if (!Validate())
				{
					Log.WarnLimited("RRRRRRRRRRRRRRRR");
				}
			}

			public bool Validate()
			{
				return true;
			}

			public override string ToString()
			{
				if (IsNull) return "<##NULL-CLOUD##>";
				return $"Cloud[Vis:{VisibilityMiles}/{CloudCeiling}, {TotalCoverage}/{ConvCoverage}%]";
			}

			/// <summary>
			/// The field order here and in the byte[] constructor must match the file record
			/// layout.
			/// </summary>
			public void Serialize(BinaryWriter writer)
			{
				writer.Write(_vis);
				writer.Write(_cloudCeiling);
				writer.Write(_coveragesEncoded);
				writer.Write(_layer0);
				writer.Write(_layer1);
				writer.Write(_layer2);
				writer.Write(_layer3);
				writer.Write(_layer4);
				writer.Write(_layer5);
				writer.Write(_layer6);
				writer.Write(_layer7);
				writer.Write(_layer8);
				writer.Write(_layer9);
				writer.Write(_layer10);
				writer.Write(_layer11);
				writer.Write(_layer12);
				writer.Write(_layer13);
				writer.Write(_layer14);
				writer.Write(_layer15);
			}

			/// <summary>
			/// Walks from the lowest layer up and returns the layer just below the first one whose
			/// bottom is above mslFt. Returns -1 if even layer 0 starts at or below mslFt.
			/// </summary>
			public int FindCloudLayerIndexForAlt(int mslFt)
			{
				int lyrIndex = MaxLayerIndex;
				foreach (CloudLayerEntry layer in GetLayersReversed())
				{
					var t2 = CloudLayer_Alts[lyrIndex];
					int layerMinFt = t2.Item1 + layer.AltDeviationFt;
					// Worked example with all deviations 0 and mslFt 6000: layers 15 to 8 start at
					// or below 4000 ft, and layer 7 starts at exactly 6000, which does not exceed
					// it. Layer 6 starts at 8000, so 7 is returned.
					if (layerMinFt > mslFt)
					{
						// The lowest layer already starts above the altitude, so it is returned
						// unchanged.
						return lyrIndex >= MaxLayerIndex ? MaxLayerIndex : lyrIndex + 1;
					}
					lyrIndex--;
				}
				return -1;
			}

			public void EnsureLayerMinCoverage_AtAltFt(int mslFt, byte minCvg256)
			{
				// Returns -1 when the altitude lies at or above layer 0's base, and
				// EnsureLayerMinCoverage then changes nothing.
				int lyrIndex = FindCloudLayerIndexForAlt(mslFt);
				EnsureLayerMinCoverage(lyrIndex, minCvg256);
			}

			/// <summary>
			/// Raises coverage only, never lowers it, and the setter keeps the deviation bits. Only
			/// the top three bits of minCvg256 survive: 160 stays 160, while 100 stores 96.
			/// </summary>
			public void EnsureLayerMinCoverage(int layerIndex, byte minCvg256)
			{
				if (layerIndex >= 0)
				{
					var layer = GetLayer(layerIndex);
					if (layer._Coverage256 < minCvg256)
					{
						layer._Coverage256 = minCvg256;
						SetLayerValue(layerIndex, layer);
					}
				}
			}

			public void EnsureTotalCoverageComplete()
			{
				byte total = _totalCoverage16;
				byte conv = _convCoverage16;
				// Layers 1..15 only. Shifting by 4 rescales 256-based coverage to the 16-step
				// nibble so it compares with the totals.
				byte maxLyrCvg = (byte)(GetMaxLayerCoverage256(1, MaxLayerIndex) >> 4);
				// Example: a total nibble of 10 and a highest coverage of 224 among layers 1..15
				// gives 224 >> 4 = 14, so total becomes 14. With a convective nibble of 15 it
				// would become 15.
				if (conv > total || maxLyrCvg > total)
				{
					_totalCoverage16 = (conv >= maxLyrCvg) ? conv : maxLyrCvg;
				}
			}

			public void MergeWith_HRRR(ref Cloud hrrr, Altitude elev)
			{
				// Order matters. The core merge runs first so the ceiling check sees the merged
				// ceiling, the layer bumps follow, and EnsureTotalCoverageComplete runs last so
				// total coverage reflects the raised layers. Unlike MergeWith, the other cloud's
				// layer bytes are not merged here.
				_CoreMergeWith(ref hrrr);
				// Ceiling bytes from 1 to 139 are treated as a real ceiling and force that
				// altitude's layer to at least 160/256 coverage.
				if (_cloudCeiling > 0 && _cloudCeiling < 140)
				{
					// The ceiling is above ground level, so the local elevation converts it to
					// MSL.
					int ceilingMslFt = this.CloudCeiling + elev.Feet;
					// Example: a 1200 ft ceiling above an 800 ft elevation gives 2000 ft MSL. With
					// zero deviations, layer 10 (base 1000) is the last layer to start at or below
					// that, so layer 10 is raised to 160.
					EnsureLayerMinCoverage_AtAltFt(ceilingMslFt, 160);
				}
				if (_convCoverage16 > _totalCoverage16) _totalCoverage16 = _convCoverage16;

				// The other cloud's scratch base and top are in 100 ft units. Zero means absent.
				if (hrrr._tempCloudBase > 0)
				{
					// Example: a base value of 35 is 3500 ft. Both bumps ask for 100, which the
					// 3-bit coverage stores as 96.
					int mslFt = 100 * hrrr._tempCloudBase;
					EnsureLayerMinCoverage_AtAltFt(mslFt, 100); // 40%
				}
				// A top is applied only when it is above the base.
				if (hrrr._tempCloudTop > hrrr._tempCloudBase)
				{
					int mslFt = 100 * hrrr._tempCloudTop;
					EnsureLayerMinCoverage_AtAltFt(mslFt, 100); // 40%
				}
				EnsureTotalCoverageComplete();
			}

			public void MergeWith(ref Cloud other)
			{
				// Visibility and ceiling take the lower value, coverage the higher. A zero or
				// negative value means missing, so the other side wins.
				_CoreMergeWith(ref other);

				// Each layer keeps the lower deviation and the higher coverage of the two.
				for (int i = 0; i < LayerCount; i++)
				{
					var layer = GetLayer(i);
					var oLayer = other.GetLayer(i);
					layer.MergeWith(oLayer);
					SetLayerValue(i, layer);
				}
			}

			/// <summary>
			/// Visibility merges through the decoded metres and back. Ceiling and coverage merge as
			/// raw bytes, where 0 means missing.
			/// </summary>
			private void _CoreMergeWith(ref Cloud other)
			{
				VisibilityMeters = MergeFloat(VisibilityMeters, other.VisibilityMeters, true);
				_cloudCeiling = MergeRawAltitude(_cloudCeiling, other._cloudCeiling, true);
				_totalCoverage16 = MergeCoverage(_totalCoverage16, other._totalCoverage16, false);
				_convCoverage16 = MergeCoverage(_convCoverage16, other._convCoverage16, false);
			}

			/// <summary>
			/// Raw byte form of the visibility merge. Zero means missing, otherwise the lower byte
			/// wins, which decodes to the lower visibility because the scale rises with the byte.
			/// </summary>
			public static byte MergeRawVisByte(byte existing, byte val)
			{
				if (existing == 0) return val;
				if (val == 0) return existing;
				return Math.Min(existing, val);
			}

			/// <summary>
			/// Despite its name, this merges ints, and a negative value counts as missing.
			/// Examples: (-1, 5000) gives 5000, and (3000, 5000) with isMin gives 3000.
			/// </summary>
			public static int MergeFloat(int existing, int val, bool isMin)
			{
				if (existing < 0) return val;
				if (val < 0) return existing;
				if (isMin) existing = Math.Min(existing, val);
				else existing = Math.Max(existing, val);
				return existing;
			}

			/// <summary>
			/// Zero counts as missing. Otherwise the lower or higher raw byte is kept, so the
			/// result follows the byte order of the ceiling table.
			/// </summary>
			public static byte MergeRawAltitude(byte existing, byte val, bool isMin)
			{
				if (existing == 0) return val;
				if (val == 0) return existing;
				if (isMin) existing = Math.Min(existing, val);
				else existing = Math.Max(existing, val);
				return existing;
			}

			/// <summary>
			/// Merges coverage nibbles, with 0 as missing. _CoreMergeWith calls this with isMin
			/// false to keep the higher coverage.
			/// </summary>
			public static byte MergeCoverage(byte existing, byte val, bool isMin)
			{
				if (existing == 0) return val;
				if (val == 0) return existing;
				if (isMin) existing = Math.Min(existing, val);
				else existing = Math.Max(existing, val);
				return existing;
			}
		}

		/// <summary>
		/// A layer expanded into absolute feet and a percent for display. The altitudes are stored
		/// as ushort.
		/// </summary>
		public struct CloudLayerEntryFull
		{
			public byte LayerIndex;
			public ushort MinAltitudeFt;
			public ushort MaxAltitudeFt;
			public byte CoveragePercent;

			public CloudLayerEntryFull(byte layerIndex, CloudLayerEntry baseEntry)
			{
				var layerAltTuple = CloudLayer_Alts[layerIndex];
				LayerIndex = layerIndex;
				// Example: layer 2 with deviation 3 has a minimum of 17000 + 750 = 17750 ft. Its
				// Item2 is 3250, so the maximum is 17750 + 3000 = 20750 ft.
				MinAltitudeFt = (ushort)(layerAltTuple.Item1 + baseEntry.AltDeviationFt);
				// Top is bottom plus layer thickness minus the 250 ft that was added when the
				// thickness was built.
				MaxAltitudeFt = (ushort)(MinAltitudeFt + layerAltTuple.Item2 - 250);
				CoveragePercent = (byte)baseEntry.CoveragePercent;
			}
			public override string ToString()
			{
				return $"CL#{LayerIndex}:{CoveragePercent}% @ {MinAltitudeFt}' - {MaxAltitudeFt}'";
			}

			public static CloudLayerEntryFull Decode(byte layerIndex, byte layerVal)
			{
				CloudLayerEntry baseEntry = CloudLayerEntry.Decode(layerVal);
				return new CloudLayerEntryFull(layerIndex, baseEntry);
			}
			/// <summary>
			/// Uses the rescaled layer 0 deviation and fixes the index at 0.
			/// </summary>
			public static CloudLayerEntryFull DecodeHighest(byte layerVal)
			{
				CloudLayerEntry baseEntry = CloudLayerEntry.DecodeHighest(layerVal);
				return new CloudLayerEntryFull(0, baseEntry);
			}
		}

		/// <summary>
		/// Wraps one layer byte. The top three bits hold coverage on a 256 scale, and the low five
		/// bits hold the deviation in 250 ft units above the layer base.
		/// </summary>
		public struct CloudLayerEntry
		{
			public static readonly CloudLayerEntry Zero = new CloudLayerEntry();
			public byte _EncodedValue;
			/// <summary>
			/// Converts the 256 scale to percent: 224 × (1 / 2.55) ≈ 87.8, which rounds to 88.
			/// </summary>
			const double Inv2_55 = 1.0 / 2.55;
			public CloudLayerEntry(byte encodedValue)
			{
				_EncodedValue = encodedValue;
			}

			public byte _Coverage256
			{
				get { return (byte)(_EncodedValue & 0b1110_0000); }
				// The setter keeps the five deviation bits and drops the low five bits of the new
				// value, so 100 stores 96.
				set { _EncodedValue = (byte)((_EncodedValue & 0b0001_1111) | (value & 0b1110_0000)); }
			}
			/// <summary>
			/// Only the top two coverage bits, giving four coarse levels.
			/// </summary>
			public int CoverageLevel => _EncodedValue & 0b1100_0000;
			/// <summary>
			/// The 3-bit coverage steps by 32, so the values are 0, 13, 25 … 88 percent. 100% is
			/// never reached.
			/// </summary>
			public int CoveragePercent => (int)Math.Round(_Coverage256 * Inv2_55);

			public bool HasCoverage => _Coverage256 != 0;
			public bool IsZeroCoverage => _Coverage256 == 0;

			/// <summary>
			/// Example: 1100 ft gives (1100 + 125) / 250 = 4, that is 1000 ft. Integer division
			/// truncates toward zero, so -200 gives 0, and -400 gives -1 before the clamp lifts it
			/// to 0.
			/// </summary>
			public void SetAltitudeDeviationFromMin(int altDeviation)
			{
				// Rounds to the nearest 250 ft and clamps to the 5-bit range 0..31.
				int val250 = (altDeviation + 125) / 250;
				if (val250 < 0 || val250 > 31)
				{
					val250 = MathUtil.Clamp(val250, 0, 31);
				}
				_AltMinDev250 = val250;
			}
			public int _AltMinDev250
			{
				// The setter masks to five bits, so a value of 33 would wrap to 1.
				// SetAltitudeDeviationFromMin clamps before it gets here.
				get { return _EncodedValue & 0b0001_1111; }
				set { _EncodedValue = (byte)((_EncodedValue & 0b1110_0000) | (value & 0b1_1111)); }
			}
			/// <summary>
			/// Ranges over 0..7750 ft.
			/// </summary>
			public int AltDeviationFt => _AltMinDev250 * 250;

			public override string ToString()
			{
				if (_EncodedValue == 0) return "CLE-ZERO";
				return $"CLE[{CoveragePercent}% @ Dev:{AltDeviationFt}']";
			}

			public static CloudLayerEntry Decode(byte layerVal)
			{
				return new CloudLayerEntry() { _EncodedValue = layerVal };
			}

			/// <summary>
			/// Layer 0 deviation is multiplied by 4 and clamped to 31, so anything above 7
			/// saturates.
			/// </summary>
			public static CloudLayerEntry DecodeHighest(byte layerVal)
			{
				var entry = new CloudLayerEntry() { _EncodedValue = layerVal };
				int deci = MathUtil.Clamp(entry._AltMinDev250 * 4, 0, 31);
				entry._AltMinDev250 = deci;
				return entry;
			}

			public static byte DecodeAltDev250(byte layerVal)
			{
				// Deviation reads as 0 when the layer has no coverage, so empty layers never shift
				// an altitude.
				return (layerVal & 0b1110_0000) == 0 ? (byte)0 : (byte)(layerVal & 0b1_1111);
			}

			public static byte DecodeCvg256(byte layerVal)
			{
				return (byte)(layerVal & 0b1110_0000);
			}


			public byte Encode()
			{
				return _EncodedValue;
			}

			/// <summary>
			/// Reads one layer byte and advances pos past it.
			/// </summary>
			public static byte ValueFromData(byte[] data, ref int pos)
			{
				return data[pos++];
			}

			/// <summary>
			/// Keeps the lower deviation and the higher coverage independently. An empty layer with
			/// deviation 0 therefore pulls the deviation to 0: (64, 10) merged with (0, 0) gives
			/// (64, 0).
			/// </summary>
			public void MergeWith(CloudLayerEntry other)
			{
				_AltMinDev250 = Math.Min(_AltMinDev250, other._AltMinDev250);
				_Coverage256 = Math.Max(_Coverage256, other._Coverage256);
			}
		}

		/// <summary>
		/// A layer given by an explicit bottom and top in 250 ft units (up to 255 × 250 = 63750 ft)
		/// plus a full-byte coverage, serialized as three bytes.
		/// </summary>
		public struct FixedCloudLayer
		{
			const double Inv2_55 = 1.0 / 2.55;
			public byte _TopAlt250;
			public byte _BtmAlt250;
			public byte _Coverage256;

			public Altitude TopAlt => Altitude.FromFeet(_TopAlt250 * 250);
			public Altitude BtmAlt => Altitude.FromFeet(_BtmAlt250 * 250);

			/// <summary>
			/// Threshold of 30 out of 256 matches CoverageZeroThreshold.
			/// </summary>
			public bool HasCoverage => _Coverage256 > 30;
			/// <summary>
			/// Coverage of 0 or 1 with both altitudes 0 counts as empty for ToString.
			/// </summary>
			public bool IsZero => _Coverage256 <= 1 && _BtmAlt250 == 0 && _TopAlt250 == 0;
			public int CoveragePercent => (int)Math.Round(_Coverage256 * Inv2_55);

			public override string ToString()
			{
				if (IsZero) return "FCL-ZERO";
				return $"FLC[{CoveragePercent}% @ {BtmAlt}->{TopAlt}]";
			}

			/// <summary>
			/// Writes top, bottom, coverage, the order FromData reads.
			/// </summary>
			public void Serialize(BinaryWriter writer)
			{
				writer.Write(_TopAlt250);
				writer.Write(_BtmAlt250);
				writer.Write(_Coverage256);
			}

			public static FixedCloudLayer FromData(byte[] data, ref int pos)
			{
				return new FixedCloudLayer()
				{
					_TopAlt250 = data[pos++],
					_BtmAlt250 = data[pos++],
					_Coverage256 = data[pos++],
				};
			}

			/// <summary>
			/// Widens to the union of both ranges and keeps the higher coverage. A zero bottom on
			/// either side stays zero.
			/// </summary>
			public void MergeWith(FixedCloudLayer other)
			{
				_TopAlt250 = Math.Max(_TopAlt250, other._TopAlt250);
				_BtmAlt250 = Math.Min(_BtmAlt250, other._BtmAlt250);
				_Coverage256 = Math.Max(_Coverage256, other._Coverage256);
			}
		}

		/// <summary>
		/// Singleton that owns the installed region files. It parses the local index into
		/// _includedPackages, opens one Region per matching *.CloudDB file and remembers the region
		/// that last contained a queried point. When UpdateDataFiles installs new downloads, it
		/// replaces everything under DataLock.
		/// </summary>
		public class Database
		{
			public const bool UseStaticClouds = false;

			public const int DefaultFixedHoursAhead = 1;

			/// <summary>
			/// Must end with a path separator, because file names such as localIndex.txt and
			/// Unzips/ are appended to it directly.
			/// </summary>
			public static string DataFolder;
			private static Database s_Instance;

			public static DateTime LastUpdateTime = DateTime.MinValue;


			private string _dataFolder;
			private string _indexPath;
			private Region[] _regions;
			/// <summary>
			/// -99 never equals a valid region index or the -1 and -2 sentinels of IndexResult, so
			/// after _SetLastRegion the next GetData(IndexResult) takes the full path.
			/// </summary>
			private sbyte _lastRegionIndex = -99;
			/// <summary>
			/// Start point of the round-robin region search and the index that FindIndexResult
			/// reports. It is stored as sbyte, so region indices must stay within 0..127.
			/// </summary>
			private sbyte _lastSuccessfulIndex;
			internal Region _lastRegion;
			/// <summary>
			/// The first line of an index must equal this text or parsing fails.
			/// </summary>
			private string _expectedFormat = "1001";

			/// <summary>
			/// Package names kept by _FilterPackages. A non-empty list tells
			/// _InitializeFromDataFiles that the index has already been parsed.
			/// </summary>
			private List<string> _includedPackages = new List<string>(12);

			/// <summary>
			/// Runs only after Layer's constructor has set DataFolder. Otherwise Instance stays
			/// null.
			/// </summary>
			public static void EnsureInitialized()
			{
				if (Clouds.Database.DataFolder != null && s_Instance == null)
				{
					// The constructor assigns s_Instance itself.
					new Database(Clouds.Database.DataFolder);
					// Subscribed once, because later calls find s_Instance already set.
					Time.TimeSyncAdjusted += Time_TimeSyncAdjusted;
				}
			}
			private static void Time_TimeSyncAdjusted()
			{
				// After a clock adjustment, the current region's hour skew is recomputed.
				UpdateHoursSkew(true);
			}
			public static Database Instance
			{
				get
				{
					// Still null when DataFolder has not been set yet.
					if (s_Instance == null) EnsureInitialized();
					return s_Instance;
				}
			}

			private Database(string folder)
			{
				// Assigned first because InitializeFromDataFiles reaches UpdateHoursSkew, which
				// reads Instance. A null s_Instance there would make EnsureInitialized build a
				// second Database.
				s_Instance = this;
				Time.TimeSynched += Time_TimeSynched;
				_dataFolder = folder;
				_indexPath = _dataFolder + "localIndex.txt";
				Utilities.Paths.EnsureDirectoryExists(folder);
				InitializeFromDataFiles();
			}

			private void Time_TimeSynched()
			{
				// After a clock sync, the grid size is recomputed and the region's hour skew is
				// refreshed.
				MetaData?.Initialize();
				_lastRegion?.UpdateRelativeHours(true);
			}

			/// <summary>
			/// _regions is set only after a successful load and is cleared by DisposeAllRegions.
			/// </summary>
			public static bool IsReadyForUse => (Instance != null && Instance._regions != null);
			/// <summary>
			/// With no instance or no region, the data counts as too old.
			/// </summary>
			public static bool IsDataTooOld => Instance?._lastRegion?.IsDataTooOld ?? true;
			public static bool IsReadyAndRecent => IsReadyForUse && !IsDataTooOld;

			public static void UpdateHoursSkew(bool forced)
			{
				if (IsReadyForUse)
				{
					Instance._lastRegion?.UpdateRelativeHours(forced);
				}
			}

			/// <summary>
			/// Also false while the query time sits at or above MaxMinutesThreshold, the "off"
			/// position.
			/// </summary>
			public static bool IsEnabled => (IsReadyAndRecent && Instance.Times.QueryMinutesAhead < MaxMinutesThreshold);

			public static void SetEnabled()
			{
			}

			public void SetQueryMinutesAheadToDefault()
			{
				if (!IsReadyAndRecent)
				{
					return;
				}
				FlightPlan plan = CurrentState.FlightPlan;
				// The plan's departure time is the default, and an open filed plan's departure
				// overrides it.
				DateTime baseTimeUTC = plan.DepartureTimeUTC;
				FlightPlan.FiledPlan filedPlan = plan.AssociatedFiledPlan;
				if (filedPlan != null && filedPlan.IsOpen)
				{
					baseTimeUTC = filedPlan.DepartureTimeUTC;
				}
				// The query time is clamped to no earlier than 48 h before now, rounded to 15
				// minutes.
				DateTime coudTimeStamp = Utilities.RoundDateTimeTo15Min("Clouds.SetQueryMinutesAheadToDefault", Time.UtcNow.AddHours(-48));
				if (baseTimeUTC < coudTimeStamp)
				{
					baseTimeUTC = coudTimeStamp; // far in the past-- several days
				}

				this.Times.SetQueryTimeUTC("CloudsDB.SetDefaultMinAhead", baseTimeUTC);
			}

			public TimeSpan GetForecastAge()
			{
				// Positive when the data time stamp lies in the past.
				return Time.UtcNow - TimeStampUTC;
			}

			public Time.RelativeTime Times => _Times;

			public DateTime TimeStampUTC => Times.TimeStampUTC;

			/// <summary>
			/// Passed to the RelativeTime constructor below as its change callback.
			/// </summary>
			private static void _RaiseQueryMinutesChanged(int minutesAhead)
			{
				QueryMinutesChanged?.Invoke(minutesAhead);
			}
			public static event Action<int> QueryMinutesChanged;

			public void InitializeFromDataFiles()
			{
				if (!_InitializeFromDataFiles())
				{
					bool exists = Utilities.Paths.FileExists(_indexPath);
					Log.Warn("Clouds.DataFiles - not found or not usable: {0}, {1}", exists, _indexPath);
					// Clears _regions so IsReadyForUse turns false after a failed load.
					DisposeAllRegions();
				}
			}

			private bool _InitializeFromDataFiles()
			{
				try
				{
					DateTime indexTimeStamp;

					// The index is read from disk only when no package list exists yet. After a
					// download, _ParseIndex has already filled it.
					if (_includedPackages.Count == 0)
					{
						if (!Utilities.Paths.FileExists(_indexPath))
						{
							return false;
						}
						// Only reached when the package list is empty, such as at start-up.
						StreamReader inx = new StreamReader(_indexPath);
						string indexContent = inx.ReadToEnd();
						inx.Close();
						_ParseIndex(indexContent, out indexTimeStamp, _expectedFormat, _includedPackages);
						Times.SetTimeStampUTC("Clouds.InitFromDF", indexTimeStamp);
					}


					List<string> files = new List<string>(Directory.GetFiles(_dataFolder, "*.CloudDB"));

					// Iterates backwards so RemoveAt does not skip entries.
					for (int i = files.Count - 1; i >= 0; i--)
					{
						string file = files[i];
						bool canUse = false;
						foreach (string pack in _includedPackages)
						{
							int injectPos = file.IndexOf(pack);
							int injectEnd = injectPos + pack.Length;
							// A package name must follow a '/' and be followed by '.' or '_', so
							// one name that is a prefix of another does not match.
							if (injectPos > 0 && file[injectPos - 1] == '/')
							{
								// Example: package AB matches .../AB_1.CloudDB and .../AB.CloudDB
								// but not .../ABC_1.CloudDB, where C follows the name.
								if (file[injectEnd] == '.' || file[injectEnd] == '_')
								{
									canUse = true;
									break;
								}
							}
						}
						if (!canUse)
						{
							files.RemoveAt(i);
						}
					}
					if (files.Count == 0)
					{
						return false;
					}
					// Sized to the file count. Corrupted files leave null slots at the end, which
					// _GetRegionForLocation skips.
					_regions = new Region[files.Count];
					int fileIdx = 0;
					foreach (string path in files)
					{
						Region reg = new Region(path);
						// Corrupted regions are logged and left out, so fileIdx counts only usable
						// ones.
						if (reg.IsCorrupted)
						{
							Log.Error("Corrupted Clouds Region: {0}", path);
						}
						else
						{
							_regions[fileIdx++] = reg;
						}
					}
					if (fileIdx == 0)
					{
						return false;
					}
					// The first usable region becomes current and becomes the round-robin start.
					_SetLastRegion(_regions[0]);
					_lastSuccessfulIndex = 0;
					if (_lastRegion.DbDateTimeUTC != TimeStampUTC)
					{
						Log.ErrorLimited("Clouds first Time Slice DBTime should match File Time Stamp: {0} != {1}", _lastRegion.DbDateTimeUTC, TimeStampUTC);
					}

					// Computes HoursSkew for the new region. IsReadyForUse is already true here
					// because s_Instance and _regions are set.
					UpdateHoursSkew(true);
					// The data is treated as unusable when the snapshot time is more than 48 h in
					// the past.
					if (_lastRegion.HoursSkew < -48)
					{
						DisposeAllRegions();
						return false;
					}
					Log.Info("Clouds.InitFromFiles() - completed: {0}", _regions.Length);  
					return true;
				}
				catch (Exception e)
				{
					Log.WarnLimited("Clouds.InitFromFiles() - failed: {0}", e);
					return false;
				}
			}

			private void _SetLastRegion(Region region)
			{
				// Null is ignored. Resetting _lastRegionIndex and the region's cached hour makes
				// the next lookups reload, and MetaData follows the region.
				if (region != null)
				{
					_lastRegion = region;
					_lastRegionIndex = -99;
					_lastRegion.ResetCacheHoursAhead();
					MetaData = region.MetaData;
				}
			}

			/// <summary>
			/// Raised by InstallDatafiles after the new files are loaded.
			/// </summary>
			public static event Action<Database> DatabaseUpdated;

			public MetaData MetaData { get; private set; }

			public void EnsureQueryMinutesAhead(int minutesAhead = int.MinValue)
			{
				// int.MinValue keeps the current query time. Either way, the current region's
				// slice for that time is loaded.
				if (minutesAhead != int.MinValue)
					Times.SetQueryMinutesAhead("CloudsDB.EnsureQueryMin", minutesAhead);
				_lastRegion?.EnsureCacheLoaded(Times.QueryHoursAhead);
			}

			public struct IndexResult
			{
				/// <summary>
				/// -2 and -1 mark the two failure kinds, and IsValid requires 0 or more.
				/// </summary>
				public static IndexResult Null = new Clouds.Database.IndexResult() { RegionIndex = -2 };
				public static IndexResult NotFound = new Clouds.Database.IndexResult() { RegionIndex = -1 };

				public sbyte RegionIndex;
				public short LtIndex;
				public short LgIndex;

				public bool IsValid => (RegionIndex >= 0);

				/// <summary>
				/// Compares grid indices only, not the region.
				/// </summary>
				public bool IsLtLgChanged(ref IndexResult other)
				{
					return LgIndex != other.LgIndex || LtIndex != other.LtIndex;
				}

				public override string ToString()
				{
					return $"Indices({RegionIndex}: {LtIndex}, {LgIndex})";
				}
			}

			/// <summary>
			/// The indices may fall outside the grid. Region.GetData rejects them and returns
			/// Cloud.Null.
			/// </summary>
			public bool FindIndexResult(ref Coordinate location, ref Clouds.Database.IndexResult result)
			{
				if (!_GetRegionForLocation(location))
				{
					result = Clouds.Database.IndexResult.NotFound;
					return false;
				}
				result.RegionIndex = _lastSuccessfulIndex;
				_lastRegion.FindLatLonIndex(ref location, out result.LtIndex, out result.LgIndex);
				return true;
			}

			public Region LastRegion => _lastRegion;


		
			public Cloud GetData(IndexResult indices, int hoursAhead)
			{
				// This uses _lastRegionIndex, which this method sets and _SetLastRegion clears,
				// while FindIndexResult returns _lastSuccessfulIndex, which this method sets with
				// _lastRegion. Both must refer to _regions.
				if (indices.RegionIndex == _lastRegionIndex)
				{
					return _lastRegion.GetData(hoursAhead, indices.LtIndex, indices.LgIndex);
				}
				// Null and NotFound carry negative indices and give Cloud.Null.
				if (indices.RegionIndex < 0)
				{
					return Cloud.Null;
				}

				Region lastRegion = _regions[indices.RegionIndex];
				_lastRegion = lastRegion;
				_lastRegionIndex = indices.RegionIndex;
				_lastSuccessfulIndex = indices.RegionIndex;

				return lastRegion.GetData(hoursAhead, indices.LtIndex, indices.LgIndex);
			}

			public Cloud GetData(int hoursAhead, Coordinate location)
			{
				if (!_GetRegionForLocation(location))
				{
					return Cloud.Null;
				}

				return _lastRegion.GetData(hoursAhead, location);
			}

			private bool _GetRegionForLocation(Coordinate location)
			{
				if (_lastRegion == null)
				{
					// Before any load has succeeded, there is nothing to search.
					if (_regions == null)
					{
						return false;
					}
					_lastSuccessfulIndex = 0;
					_SetLastRegion(_regions[0]);
				}
				if (_lastRegion.Area.ContainsCoord(location))
				{
					return true;
				}

				// Round-robin search from the last hit, stopping once it wraps back to the start.
				int startIndex = _lastSuccessfulIndex;
				int tryIndex = startIndex;
				// Example: with three regions and start 1, it tries 2, then 0, then stops on
				// reaching 1 again. With one region, the first step wraps to the start and ends
				// the search.
				do
				{
					if (++tryIndex >= _regions.Length)
					{
						tryIndex = 0;
					}
					if (tryIndex == startIndex)
					{
						break;
					}
					Region tryRegion = _regions[tryIndex];
					if (tryRegion != null && tryRegion.Area.ContainsCoord(location))
					{
						// The match becomes the next starting point and the current region.
						_lastSuccessfulIndex = (sbyte)tryIndex;
						_SetLastRegion(tryRegion);
						return true;
					}
				} while (true);
				return false;
			}

		


			/// <summary>
			/// values must be ascending. The last entry is reserved for thresholds at or above
			/// MaxMinutesThreshold and is skipped by the search.
			/// </summary>
			public int FindClosestTimeIndex(int minsAhead, int[] values) => _FindClosestTimeIndex(minsAhead, values);

			internal static int _FindClosestTimeIndex(int minsAhead, int[] values)
			{
				if (minsAhead >= MaxMinutesThreshold)
				{
					return values.Length - 1;
				}
				// Starts above any real entry so the last searchable entry has a neighbour to
				// compare against.
				int prevVal = MaxMinutesAhead;
				for (int i = values.Length - 2; i >= 0; i--)
				{
					int val = values[i];

					// Example with values {0, 60, 120, off}: 100 gives index 2 (20 from 120 beats
					// 40 from 60), 90 gives index 1 on the tie, and anything below 0 falls through
					// to index 0.
					if (minsAhead >= val)
					{
						// Picks the nearer of the two neighbours. Ties go to the lower index.
						if (prevVal - minsAhead < (minsAhead - val))
						{
							return i + 1;
						}
						return i;
					}
					prevVal = val;
				}
				return 0;
			}


			public const int MaxMinutesAhead = 999999999;
			/// <summary>
			/// Minute values at or above this mean "off" and map to no time.
			/// </summary>
			public const int MaxMinutesThreshold = 999_000_000;

			public int GetActualMinutesAhead()
			{
				// Difference in whole minutes between the query's local time and now.
				return (int)Math.Round((GetLocalDateTimeFromMinutesAhead(Times.QueryMinutesAhead) - Time.Now).TotalMinutes);
			}


			public string GetLocalDateTimeTextFromMinutesAhead(int minutesAhead, bool includeDate)
			{
				return GetLocalDateTimeTextFromMinutesAhead(minutesAhead, includeDate, out _);
			}

			public string GetLocalDateTimeTextFromMinutesAhead(int minutesAhead, bool includeDate, out int min)
			{
				DateTime time = GetLocalDateTimeFromMinutesAhead(minutesAhead);
				// min is taken before the "off" check, so callers get 0 minutes for [OFF].
				min = time.Minute;
				// MinValue is the marker for "off" or "no region".
				if (time == DateTime.MinValue)
				{
					return "[OFF]";
				}
				int hour = time.Hour;
				string timeText = "am";
				string dateText = includeDate ? time.ToString(", MMM dd") : "";
				// 12-hour clock: hour 0 shows 12am, hour 12 stays 12pm and hour 13 shows 1pm, with
				// minutes always as two digits.
				if (hour >= 12)
				{
					if (hour > 12) hour -= 12;
					timeText = "pm";
				}
				else if (hour == 0)
				{
					hour = 12;
				}
				return hour.ToString() + ":" + min.ToString("00") + timeText + dateText;
			}

			public DateTime GetLocalDateTimeFromMinutesAhead(int minutesAhead)
			{
				if (minutesAhead >= MaxMinutesThreshold || _lastRegion == null)
				{
					return DateTime.MinValue;
				}
				// Minutes count from the region's data time in local time, not from now.
				return Utilities.NoRoundDateTimeTo15Min("Clouds.GetLocalDateTimeFromMinutesAhead", _lastRegion.DbDataTimeLocal + TimeSpan.FromMinutes(minutesAhead));
			}

			public static string BaseDownloadURL => Manifest.WxBaseURL;

			public void ForceRefresh()
			{
				// The next UpdateDataFiles downloads packages even when the index is unchanged,
				// and it clears the flag once downloading starts.
				ForceNextUpdate = true;
			}


			private DateTime _ParseTimeStamp(string yyyyMMddHH)
			{
				return DateTime.ParseExact(yyyyMMddHH, "yyyyMMddHH", System.Globalization.CultureInfo.InvariantCulture);
			}

		
			/// <summary>
			/// Steps: read the local index, empty Unzips/, download and compare the server index,
			/// download and unzip each included package, then install. Returns true when nothing
			/// needed updating or the install ran, and false when downloads failed or an exception
			/// was thrown.
			/// </summary>
			public bool UpdateDataFiles()
			{
				string unzipPath = _dataFolder + "Unzips/";
				try
				{
					string localIndexContent = "";
					if (Utilities.Paths.FileExists(_indexPath))
					{
						Log.Info("Clouds.UpdateDataFile() - index Found: {0}", _indexPath);
						StreamReader inx = new StreamReader(_indexPath);
						localIndexContent = inx.ReadToEnd();
						inx.Close();
					}
					else
					{
						Log.Warn("Clouds.UpdateDataFile() - index NOT found: {0}", _indexPath);
					}

					Utilities.Paths.EnsureDirectoryExists(unzipPath);
					// Clears leftovers from a previous run before the index is downloaded into the
					// same folder.
					Utilities.Paths.TryDeleteDirectoryContents(unzipPath, false);
					DateTime timeStamp;
					string indexContent;
					// False means either no update is needed or the index could not be fetched or
					// parsed. Both cases report "up-to-date".
					if (!_DownloadIndexFromServer(unzipPath, ref localIndexContent, out timeStamp, out indexContent))
					{
						Log.Info("Clouds.DataFile - already up-to-date: {0}", timeStamp);
						Times.SetTimeStampUTC("Clouds.UpdateDF-SAME", timeStamp);
						return true;
					}
					Log.Info("Clouds.DataFile - out-of-date, prepping to download: {0}", timeStamp);

					ForceNextUpdate = false;

					bool downloaded = false;
					bool unzipped = false;
					foreach (string packName in _includedPackages)
					{
						// Only the text before any ':' names the zip on the server.
						string zipFile = packName.Split(':')[0] + ".zip";
						bool success = _DownloadFromServer(BaseDownloadURL, UrlPath, true, unzipPath, "", zipFile, 0, null, iCRC.Null);
						if (success)
						{
							downloaded = true;
							string zipPath = unzipPath + zipFile;
							// Success means at least one package downloaded and unzipped, not all
							// of them.
							unzipped |= _Unzip(zipPath, unzipPath);
						}
					}

					if (!downloaded || !unzipped)
					{
						// At least one package must both download and unzip. Otherwise the
						// previously installed data stays in place.
						CurrentState.App.MessageControl.AddMessage(5, "Clouds Update FAILED");
						return false;
					}
					InstallDatafiles(unzipPath, _dataFolder, timeStamp, indexContent);
					Log.Info("Clouds.Data Updated: {0}", unzipPath);

					CurrentState.App.MessageControl.AddMessage(5, "Clouds Update Complete");
					return true;
				}
				catch (Exception e)
				{
					CurrentState.App.MessageControl.AddMessage(5, "Clouds Update FAILURE");
					Log.Warn("Clouds.Database.UpdateFiles() - failed: {0}", e);
					return false;
				}
				finally
				{
					// Runs on every return path, so unzipped files never remain after an install.
					Utilities.Paths.TryDeleteDirectoryContents(unzipPath);
				}
			}

			/// <summary>
			/// Guards region loading and disposal. DisposeAllRegions, InstallDatafiles, Layer's
			/// query and Region.EnsureCacheLoaded all take it.
			/// </summary>
			public static readonly object DataLock = new object();


			/// <summary>
			/// Static, so the query time and time stamp survive re-creation of regions. Times
			/// returns this object.
			/// </summary>
			internal static Time.RelativeTime _Times = new Time.RelativeTime("Clouds", _RaiseQueryMinutesChanged, Winds.Database._Times);
			public static string UrlPath = "wxdata/Clouds/";

			public void DisposeAllRegions()
			{
				// Layer.Instance.Reset runs under the same lock so the renderable does not outlive
				// its regions.
				Lock.Execute(DataLock, "InstallDatafiles", () =>
					{
						if (_regions != null)
						{
							// Each region closes its file reader and returns its slice buffer to
							// the shared pool.
							foreach (Region reg in _regions)
							{
								if (reg != null)
								{
									reg.Dispose();
								}
							}
							_regions = null;
							Layer.Instance.Reset();

						}
					}, 300);
			}

			/// <summary>
			/// Order inside the lock: dispose the regions, empty the data folder, write the new
			/// index and time stamp, reject data older than two days, move the files, reload, reset
			/// the layer's query and raise DatabaseUpdated.
			/// </summary>
			public void InstallDatafiles(string unzipPath, string dataFolder, DateTime timeStamp, string indexContent)
			{
				try
				{
					string[] files = Directory.GetFiles(unzipPath, "*.CloudDB");
					Lock.Execute(DataLock, "InstallDatafiles", () =>
						{
							DisposeAllRegions();

							// Deletes the installed data before the new files are moved in. When
							// the timestamp is older than 2 days, the return below leaves the
							// folder holding only the new index.
							Utilities.Paths.TryDeleteDirectoryContents(dataFolder, false);

							StreamWriter idxWriter = new StreamWriter(_indexPath, false);
							idxWriter.Write(indexContent);
							idxWriter.Close();
							Times.SetTimeStampUTC("Clouds.InstallDF", timeStamp);

							if (GetForecastAge().TotalDays > 2)
							{
								Log.Warn("Clouds.InstallDatafiles() - TimeStamp on Server wrong! Too old: {0} >> {1}", Time.UtcNow, TimeStampUTC);
								return;
							}
							foreach (string file in files)
							{
								string fileName = Utilities.Paths.GetFileNameFromPath(file);
								try
								{
									File.Move(file, dataFolder + fileName);
								}
								catch (Exception)
								{
									// A failed move is logged, and the remaining files still move.
									Log.Warn("Clouds.DB - File Move failed: {0} => {1}", file, dataFolder + fileName);
								}
							}
							InitializeFromDataFiles();
							// Makes the next Layer.Render query the grid again against the new
							// regions.
							Layer.Instance.ResetQuery();
							if (Clouds.Database.DatabaseUpdated != null)
							{
								Database.DatabaseUpdated(this);
							}
						}, 300);
				}
				catch (Exception e)
				{
					Log.Error("Clouds.DB.InstallDatafiles() - failed: {0}, {1}, {2}", unzipPath, dataFolder, e);
				}
			}

			internal static void _FilterPackages(List<string> packages, List<string> includedPackages)
			{
				includedPackages.Clear();
				// Text before the first ':' of the download selections. It stays empty when the
				// selections have no ':' after position 0.
				string premParts = "";
				string rawParts = CurrentState.Settings.DownloadSelections;
				if (rawParts != null)
				{
					int semiPos = rawParts.IndexOf(':');
					if (semiPos > 0)
					{
						premParts = rawParts.Substring(0, semiPos);
					}
				}
				// Walks backwards so RemoveAt keeps earlier indices valid. As a result,
				// includedPackages ends up in reverse index order.
				for (int i = packages.Count - 1; i >= 0; i--)
				{
					// A line without ':' makes parts[1] throw, and _ParseIndex catches that and
					// reports failure.
					string[] parts = packages[i].Split(':');
					// Package lines look like "name:REQS". REQS is ALWAYS or a comma list matched
					// against the text before the first ':' of the download selections.
					bool include = parts[1] == "ALWAYS";
					if (!include)
						foreach (string reqStr in parts[1].Split(','))
						{
							// This is a substring test: premParts "AB,CD" accepts a package listed
							// as "x:CD" and also one listed as "x:B".
							if (premParts.Contains(reqStr))
							{
								include = true;
								break;
							}
						}
					if (!include)
					{
						packages.RemoveAt(i);
						continue;
					}
					includedPackages.Add(parts[0]);
				}
			}

			internal static bool _Unzip(string zipPath, string targetFolder)
			{
				Unzip.InflateZipFile unzipper = new Unzip.InflateZipFile();
				try
				{
					// OpenZipFile and DecompressZipFile return true on failure.
					if (unzipper.OpenZipFile(zipPath))
					{
						Log.ErrorLimited("_UnzipTestServerFiles() - failed to open Zip File: {0}", zipPath);
						return false;
					}

					// A failed entry is logged, the rest still extract, and the method still
					// returns true.
					foreach (var fileHeader in unzipper.ZipDir)
					{
						if (unzipper.DecompressZipFile(fileHeader, targetFolder, null, true, true))
						{
							Log.Error("_UnzipTestServerFiles() - Failed: {0}", fileHeader.FileName);
						}
					}
					return true;
				}
				catch (Exception e)
				{
					Log.Error("_UnzipTestServerFiles() - Failed: {0}, {1}", zipPath, e);
					return false;
				}
				finally
				{
					// release file handle to the zip file, thus no conflict
					if (unzipper != null)
					{
						unzipper.CloseZipFile();
					}
				}
			}

			/// <summary>
			/// Set by ForceRefresh and cleared by UpdateDataFiles once downloading starts.
			/// </summary>
			public bool ForceNextUpdate;

			private bool _DownloadIndexFromServer(string unzipPath, ref string localIndexContent, out DateTime timeStamp, out string indexContent)
			{
				indexContent = "";
				// Defaults returned when the download fails.
				timeStamp = Time.UtcNow;
				bool success = _DownloadFromServer(BaseDownloadURL, UrlPath, true, unzipPath, "", "index.txt", 0, null, iCRC.Null);
				if (!success)
				{
					return false;
				}
				if (!IsReadyForUse && !string.IsNullOrEmpty(localIndexContent))
				{
					Log.Warn("Clouds.DownloadIndex()- local data is corrupted, deleting index: {0}", _indexPath);
					// Clearing the caller's copy makes the comparison below report a change, so
					// the broken install is replaced.
					localIndexContent = "";
					Utilities.Paths.TryDeleteFile(_indexPath);
				}
				StreamReader inx = new StreamReader(unzipPath + "index.txt");
				indexContent = inx.ReadToEnd();
				inx.Close();


				if (!_ParseIndex(indexContent, out timeStamp, _expectedFormat, _includedPackages))
				{
					Log.Warn("Clouds.DB.ParseIndex() - failed!");
					return false;
				}

				bool isUpdateNeeded = localIndexContent != indexContent;
				// A non-short-circuit OR. ForceNextUpdate triggers a download even when the index
				// is unchanged.
				return ForceNextUpdate | isUpdateNeeded;
			}

			internal static bool _ParseIndex(string indexContent, out DateTime timeStamp, string expectedFormat, List<string> includedPackages)
			{
				try
				{
					if (indexContent.StartsWith("File not found:"))
					{
						Log.Warn("Clouds.DB-ParseIndex - FILE NOT FOUND");
						timeStamp = Time.UtcNow;
						return false;
					}

					// Index layout: a format line, a time stamp line, a package count line, then
					// one package per line up to the first empty line or the end.
					TextReader lines = new StringReader(indexContent);
					string format = lines.ReadLine();
					string dateTimeStamp = lines.ReadLine();
					// Accepts both "yyyy-MM-dd_HH" and "yyyyMMddHH", told apart by whether
					// character 4 is a dash.
					if (dateTimeStamp[4] == '-')
					{
						timeStamp = DateTime.ParseExact(dateTimeStamp, "yyyy-MM-dd_HH", System.Globalization.CultureInfo.InvariantCulture);
					}
					else
					{
						timeStamp = DateTime.ParseExact(dateTimeStamp, "yyyyMMddHH", System.Globalization.CultureInfo.InvariantCulture);
					}
					// Only DateTime.MinValue has zero ticks.
					if (timeStamp.Ticks == 0)
					{
						timeStamp = Time.UtcNow;
					}
					// The time stamp is set before this check, so callers receive it even when the
					// format is rejected.
					if (format != expectedFormat)
					{
						Log.WarnLimited("Clouds.DownloadIndexFromServer() - wrong format version: {0} != {1}", format, expectedFormat);
						return false;
					}
					// The stated count only sizes the list. Reading stops at the first empty line.
					List<string> list = new List<string>(int.Parse(lines.ReadLine())); // packageCount
					while (true)
					{
						string fileName = lines.ReadLine();
						if (string.IsNullOrEmpty(fileName)) break;
						list.Add(fileName);    // package
					}

					_FilterPackages(list, includedPackages);
					return true;
				}
				catch (Exception e)
				{
					Log.ErrorLimited("Clouds.ParseIndex() - failed: {0},\n{1}", e.Message, indexContent);
					timeStamp = DateTime.UtcNow;
					return false;
				}
			}

			internal static bool _DownloadFromServer(string baseUrl, string basePath, bool useGetApsx, string targetFolder, string subFolder, string filename, long expectedByteLength, int? size, iCRC crc)
			{
				try
				{
					// The full path on the server at baseUrl is basePath + subFolder + filename.
					string fullUrlPath = basePath + subFolder + filename;
					if (!Downloader.DownloadFile(baseUrl, fullUrlPath, useGetApsx, targetFolder, filename, subFolder, null, null, null, size, crc, false))
					{
						Log.Warn("Clouds.DownloadFile() - failed: {0}", filename);
						return false;
					}
					return true;
				}
				catch (Exception e)
				{
					Log.Error("Radar.DownloadFromServer() - exception: {0}, {1}, {2}, {3}, {4}", baseUrl, targetFolder, subFolder, filename, e);
					return false;
				}
			}
		}

		public static class Filenaming
		{
			/// <summary>
			/// Expects "yyyyMMdd_HH_hh_hh", where HH must equal the sum of the last two fields. A
			/// mismatch only sets err. HH may exceed 23 and rolls over into days.
			/// </summary>
			public static DateTime ParseFilenameDateHrs(string fileName, out int year, out int month, out int day, out int hrs, out string err)
			{
				err = null;
				int idx = 0;
				year = _ParseInt(fileName, ref idx, 4);
				month = _ParseInt(fileName, ref idx, 2);
				day = _ParseInt(fileName, ref idx, 2);
				// Separators are skipped without being checked.
				idx++; //'_'
				hrs = _ParseInt(fileName, ref idx, 2);
				idx++;  //'_'
				int hrs1 = _ParseInt(fileName, ref idx, 2);
				idx++;  //'_'
				int hrs2 = _ParseInt(fileName, ref idx, 2);

				int hrsX = hrs1 + hrs2;
				if (hrsX != hrs)
				{
					err = $"Hours Mismatch: {hrs} vs {hrsX}";
				}
				int dayAdds = 0;
				// Example: hrs 30 leaves 6 and adds one day.
				while (hrs >= 24)
				{
					hrs = hrs - 24;
					dayAdds++;
				}
				DateTime retVal = new DateTime(year, month, day, hrs, 0, 0, DateTimeKind.Utc);
				if (dayAdds > 0)
				{
					retVal = retVal.AddDays(dayAdds);
				}

				return retVal;
			}

			private static int _ParseInt(string fullStr, ref int startIndex, int length)
			{
				int retVal;
				// Non-digit text parses as 0, and a string shorter than the field makes Substring
				// throw.
				int.TryParse(fullStr.Substring(startIndex, length), out retVal);
				startIndex += length;
				return retVal;
			}

			public static DateTime GetFileDateFromFilename(string filename)
			{
				// Characters 3 to 12 of the name hold the ten yyyyMMddHH digits.
				return GetFileDateForDateHrs(filename.Substring(3, 10));
			}

			public static DateTime GetFileDateForDateHrs(string dateHrsStr)
			{
				long dateHrs;
				if (!Int64.TryParse(dateHrsStr, out dateHrs))
				{
					// Unparsable text falls back to the current time.
					return DateTime.UtcNow;
				}
				return GetFileDateForDateHrs(dateHrs);
			}

			/// <summary>
			/// Splits a yyyyMMddHH number from the right. For example, 2024061518 gives hrs 18, day
			/// 15, month 6, year 2024.
			/// </summary>
			public static DateTime GetFileDateForDateHrs(long dateHrs)
			{
				int hrs, day, month, year;
				int rest = _GetDatePartAtEnd(dateHrs, 100, out hrs);
				rest = _GetDatePartAtEnd(rest, 100, out day);
				year = _GetDatePartAtEnd(rest, 100, out month);
				// Kind is Unspecified here, unlike ParseFilenameDateHrs, which marks Utc.
				return new DateTime(year, month, day, hrs, 0, 0);
			}

			private static int _GetDatePartAtEnd(long dateVal, long maxValP1, out int partVal)
			{
				// Example: 123456 with 100 sets partVal to 56 and returns 1234.
				partVal = (int)(dateVal % maxValP1);
				dateVal -= partVal;
				dateVal /= maxValP1;
				return (int)dateVal;
			}
		}

		/// <summary>
		/// An RGBA bitmap with one pixel per grid cell, filled by Region.GenImg and uploaded by
		/// Renderable. The Last* fields record the slice, mode and layer focus it was built for, so
		/// NeedsUpdate can tell when it is stale.
		/// </summary>
		public class CloudImage
		{
			private static int s_ID = 0;

			public MetaData LastMetaData;
			public Weather.FullCloudMode LastCloudMode;
			public int LastCloudLayerFocus = -1;

            public Region Region { get; private set; }

            public readonly SKBitmap RenderImage;

            public int ID;

			private CloudImage(Region owner)
			{
				// Counts created images only; reuse from the pool keeps the existing ID.
				ID = ++s_ID;
				this.Region = owner;
				var imageInfo = new SKImageInfo(Region.MetaData.GridSize.Width, Region.MetaData.GridSize.Height,
					SKColorType.Rgba8888, SKAlphaType.Opaque);

				RenderImage = new SKBitmap(imageInfo);
			}

			public bool NeedsUpdate()
			{
				// Compares the MetaData object by reference, so a change to an hour slice with a
				// different MetaData instance triggers a rebuild.
				return (LastMetaData != Region.CurrentMetaData || LastCloudMode != Weather.CurrentFullCloudMode ||
					LastCloudLayerFocus != Weather.CurrentCloudLayerFocus);
			}

			private static Queue<CloudImage> s_Pool = new Queue<CloudImage>();

			/// <summary>
			/// Pooled images keep the size of the region they were created for, while the caller's
			/// region may have a different grid.
			/// </summary>
			public static CloudImage GetOrCreate(Region owner)
			{
				CloudImage res = s_Pool.Count == 0 ? new CloudImage(owner) : s_Pool.Dequeue();
				res.Region = owner;
				return res;
			}

            public void Recycle()
            {
                s_Pool.Enqueue(this);
            }
        }

		/// <summary>
		/// Map layer for clouds. Render decides whether the sampled grid needs a new query (the
		/// view left the cached rectangle, the scale drifted or the hour changed). It then
		/// regenerates the CloudImage when stale and draws it through Renderable, either directly
		/// or as a GL render task. Its constructor sets Database.DataFolder, which must happen
		/// before Database.Instance is used.
		/// </summary>
		public class Layer : Map.VectorLayer, AviationMap.IClickableLayer, IHasOpacity
		{
			public static Layer Instance { get; private set; }

			public static bool Enabled { get => Weather.AreCloudsShown;
				set => Weather.AllowCloudsToShow = value;
			}

			public SectorTree<Obstruction> ActiveDataSet;
			public readonly SectorTree<Obstruction> HighestDetailData;

			/// <summary>
			/// Minimum on-screen spacing in pixels, used to widen the sampling step in
			/// _2QueryClouds.
			/// </summary>
			private int MinPixelSpacing = 3;
			/// <summary>
			/// Samples in row-major order, rows from the south, filled by _2QueryClouds.
			/// </summary>
			private List<Clouds.Cloud> _results = new List<Clouds.Cloud>(200);

			private GeoRectangle _lastQueryRectangle;
			private int _rezLtBU = 0;
			private int _rezLgBU = 0;
			private int _ltCount = 0;
			private int _lgCount = 0;
			/// <summary>
			/// int.MinValue forces a query on the first Render.
			/// </summary>
			private int _lastQueryHoursAhead = int.MinValue;
			private int _lastScaleMin = -1;
			private int _lastScaleMax = -1;
			private int _rezLgIncrement = 1;
			private Coordinate _startCoord;
			/// <summary>
			/// False when the query hour lies outside the region's slices. Render then retries only
			/// every 700 ms.
			/// </summary>
			public bool IsTimeInScope = true;
			private Time _timeToCheckTimeScopeAgain;


			public Database Database => Database.Instance;

			private SKPaint _paint = new SKPaint() { Style = SKPaintStyle.Fill, BlendMode = SKBlendMode.SrcOver, FilterQuality = SKFilterQuality.Low, IsAntialias = true };

			// throbbing if cloud layer focused
			private bool _RRRRRRR;
			private Time _RRRTime;
			public static float ThrobVal = 0;
			/// <summary>
			/// ThrobVal oscillates between the minimum and _throbMax at _throbRate per second.
			/// Going from 0.4 to 0.9 at 2.0 takes 0.25 s per sweep, plus the pause at each end.
			/// </summary>
			private float _throbMin = 0.4f;
			private float _throbMinCvg = 0.4f;
			private float _throbMax = 0.9f;
			private float _throbRate = 2.0f;
			private Time _timeToResumeThrob;
			private Time _lastThrobTime = Time.ApplicationTime;
			internal static SKColor[] _coverageColors;

			public Layer(string dataFolder) : base(Map.VectorLayer.Type.Clouds)
			{
				IsGLEnabled = true;
				// Set before anything calls Database.Instance, which only builds the database once
				// this folder is known.
				Clouds.Database.DataFolder = dataFolder;
				MeasureRenderTime = true;
				_InitCoverageColors();
				Instance = this;
				Winds.Database.QueryAltitudeChanged += Database_QueryAltitudeChanged;
				WeatherModeForm.TimeChanged += WeatherModeForm_TimeChanged;
				Weather.IsCloudCoverageModeChanged += Renderable_IsCvgModeChanged;
				Weather.FullCloudModeChanged += Weather_FullCloudModeChanged;
			}

			private void Weather_FullCloudModeChanged(Weather.FullCloudMode fcm)
			{
				MarkNeedsUpdate();
				_ResetThrob();
			}

			private void Renderable_IsCvgModeChanged(bool isCvg)
			{
				MarkNeedsUpdate();
				_ResetThrob();
			}

			private void WeatherModeForm_TimeChanged(int obj)
			{
				_ResetThrob();
			}

			private void _ResetThrob()
			{
				// Starting at the top with a positive rate makes the next _UpdateThrob overshoot,
				// pause 1.7 s and reverse downward.
				ThrobVal = _throbMax;
				_throbRate = Math.Abs(_throbRate);
			}

			private void Database_QueryAltitudeChanged(Altitude obj)
			{
				// Only marks the image stale and does not start a new grid query.
				_needsUpdate = true;
			}

			public void MarkNeedsUpdate()
			{
				_needsUpdate = true;
			}

			public void Reset()
			{
				// Disposes the shader resources. The next Render builds a new Renderable from the
				// database's current region.
				_needsUpdate = true;
				_renderable?.Dispose();
				_renderable = null;
			}

			private Renderable _renderable = null;
			private bool _isImageDirty = true;
			private bool _needsUpdate = true;

			private List<Cloud> _itemsFoundInClickableLayer = new List<Cloud>();

			private void _InitCoverageColors()
			{
				var defaultColors = new (int val, SKColor col)[]
				{
					(2, SKColors.White),
					(5, SKColors.LightGray),
					(10, SKColors.Gray),
					(20, SKColors.Pink),
					(30, SKColors.Magenta),
					(40, SKColors.Red),
					(50, SKColors.OrangeRed),
					(60, SKColors.Orange),
					(70, SKColors.LightGoldenrodYellow),
					(80, SKColors.GreenYellow),
					(90, SKColors.LightGreen),
					(95, SKColors.Cyan),
					(101, SKColors.CadetBlue)
				};

				// Only the grey ramp is filled, from 230 down to 90 over 0..100. defaultColors is
				// not applied.
				_coverageColors = new SKColor[101];
				var prevVal = defaultColors[0];
				for (int i = 0; i < 101; i++)
				{
					// Example: i = 50 gives 230 - 70 = 160, and i = 100 gives 90.
					byte b = (byte)(230 - (int)(1.4 * i));
					SKColor col = new SKColor(b, b, b);
					_coverageColors[i] = col;
				}
			}

			private void _QueryClouds(Map map)
			{
				var lastRegion = Database.Instance._lastRegion;
				// QueryHoursAhead is relative to now, while the region's slices are relative to
				// its data time. A negative value snaps the query forward to the first slice.
				int hoursAhead = (QueryHoursAhead - lastRegion.HoursSkew);
				if (hoursAhead < 0)
				{
					Clouds.Database.Instance.Times.SetQueryHoursAhead("CloudsLyr.Query", lastRegion.HoursSkew);
					hoursAhead = 0;
				}
				// Example: HoursSkew 2 (data time two hours ahead) and query hour 0 give -2, so
				// the query moves to hour 2 and reads slice 0.
				IsTimeInScope = hoursAhead >= 0 && hoursAhead <= lastRegion.MaxHoursAhead;

				if (IsTimeInScope) _2QueryClouds(map);
				_needsUpdate = true;
				// Remembered so Render does not query again until the hour changes.
				_lastQueryHoursAhead = QueryHoursAhead;

			}

			private void _2QueryClouds(Map map)
			{
				var rect = map.MapInfo.ExtendedGeoMbr;
				int scale = map.MapInfo.ScaleEquiv;
				// The query stays valid while the scale changes by less than about ±3% (1/32).
				int shift = (scale >> 5);

				// Example: scale 32000 gives shift 1000, so the query stays valid from 31000 to
				// 33000.
				_lastScaleMin = (scale - shift);
				_lastScaleMax = (scale + shift);

				var rectSize = rect.GetSize();
				var rezLtMinBU = rectSize.Latitude.BaseUnits >> 4;
				var rezLgMinBU = rectSize.Longitude.BaseUnits >> 4;
				var delta = Coordinate1.FromBaseUnits(rezLtMinBU);
				var deltaLg = Coordinate1.FromBaseUnits(rezLgMinBU);

				// The margin is 1/16 of the view per side, clamped to [983040, 353894400] base
				// units.
				delta.BaseUnits = MathUtil.Clamp(delta.BaseUnits, 983040, Coordinate1.BaseUnitsPer180Degrees);
				deltaLg.BaseUnits = MathUtil.Clamp(deltaLg.BaseUnits, 983040, Coordinate1.BaseUnitsPer180Degrees);
				_lastQueryRectangle = new GeoRectangle(
					new Coordinate(rect.MinCoordinate.Latitude - delta, rect.MinCoordinate.Longitude - deltaLg),
					new Coordinate(rect.MaxCoordinate.Latitude + delta, rect.MaxCoordinate.Longitude + deltaLg));

				// needs to be normalized for 180 crossing
				_lastQueryRectangle.MaxCoordinate.Normalize();
				_lastQueryRectangle.MinCoordinate.Normalize();

				int metaResolutionBU = Database.MetaData.Resolution.BaseUnits;
				_rezLtBU = metaResolutionBU;
				_rezLgBU = metaResolutionBU;
				_rezLgIncrement = 1;

				Coordinate1 w = _lastQueryRectangle.GetWidth();
				Coordinate1 h = _lastQueryRectangle.GetHeight();
				Coordinate midPt = map.MapInfo.CenterLocation;
				// Offsets by one grid cell and measures its on-screen distance, then widens the
				// sampling step until cells are at least addMin pixels apart.
				midPt.Latitude.BaseUnits += metaResolutionBU;
				map.Projection.CoordToScreenXY(midPt, out int ltScreenDelta, out int lgScreenDelta);
				double screenDelta = MathUtil.DistanceBetweenPoints(Constants.Width >> 1, Constants.Height >> 1, ltScreenDelta, lgScreenDelta);
				var screenLt = screenDelta;
				// The minimum spacing is 3 pixels above scale 3,500,000 and (3 × 3) >> 1 = 4
				// pixels otherwise.
				int addMin = (map.MapInfo.Scale > 3_500_000) ? MinPixelSpacing : ((MinPixelSpacing * 3) >> 1);
				while (screenLt < addMin)
				{
					screenLt += screenDelta;
					// Each pass adds one grid resolution, so the latitude step stays a whole
					// multiple of the data resolution.
					_rezLtBU += metaResolutionBU;
				}

				midPt = map.MapInfo.CenterLocation;
				midPt.Longitude.BaseUnits += metaResolutionBU;
				map.Projection.CoordToScreenXY(midPt, out ltScreenDelta, out lgScreenDelta);
				screenDelta = MathUtil.DistanceBetweenPoints(Constants.Width >> 1, Constants.Height >> 1, ltScreenDelta, lgScreenDelta);
				var screenLg = screenDelta;
				while (screenLg < addMin)
				{
					screenLg += screenDelta;
					_rezLgBU += metaResolutionBU;
					_rezLgIncrement++;
				}

				// Three extra samples per axis cover the partial cells at both edges and the
				// snapped start.
				_ltCount = 3 + h.BaseUnits / _rezLtBU;
				_lgCount = 3 + w.BaseUnits / _rezLgBU;

				// Integer division snaps the start down to a multiple of the step (toward zero for
				// negative values).
				Coordinate1 minLat = Coordinate1.FromBaseUnits(((_lastQueryRectangle.MinCoordinate.Latitude.BaseUnits / _rezLtBU) * _rezLtBU));
				Coordinate1 minLon = Coordinate1.FromBaseUnits(((_lastQueryRectangle.MinCoordinate.Longitude.BaseUnits / _rezLgBU) * _rezLgBU));
				_startCoord = new Coordinate(minLat, minLon);

				Coordinate curCoord = _startCoord;
				Coordinate1 startLon = _startCoord.Longitude;

				_results.Clear();
				int slen = 1;
				int maxSamples = _ltCount * _lgCount;
				// Small sample grids are expanded (2x or 4x per axis) by duplicating samples, so
				// sparse views still render a reasonable grid.
				if (maxSamples < 90)
				{
					// Example: 8 × 10 = 80 samples use slen 2 and become 16 × 20, while 5 × 6 = 30
					// samples use slen 4 and become 20 × 24.
					if (maxSamples > 45) slen = 2;
					else slen = 4;
				}
                lock (Database.DataLock)
                {
					for (int lt = 0; lt < _ltCount; lt++)
					{
						curCoord.Longitude = startLon;
						for (int lg = 0; lg < _lgCount; lg++)
						{
							// The database turns the query hour into a slice using the region's
							// skew and picks the region that contains the point.
							Clouds.Cloud fc = Database.GetData(QueryHoursAhead, curCoord);
							_results.Add(fc);
							curCoord.Longitude.BaseUnits += _rezLgBU;
							// Wraps past 180° by subtracting 360°. The constant is twice the 180°
							// limit.
							if (curCoord.Longitude.BaseUnits > Coordinate1.BaseUnitsPer180Degrees)
							{
								curCoord.Longitude.BaseUnits -= Coordinate1.BaseUnitsPer360Degrees; // make it line up from 180-179 not 180-to360
							}


						}
						curCoord.Latitude.BaseUnits += _rezLtBU;
					}
				}

				if (slen != 1)
				{
					var samples = _results.ToArray();
					// Each source row is widened slen times along longitude and then appended slen
					// times, so one sample fills an slen × slen block.
					var expandedRow = new Clouds.Cloud[_lgCount * slen];
					_results.Clear();
					int i = 0;
					for (int lt = 0; lt < _ltCount; lt++)
					{
						for (int l = 0; l < _lgCount; l++)
						{
							var sample = samples[i++];
							for (int s = 0; s < slen; s++)
							{
								expandedRow[l * slen + s] = sample;
							}
						}
						for (int s = 0; s < slen; s++)
						{
							_results.AddRange(expandedRow);
						}
					}
					_ltCount *= slen;
					_lgCount *= slen;
					// Steps shrink by slen so the counts times the steps still span the same area.
					_rezLtBU /= slen;
					_rezLgBU /= slen;
				}

			}

			public int QueryHoursAhead => Clouds.Database.Instance.Times.QueryHoursAhead;
			public int QueryMinutesAhead => Clouds.Database.Instance.Times.QueryMinutesAhead;



			public void ResetQuery()
			{
				// Clears the cached query extents and hour so the next Render queries again.
				_lastQueryRectangle = default(GeoRectangle);
				_lastScaleMin = _lastScaleMax = 0;
				_lastQueryHoursAhead = int.MinValue;
				IsTimeInScope = true;
			}

			public Altitude QueryAltitude => Winds.Layer.Instance.QueryAltitude;

			public override void Render(Map map)
			{
				if (!Enabled)
				{
					return;
				}
				if (!Database.IsEnabled)
				{
					return;
				}


				if (map.QuickDrawMode || AviationMap.Instance.IsPinchInProgress)
				{
					return;
				}

				// Out-of-scope checks are throttled to at most one attempt per 700 ms.
				if (!IsTimeInScope)
				{
					if (Time.ApplicationTime < _timeToCheckTimeScopeAgain)
					{
						return;
					}
					_timeToCheckTimeScopeAgain = Time.ApplicationTime + Time.FromMilliseconds(700);
				}

				bool scaleOutOfRange = !(map.MapInfo.ScaleEquiv >= _lastScaleMin) || !(map.MapInfo.ScaleEquiv <= _lastScaleMax);
				// True when the query hour has changed since the last query.
				bool needsNewQuery = (_lastQueryHoursAhead != QueryHoursAhead);
				// A non-short-circuit OR so all three checks are evaluated. A new query runs when
				// the view leaves the cached rectangle, the scale drifts, or the hour changes.
				if (!_lastQueryRectangle.Encloses(map.MapInfo.ExtendedGeoMbr) | scaleOutOfRange | needsNewQuery)
				{
					Lock.Execute(Clouds.Database.DataLock, "QueryClouds", () =>
							{
								_QueryClouds(map);
							}, 300);
				}

				if (_needsUpdate)
				{
					// The image is not regenerated while the hour is out of range, and nothing is
					// drawn then.
					if (!IsTimeInScope)
					{
						return;
					}
					// Nothing is drawn until an image exists. _needsUpdate stays set so the next
					// frame retries.
					if (!_UpdateCloudImage())
					{
						return;
					}
				}

				if (IsGLEnabled)
				{
					// With GL the draw is deferred as a named task. Otherwise it draws immediately
					// on the base image's graphics.
					AddRenderTask("CloudsLayer", null, () => _Render(map, map.ImageManager.BaseImageG));
				}
				else
				{
					_Render(map, map.ImageManager.BaseImageG);
				}
			}

			private void _UpdateThrob()
			{
				Time curTime = Time.ApplicationTime;
				// Time that passes during a pause is consumed here, because _lastThrobTime moves
				// forward before the pause check, so the value does not jump when the pause ends.
				// At rate 2, a 16 ms frame adds 0.032.
				float deltaSecs = (float)(curTime - _lastThrobTime).ToSeconds();
				_lastThrobTime = curTime;
				if (curTime < _timeToResumeThrob)
				{
					return;
				}
				ThrobVal += _throbRate * deltaSecs;
				float minThrob = Renderable.IsCvgMode ? _throbMinCvg : _throbMin;
				if (ThrobVal > _throbMax || ThrobVal < minThrob)
				{
					// Pauses 1.7 s at the top (rate positive) and 0.3 s at the bottom before
					// reversing.
					_timeToResumeThrob = curTime + Time.FromMilliseconds(1000 + (700 * Math.Sign(_throbRate)));
					_throbRate = -_throbRate;
					ThrobVal = MathUtil.Clamp(ThrobVal, minThrob, _throbMax);
				}
			}

			private void _Render(Map map, Graphics g)
			{
				_UpdateThrob();
				_RenderImage(map, g);
			}

			private void _RenderImage(Map map, Graphics g)
			{
				if (_renderable == null) return;
				if (_renderable.IsImageDirty)
				{
					// Uploads a newly generated CloudImage into the shader's data surface before
					// drawing.
					_renderable.TransferImage();
				}
				try
				{
					var lastRegion = Database._lastRegion;
					var fullArea = _renderable.Region.MetaData.Coverage;
					// Draws from the area of the region the renderable was built for.
					_2RenderImage(fullArea, map, g);
				}
				catch (Exception e)
				{
					Log.Error("Clouds.Draw() - Error: {0}", e);
				}
			}

			private void _2RenderImage(GeoRectangle fullArea, Map map, Graphics g)
			{
				try
				{
					// Integer division, so a region narrower than it is tall gives a ratio of 0
					// and lgBu of 0, which causes a divide-by-zero below. Regions are expected to
					// be at least as wide as tall.
					int baseAspectRatio = fullArea.GetWidth().BaseUnits / fullArea.GetHeight().BaseUnits;
					Coordinate1 baseLatDelta = Coordinate1.FromDegrees(5, true);
					Coordinate1 baseLgDelta = Coordinate1.FromBaseUnits(baseLatDelta.BaseUnits * baseAspectRatio);

					int latBu = baseLatDelta.BaseUnits;
					int lgBu = baseAspectRatio * latBu;
					GeoRectangle queryArea = map.MapInfo.ExtendedGeoMbr;

					Coordinate1 areaHt = fullArea.GetHeight();
					// Ceiling division tiles the region into 5° high strips and aspect-wide
					// columns.
					int latCount = 1 + ((areaHt.BaseUnits - 1) / latBu);
					Coordinate1 areaWd = fullArea.GetWidth();
					// Example: a region 10° high and 20° wide gives aspect 2, strips of 5° and
					// columns of 10°. So latCount = 1 + (10° - 1 unit) / 5° = 2, and lgCount = 2.
					int lgCount = 1 + ((areaWd.BaseUnits - 1) / lgBu);
					Size gridSize = _renderable.Region.MetaData.GridSize;
					double latBuCalcD = (double)areaHt.BaseUnits / latCount;
					Coordinate1 lt = Coordinate1.FromBaseUnits(1 + (int)Math.Round(latBuCalcD));
					double lgBuCalcD = (double)areaWd.BaseUnits / lgCount;
					Coordinate1 lg = Coordinate1.FromBaseUnits(1 + (int)Math.Round(lgBuCalcD));

					// Pixel sizes stay fractional and are accumulated below, so per-tile rounding
					// does not drift across the grid. With 301 rows and 3 strips, each strip is
					// about 100.33 texels.
					double calcHeight = (double)gridSize.Height / latCount;
					int pixHeight = (int)Math.Round(calcHeight);
					double calcWidth = (double)gridSize.Width / lgCount;
					int pixWidth = (int)Math.Round(calcWidth);

					Coordinate listartCoord = fullArea.BottomRightPoint;
					Coordinate loopCoord = fullArea.BottomLeftPoint;

					Coordinate1 startLt = fullArea.BottomRightPoint.Latitude;
					Coordinate1 startLg = fullArea.BottomLeftPoint.Longitude;

					SKRect uvCrop = iRect.Create(0, 0, pixWidth, pixHeight);

					double latOffsetBu = 0;
					double heightSoFar = 0;
					double lastHeightSoFar = 0;
					// The vertical texture offset differs for cloud modes 7 and above, paired with
					// the horizontal offset oxDelta.
					double y = gridSize.Height - ((byte)Weather.CurrentCloudMode >= 7 ? -0.375 : -0.5);
					int count = 0;

					double oxDelta = ((byte)Weather.CurrentCloudMode >= 7) ? -2.125 : -1.0;
					for (int loopA = 0; loopA < latCount; loopA++)
					{
						latOffsetBu += latBuCalcD;
						heightSoFar += calcHeight;
						double tmpY = heightSoFar;
						double deltaY = tmpY - lastHeightSoFar;
						lastHeightSoFar = tmpY;
						loopCoord.Latitude = listartCoord.Latitude;
						// listartCoord becomes the strip's north edge, and loopCoord keeps the
						// previous edge as its south.
						listartCoord.Latitude.BaseUnits = startLt.BaseUnits + (int)Math.Round(latOffsetBu);
						// y walks downward from the bottom of the texture, because GenImg writes
						// the southernmost row last. Each strip's offset is the texture row of its
						// top edge.
						y -= deltaY;
						// Strips wholly below the view are skipped, but their height has already
						// been subtracted from y.
						if (listartCoord.Latitude < queryArea.MinCoordinate.Latitude)
						{
							continue;
						}
						// Strips run south to north, so once a strip's south edge is above the
						// view, the rest are too.
						if (loopCoord.Latitude > queryArea.MaxCoordinate.Latitude)
						{
							// we are done rendering lat positioned off map already
							break;
						}

						double lgOffsetBu = 0;
						double widthSoFar = 0;
						double lastWidthSoFar = 0;
						double x = oxDelta;
						listartCoord.Longitude = startLg;
						for (int loopB = 0; loopB < lgCount; loopB++)
						{
							lgOffsetBu += lgBuCalcD;
							widthSoFar += calcWidth;
							double tmpX = widthSoFar;
							double deltaX = tmpX - lastWidthSoFar;
							lastWidthSoFar = tmpX;
							loopCoord.Longitude = listartCoord.Longitude;
							listartCoord.Longitude.BaseUnits = startLg.BaseUnits + (int)Math.Round(lgOffsetBu);

							if (listartCoord.Longitude < queryArea.MinCoordinate.Longitude)
							{
								// Columns left of the view still advance x so later columns keep
								// their texture offsets.
								x += deltaX;
								continue;
							}
							if (loopCoord.Longitude > queryArea.MaxCoordinate.Longitude)
							{
								// we have done rendering in lons off to left -- all done
								break;
							}
							// The crop rectangle is the tile's size in texels. The shader adds the
							// offset below to reach the tile's place in the texture.
							uvCrop = iRect.CreateLTRB(0, 0, (float)deltaX, (float)deltaY);
							GeoRectangle uvArea = new GeoRectangle(loopCoord, listartCoord);
							PointF offsetFromLastCrop = new PointF((float)x, (float)y);
							_3RenderImage(offsetFromLastCrop, uvArea, uvCrop, map, g);
							count++;
							x += deltaX;
						}
					}
				}
				catch (Exception e)
				{
					Log.Error("Terrain2D.Draw() - Error: {0}", e);
				}
			}

			private void _3RenderImage(PointF uvOffset, GeoRectangle area, SKRect uvArea, Map map, Graphics g)
			{
				Coordinate minLoc = area.MinCoordinate;
				Coordinate maxLoc = area.MaxCoordinate;

				Angle rotation = map.MapInfo.Rotation;

				SKPoint btmLeft;
				float width, height;
				int btmLeftLt, btmLeftLg;
				int topRightLt, topRightLg;
				map.Projection.CoordToScreenXY(minLoc, out btmLeftLt, out btmLeftLg);
				map.Projection.CoordToScreenXY(maxLoc, out topRightLt, out topRightLg);

				// With no rotation, the lat/lon names hold screen x/y, so the top-left is (x of
				// min, y of max).
				if (rotation.IsZero)
				{
					btmLeft = new SKPoint(btmLeftLt, topRightLg);
					width = (topRightLt - btmLeftLt);
					height = (btmLeftLg - topRightLg);
				}
				else
				{
					// With rotation, the three projected corners give the tile's top-left origin
					// and its edge lengths. Renderable.Render applies the rotation itself.
					int topLeftLt, topLeftLg;
					map.Projection.CoordToScreenXY(new Coordinate(maxLoc.Latitude, minLoc.Longitude), out topLeftLt, out topLeftLg);
					btmLeft = new SKPoint(topLeftLt, topLeftLg);
					SKPoint topRight = new SKPoint(topRightLt, topRightLg);
					SKPoint targBtmLeft = new SKPoint(btmLeftLt, btmLeftLg);
					width = SKPoint.Distance(btmLeft, topRight);
					height = SKPoint.Distance(btmLeft, targBtmLeft);
				}

				_renderable.Render(uvOffset: uvOffset, imgCrop: uvArea, glCanvas: g.Canvas, btmLeft: btmLeft, width: width, height: height, rot: rotation);
			}

			private bool _UpdateCloudImage()
			{
				if (_renderable == null)
				{
					if (Database._lastRegion == null) return false;
					// Built once for the region that is current at that moment and kept until
					// Reset.
					_renderable = new Renderable(Database._lastRegion);
				}
				// GenerateImage returns false only when the renderable has no region.
				_needsUpdate = !_renderable.GenerateImage();
				return !_needsUpdate;
			}

			public bool HasMetaData => true;

            public MetaDataResult.List GetMetaData(GeoRectangle area)
            {
                // Returns a list for the whole layer without filtering by area.
                return new MetaDataResult.List(this);
            }

            public MetaDataResult.List GetMetaData(MathUtil.DistanceFromLineCalculator dfl)
            {
                Coordinate minLoc = dfl.LineStart;
                Coordinate maxLoc = dfl.LineEnd;
                return new MetaDataResult.List(this);
            }


            int IHasOpacity.MinOpacity => 10;
			int IHasOpacity.MaxOpacity => 100;
			public static float OpacityF = 0.85f;

			bool IHasOpacity.IsActive => Enabled;
			int IHasOpacity.Opacity
			{
				// Reported as a whole percent, so 0.85 gives 85.
				get => (int)Math.Round(100 * OpacityF);
			}
			bool IHasOpacity.CanInvertColors => false;
			bool IHasOpacity.AreColorsInverted => false;
			string IHasOpacity.GetCaption()
			{
				return "Clouds Opacity";
			}

			void IHasOpacity.InvertColors()
			{
			}

			void IHasOpacity.OnOpacityFormClosed()
			{
				// Closing the opacity form lifts anything below 25% back up to 25%, although
				// SetOpacity accepts values down to the form's minimum of 10.
				if (OpacityF < 0.25f) OpacityF = 0.25f;
			}

			void IHasOpacity.SetOpacity(int opacity)
			{
				// Example: 40 gives 0.4, which Renderable.Render uses as cAlpha on the next draw.
				OpacityF = opacity * 0.01f;
			}
		}

		/// <summary>
		/// Header of one hour slice: the covered rectangle, the centre, the grid resolution, the
		/// hour offset and the offset of its cell records after Region.BaseDataOffset. A region
		/// shares one MetaData object across hours that reuse the same slice.
		/// </summary>
		public class MetaData
		{
			private static uint s_NextSeqID = 0;

			/// <summary>
			/// Static, so any instance's CenterCoord setter overwrites it.
			/// </summary>
			public static Coordinate LastCenterCoord;

			public Coordinate1 MinLatitude;
			public Coordinate1 MinLongitude;
			public Coordinate1 MaxLatitude;
			public Coordinate1 MaxLongitude;

			public byte HoursAhead;
			/// <summary>
			/// Set by Initialize: Height rows of latitude by Width columns of longitude.
			/// </summary>
			public Size GridSize;
			private Coordinate1 _resolution;

			private Coordinate _centerCoord;
			public PointF RawSampleSpacing;
			public double InverseResolutionBU;
			public Coordinate1 HalfResolution;

			/// <summary>
			/// Offset of this slice's records, counted from Region.BaseDataOffset.
			/// </summary>
			public int DataStartPosition;
			private int _lastAltIndex;
			private int _lastAltHighThreshold = int.MinValue;

			public int NLt => GridSize.Height;
			public int NLg => GridSize.Width;

			public Coordinate CenterCoord
			{
				get { return _centerCoord; }
				set
				{
					_centerCoord = value;
					LastCenterCoord = value;
				}
			}

			public uint SequenceID { get; private set; }

			public MetaData()
			{
				SequenceID = s_NextSeqID++;
			}

			public override string ToString()
			{
				return $"MD#{SequenceID}[{HoursAhead}]";
			}

			public GeoRectangle Coverage
			{
				get { return new GeoRectangle(new Coordinate(MinLatitude, MinLongitude), new Coordinate(MaxLatitude, MaxLongitude)); }
				set
				{
					MinLatitude = value.MinCoordinate.Latitude;
					MinLongitude = value.MinCoordinate.Longitude;
					MaxLatitude = value.MaxCoordinate.Latitude;
					MaxLongitude = value.MaxCoordinate.Longitude;
				}
			}

			public Coordinate1 Width
			{
				get
				{
					var res = Coordinate1.FromBaseUnits(MaxLongitude.BaseUnits - MinLongitude.BaseUnits);
					// Takes the absolute value, so swapped longitudes still give a positive width.
					// Height has no such guard.
					if (res.BaseUnits < 0) res.BaseUnits *= -1;
					return res;
				}
			}

			public Coordinate1 Height
			{
				get { return Coordinate1.FromBaseUnits(MaxLatitude.BaseUnits - MinLatitude.BaseUnits); }
			}

			public Coordinate1 Resolution
			{
				get { return _resolution; }
				set
				{
					_resolution = value;
					// Half and inverse resolution are derived here so FindLatLonIndex avoids a
					// division per lookup.
					HalfResolution = Coordinate1.FromBaseUnits(_resolution.BaseUnits >> 1);
					InverseResolutionBU = 1.0 / value.BaseUnits;
				}
			}

			public void Initialize()
			{
				// One more sample than whole steps, so a width of 80 resolutions gives 81 columns.
				GridSize = new Size(1 + (int)(Width / Resolution), 1 + (int)(Height / Resolution));
			}

			public string GeoDescription => GetGeoDescription(MinLatitude, MinLongitude, Width, Height);

			public static string GetGeoDescription(Coordinate1 minLt, Coordinate1 minLg, Coordinate1 width, Coordinate1 height)
			{
				// Builds names such as 25N125W60X25, the pattern that _FilenameToGeorect parses
				// back.
				string res = Math.Abs(minLt.Degrees).ToString("00");
				if (minLt.BaseUnits < 0) res += "S";
				else res += "N";
				res += Math.Abs(minLg.Degrees).ToString("000");
				if (minLg.BaseUnits < 0) res += "W";
				else res += "E";
				res += width.Degrees.ToString();
				res += "X";
				res += height.Degrees.ToString();
				return res;
			}

			public MetaData Copy()
			{
				var res = MemberwiseClone() as MetaData;
				// MemberwiseClone copies every field, so the copy is given a fresh sequence ID.
				res.SequenceID = s_NextSeqID++;
				return res;
			}

			/// <summary>
			/// Writes coverage, centre, resolution, hour and data offset, in the order Deserialize
			/// reads them.
			/// </summary>
			public void Serialize(BinaryWriter writer)
			{
				Coverage.Serialize(writer);
				CenterCoord.SerializeBaseUnits(writer);

				writer.Write(Resolution.BaseUnits);
				writer.Write(HoursAhead);
				writer.Write(DataStartPosition);
			}

			public static MetaData Deserialize(int format, BinaryReader reader)
			{
				MetaData m = new MetaData();

				// Formats before 1002 carry a leading 64-bit generation time, which is read and
				// discarded.
				if (format < 1002)
				{
					reader.ReadInt64(); // time of file generation
				}
				m.Coverage = GeoRectangle.Deserialize(reader);

				m.CenterCoord = Coordinate.FromDeserialization(reader);
				m.Resolution = Coordinate1.FromBaseUnits(reader.ReadInt32());
				m.HoursAhead = reader.ReadByte();
				m.DataStartPosition = reader.ReadInt32();
				return m;
			}
		}

		/// <summary>
		/// One region file. Its header gives the format, data time and slice count, followed by one
		/// MetaData per slice and then the cell records. Only one slice at a time lives in
		/// _cacheData, loaded by EnsureCacheLoaded, and the file stays open until Dispose. The
		/// static threshold arrays build the byte-to-feet tables used to decode ceilings, bases and
		/// tops.
		/// </summary>
		public class Region : IDisposable
		{

			/// <summary>
			/// Ascending values that _InitAltByteMap multiplies by 100 to get feet. The 32 entries
			/// are spread over bytes 1..254.
			/// </summary>
			public static readonly double[] CeilingThresholds = {
				0.625,
				1.25,
				1.875,
				2.5,
				3.125,
				3.75,
				4.375,
				5.0,
				6.0,
				7.0,
				8.0,
				9.0,
				10.0,
				16.67,
				23.33,
				30.0,
				60.0,
				90.0,
				120.0,
				150.0,
				180.0,
				210.0,
				240.0,
				270.0,
				300.0,
				330.0,
				360.0,
				390.0,
				420.0,
				450.0,
				480.0,
				520.0,
			};

			/// <summary>
			/// 12 entries, so each gets about 254 / 12 ≈ 21 bytes of the table.
			/// </summary>
			public static readonly double[] BaseThresholds = {
				20.0,
				40,
				60.0,
				80.0,
				100.0,
				120.0,
				140.0,
				160.0,
				180.0,
				200.0,
				220.0,
				240.0,
			};

			/// <summary>
			/// Same scheme as BaseThresholds, with 12 entries.
			/// </summary>
			public static readonly double[] TopThresholds =
			{
				50.0,
				100.0,
				150.0,
				200.0,
				250.0,
				300,
				350,
				400.0,
				450,
				500,
				550,
				600
			};
			/// <summary>
			/// Must equal Cloud.SerializedByteSize, because every cache offset is a multiple of it.
			/// </summary>
			private const int BytesPerRecord = 19;

			static Region()
			{
				// Builds the lookup tables before any Cloud can decode a ceiling.
				CreateValueMaps();
			}
			public static void CreateValueMaps()
			{
				CeilingByteToFt = _InitAltByteMap(CeilingThresholds);
				BaseByteToFt = _InitAltByteMap(BaseThresholds);
				TopByteToFt = _InitAltByteMap(TopThresholds);
			}

			/// <summary>
			/// Splits bytes 1..254 evenly among the thresholds, about 254 / count bytes each.
			/// Inside a segment the feet value rises in equal steps from the previous threshold to
			/// this one, written as thresh100 crosses each step, and the segment's last byte is
			/// filled with the threshold itself. With the 12 base thresholds the steps are about
			/// 2000 / 21.17 ≈ 94.5 ft, and byte 21 holds 2000. Byte 0 stays 0.
			/// </summary>
			private static ushort[] _InitAltByteMap(double[] thresholds100)
			{
				ushort[] res = new ushort[256];
				int toIndex = 1;
				double incr = 254.0 / thresholds100.Length;
				double prevThresh = thresholds100[0];
				double prevThresh100 = 0;
				int thresh100 = 0;
				byte segsLeft = 0;
				byte nextThreshLength = 0;
				int i = 0;
				foreach (double thresh in thresholds100)
				{
					double thresh100_1 = thresh * 100.0;
					double deltaT = (thresh100_1 - prevThresh100) / incr;
					double thresh100_2 = deltaT;
					for (; thresh100 < thresh100_1; thresh100++)
					{
						thresh100_2--;
						if (thresh100_2 < 0.5)
						{
							thresh100_2 += deltaT;
							segsLeft++;
							if (toIndex < segsLeft) res[toIndex++] = (ushort)thresh100;
							if (segsLeft > nextThreshLength) nextThreshLength = segsLeft;
							if (segsLeft == 0) segsLeft = 255;
						}
					}
					i++;
					segsLeft = (byte)Math.Round(1.0 + (i * incr));
					while (toIndex < segsLeft) res[toIndex++] = (ushort)thresh100;
					nextThreshLength = segsLeft;
					prevThresh100 = thresh100_1;
					prevThresh = thresh;
				}

				// ROUND VERY LARGE NUMBERS TO EVEN ALTS
				for (int j = 254; j >= 0; j--)
				{
					var val = res[j];
					int incVal = val > 2000 ? 100 : (val > 1000 ? 50 : (val > 500 ? 25 : 10));
					int halfInc = incVal >> 1;
					// Examples: 189 becomes 190, 1234 becomes 1250 and 2130 becomes 2100.
					val = (ushort)(incVal * ((val + halfInc) / incVal));
					res[j] = val;
				}
				return res;
			}

			private static ushort _RoundToNearestInterval(ref ushort val, int interval)
			{
				return val;
			}

			public static ushort[] CeilingByteToFt { get; private set; }
			public static ushort[] BaseByteToFt { get; private set; }
			public static ushort[] TopByteToFt { get; private set; }

            /// <summary>
            /// Files with a format of 1002 or above must carry a compatibility value between these
            /// two bounds, so only 1004 is accepted.
            /// </summary>
            public const int NewestDataFormat = 1004;
			public const int OldestCompatDataFormat = 1004;
			public int FileDataFormat;
			public int FileDataFormatCompat;

			public string Filename;
			public string Filepath;

			public GeoRectangle Area;
			/// <summary>
			/// Stream position just after the header and slice headers. Each slice's
			/// DataStartPosition is added to it.
			/// </summary>
			public int BaseDataOffset;
			public int UniqueHoursSlices;
			/// <summary>
			/// Highest hour index that maps to a slice, set by _LoadMetaData.
			/// </summary>
			public int MaxHoursAhead;
			/// <summary>
			/// Hour index of the slice currently in _cacheData. GenImg reads it.
			/// </summary>
			public int CurrentHourSlice;

			public MetaData MetaData { get; private set; }
			public Time TimeForNextUpdate;
			public Time TimeForPreviousUpdate;
			public DateTime DbDateTimeUTC = DateTime.MinValue;
			const int NullHoursSkew = -99999;
			/// <summary>
			/// The sentinel makes the first EnsureCacheLoaded call compute the skew.
			/// </summary>
			public int HoursSkew = NullHoursSkew;
			public DateTime DbDataTimeLocal => DbDateTimeUTC.AddHours(Time.GetUtcHrOffset());

			private int _latMultiplier;
			private int _maxLtIndex;
			private int _maxLgIndex;
			/// <summary>
			/// One entry per hour 0..48. Several hours can point at the same MetaData.
			/// </summary>
			public MetaData[] MetaDataList = new MetaData[49];
			public MetaData CurrentMetaData => MetaData;
			public int CurrentDataOffset => CurrentMetaData.DataStartPosition;

			/// <summary>
			/// One slice of records in row-major order from the south row, each record
			/// BytesPerRecord long.
			/// </summary>
			internal byte[] _cacheData;
			private int _cacheDataLength;
			/// <summary>
			/// Skew-corrected slice index currently held in _cacheData. int.MinValue forces the
			/// next load to read from the file.
			/// </summary>
			private int _cacheHoursAhead_Unskewed = int.MinValue;
			/// <summary>
			/// Pool of released slice buffers, matched by exact length.
			/// </summary>
			private static List<byte[]> s_Caches = new List<byte[]>();
			private bool _isCacheInvalid = true;
			private BinaryReader _reader;
			private int _lastLgIndex;
			private int _lastLtIndex;
			private int _lastLgIndex2;
			private int _lastLtIndex2;

			private static void _ReleaseCache(ref byte[] cache)
			{
				lock (s_Caches)
				{
					if (s_Caches.Count > 0) Log.ErrorLimited("Clouds Cache - multiple now -- not expecting this (yet) - should only be one");
					s_Caches.Add(cache);
				}
			}

			private static byte[] _GetOrCreateCache(int size)
			{
				lock (s_Caches)
				{
					// Takes a pooled buffer of exactly this size if one exists and otherwise
					// allocates one. For example, a 241 × 121 grid needs 19 × 29161 = 554059
					// bytes.
					for (int i = s_Caches.Count - 1; i >= 0; i--)
					{
						byte[] test = s_Caches[i];
						if (test.Length == size)
						{
							s_Caches.RemoveAt(i);
							return test;
						}
					}
					if (s_Caches.Count > 0) Log.ErrorLimited("Clouds Cache - multiple now -- not expecting this (yet) - should only be one");
					return new byte[size];
				}
			}

			public void ResetCacheHoursAhead()
			{
				_cacheHoursAhead_Unskewed = int.MinValue;
			}

			private static int TotalBufferSize = 0;

			public bool IsCorrupted { get; private set; }

			public Region()
			{
			}
			public override string ToString()
			{
				return $"Region[{Filename}] : {CurrentMetaData?.ToString()}";
			}

			public Region(string filepath)
			{
				Filepath = filepath;
				Filename = Path.GetFileName(filepath);
				// The stream stays open in _reader for slice loads and is closed by Dispose.
				FileStream fs = new FileStream(Filepath, FileMode.Open, FileAccess.Read);
				_reader = new BinaryReader(fs);
				// Exceptions while reading the header propagate to the caller, where
				// _InitializeFromDataFiles catches them.
				if (!_LoadMetaData())
				{
					IsCorrupted = true;
					return;
				}
				IsCorrupted = false;
			}

			public static void SerializeHeader(BinaryWriter writer, DateTime dbDateTime, int timeSlices)
			{
				// Writes the format twice, then the data time ticks and the slice count, matching
				// the new-format branch of _DeserializeHeader.
				writer.Write(NewestDataFormat);
				writer.Write(NewestDataFormat);
				writer.Write(dbDateTime.Ticks);
				writer.Write(timeSlices);
			}

			private int _DeserializeHeader(BinaryReader reader)
			{
				int format1 = _reader.ReadInt32();
				int format2 = _reader.ReadInt32();
				// Old files start with the slice count instead of a format and have no time stamp,
				// so DbDateTimeUTC stays MinValue.
				if (format1 < 1002)
				{
					UniqueHoursSlices = format1;
					format1 = 1001;
				}
				else
				{
					if ((format2 > NewestDataFormat) || (format2 < OldestCompatDataFormat))
					{
						string message = $"Clouds.Region - not compatible format: {format1}/{format2} vs. {NewestDataFormat}";
						Log.ErrorLimited(message);
						return -1;
					}
					long dBDateTimeTicks = _reader.ReadInt64();
					DbDateTimeUTC = new DateTime(dBDateTimeTicks);
					UniqueHoursSlices = _reader.ReadInt32();
				}
				Log.Info("Clouds.Region - Header: {0}, {1}, #{2}",format1, format2, UniqueHoursSlices);
				FileDataFormat = format1;
				FileDataFormatCompat = format2;
				return format1;
			}

			private bool _LoadMetaData()
			{
				_reader.BaseStream.Seek(0, SeekOrigin.Begin);
				int format = _DeserializeHeader(_reader);
				if (format < 0) return false;

				bool isOldFormat = (format < 1002);
				int listIndex = 0;
				MetaData current = null;
				int hoursAhead = 0;
				for (int i = 0; i < UniqueHoursSlices; i++)
				{
					MetaData metaData = MetaData.Deserialize(format, _reader);
					metaData.Initialize();
					hoursAhead = metaData.HoursAhead;
					if (isOldFormat)
					{
						// Old files do not store hours, so their slices are taken as two hours
						// apart.
						hoursAhead = i * 2;
						metaData.HoursAhead = (byte)hoursAhead;
					}
					if (MetaData == null)
					{
						MetaData = metaData;
					}
					if (current == null)
					{
						current = metaData;
					}
					// Fills every hour before this slice with the previous slice. Example with
					// hours 0, 1, 2, 3, 6: hours 4 and 5 get slice 3, and after the loop hours 6
					// to 8 get slice 6, so MaxHoursAhead is 8.
					while (listIndex < hoursAhead)
					{
						MetaDataList[listIndex++] = current;
					}
					current = metaData;
				}
				hoursAhead += 3;
				while (listIndex < hoursAhead && listIndex < MetaDataList.Length)
				{
					MetaDataList[listIndex++] = current;
				}

				// Each hour index up to the last slice plus 2 maps to the nearest earlier slice.
				// In the old format slices are 2 hours apart.
				MaxHoursAhead = listIndex - 1;

				BaseDataOffset = (int)_reader.BaseStream.Position;

				// One slice is BytesPerRecord × grid cells. All slices of a region share this
				// buffer, reloaded on each hour change.
				_cacheData = _GetOrCreateCache(BytesPerRecord * MetaData.GridSize.Width * MetaData.GridSize.Height); 
				_cacheDataLength = _cacheData.Length;

				TotalBufferSize += _cacheDataLength;
				// Records are row-major: one row per latitude index, each row Width records long.
				_latMultiplier = MetaData.GridSize.Width;
				_maxLtIndex = MetaData.GridSize.Height - 1;
				_maxLgIndex = MetaData.GridSize.Width - 1;
				// The area comes from the file name, not from the slice headers.
				Area = _FilenameToGeorect(Filename, MetaData.Resolution.Degrees);
				// Widens the filename rectangle by a fixed margin each side, nearly symmetric
				// (-491520 / +491519).
				Area.MinCoordinate.Latitude.BaseUnits -= 491520;
				Area.MinCoordinate.Longitude.BaseUnits -= 491520;
				Area.MaxCoordinate.Latitude.BaseUnits += 491519;
				Area.MaxCoordinate.Longitude.BaseUnits += 491519;

				return true;
			}

			public void Dispose()
			{
				if (_reader != null)
				{
					// Closing the reader releases the file handle.
					_reader.Close();
					_reader = null;
				}
				_ReleaseCache(ref _cacheData);
			}

			private GeoRectangle _FilenameToGeorect(string filename, double rezDegrees)
			{
				// Upper-cased so that the N, S, E and W letters match.
				filename = filename.ToUpper();
				Regex regex = new Regex(@"(?<lat>\d+)(?<latNS>N|S)(?<lon>\d+)(?<lonEW>E|W)(?<width>\d+)X(?<height>\d+).*");
				Match match = regex.Match(filename);
				if (match.Success)
				{
					int lat = int.Parse(match.Groups["lat"].Value);
					if (match.Groups["latNS"].Value == "S")
					{
						lat = -lat;
					}
					int lon = int.Parse(match.Groups["lon"].Value);
					if (match.Groups["lonEW"].Value == "W")
					{
						lon = -lon;
					}
					int width = int.Parse(match.Groups["width"].Value);
					int height = int.Parse(match.Groups["height"].Value);
					Coordinate minLoc = Coordinate.FromDegrees(lat, lon, true);
					rezDegrees = 0.0f;
					// rezDegrees is zeroed, so the rectangle spans exactly width × height degrees
					// from the name.
					Coordinate maxLoc = Coordinate.FromDegrees(lat + (height - rezDegrees), lon + (width - rezDegrees));
					// Example: 25N125W60X25 gives a rectangle from (25, -125) to (50, -65).
					return new GeoRectangle(minLoc, maxLoc);
				}
				return GeoRectangle.Null;
			}

			public Cloud GetData(int hoursAhead, short ltIndex, short lgIndex)
			{
				_isCacheInvalid = !EnsureCacheLoaded(hoursAhead);
				if (_isCacheInvalid)
				{
					return Cloud.Null;
				}

				// Indices from FindLatLonIndex can point outside the grid, so they are checked
				// first.
				if (ltIndex < 0 || ltIndex > _maxLtIndex || lgIndex < 0 || lgIndex > _maxLgIndex)
				{
					return Cloud.Null;
				}
				// Example: width 241, ltIndex 2 and lgIndex 5 give (2 × 241 + 5) × 19 = 9253.
				int cachPos = ((ltIndex * _latMultiplier) + lgIndex) * BytesPerRecord;
				return new Cloud(_cacheData, cachPos);
			}

			public Cloud GetData_NextFast(ref int pos)
			{
				// No checks here: the caller must have loaded a slice and must stay within
				// GridSize cells. GenImg reads every cell in order starting from pos 0.
				Cloud res = new Cloud(_cacheData, pos);
				pos += BytesPerRecord;
				return res;
			}

			public Cloud GetData(int hoursAhead, Coordinate loc)
			{
				if (!EnsureCacheLoaded(hoursAhead))
				{
					return Cloud.Null;
				}

				// The indices are kept in fields, so this overload changes region state.
				FindLatLonIndex(ref loc, out _lastLtIndex, out _lastLgIndex);
				if (_lastLgIndex < 0 || _lastLgIndex > _maxLgIndex || _lastLtIndex < 0 || _lastLtIndex > _maxLtIndex)
				{
					return Cloud.Null;
				}
				int cachPos = ((_lastLtIndex * _latMultiplier) + _lastLgIndex) * BytesPerRecord;
				if (cachPos < 0 || cachPos >= _cacheDataLength)
				{
					return Cloud.Null;
				}
				return new Cloud(_cacheData, cachPos);
			}

			public bool EnsureCacheLoaded(int hoursAhead)
			{
				if (HoursSkew == NullHoursSkew)
				{
					UpdateRelativeHours(true);
				}
				// fixed skew based on the observed data time stamp, rather than forecast slices
				hoursAhead -= HoursSkew;
				// Example: data two hours old has HoursSkew -2, so query hour 1 reads slice 3. A
				// repeat request for the slice already loaded returns at once.
				if (hoursAhead == _cacheHoursAhead_Unskewed)
				{
					return true;
				}
				// Outside the slice list, the cache is left unchanged and false is returned.
				if (hoursAhead < 0 || hoursAhead > MaxHoursAhead)
				{
					return false;
				}

                try
                {
					lock (Clouds.Database.DataLock)
					{
						// Hours that share a slice share its MetaData, and the cell data is read
						// again from that slice's position.
						var newMetaData = MetaDataList[hoursAhead];
						if (newMetaData == null) return false;
						if (MetaData != newMetaData)
						{
							MetaData = newMetaData;
						}
						CurrentHourSlice = hoursAhead;
						int dataPosLoad = BaseDataOffset + CurrentMetaData.DataStartPosition;
						_reader.BaseStream.Seek(dataPosLoad, SeekOrigin.Begin);
						// Reads a fixed block of cache length. The return value is not checked, so
						// a short file leaves stale bytes from the previous slice.
						int bytesRead = _reader.BaseStream.Read(_cacheData, 0, _cacheData.Length);
						_cacheHoursAhead_Unskewed = hoursAhead;
					}
					return true;
                }
                catch (Exception e)
                {
					Log.Error("Clouds.Region._LoadCache() - failed: {0}, {1}", hoursAhead, e);
					// Clears the loaded-hour marker so the next call retries the read.
					ResetCacheHoursAhead();
					return false;
                }
            }

            private unsafe void _SaveBitmap()
			{
				global::Bitmap image = new global::Bitmap(MetaData.NLg, MetaData.NLt);
				global::BitmapData data = image.LockBits(new System.Drawing.Rectangle(0, 0, MetaData.NLg, MetaData.NLt),
					 System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

				int* rgbValues = (int*)data.Scan0;

				int o = 0;
				for (int y = image.Height - 1; y >= 0; --y)
				{
					for (int x = 0; x < image.Width; ++x)
					{
						var cloud = new Cloud(_cacheData, o);
						o += BytesPerRecord;
						int val = cloud.TotalCoverage;
						byte b = (byte)(2 * val);
						System.Drawing.Color col = System.Drawing.Color.FromArgb(0xFF, b, b, b);
						if (val == 255) col = System.Drawing.Color.Aqua;
						int v = ((y * image.Width) + x);
						rgbValues[v] = col.ToArgb();
					}
				}

				image.UnlockBits(data);
				image.Save("testCACHE.png", System.Drawing.Imaging.ImageFormat.Png);
			}

			const double LtIndexOffset = -1.5;
			const double LgIndexOffset = -0.25;

			public void FindLatLonIndex(ref Coordinate loc, out int ltIndex, out int lgIndex)
			{
				// Example with resolution R and a point 10 R above MinLatitude: lat is 10.5 R, and
				// 10.5 - 1.5 = 9 gives row 9. A point 10 R east of MinLongitude gives 10.5 - 0.25
				// = 10.25, which is column 10.
				var lat = loc.Latitude - MetaData.MinLatitude + MetaData.HalfResolution;
				var lon = loc.Longitude - MetaData.MinLongitude + MetaData.HalfResolution;

				// The fixed offsets (-1.5 cells in latitude, -0.25 in longitude) are added after
				// the half-cell shift and then rounded.
				ltIndex = (int)Math.Round(LtIndexOffset + (lat.BaseUnits * MetaData.InverseResolutionBU));
				lgIndex = (int)Math.Round(LgIndexOffset + (lon.BaseUnits * MetaData.InverseResolutionBU));
			}

			public void FindLatLonIndex(ref Coordinate loc, out short ltIndex, out short lgIndex)
			{
				var lat = loc.Latitude - MetaData.MinLatitude + MetaData.HalfResolution;
				var lon = loc.Longitude - MetaData.MinLongitude + MetaData.HalfResolution;

				// Same calculation, with the results cast to short.
				ltIndex = (short)Math.Round(LtIndexOffset + (lat.BaseUnits * MetaData.InverseResolutionBU));
				lgIndex = (short)Math.Round(LgIndexOffset + (lon.BaseUnits * MetaData.InverseResolutionBU));

			}

			public void UpdateRelativeHours(bool forced)
			{
				// Schedules the next recheck three minutes from now.
				TimeForNextUpdate = Time.ApplicationTime + Time.FromMinutes(3);
				// Positive skew means the data time is ahead of now. The value is rounded to whole
				// hours.
				int skew = (int)Math.Round((DbDateTimeUTC - Time.UtcNow).TotalHours);
				if (Math.Abs(skew) > 4)
				{
					// Large skews are logged only when they differ from the last large skew seen;
					// the first one is only recorded.
					if (s_LastRelativeHoursError != int.MinValue && s_LastRelativeHoursError != skew)
					{
						Log.ErrorLimited("Clouds.UpdateRelativeHours() - bad clock setting or Clouds DB: {0}, {1}, {2}", skew, Time.UtcNow, DbDateTimeUTC);
					}
					s_LastRelativeHoursError = skew;
				}
				if (HoursSkew != skew)
				{
					// Example: MaxHoursAhead 8 with skew -9 gives -1, so the data is too old.
					HoursSkew = skew;
					// True once the last available slice is already in the past.
					IsDataTooOld = (MaxHoursAhead + HoursSkew < 0);
				}
			}

			private static int s_LastRelativeHoursError = int.MinValue;

            public bool IsDataTooOld { get; private set; }

			/// <summary>
			/// Converts a region's loaded slice into an RGBA CloudImage for the current cloud mode.
			/// The static scratch array and offset table are shared, so one image is generated at a
			/// time.
			/// </summary>
			public static class GenImg
			{
				private static Size s_Dim;
				private static byte[] s_Data;
				public static int ImagesGenerated = 0;
				private static string[] s_NormalSettingsNames;
				private static double s_LastMathPower;
				private static float s_LastNumFactor2;
				private static NormalsSettings _normalsSettings = new NormalsSettings();
				
				public static (string modeName, Func<Clouds.Cloud, byte> cloudValGetter) GetModeConfig()
				{
					Weather.CloudMode mode = Weather.CurrentCloudMode;
					Weather.CloudCoverageMode cvgMode = Weather.CurrentCloudCoverageMode;
					// The convective variants apply only when no single layer is in focus.
					bool cvgConvMode = mode == Weather.CloudMode.CvgConv && !ShowCloudLayers;
                    if (mode == Weather.CloudMode.Cvg)
					{
						if (ShowCloudLayers)
                        {
                            // With a layer in focus, the image shows that layer's 3-bit coverage.
                            return ($"CvgLyr#", Cloud.GetLayerGetter_Cvg256(Weather.CurrentCloudLayerFocus));
						}
                        switch (cvgMode)
						{
							case Weather.CloudCoverageMode.TOTAL: return ($"CvgTot", _GetVal_CvgTot);
							case Weather.CloudCoverageMode.Low: return ($"CvgLow", _GetVal_CvgLow);
							case Weather.CloudCoverageMode.Mid: return ($"CvgMid", _GetVal_CvgMid);
							case Weather.CloudCoverageMode.High: return ($"CvgHigh", _GetVal_CvgHigh);
							default: return ($"CvgTot", _GetVal_CvgTot);
						}
					}
					if (mode == Weather.CloudMode.CvgConv)
					{
						return ($"CvgConv", _GetVal_CvgConvection);
					}
					if (mode == Weather.CloudMode.Base)
					{
						// For base and top, the convective and total getters return the same
						// value.
						if (cvgConvMode) return ($"BaseConv", _GetVal_BtmConvection);
						return ($"BaseTot", _GetVal_BtmTot);
					}
					if (mode == Weather.CloudMode.Top)
					{
						if (cvgConvMode) return ($"TopConv", _GetVal_TopConvection);
						return ($"TopTot", _GetVal_TopTot);
					}
					switch (mode)
					{
						case Weather.CloudMode.Ceil: return ($"AltCeil", _GetVal_AltCeil);
						case Weather.CloudMode.Vis: return ($"Vis", _GetVal_Vis);
						case Weather.CloudMode.FR: return ($"FR", _GetVal_FR);
						// Unknown modes return no getter, and GenerateImage then falls back to the
						// flight-rule getter.
						default: return ($"???", null);
					}
				}

                #region Cloud Values To Bytes (0-255 for float -1 to 1 in Texture Shader)
                private static byte _GetVal_CvgConvection(Cloud cloud)
				{
					return cloud._convCoverage256;
				}
				private static byte _GetVal_CvgTot(Cloud cloud)
				{
					return cloud._totalCoverage256;
				}

				private static byte _GetVal_CvgHigh(Cloud cloud)
				{
					// Layers 0-1 are the 27000 and 24000 ft rows of CloudLayerMbars, layers 2-7
					// the 21000 to 10000 ft rows and layers 8-15 the 8000 to 500 ft rows.
					return cloud.GetMaxLayerCoverage256(0, 1);
				}

				private static byte _GetVal_CvgMid(Cloud cloud)
				{
					return cloud.GetMaxLayerCoverage256(2, 7);
				}

				private static byte _GetVal_CvgLow(Cloud cloud)
                {
                    return cloud.GetMaxLayerCoverage256(8, MaxLayerIndex);
                }

				private static byte _GetVal_BtmConvection(Cloud cloud)
				{
					return _GetVal_BtmTot(cloud);
				}

				private static byte _GetVal_BtmTot(Cloud cloud)
				{
					return cloud.GetBaseAlt250();
                }
				private static byte _GetVal_TopConvection(Cloud cloud)
				{
					return _GetVal_TopTot(cloud);
				}

				private static byte _GetVal_TopTot(Cloud cloud)
                {
                    return cloud.GetTopAlt250();
                }

				private static byte _GetVal_AltCeil(Cloud cloud)
				{
					// Raw ceiling byte, used directly as the shader value before inversion.
					return cloud._cloudCeiling;
				}

				private static byte _GetVal_Vis(Cloud cloud)
				{
					int iVal = cloud._vis;
					// Visibility bytes 0, 1 and above 130 give 0, so they are transparent.
					// Otherwise lower visibility gives a higher value, in piecewise steps. For
					// example, byte 21 gives 188 and byte 105 gives 125.
					if (iVal <= 1 || iVal > 130) return 0;
					if (iVal > 104) return (byte)(125 - ((iVal - 104) >> 1));
					if (iVal > 62) return (byte)(150 - ((iVal - 62) >> 1));
					if (iVal > 20) return (byte)(188 - ((iVal - 20) >> 1));
					return (byte)(250 - (iVal << 1));
				}

				/// <summary>
				/// Flight rules value: a combination of ceiling and visibility
				/// </summary>
				private static byte _GetVal_FR(Cloud cloud)
				{
					// Example: with no visibility value (0), the ceiling decides alone, so ceiling
					// byte 100 gives 155 and 150 gives 0. With visibility value 188 and ceiling
					// byte 100, max(188, 155) = 188.
					byte vis = _GetVal_Vis(cloud);
					byte cld = cloud._cloudCeiling;
					// Below 120 the result depends on ceiling alone. Ceiling bytes above 142 give
					// 0.
					if (vis < 120)
					{
						return (cld > 142) ? (byte)0 : (byte)(255 - cld);
					}
					if (cld >= 254) return vis;
					byte cldVal = (byte)(255 - cld);
					// The worse of the two conditions wins, and the higher value means worse.
					return vis >= cldVal ? vis : cldVal;
				}

				const int MaxMathPowResults = 500;
				const float MathPowerIncrement = 0.002f;
				const float MathPowerIncrementInv = 1f / MathPowerIncrement;
                #endregion

                public static unsafe CloudImage GenerateImage(Region region)
				{

					Size dim = region.MetaData.GridSize;
					int imgWidth = dim.Width;
					int imgHeight = dim.Height;
 					// The scratch array is reallocated only when the grid size changes.
 					if (s_Dim != dim || s_Data == null)
					{
						s_Dim = dim;
						s_Data = new byte[imgWidth * imgHeight];
					}

					fixed (byte* pixels = &s_Data[0])
					{
						int writePos = 0;
						int iY = imgHeight - 1;

						float valGetterFactor = 254f / imgWidth;
						int hoursAhead = region.CurrentHourSlice;
						Cloud cloud = Cloud.Null;
						byte val = byte.MaxValue;
						int readPos = 0;
						Altitude alt = Winds.Database.Instance.QueryAltitude;
						int aFt = alt.Feet;
						SortedDictionary<int, int> vals = new SortedDictionary<int, int>();
                        SortedDictionary<string, int> sizes = new SortedDictionary<string, int>();

                        // Coverage values are written unchanged, while every other mode may be
                        // rescaled or inverted below.
                        bool isCvgMode = Weather.IsCloudCoverageMode || Weather.CurrentCloudMode == Weather.CloudMode.CvgConv;
						bool isAltitudeMode = Weather.IsCloudAltitudeMode;
						bool isAltitudeBaseMode = isAltitudeMode && Weather.CurrentCloudMode == Weather.CloudMode.Base;
						bool isAltitudeTopMode = isAltitudeMode && ShowCloudLayers && Weather.CurrentCloudMode == Weather.CloudMode.Top;
						// Modes 0..2 and not altitude leave the value as is. Other modes get 255 -
						// val below.
						bool invertValue = (!isAltitudeMode && !((byte)Weather.CurrentCloudMode > 2));
						byte minLyr250 = ShowCloudLayers ? (byte)CloudLayer_MinAlt250[Weather.CurrentCloudLayerFocus] : (byte)0;
						var modeConfig = GetModeConfig();
						// Falls back to the flight-rule getter when GetModeConfig returns none.
						var fct = modeConfig.cloudValGetter ??_GetVal_FR;
						if (region._cacheData == null)
                        {
							return null;
						}
						for (int ltIn = 0; ltIn < imgHeight; ltIn++)
						{
							// Rows are written bottom-up so north appears at the top of the image.
							int imgY = iY - ltIn; // invert writePos!
							writePos = imgWidth * imgY;
							for (int lgIn = 0; lgIn < imgWidth; lgIn++)
							{
								// Reads cells in file order, south row first, advancing readPos by
								// one record each time.
								cloud = region.GetData_NextFast(ref readPos);
								val = fct(cloud);
								if (!isCvgMode && val != 0)
								{
									// Example in base mode: 20 (5000 ft) × 5 = 100, which is then
									// inverted below to 155.
									if (isAltitudeBaseMode) val = (byte)MathUtil.Clamp(val * 5, 1, 254);
									if (isAltitudeTopMode) //inv
									{
										// Maps top altitude in 250 ft units around the layer band.
										// For example, 20 gives (4 × 16) + 128 = 192, which
										// inverts to 63.
										val = (byte)MathUtil.Clamp((val - 16) * 16 + 128, 1, 254);
										val = (byte)(255 - val);
									}
									else if (!invertValue)
									{
										val = (byte)(255 - val);
									}
								}
								// A 0 skips the rescaling, so empty cells stay 0 and the shaders
								// fade them out.
								pixels[writePos++] = val;
							}
						}
						var dims = s_Dim;
						int iwidth = dims.Width;
						int iheight = dims.Height;
						if (dims.Height != imgHeight || dims.Width != imgWidth)
						{
							Log.Error("Clouds.GenImg() - wrong array size: {0}x{1}", dims.Width, dims.Height);
							return null;
						}

						{
							int iWidth4 = imgWidth * 4;
							float bucketSize = 250 / 250f;
							float bucketSizeInv = 1 / bucketSize;
							// The image may come from the pool. Every pixel's blue byte is
							// overwritten below.
							var image = CloudImage.GetOrCreate(region);
							var pixelsOut = (byte*)image.RenderImage.GetPixels();
							// Writes only the blue byte (offset 2 of RGBA), which the shaders read
							// as .z.
							pixelsOut += 2; // offset 2 bytes for rgb red part
							writePos = 0;
							for (int y = 0; y < imgHeight; y++)
							{
								// Rows come from s_Data, which is already flipped so north is row
								// 0.
								int readPtr = y * iWidth4;
								for (int x = 0; x < imgWidth; x++)
								{
									val = pixels[writePos++];
									pixelsOut[readPtr] = val;

									readPtr += 4;
								}
							}
							if (isAltitudeMode)
							{
								// The offsets depend on the width, so they are refreshed before
								// each altitude pass.
								_SetValOffsets(imgWidth);
								int yLim = imgHeight - 1;
								int xLim = imgWidth - 1;
								// The one-cell border is skipped so that neighbor lookups stay in
								// bounds.
								for (int y = 1; y < yLim; y++) // skip border values!
								{

									int writeIdx = y * iWidth4;
									writePos = y * imgWidth + 1;

									for (int x = 1; x < xLim; x++) // skip border values!
									{
										val = pixels[writePos];
										if (val > 0)
										{
											// Green (offset 1) is the coverage mask that
											// SkiaShaderAltSource reads as alpha. Empty cells take
											// their highest neighbor value so edges blend.
											pixelsOut[writeIdx - 1] = 255;
										}
										else
										{
											pixelsOut[writeIdx-1] = 0;
											// Neighbours are read from s_Data, which this pass
											// does not change, so a value spreads by only one
											// cell.
											byte neighborVal = _FindHighestNeighborValue(pixels, writePos);
											if (neighborVal > 0) val = neighborVal;
                                        }
										pixelsOut[writeIdx] = val;
										writeIdx += 4;
										writePos++;
									}
								}
							}
                            ImagesGenerated++;
							// Records what the image was built for so CloudImage.NeedsUpdate can
							// compare.
							image.LastMetaData = region.CurrentMetaData;
							image.LastCloudMode = Weather.CurrentFullCloudMode;
							image.LastCloudLayerFocus = Weather.CurrentCloudLayerFocus;
							return image;
						}
					}
				}

				static int[] s_ValOffsets = { 0, 0, 0, -1, 1, 0, 0, 0 };

				/// <summary>
				/// s_ValOffsets lists the 8 neighbors in row-major order. Entries 3 and 4 (left and
				/// right) stay at -1 and +1.
				/// </summary>
				private static void _SetValOffsets(int dimWidth)
				{
					// Example for width 100: -101, -100, -99, -1, 1, 99, 100, 101.
					int v = -dimWidth - 1;
					s_ValOffsets[0] = v; ++v;
					s_ValOffsets[1] = v; ++v;
					s_ValOffsets[2] = v; ++v;
					v = dimWidth - 1;
					s_ValOffsets[5] = v; ++v;
					s_ValOffsets[6] = v; ++v;
					s_ValOffsets[7] = v; ++v;
				}

				private static unsafe byte _FindHighestNeighborValue(byte* vals, int valIdx)
				{
					byte result = 0;
					// The caller keeps valIdx at least one row and one column away from every
					// edge, so all eight reads stay inside the array.
					vals += valIdx;
					foreach (int valOffset in s_ValOffsets)
					{
						byte test = vals[valOffset];
						if (test > result) result = test;
					}
					return result;
				}

				public static float DefaultBaseBrightness = 0.83f;
				public static float DefaultDarkFactor = 2.5f;
				public static float DefaultBrightFactor = 1.6f;
				private static float[] s_MathPowResults = new float[MaxMathPowResults];


				#region Normals Support
				private class NormalsSettings
				{
					public float BaseBrightness = 0.83f;
					public float DarkFactor = 4.0f;
					public float BrightFactor = 1.5f;
					public float ThresholdBase = 0.1f;
					public double Power = 0.25f;
				}
				#endregion
			}
		}

		/// <summary>
		/// Draws one region's CloudImage on the GPU. It keeps two ShaderConfigs, one for coverage,
		/// visibility and flight rules and one for the altitude modes, and picks one by the current
		/// cloud mode. It copies the image into that config's data surface, then draws each tile by
		/// setting offsets and opacity and mapping a texel rectangle onto the screen.
		/// </summary>
		public class Renderable
		{
            public bool IsEnabled;
			private uint _frameOfLastRenderModeChange = 0;
			public Region Region;
			public int ID;
		
			private ShaderConfig _curConfig;
			private ShaderConfig _cvgConfig;
			private ShaderConfig _altConfig;
			// Sampling shader are slices of a palette as a gradient (to linearly interpolate between colors)
			private static SKShader s_PaletteSamplingShaderCvg;
			private static SKShader s_PaletteSamplingShaderAlt;
			private static SKShader s_PaletteSamplingShaderVis;
			private static SKShader s_PaletteSamplingShaderFR;
			private bool _wasCvgMode;
			private Weather.FullCloudMode _lastMode;
			private Altitude _maxElevP1200;
			private CloudImage _cloudImage;
			public bool IsImageDirty;
			private bool _isShaderDirty = true;
            private int _lastMapScale = -1;
            /// <summary>
            /// Multiplied into the colour through cDarken: full brightness by day and 0.55 in night
            /// mode.
            /// </summary>
            private static float DayBright = 1.0f;
			private static float NightBright = 0.55f;

			public static void ClearCache()
			{
                // Disposes and drops every pooled Renderable.
                while (s_Pool.Count > 0)
                {
                    s_Pool.Dequeue().Dispose();
                }
			}

            public void Recycle()
            {
                IsEnabled = false;
                s_Pool.Enqueue(this);
            }

            public void Dispose()
            {
                // Palette shaders are static and shared, so they are not disposed here.
                _cvgConfig?.Dispose();
                _cvgConfig = null;
                _altConfig?.Dispose();
                _altConfig = null;
                Region = null;
            }

            private class ShaderConfig
			{
				public bool IsAltitude;
				public SKSurface DataSurface;
				public SKPaint Paint;
				public SKShader Shader;
				public SKShader SamplingShader;
				public SKRuntimeEffect Effect;
				public SKRuntimeEffectChildren Children;
				public SKRuntimeEffectUniforms Uniforms;
				public void Dispose()
				{
					DataSurface?.Dispose();
					Paint?.Dispose();
					Shader?.Dispose();
					SamplingShader?.Dispose();
					Effect?.Dispose();
				}

				/// <summary>
				/// The child and uniform names set here must match the in fragmentProcessor and
				/// uniform names in the shader source. The data surface starts empty and is
				/// refilled by _TransferImage.
				/// </summary>
				public static ShaderConfig Create(Size dim, SKShader paletteShader, bool isAltitude = false)
				{
					ShaderConfig retVal = new ShaderConfig() { IsAltitude = isAltitude };
					var svr = isAltitude ? SkiaShaderAltSource : SkiaShaderSource;
					retVal.Effect = SKUtil.CreateShader(svr, out string errMsg);
					if (errMsg != null)
					{
						Log.Error("Clouds SkiaShader-Compiler Error: {0}", SkiaShaderSource);
					}
					var imageInfo = new SKImageInfo(dim.Width, dim.Height,
						SKColorType.Rgba8888, SKAlphaType.Opaque);

					retVal.DataSurface = SKSurface.Create(imageInfo);
					retVal.Paint = new SKPaint() { Style = SKPaintStyle.Fill, BlendMode = SKBlendMode.SrcOver, FilterQuality = SKFilterQuality.Low };
					retVal.SamplingShader = retVal.DataSurface.Snapshot().ToShader();
					retVal.Uniforms = new SKRuntimeEffectUniforms(retVal.Effect);
					// cAlpha and cDarken are initial values. Render and _SetShaderValues overwrite
					// them each frame or on change.
					retVal.Uniforms["cAlpha"] = (SKRuntimeEffectUniform)(float)0.7f;
					float _darken = CurrentState.IsNightMode ? Renderable.NightBright : Renderable.DayBright;
					retVal.Uniforms["cDarken"] = (SKRuntimeEffectUniform)_darken;


					retVal.Children = new SKRuntimeEffectChildren(retVal.Effect);
					retVal.Children["val_map"] = retVal.SamplingShader;
					retVal.Children["palette_map"] = paletteShader;

					return retVal;
				}
			}

			public Renderable(Region region)
			{
				Region = region;
				ID = ++s_ID;
			}

			public GeoRectangle GeoArea { get; private set; }

			public Coordinate MaxCoord => GeoArea.MaxCoordinate;
			public Coordinate MinCoord => GeoArea.MinCoordinate;
			public static bool IsAltMode => Weather.IsCloudAltitudeMode;
			public static bool IsCvgMode => Weather.IsCloudCoverageMode;
			private static Queue<Renderable> s_Pool = new Queue<Renderable>();
			/// <summary>
			/// Convective coverage is tinted by raising red and green to 1.2 and cutting blue to
			/// 0.4.
			/// </summary>
			float[] _defaultTint = new float[] { 1f, 1f, 1f };
			float[] _convectiveTint = new float[] { 1.2f, 1.2f, 0.4f };

			public void Configure(Size dim, Altitude maxElev)
			{
				// Adds 1200 ft to the given elevation.
				this._maxElevP1200 = maxElev + Altitude.FromFeet(1200);
			}

			public bool InitShaders(Size dim)
			{
				// Palettes come first, because Create hands the static palette shaders to the
				// configs.
				_InitPalettes();
				_cvgConfig = ShaderConfig.Create(dim, s_PaletteSamplingShaderCvg, false);
				_altConfig = ShaderConfig.Create(dim, s_PaletteSamplingShaderAlt, true);
				_SelectCurShader();
				ResetShaderValues();
				return true;
			}

			private void _InitPalettes()
			{
				if (s_PaletteSamplingShaderCvg == null)
				{
					var bitmap = Bitmap.SKDecode(Constants.ImagesDir + "Palettes/CloudCvg_Palette.png", SKAlphaType.Unpremul);
					// A 256×1 palette strip is sampled at 0.5 + 255 × val by the shaders. The same
					// surface is redrawn for each palette before its snapshot.
					var surface = SKSurface.Create(new SKImageInfo(256, 1, SKColorType.Rgba8888, Bitmap.SrcAlphaType));
					surface.Canvas.DrawBitmap(bitmap, 0, 0);
					s_PaletteSamplingShaderCvg = surface.Snapshot().ToShader();

					bitmap = Bitmap.SKDecode(Constants.ImagesDir + "Palettes/CloudAlt_Palette.png", SKAlphaType.Unpremul);
					surface.Canvas.DrawBitmap(bitmap, 0, 0);
					s_PaletteSamplingShaderAlt = surface.Snapshot().ToShader();

					bitmap = Bitmap.SKDecode(Constants.ImagesDir + "Palettes/FR_Palette.png", SKAlphaType.Unpremul);
					surface.Canvas.DrawBitmap(bitmap, 0, 0);
					s_PaletteSamplingShaderVis = surface.Snapshot().ToShader();
					s_PaletteSamplingShaderFR = s_PaletteSamplingShaderVis;

					surface.Dispose();
				}
			}

			public bool GenerateImage()
			{
				if (this.Region == null)
				{
					return false;
				}
				// Regenerates when there is no image yet or when its slice, mode or layer focus
				// has changed. IsImageDirty tells the next draw to upload it.
				if (_cloudImage?.NeedsUpdate() ?? true)
				{
					_cloudImage = Clouds.Region.GenImg.GenerateImage(Region);
					IsImageDirty = true;
				}
				return true;
			}
			public bool TransferImage()
			{
				ResetShaderValues();
				return _TransferImage(_cloudImage);
			}

			private bool _TransferImage(CloudImage image)
			{

				// No upload happens when generation returned null, and IsImageDirty stays set.
				if (image == null) return false;
				if (_cvgConfig == null)
				{
					InitShaders(this.Region.MetaData.GridSize);

				}
				Configure(this.Region.MetaData.GridSize, Altitude.Zero);
				_SelectCurShader();
				// Only the current config's surface receives the image, so changing configs needs
				// a new upload. The mode check in CloudImage.NeedsUpdate provides that.
				_curConfig.DataSurface.Canvas.DrawBitmap(image.RenderImage, 0, 0);
				_curConfig.SamplingShader?.Dispose();
				// A fresh snapshot replaces the old sampling shader, which is disposed first.
				_curConfig.SamplingShader = _curConfig.DataSurface.Snapshot().ToShader();
				_curConfig.Children["val_map"] = _curConfig.SamplingShader;
				var uniforms = _curConfig.Uniforms;

				_isShaderDirty = true;
				IsImageDirty = false;
				return true;
			}

			public void ResetShaderValues()
			{
                if (_curConfig != null)
                {
                    // Runs only once a config has been chosen.
                    _SetShaderValues(AviationMap.Instance.Scale);
                }
			}

			private void _SetShaderValues(int mapScale)
			{
				_lastMapScale = mapScale;
				_lastNightMode = CurrentState.IsNightMode;
				float _darken = _lastNightMode ? NightBright : DayBright;
				_curConfig.Uniforms["cDarken"] = (SKRuntimeEffectUniform)_darken;
				// True means not convective, which selects the default tint. cTint is set on the
				// coverage config only.
				bool convMode = Weather.CurrentCloudMode != Weather.CloudMode.CvgConv;
				_cvgConfig.Uniforms["cTint"] = (SKRuntimeEffectUniform)(convMode ? _defaultTint : _convectiveTint);
			}

			private bool _lastNightMode;

            public void Render(PointF uvOffset, SKRect imgCrop, SKCanvas glCanvas, SKPoint btmLeft, float width, float height, Angle rot)
			{
				if (_curConfig == null)
				{
					if (!IsImageDirty) IsImageDirty = true;
					return;
				}
				// Reuses the static counter as scratch, so the next ID continues from the current
				// total.
				s_ID = TotalCreated;
				int mapScale = AviationMap.Instance.Scale;
				// Changes to night mode or scale refresh the brightness and tint uniforms.
				if (mapScale != _lastMapScale || CurrentState.IsNightMode != _lastNightMode)
				{
					_SetShaderValues(mapScale);
				}

				var gridSize = Region.MetaData.GridSize;


				// Scales the texel crop to the on-screen size, separately per axis.
				float textureScale = width / imgCrop.Width;
				// Example: a crop 100 texels wide drawn 400 pixels wide scales by 4 on that axis.
				float texScl2 = height / imgCrop.Height;
				if (_lastMode != Weather.CurrentFullCloudMode)
                {
					_SelectCurShader();
                }
				_curConfig.Uniforms["cAlpha"] = (SKRuntimeEffectUniform)Layer.OpacityF;
				_curConfig.Uniforms["cUOffset"] = (SKRuntimeEffectUniform)uvOffset.X;
				_curConfig.Uniforms["cVOffset"] = (SKRuntimeEffectUniform)uvOffset.Y;
				// In the coverage shader, palette pixels below cMinVis become transparent and
				// reach full alpha one step above it, through the smoothstepFAST ramp.
				float minVis = Weather.GetMinVis();
				_curConfig.Uniforms["cMinVis"] = (SKRuntimeEffectUniform)minVis;

				_isShaderDirty = false;
				_curConfig.Shader?.Dispose();
				// Rebuilt for every tile, because the offsets differ per tile.
				_curConfig.Shader = _curConfig.Effect.ToShader(true, _curConfig.Uniforms, _curConfig.Children);

				_curConfig.Paint.Shader = _curConfig.Shader;

				// Translate, rotate, then scale, so the crop rectangle drawn in texel units lands
				// at btmLeft with the map's rotation. ResetMatrix clears the transform for the
				// next draw.
				glCanvas.Translate(btmLeft.X, btmLeft.Y);
				if (rot.IsNotZero)
				{
					glCanvas.RotateDegrees((float)rot.DegreesD);
				}

				glCanvas.Scale(textureScale, texScl2);

				glCanvas.DrawRect(imgCrop, _curConfig.Paint);
				glCanvas.ResetMatrix();
				return;
			}

			private void _SelectCurShader()
			{
				Weather.DetermineFullCloudMode();
				var mode = Weather.CurrentFullCloudMode;
				// Selects again only on a mode change or before the first choice.
				if (mode != _lastMode || _curConfig == null)
				{
					_wasCvgMode = IsCvgMode;
					_lastMode = mode;
					if (_wasCvgMode)
					{
						_curConfig = _cvgConfig;
						_curConfig.Children["palette_map"] = s_PaletteSamplingShaderCvg;
					}
					else if (mode >= Weather.FullCloudMode.Vis && mode <= Weather.FullCloudMode.VisFR)
                    {
                        // Visibility and flight-rule modes use the coverage shader with the
                        // flight-rule palette.
                        _curConfig = _cvgConfig;
                        _curConfig.Children["palette_map"] = s_PaletteSamplingShaderFR;
                    }
					else
					{
						// Every remaining mode uses the altitude shader and the altitude palette.
						_curConfig = _altConfig;
						_curConfig.Children["palette_map"] = s_PaletteSamplingShaderAlt;
					}
			    }
            }

			/// <summary>
			/// Number of Renderables created so far.
			/// </summary>
			public static int TotalCreated => s_ID;

			private static int s_ID = 0;
	
		}

		/// <summary>
		/// Integer constants, with each group listed from the highest value to the lowest.
		/// </summary>
		public static class Thresholds
		{
			public static class CEIL
			{
				public const int VFR = 128;
				public const int MVFR = 104;
				public const int IFR = 64;
			}

			public static class VIS
			{
				public const int VFR = 105;
				public const int MVFR = 63;
				public const int IFR = 21;
			}
		}
	}
}
