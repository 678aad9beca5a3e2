/*
 * Describes a device for licensing: the local device's ID, OS and platform, plus per-device
 * records exchanged with a server. Static members cache the local ID and OS version on first use,
 * and they classify arbitrary device ID strings by prefix into platforms and display model names.
 * Instances hold a description, email, usage counters and a trial subscription. JSON goes through
 * one field-name switch in each direction. The text form relies on SerializeToText and
 * DeserializeFromText keeping the same line order, with the ID, platform and OS lines present only
 * when Server.IsThisTheServer.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net.NetworkInformation;

using static lorriRo.Utilities;
using lorriRo.Data;
using lorriRo.Application;

namespace lorriRo.Licensing
{
	internal class DeviceInfo
	{
		public static PlatformType LocalPlatform;
		public static PlatformType NotLocalPlatform;
		
		public static readonly DeviceType LocalDeviceType;
		public static readonly string     s_DeviceIDFilePath = Constants.UserDir + "license.devID.txt";

		/// <summary>
		/// The local platform is fixed here; LocalDeviceType is readonly, so this is its only
		/// assignment.
		/// </summary>
		static DeviceInfo()
		{
			LocalPlatform = PlatformType.Android;
			NotLocalPlatform = PlatformType.NotAndroid;
			LocalDeviceType = DeviceType.Android;
		}


		/// <summary>
		/// Null means not looked up yet; GetLocalDeviceID fills it once, logs it, and returns the
		/// cached value afterwards.
		/// </summary>
		static string s_LocalDeviceID = null;
		public static string GetLocalDeviceID()
		{
			if (s_LocalDeviceID == null) {
				// If _FindUDID returns null (the getter returned null), the cache stays null, so
				// the next call retries the lookup and logs again.
				s_LocalDeviceID = _FindUDID();

				Log.Info("#### DEVICE ID: {0} ({1})", s_LocalDeviceID, LocalDeviceType);
				if (Constants.IsiPhone) {
					if (Constants.IsiPhone6P)		Log.Info("Device is iPhone 6 Plus.");
					else if (Constants.IsiPhone6R)	Log.Info("Device is iPhone 6 (regular)");
				}
			}
			return s_LocalDeviceID;
		}
		
		/// <summary>
		/// Must be set before the first GetLocalDeviceID call, since that result is cached; while
		/// it is null, the fallback ID is used.
		/// </summary>
		public static Func<string> UDID_Getter = null;
		
		/// <summary>
		/// Replaces the cached ID and, when a license with a device is loaded, renames that device
		/// too, so the license and later GetLocalDeviceID calls agree.
		/// </summary>
		public static void OverrideLocalDeviceID(string id)
		{
			s_LocalDeviceID = id;
			License license = License.Instance;
			if (license != null && license.Device != null) {
				Log.Warn("OverrideLocalDeviceID() - Override Device ID for LIcense: {0} => {1}", 
						 license.DeviceID, id);
				license.Device.ID = id;
			}
		}
		
		static string _FindUDID()
		{
			try {
				if (UDID_Getter != null) {
					var udid = UDID_Getter();
					// Spaces become underscores, for example "ab cd" becomes "ab_cd".
					if (udid != null && udid.Contains(" ")) {
						udid = udid.Replace(" ", "_");
					}
					return udid;
				}
			}
			catch (System.Exception e) {
				Log.Error("_FindUDID() - failed with exception: {0}", e);
			}
			// Reached when no getter is set or the getter throws.
			return LocalPlatform.ID + "._NoID_Found_";	// don't make assumptions about the device
		}

		public static DeviceInfo CreateLocal()
		{
			DeviceInfo local = new DeviceInfo();
			local.ID = GetLocalDeviceID();
			GetLocalOS(out local.OS);
			local.Platform = LocalPlatform;

			return local;
		}
		
		/// <summary>
		/// int.MinValue marks "not parsed yet"; the major number defaults to 1 until a parse sets
		/// it.
		/// </summary>
		static int s_OSVersionNumber = int.MinValue;
		static int s_OSMajorVersionNumber = 1;
		
		public static int OSMajorVersionNumber {
			get {
				// Reading OSVersionNumber here only triggers the one-time parse, which is what
				// sets s_OSMajorVersionNumber.
				int os = OSVersionNumber;
				return s_OSMajorVersionNumber;
			}
		}

		public static int OSVersionNumber {
			get {
				if (s_OSVersionNumber == int.MinValue) {
					string verStr = "<none>";
					try {
						verStr = GetLocalOSVersionNumber();
						// Example: "13.1.2" gives 130102, and a single token such as "9" keeps the
						// defaults, giving 10100. Parse errors are caught inside
						// _ParseOSVersionNumber; this catch only sees failures in reading or
						// splitting the string.
						_ParseOSVersionNumber(verStr.Split('.'));
					}
					catch (System.Exception e) {
						Log.Error("OSVersionNumber() - failed with exception: {0}, {1}", verStr, e);
						// Same value the defaults produce: 1*10000 + 1*100 + 0.
						s_OSVersionNumber = 10100;
					}
				}
				return s_OSVersionNumber;
			}
		}

		static int _ParseOSVersionNumber(string[] tokens)
		{
			int major = 1, minor = 1, rev = 0; ;
			try {
				if (tokens.Length >= 2) {
					major = int.Parse(tokens[0]);
					minor = int.Parse(tokens[1]);
					rev = tokens.Length >= 3 ? int.Parse(tokens[2]) : 0;
					// Capping rev at 99 keeps it out of the minor digits; minor itself is not
					// capped, so minor 100 would overlap the major digits.
					if (rev > 99)
						rev = 99;
				}
			} catch (System.Exception e) {
				// A token that fails to parse keeps the values set so far: "12.x" leaves major 12
				// and minor 1, giving 120100.
				Log.Error("_ParseOSVersionNumber() - failed: {0}, {1}", tokens, e);
			}
			s_OSMajorVersionNumber = major;
			return s_OSVersionNumber = major * 10000 + minor * 100 + rev;
		}
		
		public static string GetLocalOSVersionNumber()
		{
			return Android.OS.Build.VERSION.Release;
		}

		public static void GetLocalOS(out string OSName)
		{
			string vn = GetLocalOSVersionNumber();
			OSName = "Android";
		}


		public string ID = "";
		public string Description = "";
		public string Email = "";
		public PlatformType Platform = DeviceInfo.LocalPlatform;
		public string OS = "unknown";
		public int UsagesSinceLastDataUpdate = 0;
		public int TotalUsages = 0;
		public bool ExistsOnServer = true;

		private Subscription _trialSubscription = null;
		/// <summary>
		/// Any trial assigned here is flagged IsTrial; if it lacks the LSbT.IFR option, an LSbT.IFS
		/// option of SubscriptionDuration.ThirtyDays is added, and its end date is aligned with the
		/// trial's end.
		/// </summary>
		public Subscription TrialSubscription {
			get { return _trialSubscription; }
			set {
				if (_trialSubscription != null && value == null) {
					Log.Info("Removing Trial Subscription: {0}", _trialSubscription);
				}
				_trialSubscription = value;
				if (_trialSubscription != null) {
					_trialSubscription.IsTrial = true;
					if (!_trialSubscription.IncludesOption(LSbT.IFR)) {
						_trialSubscription.SetOption(LSbT.IFS, SubscriptionDuration.ThirtyDays).EndDate = _trialSubscription.EndDate;
						_trialSubscription.IsTrial = true;
					}
				}
			}
		}


		/// <summary>
		/// Static and shared by all instances; a "SoftwareVersion" field in any JsonDeserialize
		/// call sets it, and IsSoftwareUpdateRequired compares it with this build's number.
		/// </summary>
		public static int RequiredSoftwareVersion = 0;

		public DeviceInfo() { }

		public override string ToString()
		{
			string c = string.IsNullOrEmpty(Description)? "" : ", Desc=" + Description;
			string e = string.IsNullOrEmpty(Email)? "" : ", User=" + Email;
			return "DEV[" + ID + ", " + Platform.ToString() + c + e + "]";
		}

		public void JsonSerializeForUpdate(JsonObject obj)
		{
			// "SoftwareVersion" here sends this build's own number, taken from Constants.
			_SerializeFieldValues(obj, "DeviceID", 
									   "DeviceDescription", 
									   "DeviceEmail", 
									   "DevicePlatform", 
									   "DeviceOS", 
									   "DeviceUsagesSinceLastUpdate", 
									   "SoftwareVersion");
		}

		public void JsonSerializeID(JsonObject obj)
		{
			_SerializeFieldValues(obj, "DeviceID");
		}

		/// <summary>
		/// Serialize the fields required for a sever response.
		/// </summary>
		public JsonObject JsonSerializeServerResponse(JsonObject obj)
		{
			_SerializeFieldValues(obj, "DeviceID", 
						   "DeviceDescription", 
						   "DeviceEmail", 
						   "DevicePlatform", 
						   "DeviceOS", 
						   "DeviceUsagesSinceLastUpdate", 
						   "DeviceTotalUsages", 
						   "DeviceTrialDates", 
						   "RequiredSoftwareVersion");
			return obj;
		}
		
		void _SerializeFieldValues(JsonObject obj, params string[] fieldNames)
		{
			// Fields whose value is null, including names _GetFieldValue does not know, are left
			// out of the object rather than written as null.
			foreach (var fn in fieldNames) {
				var val = _GetFieldValue(fn);
				if (val != null) {
					obj.Add(fn, val);
				}
			}
		}
		
		string _GetFieldValue(string fieldName)
		{
			switch (fieldName) {
				case "DeviceID":					return ID;
				case "DeviceDescription":			return Description;
				case "DeviceEmail":					return Email;
				case "DevicePlatform":				return Platform.ToSerializedString();
				case "DeviceOS":					return OS;
				case "DeviceUsagesSinceLastUpdate":
					return UsagesSinceLastDataUpdate.ToString();
				case "DeviceTotalUsages":
					return TotalUsages.ToString();
				

				case "DeviceTrialDates":
					if (TrialSubscription != null) {
						return Subscription.FormatDateRange(TrialSubscription.StartDate, TrialSubscription.EndDate);
					} else {
						// "-" is the no-trial marker, and both deserializers check for it.
						return "-";
					}
				case "SoftwareVersion":				
					int vn = Constants.SoftwareVersionNumber;
					return vn.ToString();

				default:
					Log.Error("DeviceInfo._GetField() - unsupported field: {0}", fieldName);
					break;
			}
			
			return null;
		}

		public void JsonDeserialize(JsonObject obj)
		{
			foreach (var kv in obj.Items) {
				// Keys starting with "_" and null values are skipped, so they never reach
				// _SetFieldValue and its error log.
				if (kv.Key.StartsWith("_") || kv.Value == null)
					continue;

				_SetFieldValue(kv.Key, kv.Value);
			}
		}
		
		void _SetFieldValue(string fieldName, string val)
		{
			try {
				switch (fieldName) {
					case "DeviceID":						ID = val; break;
					case "DeviceDescription":				Description = val; break;
					case "DeviceEmail":						Email = val; break;
					case "DevicePlatform":					Platform = PlatformType.CreateFromString(val); break;
					case "DeviceOS":						OS = val; break;
					case "DeviceTrialDates":
						// Unlike the text reader, this always creates a trial, even for "-", when
						// it gets default dates. It is built with whatever ID has been read so
						// far, so its ID depends on whether DeviceID came earlier in the object.
						DateTime start = new DateTime(), end = new DateTime();
						if (val != "-") {
							Subscription.ParseDateRange(val, out start, out end);
						}
						TrialSubscription = new Subscription(PlatformType.All, start, end, ID);
						break;
					case "DeviceUsagesSinceLastUpdate":		UsagesSinceLastDataUpdate = int.Parse(val); break;
					case "DeviceTotalUsages":				TotalUsages = int.Parse(val); break;
					case "SoftwareVersion":					RequiredSoftwareVersion = int.Parse(val); break;
					default:
						if (!fieldName.StartsWith("_"))
							Log.Error("DeviceInfo._SetFieldValue() - unsupported field name: {0} => {1}", fieldName, val);
						break;
				}
			}
			catch (System.Exception e) {
				// A bad value is logged, the field keeps its previous value, and the caller moves
				// on to the next field.
				Log.Error("DeviceInfo._SetFieldValue() - failed with exception: {0} => {1}, {2}", fieldName, val, e);
			}
		}


		public static bool IsSoftwareUpdateRequired {
			get {
				// A required version of 0 (the default) never asks for an update.
				return DeviceInfo.RequiredSoftwareVersion > Constants.SoftwareVersionNumber;
			}
		}

		/// <summary>
		/// This check is case-sensitive and matches any ID starting with "i", whereas
		/// _GetPlatformType lowercases the ID and requires "ip".
		/// </summary>
		public static PlatformType DerivePlatformFromID(string deviceID)
		{
			if (deviceID.StartsWith("i")) {
				return PlatformType.iOS;
			}
			else if (deviceID.StartsWith("droid")) {
				return PlatformType.Android;
			}
			else if (deviceID.StartsWith("w!_")) {
				return PlatformType.Windows;
			} else {
				return PlatformType.Device;
			}
		}
		
		
		//============================================ TEXT SERIALIZE ========================================
		
		public void SerializeToText(TextWriter writer)
		{
			if (writer == null) return;
			
			try {
				// The client file omits the ID, platform and OS lines; DeserializeFromText fills
				// those from the local device instead.
				if (Server.IsThisTheServer) {
					writer.WriteLine(ID);
					writer.WriteLine(Platform.ToSerializedString());
					writer.WriteLine(OS);
				}
				writer.WriteLine(Description);
				writer.WriteLine(Email);
				if (TrialSubscription != null) {
					string d = Subscription.FormatDateRange(TrialSubscription.StartDate, TrialSubscription.EndDate);
					writer.WriteLine(d);
				} else {
					writer.WriteLine("-");
				}
				writer.WriteLine(UsagesSinceLastDataUpdate.ToString());
				writer.WriteLine(TotalUsages.ToString());
			} catch (System.Exception e) {
				Log.Error("DeviceInfo.Serialize() - failed with exception: {0}, {1}", this, e);
			}
		}

		public static DeviceInfo DeserializeFromText(TextReader reader)
		{
			// Uses 1102 as the format version.
			return DeserializeFromText(1102, reader);
		}
		
		public static DeviceInfo DeserializeFromText(int formatVersion, TextReader reader)
		{
			if (reader == null)
				return null;

			// On the client, CreateLocal supplies the ID, OS and platform that the client file
			// does not contain.
			DeviceInfo info = Server.IsThisTheServer ? new DeviceInfo() : DeviceInfo.CreateLocal();
			
			try {
				if (Server.IsThisTheServer) {
					info.ID = reader.ReadLine();
					var str = reader.ReadLine();
					info.Platform = PlatformType.CreateFromString(str);
					info.OS = reader.ReadLine();
				}
				info.Description = reader.ReadLine();
				info.Email = reader.ReadLine();
				var trl = reader.ReadLine();
				// "-" leaves TrialSubscription null in this path.
				if (trl != "-") {
					DateTime start, end;
					Subscription.ParseDateRange(trl, out start, out end);
					info.TrialSubscription = new Subscription(PlatformType.All, start, end, info.ID);
				}
				var s = reader.ReadLine();
				info.UsagesSinceLastDataUpdate = int.Parse(s);
				var t = reader.ReadLine();
				info.TotalUsages = int.Parse(t);
			} catch (System.Exception e) {
				// Any failure, such as int.Parse on a missing line, is logged, and the partly
				// filled info is still returned.
				Log.Error("DeviceInfo.Deserialize() - failed with exception: {0}, {1}", info, e);
			}

			return info;
		}

		/// <summary>
		/// Example: "w!_ABC" gives the model "Windows" and the part "ABC", so the result is
		/// "Windows (ABC)".
		/// </summary>
		public static string GetDeviceModelWithID(string deviceId)
		{
			string model = GetDeviceModel(deviceId);
			string maker = GetDeviceIdPart(deviceId);
			if (model != "" && maker != "")
				return model + " (" + maker + ")";
			else if (model != "")
				return model;
			else
				return deviceId;
		}

		public static string GetDeviceIdPart(string deviceId)
		{
			string devName = "";
			string str = deviceId.Trim().ToLower();
			// For these prefixes the whole ID, uppercased, is the name.
			if (str.StartsWith("fl") || str.StartsWith("mb") || str.StartsWith("rz") || str.StartsWith("vw")|| str.StartsWith("fm")) {
				devName = deviceId.ToUpper();
			}
			else if (deviceId.StartsWith("w!_")) {
				return deviceId.Substring(3);
			}
			else {
				// Only text after a ';' at index 2 or later is used; for example, "droid.abc;X1"
				// gives "X1".
				int idstart = deviceId.IndexOf(";") + 1;
				if (idstart > 2) {
					devName = deviceId.Substring(idstart);
				}
			}
			if (string.IsNullOrEmpty(devName)) {
				// Otherwise the text after the first '.' is returned, so "ab.cd" gives "cd"; an ID
				// with no dot comes back whole.
				int tag = deviceId.IndexOf('.');
				if (tag >= 0)
					return deviceId.Substring(tag + 1);
				else
					return deviceId;
			}
			return devName;
		}
		
		public static string GetDeviceModel(string deviceId)
		{
			string str = deviceId.Trim().ToLower();
			if (str.Contains("iphone")) {
				return "iPhone";
			}
			else if (str.Contains("ipad")) {
				return "iPad";
			}
			else if (str.StartsWith("fl")) {
				return "lorriRo 720";
			}
			else if (str.StartsWith("mb")) {
				return "lorriRo 700";
			}
			else if (str.StartsWith("rz") || str.StartsWith("vw")) {
				return "lorriRo 520";
			}
			else if (str.StartsWith("fm") || str.StartsWith("vh")) {
				return "lorriRo 740";
			}
			else if (str.StartsWith("zz")) {
				return "lorriRo 740b";
			}
			else if (str.StartsWith("windows")) {
				return "Windows";
			}
			else if (str.StartsWith("w!_")) {
				return "Windows";
			}
			else if (str.StartsWith("droid")) {
				return _lookupDroidId(str);
			}
			
			return "Unknown Device";
		}


		/// <summary>
		/// Caches each ID's platform for the process lifetime, with no removal; Add is only reached
		/// after TryGetValue misses.
		/// </summary>
		static Dictionary<string, PlatformType> s_DevPlatformTable = new Dictionary<string, PlatformType>();

		public static PlatformType GetPlatformType(string devID)
		{
			PlatformType ptype;
			if (s_DevPlatformTable.TryGetValue(devID, out ptype)) {
				return ptype;
			}
			
			ptype = _GetPlatformType(devID);
			s_DevPlatformTable.Add(devID, ptype);
			
			return ptype;
		}

		static PlatformType _GetPlatformType(string devID)
		{
			string x = devID.Trim().ToLower();
			if (x.StartsWith("droid")) {
				return PlatformType.Android;
			}
			if (x.StartsWith("ip")) {
				return PlatformType.iOS;
			}
			else if (x.StartsWith("w!_")) {
				return PlatformType.Windows;
			}
			else {
				return PlatformType.Device;
			}
		}
		
		/// <summary>
		/// Same prefix rules as _GetPlatformType, but it returns the matching "Not" platform.
		/// </summary>
		public static PlatformType GetInversePlatformType(string devID)
		{
			string x = devID.Trim().ToLower();
			if (x.StartsWith("droid")) {
				return PlatformType.NotAndroid;
			}
			if (x.StartsWith("ip")) {
				return PlatformType.NotIOS;
			}
			else if (x.StartsWith("w!_")) {
				return PlatformType.NotWindows;
			}
			else {
				return PlatformType.NotDevice;
			}
		}


		private static string[] _androidModels = null;


		static string _lookupDroidId(string deviceId)
		{
			// The input is already lowercased by GetDeviceModel; Replace removes every "droid."
			// occurrence, not just the prefix.
			deviceId = deviceId.Replace("droid.", "");

			string iphone = null;
			
			int tag = deviceId.IndexOf(";");
			// Only the text before a ';' at index 3 or later is looked up; for example, "sm-x;abc"
			// looks up "sm-x". Anything else gives "Android Device".
			if (tag > 2) {
				deviceId = deviceId.Substring(0, tag).ToLower();
				iphone = GetDroidModel(deviceId);
			}
			
			if (iphone == null) {
				iphone = "Android Device";
			}
			
			return iphone;
		}
		
		static string GetDroidModel(string devID)
		{
			// The models file is read lazily; if it is missing or reading throws, the array stays
			// null and the read is tried again on the next call.
			if (_androidModels == null) {
				try {
					var fpath = Constants.DataDir + "AndroidModels.txt";
					if (Paths.FileExists(fpath)) {
						_androidModels = Streams.ReadAllLines(fpath);
					}
				}
				catch { }
			}
			
			if (_androidModels != null) {
				foreach (var line in _androidModels) {
					// Each line is "key~name"; lines with no '~' or a leading '~' are skipped,
					// keys are compared lowercased, and the first match wins.
					int tag = line.IndexOf('~');
					if (tag > 0) {
						string number = line.Substring(0, tag).ToLower();
						if (devID == number) {
							string maker = line.Substring(tag + 1);
							return maker;
						}
					}
				}			
			}
			return null;
		}
	}
}
