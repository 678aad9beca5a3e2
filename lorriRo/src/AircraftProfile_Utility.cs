namespace lorriRo
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Linq;

	/// <summary>
	/// This is a continuation of AircraftProfile.cs
	/// It contains misc. UTILITY helper functions
	/// </summary>
	public partial class AircraftProfile
	{

		#region --- Display name & mode ---

		public static string	GetDisplayName(params string[] nameParts)
		{
			// Parts of "ID.Type.Alias": "N1.C172.Work" gives "N1-Work (C172)"; a blank alias gives
			// "N1.C172". Two parts give "N1 (C172)".
			if (nameParts.Length == 3)
			{
				if (string.IsNullOrEmpty(nameParts[2]))
					return $"{nameParts[0]}.{nameParts[1]}";
				else
					return $"{nameParts[0]}-{nameParts[2]} ({nameParts[1]})";
			}
			if (nameParts.Length >= 2)
			{
				return $"{nameParts[0]} ({nameParts[1]})";
			}
			if (nameParts.Length == 1)
			{
				return $"{nameParts[0]}";
			}
			return "_NoName_";
		}

        public string                 DisplayName
		{
			// Built from the fields rather than Name, so reading it never renames a file.
			get
			{
				// Name may not have been "saved" so use callsign here...
				if (string.IsNullOrEmpty(Alias))
					return AircraftID + (string.IsNullOrEmpty(AircraftType) ? "" : " (" + AircraftType + ")");
				else
					return AircraftID + "-" + Alias + " (" + AircraftType + ")";
			}
		}
		#endregion

		#region --- Speeds & Rates ---
		public Speed			CruiseSpeed { get { return new Speed(CruiseSpeedKnots); } }
		public Speed			ClimbSpeed { get { return new Speed(ClimbSpeedKnots); } }
		public Speed			DescendSpeed { get { return new Speed(DescendSpeedKnots); } }
		public Speed			BestGlideSpeed { get { return new Speed(BestGlideSpeedKnots); } }

		public VerticalSpeed	ClimbRate { get { return VerticalSpeed.FromFPM(ClimbRateFPM); } }
		public VerticalSpeed	DescentRate { get { return VerticalSpeed.FromFPM(DescentRateFPM); } }
		#endregion

		#region --- Runway Types ---
		public string		RunwayTypes
		{
			get
			{
				var ret = (AllowRunways_Hard) ? "Hard, " : "";
				if (AllowRunways_Soft) ret += "Soft, ";
				if (AllowRunways_Frozen) ret += "Frozen, ";
				if (AllowRunways_Water) ret += "Water, ";
				// Each part ends in ", " and the last two characters are trimmed; "<None>, " is
				// added when none are allowed so the trim still works.
				if (ret == "") ret = "<None>, ";
				return ret.Substring(0, ret.Length - 2);
			}
		}
		#endregion
		#region --- Climb / Decent Slope ---
		/// <summary>
		/// Returns a value [0.0 -> 1.0] for slope relative about 'flight info panel' for the specifiec waypont based on current rate of climb.
		/// </summary>
		public float			GetClimbSlope(Waypoint wp)
		{
			// Slope = vertical feet per minute over horizontal feet per minute. A climb speed of
			// zero gives zero here, and the division then returns infinity or NaN instead of
			// throwing.
			int horizFtPerMin = Speed.FromKnots(ClimbSpeedKnots).ToDistancePerMinute().Feet;
			int vertFtPerMin = (wp!=null) ? wp.ClimbRateFPM : ClimbRateFPM;
			// A procedure's steeper required climb rate overrides the waypoint's rate.
			if (wp!=null && wp.ProcedureOwner!=null && wp.ProcedureOwner.VerticalRateFPM > vertFtPerMin)
				vertFtPerMin = wp.ProcedureOwner.VerticalRateFPM;
			return ((float)vertFtPerMin)/((float)horizFtPerMin);
		}

		/// <summary>
		/// Returns a value [0.0 -> 1.0] for slope relative about 'flight info panel' for the specifiec waypont based on current rate of descent.
		/// </summary>
		public float			GetDescentSlope(Waypoint wp)
		{
			int horizFtPerMin = Speed.FromKnots(DescendSpeedKnots).ToDistancePerMinute().Feet;
			int vertFtPerMin = (wp!=null) ? wp.DescentRateFPM : DescentRateFPM;
			return (((float)vertFtPerMin)/((float)horizFtPerMin));
		}
		#endregion
		#region --- Map Icon ---
		public bool			IsMapIconHELO { get { return MapIcon.StartsWith("Heli") || MapIcon.Contains("elicopter"); } }
		#endregion
		#region --- Aircraft Class ---
		private FlightPlan.AircraftType.Info _aircraftDescription = null; // The description of the aircraft.
		/// <summary>Get or set the description (type) of the aircraft.</summary>
		public FlightPlan.AircraftType.Info AircraftDescription {
			get {
				if (_aircraftDescription == null) _aircraftDescription = new FlightPlan.AircraftType.Info();
				return _aircraftDescription;
			}
			set {
				// A new description object always marks the name dirty, since the type is part of
				// the name.
				if (_aircraftDescription == value) return;

				_aircraftDescription = value;
				_OnProfileNameDirty("ModeName");
			}
		}
		#endregion
		#region --- FuelTypes ---
		static public string	FuelOptionDisplayName(FuelTypeOption option)
		{
			switch (option)
			{
			case FuelTypeOption.Default_100LL:	return "100LL";
			case FuelTypeOption.JetA:			return "JET-A";
			case FuelTypeOption.Any:			return "Any";
			// Any value not matched above also shows as "Any".
			default:							return "Any";
			}
		}

		static public FuelTypeOption		ConvertStringToFuelTypeOption(string enumStr)
		{
			if (enumStr == "100LL")					return FuelTypeOption.Default_100LL;
			else if (enumStr == "JET-A")			return FuelTypeOption.JetA;
			else if (enumStr == "Any")				return FuelTypeOption.Any;
			// Unknown or null strings fall back to 100LL, not Any.
			return FuelTypeOption.Default_100LL;
		}
		#endregion
		#region --- Validate ---
		/// <summary>
		/// Checks various things, and sets to valid, same as viewed in the AircraftProfileForm.
		/// </summary>
		public void Validate()
		{
			// Out-of-range values are reset to their defaults; only GlideRatio is clamped instead.
			bool bDefault = true;

			CruiseSpeedKnots = _SetDefaultIfOutsideRange (CruiseSpeedKnots, 10, 9999, 100, bDefault);
			ClimbSpeedKnots = _SetDefaultIfOutsideRange (ClimbSpeedKnots, 10, 9999, 100, bDefault);
			DescendSpeedKnots = _SetDefaultIfOutsideRange (DescendSpeedKnots, 10, 9999, 100, bDefault);

			// Best Glide Speed is optional, so zero or less means not set
			if (BestGlideSpeedKnots <= 0)
			{
				BestGlideSpeedKnots = 0;
			}
			else
			{
				BestGlideSpeedKnots = _SetDefaultIfOutsideRange(BestGlideSpeedKnots, 10, 9999, 70, bDefault);
			}

			GlideRatio = _SetDefaultIfOutsideRange (GlideRatio, 0.1, 99.9, 8, false);
			ClimbRateFPM = _SetDefaultIfOutsideRange (ClimbRateFPM, 10, 9999, 250, bDefault);
			DescentRateFPM = _SetDefaultIfOutsideRange (DescentRateFPM, 10, 9999, 500, bDefault);

			// Make sure the climb rate is at least probable per climb speed
			int climbFtMin = Speed.FromKnots(ClimbSpeedKnots).ToDistancePerMinute().Feet / 100;
			if (ClimbRateFPM < climbFtMin)
				ClimbRateFPM = climbFtMin;

			int descendFtMin = Speed.FromKnots(DescendSpeedKnots).ToDistancePerMinute().Feet / 100;
			if (DescentRateFPM < descendFtMin)
				DescentRateFPM = descendFtMin;

			FuelBurnRate = _SetDefaultIfOutsideRange (FuelBurnRate, 0.2, 9999, 8 , bDefault);
			ClimbBurnRate = _SetDefaultIfOutsideRange(ClimbBurnRate, 0.2, 9999, 13, bDefault);
			DescentBurnRate = _SetDefaultIfOutsideRange(DescentBurnRate, 0.2, 9999, 5.5, bDefault);
			
			FuelCapacity = _SetDefaultIfOutsideRange (FuelCapacity, 0.5, 99999, 25, bDefault);
			MinRunwayLength = _SetDefaultIfOutsideRange (MinRunwayLength, 5, 50000, 700, bDefault);
			// The reset value 15000 differs from the field's initial 17500.
			ServiceCeiling = _SetDefaultIfOutsideRange (ServiceCeiling, 100, 99999, 15000, bDefault);
		}

		/// <summary>
		/// useDefault true: an out-of-range value becomes defaultValue. False: it is clamped to
		/// [min, max].
		/// </summary>
		private int _SetDefaultIfOutsideRange(int val, int min, int max, int defaultValue, bool useDefault)
		{
			if (useDefault)
			{
				if (val < min || val > max) val = defaultValue;
				return val;
			}
			else
				return MathUtil.Clamp (val, min, max);
		}

		private double _SetDefaultIfOutsideRange(double val, double min, double max, double defaultValue, bool useDefault)
		{
			if (useDefault)
			{
				if (val < min || val > max) val = defaultValue;
				return val;
			}
			else
				return MathUtil.Clamp (val, min, max);
		}
		#endregion

		#region --- Misc Utility Methods ---
		public static double	GetCruiseSpeedConversionFactor()
		{
			// Multiplier from knots to the display unit: 1 for nautical, about 1.151 for mph,
			// 1.852 for km/h.
			if (CurrentState.Settings.DistanceDisplayMode == Distance.DisplayModeEnum.NauticalMiles) return 1.0;
			if (CurrentState.Settings.DistanceDisplayMode == Distance.DisplayModeEnum.Miles) return 1.15077945; // knots to mph
			return 1.852; // knots to kph, from "Flight Planning book"
		}
		#endregion

		#region --- cloning---

		public AircraftProfile	Clone()
		{
			// clone by serialize + deserialize
			var writer = new StringWriter();
			// Serialize writes no format line, so Deserialize is given FormatVersion directly.
			// Serialize also runs Validate on this profile.
			Serialize(writer);
			var reader = new StringReader(writer.ToString());
			// The clone keeps this profile's name, so saving it before changing ID or alias writes
			// over the original's file.
			return Deserialize(Name, FormatVersion, reader);
		}

		public AircraftProfile	CloneAndSave(string modeName)
		{
			// clone by serialize + deserialize
			var writer = new StringWriter();
			Serialize(writer);
			var reader = new StringReader(writer.ToString());
			var name = _GetProfileName(AircraftID, AircraftType, modeName);
			// Returns null when the target name exists, so an existing profile is never
			// overwritten.
			if (SaveMgr.DoesNameExist(name)) return null;
			// Serialize writes no format line, so Deserialize is given FormatVersion directly.
			var acp = Deserialize(name, FormatVersion, reader);
			acp.Alias = modeName;
			acp.Save();
			return acp;
		}
		#endregion
		#region --- Calculate defaults ---

		public void	SetDefaultClimbDescendDefaults()
		{
			// Example: cruise 120 kt at burn 9 gives climb 72 kt, descent 120 kt, climb burn 14.4,
			// descent burn 6.3.
			ClimbSpeedKnots = (int) Math.Round((double) CruiseSpeedKnots * 0.6);
			DescendSpeedKnots = CruiseSpeedKnots;
			ClimbBurnRate = Math.Round(FuelBurnRate * 1.6, 1);
			DescentBurnRate = Math.Round(FuelBurnRate * 0.7, 1);
		}
		#endregion

		#region --- Calculate turn diameter ---

		/// <summary>
		/// Returns the diameter of a 360 degree turn (2 minutes).  You can divide this by two to get the radius.
		/// </summary>
		/// <returns>Returns Distance, in Feet</returns>
		public Distance 		FindTurnDiameter()
		{
			int knots = CruiseSpeedKnots;

			// limit to 200 knots
			if (knots > 200) knots = 200;

			// Uses integer math, so the result is truncated. At 120 kt: 120*1728*60 = 12,441,600;
			// shifted right 10 gives 12,150; times 2/π gives 7,734 ft. The 200 kt cap keeps the
			// product within int range.
			int rMethod = (int) (((knots * 1728 * 60) >> 10) * (2 / Math.PI));

			return Distance.FromFeet(1 + rMethod);
		}

		public Distance				FindTurnRadius()
		{	return Distance.FromFeet(FindTurnDiameter().Feet >> 1);	}

		/// <summary>
		/// Returns the distance of a turn of a given angle (in degrees). Positive angle = right turn, negative = left
		/// </summary>
		public Distance 				FindTurnDist(int turnDeg)
		{
			// normalize
			if (turnDeg<0) turnDeg*=-1;
			// One degree is 1/180 of a 2-minute turn, which is one hour divided by 10,800.
			const double turnOfOneDegree = 1.0 / (180.0 * 60.0);
			double deg = (double)turnDeg * turnOfOneDegree;

			// The arc length is multiplied by 2/π. Example: 120 kt and 90° gives 120 * 90/10800 *
			// 0.6366 ≈ 0.64 NM.
			return Distance.FromNauticalMiles(CruiseSpeedKnots * deg * (2.0/Math.PI));
		}

		#endregion

		private static bool s_isInit = false;

		public static void _Init()
		{
			// Runs once per process, even if the first call failed.
			if (s_isInit) return;
			s_isInit = true;

			// Start with a base default
			try {
				// GetByName returns null when nothing is saved, so the built-in default below is
				// used.
				Default = GetByName(SaveMgr.GetFirstName());
				if (Default == null) Default = new AircraftProfile() {
					SpecialEquip = ""
				,	CruiseSpeedKnots = 120
				,	ClimbRateFPM = 500
				,	DescentRateFPM = 500
				,	FuelBurnRate = 9
				,	FuelCapacity = 25
				,	GlideRatio = 8
				,	ClimbSpeedKnots = 70
				,	DescendSpeedKnots = 120
				,	ClimbBurnRate = 14.5
				,	DescentBurnRate = 6.3
				};

				// Now try to find the user's evenutally used default
				var settings = CurrentState.Settings;
				// The settings profile is taken only if it appears in the saved names; otherwise
				// Default stays as the first saved or built-in one.
				if (!string.IsNullOrEmpty(settings.AircraftProfileName))
					foreach (string s in GetAllProfileNames())
						if (s == settings.AircraftProfileName) 
						{
							AircraftProfile acp = GetByName(s);
							if (acp != null) Default = acp;
							break;
						}

				Default.Validate();
				// Setting Current also writes its name and icon into settings.
				Current = Default;
			}
			catch (Exception ex) {
				Log.Error("AircraftProfile._Init() - failed: {0}", ex);
			}
		}

		public static int ProfilesCount => SaveMgr.GetFileCount();
		public static bool HasAtLeastOneProfile() => SaveMgr.HasAtLeastOne();
		public static bool HasExactlyOneProfile() => SaveMgr.HasExactlyOne();
		/// <summary>
		/// Saves only Current; other loaded instances are not written.
		/// </summary>
		public static void SaveProfiles() => Current.Save();

		public static int ProfileCountUpToTwo()
		{
			return SaveMgr.GetFileCountUpToN(2);
		}
		public static bool HasMoreThanOneProfile()
		{
			return ProfileCountUpToTwo() > 1;
		}
	}
}
