namespace lorriRo
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Text;

	/// <summary>
	/// The class to hold Aircraft Profile info needed to properly plan in lorriRo.
	/// </summary>
	public partial class AircraftProfile
	{
		/// <summary>
		/// Fallback profile with no tail number, used when nothing is saved; an empty AircraftID
		/// marks "no profile loaded". _Init replaces it with the first saved profile or a fuller
		/// built-in default.
		/// </summary>
		public static AircraftProfile	Default = new AircraftProfile
		{
			AircraftID	= ""
		,	SpecialEquip= ""
		,	CruiseSpeedKnots = 120
		,	GlideRatio = 8
		,	ClimbRateFPM = 500
		,	DescentRateFPM = 500
		,	FuelBurnRate = 8
		,	FuelCapacity = 25
		};

		#region --- WRAPPER helpers ---
		/// <summary>
		/// Helo mode for the session, kept apart from the profile's own IsHelo so the UI can switch
		/// it off for a helicopter profile.
		/// </summary>
		static private bool			s_IsCurrentHeloMode = false;
		static private AircraftProfile s_Current = null;
		
		/// <summary>PUBLIC: like IsHelo, except can be toggled even if aircraft profile is something else</summary>
		static public bool			IsCurrentHelo
		{
			// Only the Current setter and Class setter change this, and both route through
			// _SetCurrentHeloMode so subscribers are notified.
			get { return s_IsCurrentHeloMode; }
			private set
			{
				// Skipping unchanged values keeps IsCurrentHeloModeChanged from firing when
				// nothing changed.
				if (s_IsCurrentHeloMode == value) return;
				_SetCurrentHeloMode(value, null);
			}
		}
		/// <summary>
		/// Whether Helo data may be shown; setting it false has no effect while helo mode is on,
		/// because helo mode forces it true.
		/// </summary>
		public static bool		IsCurrentHeloAllowed
		{ 
			get 
			{ 
				return s_IsCurrentHeloAllowed; 
			} 
			set
			{
				if (s_IsCurrentHeloAllowed == value) return;
				_SetCurrentHeloMode(null, value);
			}
		}
		/// <summary>
		/// Null arguments keep the current value. Invariant: helo mode on always implies allowed is
		/// true (isHelo || isAllowed).
		/// </summary>
		private static void _SetCurrentHeloMode (bool? isHelo, bool? isAllowed)
		{
			isHelo ??= s_IsCurrentHeloMode;
			isAllowed ??= s_IsCurrentHeloAllowed;
			s_IsCurrentHeloMode = isHelo.Value;
			s_IsCurrentHeloAllowed = isHelo.Value || isAllowed.Value;
			// A subscriber's exception is logged and swallowed so a broken listener cannot stop
			// the mode from being set.
			try
			{
				IsCurrentHeloModeChanged?.Invoke(s_IsCurrentHeloMode);
			}
			catch (Exception ex)
			{
				Log.Error("Set IsCurrentHeloMode() exception: {0}", ex);
			}
		}
		static public event Action<bool>	IsCurrentHeloModeChanged;
		
		// Used to allow UI to turn off IsHelo flag even when AC type is Helo
		static private bool s_IsCurrentHeloAllowed;


		/// <summary>When current aircraft profile changes, all subscribers will be invoked!</summary>
		public static event Action<AircraftProfile> CurrentChanged;

		/// <summary>
		/// Gets or sets the current Aircraft Profile.
		/// When aircraft profile is set, single Helicopter flight is updated also.
		/// Also updates the map icon to be the same as whatever icon is associated with the current aircraft profile.
		/// </summary>
		static public AircraftProfile	Current
		{
			get
			{
				// Lazy load: the profile named in settings, else the first saved one, else
				// Default. Settings may still be null this early.
				if (s_Current == null)
				{
					string name = (CurrentState.Settings != null)
						? CurrentState.Settings.AircraftProfileName
						: null
					;
					s_Current = GetByNameOrFirstOrDefault(name);
				}
				return s_Current;
			}
			set
			{
				// Reference comparison; assigning the same object again raises no events and saves
				// nothing.
				if (s_Current == value) return;

				s_Current = value;

				if (value != null)
				{
					// Helo mode follows the new profile, and the map icon is copied into settings.
					IsCurrentHelo = s_Current.IsHelo;
					CurrentState.Settings.PositionIcon = value.MapIcon;

					// Settings are written to disk only when the remembered profile name actually
					// differs.
					if (CurrentState.Settings.AircraftProfileName != value.Name)
					{
						CurrentState.Settings.AircraftProfileName = value.Name;
						CurrentState.Settings.Save();
					}
					if (!string.IsNullOrEmpty(value.ChecklistName)) 
						Checklist.Current = Checklist.GetByName(value.ChecklistName);
				}
				else IsCurrentHelo = false;
				
				// Fires after all state is updated, including when Current is set to null.
				if (CurrentChanged != null) CurrentChanged(s_Current);
			}
		}
		#endregion


		#region --- Saved profiles ---
		/// <summary>
		/// Gets a list of all the saved Aircraft Profile names. This list is sorted to match the order the names appear in the
		/// Aircraft Profiles menu, etc.
		/// </summary>
		static public IEnumerable<string>		GetAllProfileNames()
		{
			return SaveMgr.GetAllNames();
		}

		/// <summary>Gets the First (alphabetically) Aircraft Profile name OR Default if none exist.</summary>
		static public AircraftProfile			GetFirstOrDefault()
		{
			// Just return a default if nothing is loaded - this will have no name so it will signify nothing is loaded

			return (GetByName(SaveMgr.GetFirstName()) ?? Default);
		}
		
		/// <summary>
		/// Gets the aircraft profile with the given name, or the default first.
		/// </summary>
		static public AircraftProfile	GetByNameOrFirstOrDefault(string name)
		{
			// Never returns null: an unknown or empty name falls back to the first saved profile,
			// then Default.
			return (GetByName(name) ?? GetFirstOrDefault());
		}

		/// <summary>
		/// Gets the aliases of all saved profiles with the given aircraft ID and type.
		/// </summary>
		static public IEnumerable<string>		GetAllAliases(string acID, string acTypeCode)
		{
			// Saved names are "ID.Type.Alias", so this prefix matches every alias of one tail
			// number and type, e.g. "N123.C172." finds "N123.C172.Work".
			var nameStart = acID+"."+acTypeCode+".";
			foreach (string fn in SaveMgr.FindNameStartMatches(nameStart))
			{
				string name = fn.Replace(FileExtension, "");
				string scrubbedAlias = name.Replace(nameStart, "");
				// A name without the "ID.Type." prefix has no alias (e.g. "N123.C172"), so it is
				// listed with a placeholder instead of an empty entry.
				if (scrubbedAlias == name) scrubbedAlias = "<Blank - No Alias>";
				yield return scrubbedAlias;
			}
		}

		/// <summary>
		/// Gets the aircraft profile with the given name, or null if not found.
		/// </summary>
		static public AircraftProfile			GetByName(string name)
		{
			// Null or empty means no profile; this is what lets GetFirstOrDefault fall through to
			// Default when nothing is saved.
			if (string.IsNullOrEmpty(name)) return null;

			if (SaveMgr.DoesNameExist(name, out var fn))
			{
				return SaveMgr.LoadFromPath(name, fn, Deserialize);
			}
			return null;
		}

		#region ToString() / ...

		public override string ToString()
		{
			if (string.IsNullOrEmpty(Alias)) return $"ACP[{AircraftID}, {AircraftType}]";
			return $"ACP[{AircraftID}-{Alias}, {AircraftType}]";
		}

		#endregion
		#endregion
		#region --- Name ---

		private string _name;

		/// <summary>
		/// Reading Name may rename the file on disk when ID, type or alias changed since the last
		/// read.
		/// </summary>
		public string Name
		{
			get
			{
				if (IsProfileNameDirty) ProcessProfileNameChange();
				if (string.IsNullOrEmpty(_name)) _name = _GetProfileName();
				return _name;
			}
		}

		public bool IsProfileNameDirty => _isProfileNameDirty;
		/// <summary>
		/// Starts dirty so the first read of Name builds it from the fields.
		/// </summary>
		private bool _isProfileNameDirty = true;
		
		private   void  _OnProfileNameDirty(string reason)	=> _isProfileNameDirty = true;
		private   void  _OnProfileNameClean(string reason)	=> _isProfileNameDirty = false;
		
		/// <summary>
		/// Accepts the current fields as the name without renaming any file; used for profiles not
		/// yet saved.
		/// </summary>
		private void	IgnoreNameChange()
		{
			_name = null;
			_OnProfileNameClean("IgnoreNameChange");
		}

		private string _GetProfileName()
		{
			return _GetProfileName(AircraftID, AircraftType, Alias);
		}

		private static string _GetProfileName (string acID, string acType, string alias)
		{
			if (string.IsNullOrEmpty(alias)) return $"{acID}.{acType}";
			return $"{acID}.{acType}.{alias}";
		}

		/// <summary>
		/// Parses _name ("ID.Type[.Alias]") back into the fields after a failed rename, so fields
		/// and file name agree again.
		/// </summary>
		private bool _RestoreOldName()
		{
			string[] parts = _name.Split('.');
			if (parts.Length <  2)
				return false;

			string id   = parts[0];
			string type = parts[1];
			string alias= (parts.Length > 2) ? parts[2] : "";
			AircraftID  = id;

			// Type lives in AircraftDescription, so it is put back by overwriting the ICAO code
			// there.
			if (AircraftType != type)
			{
				Log.Error("ACP._RestoreOldName() - KLUDGE FIX for a changed Aircraft Type!  Trying to make it work");
				AircraftDescription.ICAOCode = type;
			}

			Alias = alias;
			_OnProfileNameClean("RestoredToOldName");
			return true;
		}

		/// <summary>
		/// Returns FALSE if it was UNABLE to change the name, while restoring the previous name as well
		/// </summary>
		public bool		ProcessProfileNameChange(string oldName = null)
		{
			if(oldName == null)
			{
				if (!IsProfileNameDirty) return true;
				oldName = _name;
			}
			
			if (string.IsNullOrEmpty(oldName)) return true;

			string newName = _GetProfileName();
			if (newName != oldName)
			{
				// The file is moved before _name changes; if the move fails the fields are rolled
				// back and the old name kept.
				if (SaveMgr.ChangeFileName(oldName, newName))
				{
					_name = newName;
					_OnProfileNameClean("NameChanged-FileMoved");
					// Keeps the weight-and-balance profile pointing at the renamed profile.
					if (WBProfile != null) WBProfile.AircraftName = newName;
					
				}
				else
				{
					Log.CodingError("AircraftProfile.ProcessProfileNameChange() - failed: {0} => {1}", oldName, newName);
					_RestoreOldName();
					return false;
				}
			}
			else
				_OnProfileNameClean("NameSame");

			return true;
		}
		#endregion

		#region --- Callsign, Aircraft Type, & Rules ---

		private string		_alias		= "";
		private string		_aircraftID	= "";
		private AircraftClass _Class	= AircraftClass._UNKNOWN;

		/// <summary>Get or set the alias that differentiates profiles with the same ID and type.</summary>
        public string                 Alias
		{
			get { return _alias; }
			set
			{
				// Null is stored as "" so "no alias" has one form and the name omits the alias
				// part.
				if (value == null) value = "";
				if (_alias == value) return;
				
				_alias = value;
				_OnProfileNameDirty("Alias");
			}
		}

		/// <summary>Is TRUE if this aircraft profile is valid as a 'current' active aircraft profile.</summary>
		public bool                   IsValid { get { return AircraftID.Length > 1; } }

		/// <summary>Get or set the Aircraft Identification (Callsign) of the plane.</summary>
		public string				AircraftID // Callsign
		{
			get { return _aircraftID; }
			set
			{
				// Any change of tail number marks the name dirty; the file moves on the next read
				// of Name.
				if (_aircraftID == value) return;

				_aircraftID = value;
				_OnProfileNameDirty("AircraftID");
			}
		}

		/// <summary>Gets the Aircraft Type ICAO code for the plane.</summary>
		public string				AircraftType { get { return AircraftDescription.ICAOCode; } }


		/// <summary>
		/// Returns TRUE if lorriRo should give user a chance to enable Helo capability, (i.e. use this aircraft instead...)
		/// </summary>
		public bool PromptUserToEnableHELO(string introTxt, bool downloadUpdates)
		{
			iMessageBox.HighlightConfirmButton();
			if (iMessageBox.ShowModal
			(
				null
				, $"{introTxt}, but are not configured to download or see HELO data in lorriRo EFB.\n\nWould you like to enable Heliports and Helicopter Charts to show this in lorriRo EFB now?"
				, "Enable Helicopter Data Now?"
				, iMessageBox.Buttons.YesNo
				, "Yes, Enable"
				, "No Thanks"
			) == iDialogResult.Yes)
			{
				// Enables Helo on Current, not necessarily on this instance.
				var acp = Current;
				if (acp.EnableHeloNow(downloadUpdates)) return true;
			}
			return false;
		}

		/// <summary>
		/// Gets or sets the Class of the aircraft (from FAA).
		/// </summary>
		public AircraftClass		Class
		{
			get { return _Class; }
			set
			{
				_Class = value;
				// Helicopter is the enum's zero, so `<= 0` is true only for Helicopter; Gyro and
				// FixedWing are not helo.
				IsHelo =  (int)value <= 0; // Helicopter
				// Any Class change, including during deserialization, also switches session helo
				// mode.
				IsCurrentHelo = IsHelo;
			}
		}
		
		/// <summary>
		/// Is TRUE if this is a Helicopter
		/// </summary>
		public bool					IsHelo { get; private set; }
		public bool					IsGyro => (Class == AircraftClass.Gyro);

		/// <summary>
		/// Write-only setter for files up to format 1023, which stored a helo bool instead of the
		/// class.
		/// </summary>
		private bool _OldIsHeloMode { set { Class = value ? AircraftClass.Helicopter : AircraftClass.FixedWing; } }

		/// <summary>
		/// Is TRUE if this an ok aircraft to use Helo data and charts...
		/// </summary>
		public bool					AllowHELO => (IsHelo||CurrentState.Settings.DownloadHELO);

		/// <summary>
		/// Actually turns on HELO capability.
		/// Returns TRUE if a download of updates was started.
		/// </summary>
		public bool EnableHeloNow(bool downloadUpdates)
		{
			// Turning on helo mode changes and saves the profile class.
			if (!IsHelo)
			{
				Class = AircraftClass.Helicopter;
				Save();
			}
			// If Helo downloading was already on, no update download is started and false is
			// returned.
			if (CurrentState.Settings.DownloadHELO) downloadUpdates = false;
			else
			{
				// Save this setting so next time wer in lorriRo EFB, will automatically download updates
				CurrentState.Settings.DownloadHELO = true;
				CurrentState.Settings.Save();
			}

			if (downloadUpdates)
			{
				Forms.iForm.CloseActiveForms();
				// Deferred to the next tick so the forms are closed before the updates screen
				// opens.
				Platform.Instance.ExecuteOnNextTick(() => lorriRo.UI.Instance.SelectUpdates());
				return true;
			}
			return false;
		}
		#endregion

		#region --- Aircraft Colors ---

		public List<string>			AircraftColors = new List<string>();

		/// <summary>
		/// Gets a string version of colors with codes in hex (like: "ABK/WRD/G")
		/// Sets the colors with a string version of colors with codes in hex (like: "ABK/WRD/G")
		/// </summary>
		public string				AircraftColor
		{
			get
			{ 
				if (AircraftColors.Count == 0) return "";

				// Shares the instance StringBuilder with the other list getters, so these getters
				// are not reentrant across threads.
				sb.Length = 0;
				foreach (string s in AircraftColors)
				{
					if (sb.Length > 0) sb.Append("/");
					sb.Append(s);
				}
				
				return sb.ToString();
			}
			set
			{
				AircraftColors.Clear();
				if (!string.IsNullOrEmpty(value))
				{
					// Empty or null value leaves the list empty; "A/B" becomes ["A", "B"].
					string[] codes = value.Split('/');
					AircraftColors.AddRange(codes);
				}
			}
		}

		/// <summary>
		/// Returns TRUE if the specified code is selected.
		/// </summary>
		public bool		IsColorSelected(string code)
		{
			// Menu codes starting with "X " are never treated as selected.
			if (code.StartsWith("X ")) return false;
			int space = code.IndexOf(' ');
			// Menu entries look like "CODE description"; only the part before the first space is
			// compared.
			if (space > 0) code = code.Substring(0, space);
			return AircraftColors.Contains(code);
		}
		#endregion
		#region --- Special Eqip --- 

		/// <summary>
		/// Gets or sets a string version of special equip with codes in hex separated by a plus (i.e. "S + G")
		/// </summary>
		public string				SpecialEquip_PBN
		{
			get
			{
				if (SpecialEquip_PBN_List == null || SpecialEquip_PBN_List.Count == 0) return "";

				sb.Length = 0;
				foreach (string s in SpecialEquip_PBN_List)
				{
					if (sb.Length > 0) sb.Append(" + ");
					sb.Append(s);
				}
				return sb.ToString();
			}
			set { _TranslatePlusValuesIntoList(value, SpecialEquip_PBN_List); }
		}

		/// <summary>Translates a string of values delimited by ' + ', into a list of those values.  Prevents any values that startWith '&lt;', ending up in list.  Also special case for 'N' value.</summary>
		private void _TranslatePlusValuesIntoList(string plusValues, List<string> list, Func<string> setOneValue = null)
		{
			list.Clear();
			if (!string.IsNullOrEmpty(plusValues))
			{
				if (setOneValue != null) {
					string sov = setOneValue();
					if (sov != null) {
						list.Add(sov);
						return;
					}
				}

				int start = 0;
				for (int plus = 0; plus >= 0;)
				{
					plus = plusValues.IndexOf(" + ", start);
					if (plus < 0)
					{
						if (start == 0) list.Add(plusValues);
						else list.Add(plusValues.Substring(start));
					}
					else
					{
						var oneVal = plusValues.Substring(start, plus-start);
						if (!oneVal.StartsWith("<")) list.Add(oneVal);
						// Skips the three characters of the " + " separator.
						start = plus+3;
					}
				}
			}
		}

		public bool	IsSpecialEquipPBN_Selected(string code)
		{
			int space = code.IndexOf(' ');
			if (space > 0) code = code.Substring(0, space);
			return SpecialEquip_PBN_List.Contains(code);
		}


		/// <summary>
		/// Gets or sets Special Equip as a string of codes in hex separated by a plus (i.e. "S + G")
		/// </summary>
		public string				SpecialEquip {
			get {
				if (SpecialEquipList == null || SpecialEquipList.Count == 0) return "";

				sb.Length = 0;
				foreach (string s in SpecialEquipList)
				{
					if (sb.Length > 0) sb.Append(" + ");
					sb.Append(s);
				}
				return sb.ToString();
			}
			set {
				Func<string> specialCheck = () => {
					// "N" anywhere in the list (first, or after "+ ") replaces the whole list with
					// just "N".
					if (value.StartsWith("N") || value.Contains("+ N")) return "N";
					return null;
				};
				_TranslatePlusValuesIntoList(value, SpecialEquipList, specialCheck);
			}
		}

		/// <summary>
		/// Returns TRUE if the specified code is selected.  Equipment codes assigned to an airplane are the standard 1 letter IFR
		/// equipment codes defined by the FAA.  They are: R,X,T,U,D,B,A,M,C,W,Y,Z,G,N,L,J,K.
		/// </summary>
		public bool					IsSpecialEquipSelected(string code)
		{
			int space = code.IndexOf(' ');
			if (space > 0) code = code.Substring(0, space);
			return SpecialEquipList.Contains(code);
		}

		public void		ToggleSpecialEquip(string code)
		{
			bool isSelected = SpecialEquipList.Contains(code);
			AddRemoveSpecialEquip(code, !isSelected);
		}
		
		public void	AddRemoveSpecialEquip(string code, bool addIt)
		{
			// New value overrides None value 
			string curVal = SpecialEquip;
			// "N" or a '<' placeholder can't be combined with real codes, so they are cleared
			// before adding or removing.
			if (curVal == "N" || curVal.StartsWith("<")) SpecialEquipList.Clear();

			bool isPresent = SpecialEquipList.Contains(code);
			if (addIt)
			{
				// Adding "N" removes every other code.
				if (code == "N") SpecialEquipList.Clear();
				if (!isPresent) SpecialEquipList.Add(code);
			}
			else
			{
				if (isPresent) SpecialEquipList.Remove(code);
				// Removing "R" also clears every PBN code.
				if (code == "R") SpecialEquip_PBN = "";		// PBN RNAV 1 Approved, then second always clears automatically...
			}
		}
		#endregion
		#region --- Other stuff ---
		public List<string>
					SpecialEquip_PBN_List = new List<string>(4)
		,			SpecialEquipList = new List<string>(4);
		/// <summary>
		/// Shared scratch buffer for the list getters; reset to zero length before each use.
		/// </summary>
		private StringBuilder sb = new StringBuilder();


		public string				SurveilEquip 
		{ 
			get { return _surveilEquip; } 
			set { _surveilEquip = value; } 
		}
		
		public string _surveilEquip = "";


		public int					CruiseSpeedKnots = 100;
		public int					ClimbSpeedKnots = 60;
		public int					DescendSpeedKnots = 100;

		public double				GlideRatio = 8;
		public int					BestGlideSpeedKnots = 70;

		public int					ClimbRateFPM = 250;
		public int					DescentRateFPM = 500;


		public double				FuelBurnRate = 8;
		public double				ClimbBurnRate = 13;
		public double				DescentBurnRate = 5.5;
		public double				FuelCapacity = 25;
		public bool					IsSelfServiceOK = true;
		
		public WBProfile WBProfile { get => _wbProfile;
			set => _wbProfile = value; }

		public WBProfile _wbProfile = null;
		
		public int					MinRunwayLength = 700;
		public int					ServiceCeiling = 17500;

		public bool					AllowRunways_Hard = true;
		public bool					AllowRunways_Soft = true;
		public bool					AllowRunways_Frozen = true;
		public bool					AllowRunways_Water = true;

		public FuelTypeOption 		FuelType = FuelTypeOption.Default_100LL;
		public string				MapIcon = "Airplane";

		public string				WakeTurbulence;

		public string 				ChecklistName { get; set; }
		#endregion

		public static	class	UI
		{
			#region --- Inline menu interface ---
			/// <summary>Used IF there are zero profiles... otherwise use cmd select</summary>
			static private Action	_CallbackOnNextProfileSelect;
			
			public static void	AddMenuEntry(PopupMenu menu, IForm parentForm, Action callback)
			{
				// Counting stops at two because the menu only needs to know whether the count is
				// zero.
				if (ProfileCountUpToTwo() == 0)
				{
					menu.AddItem("Create Aircraft Profile", "LocationIcon", (coord, mouseLoc, tag) =>
						CreateAircraftProfile(parentForm, callback));
					menu.HighlightLastItem();
				}
				else
					menu.AddItem("Aircraft: "+AircraftProfile.Current.DisplayName, "LocationIcon", (coord, mouseLoc, tag) =>
						SelectProfile(parentForm, callback));
			}
			
			public static void	HandleNoAircraft(IForm parentForm, Action callback)
			{
				if (ProfileCountUpToTwo() == 0) CreateAircraftProfile(parentForm, callback);
				else SelectProfile(parentForm, callback);
			}
			
			/// <summary>
			/// Show menu to select a new Aircraft Profile
			/// </summary>
			/// <param name="owner">Owner IForm if showing a modal type popup menu</param>
			/// <param name="callback">This will be called if selecting an already existing Aircraft Profile, and after the new aircraft profile is selected, whether created brand new, or
			/// cloned from already existing aircraft profile.  IN THE CASE WHERE THE UI WANTS AN ACTION ON CREATING A NEW PROFILE ONLY, call CreateAircraftProfile() directly instead.</param>
			/// <param name="showEditOption">Set to TRUE (default) to disply a 'Edit Current Aircraft Profile' menu item.</param>
			public static void	SelectProfile(IForm owner, Action callback, bool showEditOption = true, bool showCreateNew = true)
			{
				if (!HasAtLeastOneProfile())
				{
					// Just jump right into create profile if there are NO profiles yet...
					CreateAircraftProfile(owner, callback);
					return;
				}

				// Kept in a static field because the menu handlers fire later; a second menu
				// opened before a pick overwrites it.
				_CallbackOnNextProfileSelect = callback;

				var popup = new PopupMenu("Select Aircraft Profile", Coordinate.Null, Platform.Instance.MousePosition, owner);

				// Default has an empty ID, so there is no edit entry when no real profile is
				// loaded.
				bool hasNoProfile = string.IsNullOrEmpty(Current.AircraftID);
				if (showEditOption && !hasNoProfile)
				{
					popup.AddItem("Edit: "+Current.DisplayName, ImPath.UI("Settings.png"),
						(coord, mouseLoc, tag) => EditAircraftProfile(owner, callback));
					popup.HighlightLastItem();
				}

				foreach (string s in GetAllProfileNames())
				{
					if (!string.IsNullOrEmpty(s))
					{
						string displayName = GetDisplayName(s.Split('.'));
						// Item tag is the full saved name ("ID.Type.Alias"); the label comes from
						// its split parts.
						popup.AddItem(displayName, popup.RadioImage(s == Current.Name), s, _SelectProfile);
					}
				}
				
				if (showCreateNew)
					popup.AddItem("Create New Profile", null, (x, y, tag) => CreateAircraftProfile(owner, callback));

				popup.Show();
			}
				
			private static void _OnProfileSelected()
			{
				if (_CallbackOnNextProfileSelect != null) 
					_CallbackOnNextProfileSelect();
				// Cleared after each call so one callback never runs twice.
				_CallbackOnNextProfileSelect = null;
			}

			/// <summary>Name selected is set Current</summary>
			private static void	_SelectProfile(Coordinate coord, System.Drawing.Point mousePos, string profileName)
			{
				if (Current.Name != profileName)
				{
					AircraftProfile acp = GetByName(profileName);
					// Reloaded profile must have the same name, or Current could point to a file
					// under a different name.
					if (acp == null || acp.Name != profileName)
					{
						Log.CodingError("AircraftProfile.SelectProfile() - failed: {0} vs. '{1}'", profileName, acp);
						return;
					}
				
					Current = acp;
				}
				
				_OnProfileSelected();
			}


			/// <summary>
			/// Shows a form to edit the current profile.  
			/// Calls optional Action callback regardless of if edits were saved, or if aborted...
			/// </summary>
			public static void	EditAircraftProfile(IForm parentForm, Action callback = null)
			{
				_CallbackOnNextProfileSelect = callback;
				
				Forms.AircraftProfileForm.EditAircraftProfile(parentForm, false);
				// Runs the callback at once after the edit form returns, saved or not.
				_OnProfileSelected();
			}
			
			public static void	CreateAircraftProfile(IForm parentForm, Action callback = null)
			{
				_CallbackOnNextProfileSelect = callback;
				_CreateAircraftProfile(parentForm);
				// Runs the callback right after _CreateAircraftProfile returns, which can be
				// before a pick in the clone/manual popup if that popup does not block.
				_OnProfileSelected();
			}


			private static void	_CreateAircraftProfile(IForm parentForm)
			{
				var popup = new PopupMenu("Create Aircraft Profile", Coordinate.Null, Platform.Instance.MousePosition, parentForm);
				// Cloning is offered only when a real profile (ID longer than one character) is
				// current.
				if (Current != null && Current.IsValid)
				{
					popup.AddItem	("Clone: "+Current.DisplayName
					,				null
					,				Current.Name
					,				(coord, mouseLoc, name) => _CreateFromCloning(parentForm, name)
					);
					popup.HighlightLastItem();

					popup.AddItem	("Manual Entry"
					,				null
					,				(coord, mouseLoc, tag) => _CreateBrandNew(parentForm)
					);
					popup.Show();
				}
				else _CreateBrandNew(parentForm);
			}

			private static void	_CreateBrandNew(IForm parentForm)
			{
				// A clone, so edits never change the shared Default.
				var newACP = Default.Clone();
				_ConfigureNewProfile(parentForm, newACP);
			}

			private static void	_CreateFromCloning(IForm parentForm, string acpName)
			{
				var orig = GetByName(acpName);
				if (orig != null)
				{
					var newACP = orig.Clone();
					_ConfigureNewProfile(parentForm, newACP);
				}
			}

			private static void _ConfigureNewProfile (IForm parentForm, AircraftProfile newACP)
			{
				while (true) {
					string id = null;
					// Asks for 2 to 15 characters. Non-alphanumerics are then stripped, so "N-12"
					// becomes "N12", and the check runs again on the result.
					id = lorriRo.UI.Instance.GetKeyboardStringInput(parentForm, "Enter Aircraft Tail #", "Done", newACP.AircraftID, 2, 15);
					id = _KeepOnlyAlphaNumerics(id);
					if (id.Length >= 2) {
						newACP.AircraftID = id;
						// A new profile has no file yet, so the name is accepted without trying to
						// move a file.
						newACP.IgnoreNameChange();
						break;
					}
					iMessageBox.HighlightButtonIndex = 2;
					if (iMessageBox.ShowModal(parentForm, "Aircraft Tail # must be at least 2 characters to proceed.  Would you like to try again, or abort the creation of this new Aircraft Profile?", "Enter Tail # - Try Again?", iMessageBox.Buttons.YesNo, "Try Again", "Abort") == iDialogResult.Yes) continue;
					return;
				}

				// A clone already has a type, so this prompt shows only when the source had none.
				if (string.IsNullOrEmpty(newACP.AircraftType)) {
					while (true) {
						lorriRo.Forms.AircraftProfileForm.SelectAircraftType(parentForm, newACP);
						newACP.IgnoreNameChange();
						if (!string.IsNullOrEmpty(newACP.AircraftType)) break;
						iMessageBox.HighlightButtonIndex = 2;
						if (iMessageBox.ShowModal(parentForm, "Aircraft Type is required.  If you are unable to find a match in our database, enter 'ZZZZ' for 'other'.", "Aircraft Type - Try Again?", iMessageBox.Buttons.YesNo, "Try Again", "Abort") == iDialogResult.Yes) continue;
						return;
					}
				}

				// Saved and made Current only after a unique alias is chosen; aborting any step
				// leaves nothing saved.
				if (SelectUniqueAlias(parentForm, newACP))
					_EditNewProfile(null, newACP);
			}

			/// <summary>
			/// Loops until ID.Type.Alias is free, or belongs to existingName itself when renaming.
			/// On the first pass a new profile tries its current alias without asking. Returns
			/// false only when no matching aliases can be listed.
			/// </summary>
			public static bool SelectUniqueAlias(IForm parentForm, AircraftProfile acp, string existingName = null)
			{
				string promptTxt = null;
				bool first = (existingName == null);
				string oldAlias = (existingName != null) ? acp.Alias : null;
				string alias = acp.Alias;
			
				// Loop until they guess right
				while (true) {
					if (!first) {
						alias = lorriRo.UI.Instance.GetKeyboardStringInput(parentForm, "Enter Profile Alias", "Done", alias, 1, 15);
						alias = _KeepOnlyAlphaNumerics(alias);
					}
					first = false;

					string name = _GetProfileName(acp.AircraftID, acp.AircraftType, alias);
					AircraftProfile acp2 = GetByName(name);
					if (acp2 == null || (existingName != null && acp2.Name == existingName)) {
						acp.Alias = alias;
						// Mark clean only when no rename is pending; renaming an existing profile
						// leaves it dirty so Name moves the file.
						if (existingName == null || existingName == name) acp.IgnoreNameChange();
						return true;
					}
				
					if (promptTxt == null) {
						var prompt = new StringBuilder();
						prompt.AppendLine($"You already have at least one Aircraft Profile with the same Tail# ({acp.AircraftID}) and Aircraft Type ({acp.AircraftType}).  To differentiate this new profile from the others, give it a unique alias which will be part of it's unique name.");
						prompt.AppendLine();
						List<string> allAliases = new List<string>(GetAllAliases(acp.AircraftID, acp.AircraftType));
						// Reached only after a clash, so at least one match should exist; zero
						// means the lookups disagree.
						if (allAliases.Count <= 1) {
							if (allAliases.Count == 0) {
								Log.CodingError("ConfigureNewProfile - found no aliases...");
								iMessageBox.ShowModal(parentForm, "Something went wrong.   New Profile cannot be created.  Please try it another way.", "Create Profile - Exception");
								return false;
							}
							string otherAlias = allAliases[0];
							// GetAllAliases returns a placeholder, not "", for a profile with no
							// alias, so the "no alias" text appears only if the list gives an
							// empty entry.
							if (string.IsNullOrEmpty(otherAlias)) {
								prompt.AppendLine("Currently you have only one other Aircraft that matches, and it does NOT have an alias.  ");
								prompt.Append("Therefore for this new profile, you must choose a non-blank alias to differentiate it from the existing profile with no alias.");
							} else {
								prompt.AppendLine($"Currently you have only one other Aircraft that matches, and it's alias is: '{otherAlias}'");
								prompt.AppendLine();
								prompt.AppendLine("Next, when you are prompted to type an 'alias', please create something new to differentiate it with the existing profile.");
							}
						} else {
							prompt.AppendLine("Here are a list of the existing aliases: ");
							int listNumber = 0;
							foreach (string existingAlias in GetAllAliases(acp.AircraftID, acp.AircraftType)) {
								if (oldAlias!=null && existingAlias == oldAlias) continue;
								++listNumber;
								prompt.AppendLine($"    [{listNumber}] '{existingAlias}'");
							}
							prompt.AppendLine();
							prompt.Append("Next, when you are prompted to type an 'alias', please create one that is not already in the above list.");
						}
						promptTxt = prompt.ToString();
					}
					iMessageBox.ShowModal(parentForm, promptTxt, "Create Unique Alias");
				}
			}

			private static void	_EditNewProfile(IForm parentForm, AircraftProfile acp)
			{
				acp.Save();
				AircraftProfile.Current = acp;
				Forms.AircraftProfileForm.EditAircraftProfile(parentForm, false);
			}

			private static string _KeepOnlyAlphaNumerics(string txt)
			{
				var sb = new StringBuilder(txt.Length); 
				bool changed = false;
				foreach (char c in txt) {
					if (char.IsLetterOrDigit(c)) {
						sb.Append(c);
					}
					else changed = true;
				}
				// Returns the original string unchanged when nothing was removed.
				if (!changed) return txt;
				return sb.ToString();
			}
			#endregion
		}
	}
}
