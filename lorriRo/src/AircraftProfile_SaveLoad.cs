/*
 * Loads, saves, clones and migrates aircraft profiles, each stored as its own file through a
 * lazily created SaveManager keyed by profile name. Serialize writes the fields one per line and
 * Deserialize reads them back in the same order, skipping fields that older format versions never
 * wrote. The first access to SaveMgr also imports any profiles from the older single-file store,
 * then deletes that file. Parse failures are logged rather than thrown, and Validate then resets
 * any out-of-range numbers.
 */
namespace lorriRo
{
	using System;
	using System.IO;
	using System.Linq;
	using lorriRo.Application;

	/// <summary>
	/// This is a continuation of AircraftProfile.cs
	/// It contains functions for loading, saving, serializing, deserializing, saving aircraft profiles
	/// </summary>
	public partial class AircraftProfile
	{
		public const string	_OLDSavedFileName = "AircraftProfiles.config";
		
		/// <summary>
		/// Current on-disk format. It is given to SaveManager and passed directly by Clone, so any
		/// change to the field order in Serialize needs a matching version gate in Deserialize.
		/// </summary>
		public const int	FormatVersion = (1024);

		public const string	FileExtension = ".iap";
		/// <summary>
		/// Points to the same single-file store that LegacyLoading reads; its existence is what
		/// triggers migration.
		/// </summary>
		private static readonly string _OLD_profileFilepath = Constants.UserDir + _OLDSavedFileName;
		/// <summary>
		/// Just used to migrate the previous single file version of AC profiles into the new separate file version
		/// </summary>
        public class LegacyLoading
        {
	        public const string	SavedFileName = "AircraftProfiles.config";
	        public const int	FormatVersion = 1010;
	        private static readonly string _profileFilepath = Constants.UserDir + SavedFileName;
	        
	        /// <summary>
	        /// Returns true only when at least one profile with a non-empty AircraftID was read; a
	        /// missing file, a newer format or any exception gives false.
	        /// </summary>
	        public static bool LoadProfiles()
			{
				Profiles.Clear();
			
				string fn = _profileFilepath;
				if (!Utilities.Paths.FileExists(fn)) return false;
			
				StreamReader reader = null;
				try
				{
					reader = new StreamReader(fn);
					int format = int.Parse(reader.ReadLine());
					// A file newer than 1010 is logged and skipped, leaving Profiles empty.
					if (format > FormatVersion)
					{
						Log.Error("LoadProfiles() - wrong format version: {0}, {1} != {2}", _profileFilepath, format, FormatVersion);
					}
					else
					{
						int cnt = int.Parse(reader.ReadLine());
						for (int i = 0; i < cnt; ++i)
						{
							// do not pass AircraftID whose type is TBD
							var acp = _LegacyDeserialize(reader, format);
							if (!string.IsNullOrEmpty(acp.AircraftID)) Profiles.Add(acp);
						}
					}
					reader.Close();
				}
				catch (Exception ex)
				{
					Log.Error("LoadProfiles() - exception: {0}, {1}", _profileFilepath, ex);
					return false;
				}
				finally
				{
					if (reader != null) reader.Close();
				}

				return Profiles.Count != 0;
			}
	        public static readonly System.Collections.Generic.List<AircraftProfile> Profiles = new System.Collections.Generic.List<AircraftProfile>();

	        /// <summary>
	        /// Reads the legacy per-profile layout, where each field is one line. Fields missing
	        /// from older versions keep this instance's initializer values, and a parse error stops
	        /// reading but still returns the partly filled, validated profile.
	        /// </summary>
	        private static AircraftProfile _LegacyDeserialize(TextReader reader, int formatVersion)
			{
				var acp = new AircraftProfile();
				try
				{
					acp.AircraftID = reader.ReadLine();
					string modeCodeLine = reader.ReadLine();
					acp.AircraftDescription = new FlightPlan.AircraftType.Info(modeCodeLine);
					acp.AircraftColor = reader.ReadLine();
					acp.SpecialEquip = reader.ReadLine();
					if (formatVersion >= 1005)
						acp.SpecialEquip_PBN = reader.ReadLine();
					acp.CruiseSpeedKnots = int.Parse(reader.ReadLine());
					if (formatVersion > 1001)
						acp.GlideRatio = double.Parse(reader.ReadLine(), CurrentState.Culture);
					if (formatVersion >= 1008)
						acp.BestGlideSpeedKnots = int.Parse(reader.ReadLine(), CurrentState.Culture);
					acp.ClimbRateFPM = int.Parse(reader.ReadLine());
					acp.DescentRateFPM = int.Parse(reader.ReadLine());
					acp.FuelBurnRate = double.Parse(reader.ReadLine(), CurrentState.Culture);
					acp.FuelCapacity = double.Parse(reader.ReadLine(), CurrentState.Culture);

					string fuelLiquid = reader.ReadLine();
					acp.FuelType = (FuelTypeOption)Utilities.Enums.Parse(typeof(FuelTypeOption), fuelLiquid);
					acp.IsSelfServiceOK = bool.Parse(reader.ReadLine());
					acp.MinRunwayLength = int.Parse(reader.ReadLine());
					acp.ServiceCeiling = int.Parse(reader.ReadLine());
					acp.AllowRunways_Hard = bool.Parse(reader.ReadLine());
					acp.AllowRunways_Soft = bool.Parse(reader.ReadLine());
					acp.AllowRunways_Frozen = bool.Parse(reader.ReadLine());
					acp.AllowRunways_Water = bool.Parse(reader.ReadLine());
					acp.MapIcon = reader.ReadLine();
					if (formatVersion > 1002)
						acp.SurveilEquip = reader.ReadLine();

					// Versions before 1004 have their equipment strings discarded, so they end up
					// blank whatever was read.
					if (formatVersion < 1004)
						acp.SpecialEquip = acp.SpecialEquip_PBN = acp.SurveilEquip = "";

					if (formatVersion >= 1007)
					{
						acp.ClimbSpeedKnots = int.Parse(reader.ReadLine());
						acp.DescendSpeedKnots = int.Parse(reader.ReadLine());
						acp.ClimbBurnRate = double.Parse(reader.ReadLine());
						acp.DescentBurnRate = double.Parse(reader.ReadLine());
					}
					else
					{
						// Derives climb and descent values from cruise values. For example, 120 kt
						// cruise and 8 burn give 72 kt climb, 120 kt descent, 12.8 climb burn and
						// 5.6 descent burn.
						acp.SetDefaultClimbDescendDefaults();
					}

					if(formatVersion >= 1009)
						acp.WakeTurbulence = reader.ReadLine();
                    if (formatVersion >= FormatVersion)
                        reader.ReadLine(); //Not needed now with new save file format
				}
				catch (Exception ex)
				{
					Log.Error("AircraftProfileInfo.Deserialize() - exception: {0}", ex);
				}

				acp.Validate();
				return acp;
			}
			
        }

        #region --- Save Path ---
		/// <summary>Folder where the aircraft profiles are saved.</summary>
		public static string 	SaveFolder => Constants.AircraftProfileDir;
		#endregion

		#region --- Transport Methods ---
		public static SaveManager<AircraftProfile>	SaveMgr {
			get {
				// The manager is assigned before migration runs, so the SaveMgr calls inside
				// _MigrateOldProfiles reuse this instance instead of building another.
				if (s_SaveMgr == null) {
					s_SaveMgr = new SaveManager<AircraftProfile>(SaveFolder, FileExtension, FormatVersion, _HandleNewerFormat);
					_MigrateOldProfiles();
				}
				return s_SaveMgr;
			}
		}
		private static SaveManager<AircraftProfile>		s_SaveMgr;

		private static void _MigrateOldProfiles()
		{
			if (Utilities.Paths.FileExists(_OLD_profileFilepath))
			{
				try
				{
					// We shouldn't see BOTH, but do the check first
					if (SaveMgr.GetFileCount() > 0)
					{
						Log.CodingError("Legacy and NEW AircraftProfiles were both found!   No export being done.");
					}
					else
					{
						LegacyLoading.LoadProfiles();
						foreach (var acp in LegacyLoading.Profiles)
						{
							acp.Save();
						}
						LegacyLoading.Profiles.Clear();
					}
					// If Current's name has no saved file after migration, Current is switched to
					// the first saved profile, or to Default when none exists.
					if (!Current.IsSaved()) {
						Current = GetFirstOrDefault();
					}
				}
				catch (Exception ex)
				{
					Log.Error("AircraftProfiles._MigrateOldProfiles() - failed: {0}", ex);
				}
				finally
				{
					// The legacy file is deleted even when importing failed, so migration is
					// attempted only once.
					Utilities.Paths.TryDeleteFile(_OLD_profileFilepath);
				}
			}
		}

		/// <summary>
		/// Callback handed to SaveManager for files of a newer format. It warns the user and
		/// returns a placeholder whose AircraftID is the file name.
		/// </summary>
		private static AircraftProfile _HandleNewerFormat(string name, int formatVer) {
			Log.Error("Aircraft Profile Format Version is from a newer version.  Please upgrade this device to the latest version of lorriRo.  Not compatible.: {0}, {1}", formatVer, name);
			iMessageBox.ShowModal(null, "This Aircraft Profile '"+name+"' is from a newer version of lorriRo EFB.  You will need to upgrade to the latest version of lorriRo EFB to load this flight plan.\n\n  (Format: "+formatVer+")", "Aircraft Profile Version Incompatible", iMessageBox.Buttons.OK);
			return new AircraftProfile() {
				AircraftID = name
			};
		}
		
		public bool			IsSaved()
		{
			// Reading Name first applies any pending rename of the saved file, because the Name
			// getter calls ProcessProfileNameChange when the name is dirty.
			return SaveMgr.DoesNameExist(Name);
		}

		/// <summary>Called whenever user makes profile happen OR updates it.</summary>
		public bool			Save()
		{
			if (string.IsNullOrEmpty(AircraftID) || AircraftDescription == null)
			{
				Log.CodingError("AircraftProfile.Save() - called without a Name or Desc!");
				return false;
			}

			// Saves under Name, so a dirty profile is renamed on disk before it is written.
			return SaveMgr.SaveAsName(Name, Serialize);
		}

		public void			Delete()
		{
			// Deletes the file under the current Name, which is resolved the same way as in Save.
			SaveMgr.DeleteFileByName(Name);
		}

		/// <summary>
		/// The line order here must match what Deserialize reads at FormatVersion. No format line
		/// is written, so callers pass the version separately, as Clone does.
		/// </summary>
		public void				Serialize(TextWriter writer)
		{
			// Validate runs first, so out-of-range values are replaced before they reach the file.
			Validate();
			writer.WriteLine(AircraftID);
			writer.WriteLine(Alias);
			string ac = AircraftDescription.ToDataString();
			writer.WriteLine(ac);
			writer.WriteLine(Class);
			writer.WriteLine(AircraftColor);
			writer.WriteLine(SpecialEquip);	// FAA
			writer.WriteLine(SpecialEquip_PBN);
			writer.WriteLine(CruiseSpeedKnots);
			writer.WriteLine(GlideRatio);
			writer.WriteLine(BestGlideSpeedKnots);
			writer.WriteLine(ClimbRateFPM);
			writer.WriteLine(DescentRateFPM);
			writer.WriteLine(FuelBurnRate);
			writer.WriteLine(FuelCapacity);
			writer.WriteLine(FuelType.ToString());
			writer.WriteLine(IsSelfServiceOK);
			writer.WriteLine(MinRunwayLength);
			writer.WriteLine(ServiceCeiling);
			writer.WriteLine(AllowRunways_Hard);
			writer.WriteLine(AllowRunways_Soft);
			writer.WriteLine(AllowRunways_Frozen);
			writer.WriteLine(AllowRunways_Water);
			writer.WriteLine(MapIcon);
			writer.WriteLine(SurveilEquip);		// FAA
			writer.WriteLine(ClimbSpeedKnots);
			writer.WriteLine(DescendSpeedKnots);
			writer.WriteLine(ClimbBurnRate);
			writer.WriteLine(DescentBurnRate);
			writer.WriteLine(WakeTurbulence);
			WBProfile.Serialize(WBProfile, writer);
			writer.WriteLine(ChecklistName);
		}

        #region DeserializeCode

        /// <summary>
        /// Reads the leading format-version line, then parses the rest. If parsing the version
        /// fails, it logs and passes -1, which skips every version-gated field.
        /// </summary>
        public static AircraftProfile	Deserialize(string name, TextReader reader)
		{
			int formatVer = -1;
			string formatStr = reader.ReadLine();
			if (!Utilities.TryParse(formatStr, ref formatVer))
				Log.CodingError("ACP.Deserialize() - Failed to parse FormatVersion: {0}", formatStr);
			return Deserialize(name, formatVer, reader);
		}

		/// <summary>
		/// Returns the token from the file name when it differs from the value read from the file
		/// content. If the name has too few parts, the current value is kept; for example,
		/// "N123.C172" has no index 2, so Alias is unchanged.
		/// </summary>
		private static string _FixName(string fieldName, string curVal, string[] tokens, int index)
		{
			if (tokens.Length <= index) return curVal;
			string val = tokens[index];
			if (curVal != val) {
				Log.CodingError("ACP.Name broken - Fixed: {0} {1} vs. {2}", fieldName, curVal, val);
				return val;
			}
			return curVal;
		}
		
		/// <summary>
		/// The read order mirrors Serialize. Each formatVersion check skips lines that older
		/// writers did not emit, so the reader stays aligned with the file.
		/// </summary>
		public static AircraftProfile	Deserialize(string name, int formatVersion, TextReader reader)
		{
			var acp = new AircraftProfile();

			try
			{
				acp.AircraftID = reader.ReadLine();
				if (formatVersion >= 1013)
					acp.Alias = reader.ReadLine();
				string modeCodeLine = reader.ReadLine();
				acp.AircraftDescription = new FlightPlan.AircraftType.Info(modeCodeLine);
				// If the name built from the file content does not match the file's name, ID and
				// Alias are taken from the file name. The aircraft type is not changed.
				// IgnoreNameChange then clears the cached name, so no file rename is attempted.
				if (acp.Name != name) {
					var parts = name.Split('.');
					acp.AircraftID = _FixName("ID", acp.AircraftID, parts, 0);
					acp.Alias = _FixName("Alias", acp.Alias, parts, 2);
					acp.IgnoreNameChange();
				}
				if (formatVersion >= 1017) {
					string cls = reader.ReadLine();
					// Versions 1017 through 1023 stored a true/false helicopter flag; later
					// versions store the AircraftClass name.
					if (formatVersion <= 1023) 
						acp._OldIsHeloMode = bool.Parse(cls);
					else 
						acp.Class = (AircraftClass) Utilities.Enums.Parse(typeof(AircraftClass), cls);
				}
				acp.AircraftColor = reader.ReadLine();
				acp.SpecialEquip = reader.ReadLine();
				if (formatVersion >= 1005)
					acp.SpecialEquip_PBN = reader.ReadLine();
				acp.CruiseSpeedKnots = int.Parse(reader.ReadLine());
				if (formatVersion > 1001)
					acp.GlideRatio = double.Parse(reader.ReadLine(), CurrentState.Culture);
				if (formatVersion >= 1008)
					acp.BestGlideSpeedKnots = int.Parse(reader.ReadLine(), CurrentState.Culture);
				acp.ClimbRateFPM = int.Parse(reader.ReadLine());
				acp.DescentRateFPM = int.Parse(reader.ReadLine());
				acp.FuelBurnRate = double.Parse(reader.ReadLine(), CurrentState.Culture);
				acp.FuelCapacity = double.Parse(reader.ReadLine(), CurrentState.Culture);

				string fuelLiquid = reader.ReadLine();
				acp.FuelType = (FuelTypeOption) Utilities.Enums.Parse(typeof(FuelTypeOption), fuelLiquid);
				acp.IsSelfServiceOK = bool.Parse(reader.ReadLine());
				acp.MinRunwayLength = int.Parse(reader.ReadLine());
				acp.ServiceCeiling = int.Parse(reader.ReadLine());
				acp.AllowRunways_Hard = bool.Parse(reader.ReadLine());
				acp.AllowRunways_Soft = bool.Parse(reader.ReadLine());
				acp.AllowRunways_Frozen = bool.Parse(reader.ReadLine());
				acp.AllowRunways_Water = bool.Parse(reader.ReadLine());
				acp.MapIcon = reader.ReadLine();
				if (formatVersion > 1002) acp.SurveilEquip = reader.ReadLine();

				if (formatVersion < 1004)
					acp.SpecialEquip = acp.SpecialEquip_PBN = acp.SurveilEquip = "";

				if (formatVersion >= 1007)
				{
					acp.ClimbSpeedKnots = int.Parse(reader.ReadLine());
					acp.DescendSpeedKnots = int.Parse(reader.ReadLine());
					acp.ClimbBurnRate = double.Parse(reader.ReadLine());
					acp.DescentBurnRate = double.Parse(reader.ReadLine());
				}
				else
				{
					acp.SetDefaultClimbDescendDefaults();
				}

				if(formatVersion >= 1009)
					acp.WakeTurbulence = reader.ReadLine();
				if (formatVersion >= 1011)
					acp.WBProfile = WBProfile.Deserialize(acp, reader, formatVersion);
				// Checklists embedded in versions 1018 through 1021 are read only to advance past
				// their lines; the result is discarded.
				if (formatVersion >= 1018 && formatVersion <= 1021)
					Checklist.Deserialize(null, formatVersion, reader);
				if (formatVersion >= 1023)
					acp.ChecklistName = reader.ReadLine();

			}
			catch (Exception ex)
			{
				Log.Error("AircraftProfileInfo.Deserialize() - exception: {0}", ex);
			}

			acp.Validate();
			return acp;
		}
		#endregion

		/// <summary>
		/// Returns defaultValue when s does not parse; for example, "yes" gives false.
		/// </summary>
		private static bool ParseBoolOrDefault (string s, bool defaultValue=false)
		{
			if (!bool.TryParse(s, out var ret))
				return defaultValue;
			return ret;
		}
		private static int ParseIntOrDefault (string s, int defaultValue=0)
		{
			if (!int.TryParse(s, out var ret))
				return defaultValue;
			return ret;
		}
		/// <summary>
		/// Parses with Float number styles and CurrentState.Culture unless a culture is given,
		/// falling back to defaultValue on failure.
		/// </summary>
		private static double ParseDoubleOrDefault (string s, System.Globalization.CultureInfo culture=null, double defaultValue=0.0)
		{
			if (culture == null) culture = CurrentState.Culture;
			if (!double.TryParse(s, System.Globalization.NumberStyles.Float, culture, out var ret))
				return defaultValue;
			return ret;
		}
		#endregion
	}
}
