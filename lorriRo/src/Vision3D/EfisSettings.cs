/*
 * Holds the EFIS terrain and colour settings read from a key=value text file, loaded lazily by
 * Instance on first access. Load prefers the user's file and, in 3D HUD mode, falls back to a
 * bundled default. It passes each line to _ProcessLine, then clamps the numeric fields with
 * _EnsureValidRanges. Without any file, the field defaults are returned and FileExists stays
 * false. A read error returns null, which leaves Instance to load again on its next access.
 */
using System;
using System.Globalization;
using System.IO;

using OpenTK;

using lorriRo.Application;

namespace lorriRo.Vision3D
{
	public class EfisSettings
	{
		private static EfisSettings s_Instance;

		/// <summary>
		/// Set only when a file was read to its end without an exception.
		/// </summary>
		public bool FileExists;

		/// <summary>
		/// How many terrain texture tiles are drawn in each axis, for example 9 makes a 9x9 grid of tiles (ending up with 81 tiles in total).
		/// </summary>
		public int TerrainArraySize;

		public int MaxViewDistance;

		public int TerrainFadeDiffNear;

		public int ContentFadeDiffNear;

		public int ContentFadeDiffFar;

		public Vector3 SkyColor = new Vector3(0, 0, 0.55f);
		public Vector3[] WaterColors;
		public Vector3[] WaterBorderColors;
		public Vector3[] RoadColors;
		/// <summary>
		/// Kept as text; colours read from the file are reformatted by _ParseShaderColor.
		/// </summary>
		public string[] TerrainColors = new [] {
			"0.0, 0.75, 0.0",
			"0.45, 0.85, 0.0",
			"1.15, 1.15, 0.0",
			"1.2, 0.3, 0.1",
			"0.9, 0.0, 0.1",
		};

		public bool GridMode;
		/// <summary>
		/// Width the lines of the gridunit textures
		/// </summary>
		public string GridLineWidth = "0.7";
		public string GridWidthVariance = "1.5";

		public Angle FOV = Angle.Null;

		public static EfisSettings Instance
		{
			get
			{
				if (s_Instance == null)
					s_Instance = Load();
				return s_Instance;
			}
		}

		private void _EnsureValidRanges()
		{
			// An unset FOV is left alone, and a set one is clamped to 10–180 degrees.
			if (FOV.IsValid)
				FOV.DegreesD = MathUtil.Clamp(FOV.DegreesD, 10.0, 180.0);
			// A zero is left as it is and anything else is clamped; for example, TerrainArraySize
			// 20 becomes 15.
			_EnsureNonZeroIntRange(ref TerrainArraySize, 3, 15);

			_EnsureNonZeroIntRange(ref MaxViewDistance, 10000, 1000000);
			_EnsureNonZeroIntRange(ref TerrainFadeDiffNear, 0, 1000000);
			_EnsureNonZeroIntRange(ref ContentFadeDiffNear, 0, 1000000);
			_EnsureNonZeroIntRange(ref ContentFadeDiffFar, 0, 1000000);
		}

		private static void _ProcessLine(EfisSettings es, string line)
		{
			try
			{
				// Skips empty and one-character lines.
				if (line.Length <= 1)
					return;
				// Strips a trailing comment: "MaxViewDistance = 50000 // far" leaves the key
				// MaxViewDistance and the value 50000.
				int iComment = line.IndexOf("//");
				if (iComment >= 0)
				{
					if (iComment == 0)
						return;	// This is just a "comment"
					line = line.Substring(0, iComment);
				}

				line = line.Trim();
				string[] tokens = line.Split('=');
				// A value that contains '=' yields more than two tokens and is reported as a bad
				// line.
				if (tokens.Length == 2)
				{
					string key = tokens[0].Trim();
					string valStr = tokens[1].Trim();
					switch (key)
					{
						// A parse failure throws and is caught below, so a bad line is logged and
						// the field keeps its earlier value.
						case "FOV": es.FOV = Angle.FromDegrees(Double.Parse(valStr)); break;
						case "TerrainArraySize": es.TerrainArraySize = int.Parse(valStr); break;
						case "MaxViewDistance": es.MaxViewDistance = int.Parse(valStr); break;
						case "TerrainFadeDiffNear": es.TerrainFadeDiffNear = int.Parse(valStr); break;
						case "ContentFadeDiffNear": es.ContentFadeDiffNear = int.Parse(valStr); break;
						case "ContentFadeDiffFar": es.ContentFadeDiffFar = int.Parse(valStr); break;
						case "SkyColor": es.SkyColor = _ParseColor(valStr); break;
						case "WaterColors": es.WaterColors = _ParseColorArray(valStr); break;
						case "WaterBorderColors": es.WaterBorderColors = _ParseColorArray(valStr); break;
						case "RoadColors": es.RoadColors = _ParseColorArray(valStr); break;
						case "TerrainColors": es.TerrainColors = _ParseShaderColorArray(valStr); break;
						case "GridMode": Utilities.TryParse(valStr, ref es.GridMode); break;
						case "GridLineWidth": es.GridLineWidth = _ParseShaderFloatValue(valStr); break;
						case "GridWidthVariance": es.GridWidthVariance = _ParseShaderFloatValue(valStr); break;

						default: Log.Warn("EfisSettings.Load() - Unrecognized keyword: '{0}' = '{1}'", key, valStr); break;
					}
				}
				else
				{
					if (line.Trim().Length > 0)
						Log.Warn("EfisSettings.Load() - bad line entry: {0}, '{1}'", tokens.Length, line);
				}
			}
			catch(Exception e)
			{
				Log.Error("EfisSettings.Load() - failed to process line: {0}, {1}", line, e);
			}
		}

		public static EfisSettings Load()
		{
			string path = AppLogic.PublicUserDir + "EfisSettings.txt";

			bool exists = Utilities.Paths.FileExists(path);
			// If the user doesn't have a EfisSettings file, we'll load in ours.
			if (Constants.Is3dHudMode && !exists)
			{
				string assetsSettingsPath = Constants.AssetsDir + "DefaultSettings/SAP_EfisSettings.txt";
				exists = Utilities.Paths.FileExists(assetsSettingsPath);
				path = assetsSettingsPath;
			}

			EfisSettings es = new EfisSettings();

			if (Utilities.Paths.FileExists(path))
			{
				StreamReader sr = null;
				try
				{
					sr = new StreamReader(path);
					for (;;)
					{
						string line = sr.ReadLine();
						if (line == null)
							break;

						_ProcessLine(es, line);
					}
					// Clamping runs after all lines are read, so it applies to the final values.
					es._EnsureValidRanges();
					es.FileExists = true;
				}
				catch (Exception e)
				{
					Log.Error("EfisSettings.Load() - failed: {0}, {1}", path, e);
					// Drops the partial results; Instance stays null and will try to load again.
					return null;
				}
				finally
				{
					if (sr != null)
						sr.Close();
				}
			}

			return es;
		}

		private void _EnsureNonZeroIntRange(ref int val, int minVal, int maxVal)
		{
			if (val == 0)
				return; // This means user has the old values
			val = MathUtil.Clamp(val, minVal, maxVal);
		}

		private static float[] _ParseFloatArray(string floatsStr)
		{
			string[] floatValues = floatsStr.Split('|');
			float[] floats = new float[floatValues.Length];
			for (int i = 0; i < floatValues.Length; ++i)
			{
				string valStr = floatValues[i];
				floats[i] = _ParseFloatValue(valStr);
			}

			return floats;
		}

		private static Vector3[] _ParseColorArray(string colorsStr)
		{
			// '|' separates colours and ',' separates components, so "0,0,1|0.2,0.2,0.8" gives two
			// vectors.
			string[] rgbArrStr = colorsStr.Split('|');
			Vector3[] rgbArr = new Vector3[rgbArrStr.Length];
			for (int i = 0; i < rgbArrStr.Length; ++i)
			{
				string rgb = rgbArrStr[i];
				rgbArr[i] = _ParseColor(rgb);
			}
			return rgbArr;
		}

		private static Vector3 _ParseColor(string rgbStr)
		{
			string[] rgbs = rgbStr.Split(',');
			// A colour with fewer than three components throws, which _ProcessLine catches and
			// logs.
			return new Vector3(_ParseFloatValue(rgbs[0]), _ParseFloatValue(rgbs[1]), _ParseFloatValue(rgbs[2]));
		}

		private static float _ParseFloatValue(string valStr)
		{
			double val = 0.0;
			Utilities.TryParse(valStr, ref val);
			return (float) val;
		}

		private static string[] _ParseShaderColorArray(string colorsStr)
		{
			string[] rgbArrStr = colorsStr.Split('|');
			string[] rgbArr = new string[rgbArrStr.Length];
			for (int i = 0; i < rgbArrStr.Length; ++i)
			{
				string rgb = rgbArrStr[i];
				rgbArr[i] = _ParseShaderColor(rgb);
			}
			return rgbArr;

		}
		private static string _ParseShaderColor(string rgbStr)
		{
			string[] rgbs = rgbStr.Split(',');
			return _ParseShaderFloatValue(rgbs[0]) + "," + _ParseShaderFloatValue(rgbs[1]) + "," + _ParseShaderFloatValue(rgbs[2]);
		}

		private static string _ParseShaderFloatValue(string valStr)
		{
			double val = 0.0;
			Utilities.TryParse(valStr, ref val);
			// Invariant culture keeps '.' as the decimal separator in any locale, so "0.7" becomes
			// "0.70".
			return val.ToString("0.00", CultureInfo.InvariantCulture);
		}
	}
}
