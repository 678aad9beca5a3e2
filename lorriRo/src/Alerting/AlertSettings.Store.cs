/*
 * Holds the collision-alert settings: a baseline mode, callout switches, flight-phase thresholds
 * and one AlertSettings per flight phase. A store is saved either as XML through a shared
 * XmlSerializer or as a versioned binary record. On loading, _Load tries a .bin file beside the
 * XML path before the XML file itself. Every loaded or newly built store passes through
 * EnsureComplete, which fills missing parts from the baseline. BaselineAlertSettings caches one
 * default store per baseline mode; it reads that store from the assets folder or, when reading
 * fails, builds it from defaults and writes it there.
 */
using System;
using System.IO;
using System.Xml.Serialization;

using lorriRo.Core;
using static lorriRo.Utilities;

namespace lorriRo.Alerting
{
	#region --[ AMOD Settings Classes ]-------------------------------------------------

	[XmlRoot("AlertStore")]
	public class AlertSettingsStore
	{
		public static readonly string UserFilePath = Constants.UserDir + "settings.CollisionAlerts.xml";
		/// <summary>
		/// Serialize writes this value first, and Deserialize rejects a record that starts with any
		/// other value.
		/// </summary>
		private static readonly int SerializationVersion = 1000;

		private static AlertSettingsStore s_Instance = null;

		/// <summary>
		/// Instance holds whatever was last passed here, and is null until then.
		/// </summary>
		static public void SetInstance(AlertSettingsStore settings)
		{
			s_Instance = settings;
		}

		static public AlertSettingsStore Instance
		{
			get { return s_Instance; }
		}

		/// <summary>
		/// Reads the fields in exactly the order Serialize writes them. Returns null on a version
		/// mismatch or on any exception, such as a baseline name Enum.Parse does not recognise or a
		/// truncated stream; exceptions are logged, not rethrown.
		/// </summary>
		static public AlertSettingsStore Deserialize(BinaryReader reader)
		{
			try
			{
				if (reader.ReadInt32() != AlertSettingsStore.SerializationVersion)
					return null;

				BaselineMode baseline = (BaselineMode) Enum.Parse(typeof(BaselineMode), reader.ReadString());

				return new AlertSettingsStore
							{
								Baseline = baseline,
								CalloutsEnabled = CalloutEnableSettings.Deserialize(reader),
								PhaseThresholds = FlightPhaseManager.PhaseThresholdSettings.Deserialize(reader),
								Takeoff_Low = AlertSettings.Deserialize(reader),
								Takeoff_Aligned = AlertSettings.Deserialize(reader),
								Takeoff_High = AlertSettings.Deserialize(reader),
								Cruise = AlertSettings.Deserialize(reader),
								Landing_Low = AlertSettings.Deserialize(reader),
								Landing_Aligned = AlertSettings.Deserialize(reader),
								Landing_High = AlertSettings.Deserialize(reader),
							};
			}
			catch (Exception ex)
			{
				Log.Error("AlertSettingsStore.Deserialize() - failed with exception: {0}", ex);
			}

			return null;
		}

		/// <summary>
		/// The version is written before the try block. Then the baseline is written as its name,
		/// followed by each part in the fixed order Deserialize expects. Exceptions from the parts,
		/// such as a null member, are logged and not rethrown.
		/// </summary>
		public void Serialize(BinaryWriter writer)
		{
			writer.Write(AlertSettingsStore.SerializationVersion);
			try
			{
				writer.Write(this.Baseline.ToString());
				this.CalloutsEnabled.Serialize(writer);
				PhaseThresholds.Serialize(writer);
				Takeoff_Low.Serialize(writer);
				Takeoff_Aligned.Serialize(writer);
				Takeoff_High.Serialize(writer);
				Cruise.Serialize(writer);
				Landing_Low.Serialize(writer);
				Landing_Aligned.Serialize(writer);
				Landing_High.Serialize(writer);
			}
			catch (Exception ex)
			{
				Log.Error("AlertSettingsStore.Serialize() - failed with exception: {0}, {1}", this, ex);
			}
		}

		public override string ToString()
		{
			return "CollisionAlerts<" + this.Baseline.ToString() + ">";
		}


		public class CalloutEnableSettings
		{
			/// <summary>
			/// Each callout defaults to enabled, both for new stores and for XML that omits the
			/// attribute.
			/// </summary>
			[XmlAttribute]
			public bool SinkRate = true;
			[XmlAttribute]
			public bool FiveHundred = true;
			[XmlAttribute]
			public bool Landing = true;
			[XmlAttribute]
			public bool TakeOff = true;

			static public CalloutEnableSettings Deserialize(BinaryReader reader)
			{
				// Reads four booleans in the same order Serialize writes them.
				return new CalloutEnableSettings
							{
								SinkRate = reader.ReadBoolean(),
								FiveHundred = reader.ReadBoolean(),
								Landing = reader.ReadBoolean(),
								TakeOff = reader.ReadBoolean(),
							};
			}

			public void Serialize(BinaryWriter writer)
			{
				writer.Write(this.SinkRate);
				writer.Write(this.FiveHundred);
				writer.Write(this.Landing);
				writer.Write(this.TakeOff);
			}
		}

		public BaselineMode Baseline;
		public CalloutEnableSettings CalloutsEnabled;
		public FlightPhaseManager.PhaseThresholdSettings PhaseThresholds;
		public AlertSettings Takeoff_Low;
		public AlertSettings Takeoff_Aligned;
		public AlertSettings Takeoff_High;
		public AlertSettings Cruise;
		public AlertSettings Landing_Low;
		public AlertSettings Landing_Aligned;
		public AlertSettings Landing_High;

		/// <summary>
		/// Private, so XmlSerializer neither writes nor reads it; every newly constructed or
		/// deserialized store starts as incomplete.
		/// </summary>
		private Boolean _isComplete = false;


		/// <summary>
		/// Phases without their own field, and unknown values, fall back to the Cruise settings.
		/// </summary>
		public AlertSettings GetFlightPhaseSettings(FlightPhase flightPhase)
		{
			switch (flightPhase)
			{
				case FlightPhase.Cruise: return this.Cruise;
				case FlightPhase.Takeoff_Low: return this.Takeoff_Low;
				case FlightPhase.Takeoff_Aligned: return this.Takeoff_Aligned;
				case FlightPhase.Takeoff_High: return this.Takeoff_High;
				case FlightPhase.Landing_Low: return this.Landing_Low;
				case FlightPhase.Landing_Aligned: return this.Landing_Aligned;
				case FlightPhase.Landing_High: return this.Landing_High;
				default: return this.Cruise;
			}
		}

		public void EnsureComplete()
		{
			if (this._isComplete)
				return;

			// The flag is set before the fill-in calls, so a re-entrant call on the same store
			// returns at once instead of recursing. Each phase is passed by ref, so
			// AlertSettings.EnsureComplete may replace the field. The callout and threshold parts
			// get plain defaults when they are missing.
			this._isComplete = true;
			AlertSettings.EnsureComplete(ref this.Cruise, Baseline, FlightPhase.Cruise);
			AlertSettings.EnsureComplete(ref this.Takeoff_Low, Baseline, FlightPhase.Takeoff_Low);
			AlertSettings.EnsureComplete(ref this.Takeoff_Aligned, Baseline, FlightPhase.Takeoff_Aligned);
			AlertSettings.EnsureComplete(ref this.Takeoff_High, Baseline, FlightPhase.Takeoff_High);
			AlertSettings.EnsureComplete(ref this.Landing_Low, Baseline, FlightPhase.Landing_Low);
			AlertSettings.EnsureComplete(ref this.Landing_Aligned, Baseline, FlightPhase.Landing_Aligned);
			AlertSettings.EnsureComplete(ref this.Landing_High, Baseline, FlightPhase.Landing_High);

			if (this.CalloutsEnabled == null)
				this.CalloutsEnabled = new CalloutEnableSettings();
			if (this.PhaseThresholds == null)
				this.PhaseThresholds = new FlightPhaseManager.PhaseThresholdSettings();
		}

		public void Save()
		{
		}

		public void Save(String filepath)
		{
			try
			{
				using (Stream stream = new FileStream(filepath, FileMode.Create))
				{
					Serializer.Serialize(stream, this);
				}
			}
			catch (Exception ex)
			{
				Log.Error("AlertSettingsStore failed Save(): {0}, {1}", filepath, ex);
			}
		}

		static private XmlSerializer s_Serializer = null;
		/// <summary>
		/// Created on first use and reused for every XML save and load of this type.
		/// </summary>
		static public XmlSerializer Serializer
		{
			get
			{
				if (s_Serializer == null)
					s_Serializer = new XmlSerializer(typeof(AlertSettingsStore));
				return s_Serializer;
			}
		}


		/// <summary>
		/// Makes sure the DefaultSettings folder exists, then names the file after the mode, as in
		/// CollisionAlerts-&lt;mode&gt;.xml.
		/// </summary>
		static public String GetBaselineFilePath(BaselineMode baseline)
		{
			String dir = Constants.AssetsDir + "DefaultSettings/";
			Paths.EnsureDirectoryExists(dir, false);
			return dir + "CollisionAlerts-" + baseline.ToString() + ".xml";
		}

		static public AlertSettingsStore Load(BaselineMode baseline)
		{
			return AlertSettingsStore.Load(AlertSettingsStore.UserFilePath, baseline);
		}

		/// <summary>
		/// When the file yields nothing, the baseline store for the mode is used instead. That
		/// store is the cached instance from BaselineAlertSettings, so it is shared with later
		/// baseline lookups.
		/// </summary>
		static public AlertSettingsStore Load(String filepath, BaselineMode baseline)
		{
			AlertSettingsStore settings = AlertSettingsStore.Load(filepath);
			if (settings == null)
			{
				Log.Warn("DefaultAlertSettings.Load() - xml file not found, so creating new defaults: {0}, {1}", baseline, filepath);
				settings = AlertSettingsStore.LoadBaseline(baseline);
				if (settings != null)
					settings.Save();
			}

			return settings;
		}

		static public AlertSettingsStore Load(String filepath)
		{
			return AlertSettingsStore._Load(filepath);
		}

		/// <summary>
		/// Binary data comes first: if filepath.bin exists and deserializes, it wins and the XML
		/// file is not read. A null binary result falls through to the XML file, where errors are
		/// logged and leave settings null. The XML stream is closed after the try block, so it is
		/// released whether deserialization succeeded or threw.
		/// </summary>
		static private AlertSettingsStore _Load(String filepath)
		{
			AlertSettingsStore settings = null;
			Stream stream = null;

			String filepathBin = filepath + ".bin";
			if (Paths.FileExists(filepathBin))
			{
				using (stream = new FileStream(filepathBin, FileMode.Open, FileAccess.Read, FileShare.None))
				{
					BinaryReader reader = new BinaryReader(stream);
					settings = AlertSettingsStore.Deserialize(reader);
				}

				if (settings != null)
				{
					settings.EnsureComplete();
					return settings;
				}
			}

			try
			{
				if (Paths.FileExists(filepath))
				{
					stream = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.None);
					settings = (AlertSettingsStore) (Serializer.Deserialize(stream));
				}
			}
			catch (Exception ex)
			{
				Log.Error("DefaultAlertSettings.Load() - failed with exception: {0}, {1}", filepath, ex);
			}

			if (stream != null)
			{
				stream.Close();
				stream.Dispose();
			}

			if (settings != null)
				settings.EnsureComplete();
			return settings;
		}

		static public AlertSettingsStore LoadBaseline(BaselineMode baseline)
		{
			AlertSettingsStore settings = BaselineAlertSettings.GetBaselineStore(baseline);
			settings.EnsureComplete();
			return settings;
		}
	}

	public static class BaselineAlertSettings
	{
		/// <summary>
		/// Indexed by the integer value of BaselineMode, with one slot for each value from 0 to 3.
		/// Each slot is filled on its first request and reused after that.
		/// </summary>
		private static AlertSettingsStore[] s_BaselineStores = new AlertSettingsStore[4];

		public static AlertSettingsStore GetBaselineStore(BaselineMode baseline)
		{
			AlertSettingsStore settings = s_BaselineStores[(int) baseline];
			if (settings == null)
			{
				settings = _LoadBaselineStore(baseline);
				s_BaselineStores[(int) baseline] = settings;
			}

			return settings;
		}

		/// <summary>
		/// Reads the baseline file for the mode. If that returns nothing or throws, a store
		/// carrying only the mode is completed from defaults and saved to that path.
		/// </summary>
		private static AlertSettingsStore _LoadBaselineStore(BaselineMode baseline)
		{
			AlertSettingsStore settings = null;
			String filepath = AlertSettingsStore.GetBaselineFilePath(baseline);
			try
			{
				settings = AlertSettingsStore.Load(filepath);
			}
			catch (Exception ex)
			{
				Log.Error("DefaultAlertSettings.Load() - failed to create folder: {0}, {1}, {2}", baseline, filepath, ex);
			}

			if (settings == null)
			{
				Log.Warn("AlertStore._LoadBaselineStore() - failed: {0}", filepath);
				settings = new AlertSettingsStore
							{
								Baseline = baseline
							};
				settings.EnsureComplete();
				settings.Save(filepath);
			}

			return settings;
		}
	}

	#endregion
}
