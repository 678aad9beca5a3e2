using System;
using System.Collections.Generic;

using lorriRo.Data;
using lorriRo.Elevations;
using lorriRo.Alerting;

namespace lorriRo
{
	/// <summary>
	/// Instead of waiting for the takeoff runway and landing runway to be published before proclaiming the
	/// flight phase and running associated logic (Charts, checklists, etc.), we use a subset of information 
	/// about the runways and airports that's generally available in the Airport MoreInfo and enumerate that 
	/// data in a list in the Airport class.  This is enough to know when a pilot is ready to take off or land
	/// and allows us to choose which airport to display before the "official" departure/approach
	/// is available.
	/// </summary>
    public partial class FlightPhaseManager
    {
        #region PhaseThresholdSettings

        /// <summary>
        /// This class defines the variable thresholds that may be changed in XML to affect the flight phase determination
        /// but generally the default settings are recommended.
        /// 
        /// NOTE!! The serialized order of these properties is locked in stone.  Adding new properties should keep the same
        /// order.  Do not change the serialization order ever, or put content in the serializer that does not match it or
        /// is not found in the same order when deserializing.
        /// </summary>
		public class PhaseThresholdSettings
		{
			#region Public Properties

			/// <summary>
			/// Distance below which an aligned landing is recognized.
			/// </summary>
			[System.Xml.Serialization.XmlElement("AlignedLandingDist")]
			public Distance MaxAlignedLandingDistance = Distance.FromNauticalMiles( 3 );

			/// <summary>
			/// Distance below which an aligned takeoff is recognized.
			/// </summary>
			[System.Xml.Serialization.XmlElement("AlignedTakeoffDist")]
			public Distance MaxAlignedTakeoffDistance = Distance.FromNauticalMiles( 2 );
			
			/// <summary>
			/// Distance below which the planned airport of the next landing point is used as the current airport.
			/// </summary>
			[System.Xml.Serialization.XmlElement("MaxLandingDist")]
			public Distance MaxLandingDistance = Distance.FromNauticalMiles( 4 );

			/// <summary>
			/// Distance below which the airport of the previous takeoff point is used as the current airport.
			/// </summary>
			[System.Xml.Serialization.XmlElement("MaxTakeoffDist")]
			public Distance MaxTakeoffDistance = Distance.FromNauticalMiles( 3 );

			/// <summary>
			/// Distance within which a planned or takeoff airport is taken as the current airport.  Fixed value.
			/// </summary>
			[System.Xml.Serialization.XmlElement("AirportGuessDist")]
			public Distance AirportGuessingDistance
			{ 
				// The setter discards the value, so an XML or binary value can never change this
				// distance.
				get { return Distance.FromFeet(4500); }
				set {}
			}
			
			/// <summary>
			/// This value is overwritten on every guess check with the pattern altitude plus 250
			/// ft, e.g. a 1000 ft pattern gives 1250 ft.
			/// </summary>
			[System.Xml.Serialization.XmlElement("AirportGuessAGL")]
			public Altitude AirportGuessingAGL = Altitude.FromFeet( 1250 );

			/// <summary>
			/// Pilot may wish to change for ULs, high airports, etc.
			/// </summary>
			[System.Xml.Serialization.XmlElement("CruiseAGL")]
			public Altitude CruiseAGLThreshold = Altitude.FromFeet( 1000 );
			
			/// <summary>
			/// Radius of the airport zone.  Fixed value.
			/// </summary>
			[System.Xml.Serialization.XmlElement("AirportZoneDist")]
			public Distance AirportZoneDistance
			{
				// The setter discards the value, so the zone radius is always 4200 ft.
				get { return Distance.FromFeet( 4200 ); }
				set {}
			}
			
			#endregion
			
			#region Serialization, Deserialization for App Data
			
			public static FlightPhaseManager.PhaseThresholdSettings Deserialize( System.IO.BinaryReader reader )
			{
				FlightPhaseManager.PhaseThresholdSettings settings = new FlightPhaseManager.PhaseThresholdSettings();
			
				// Fields are read in the exact order Serialize writes them; any reordering or
				// insertion shifts every later value.
				settings.MaxAlignedLandingDistance.Feet = reader.ReadInt32();
				settings.MaxAlignedTakeoffDistance.Feet = reader.ReadInt32();
				settings.MaxLandingDistance.Feet = reader.ReadInt32();
				settings.MaxTakeoffDistance.Feet = reader.ReadInt32();

				// Read past the values that are not restored so that the stream stays in sync
				reader.ReadInt32();
				reader.ReadInt32();
				reader.ReadInt32();

				// CruiseAGL is the eighth Int32 in the stream, after the three skipped guessing
				// and zone values.
				settings.CruiseAGLThreshold.Feet = reader.ReadInt32();
				
				return settings;
			}
			
			public void Serialize( System.IO.BinaryWriter writer )
			{
				writer.Write( MaxAlignedLandingDistance.Feet );
				writer.Write( MaxAlignedTakeoffDistance.Feet );
				writer.Write( MaxLandingDistance.Feet );
				writer.Write( MaxTakeoffDistance.Feet );

				// AirportGuessingDistance and AirportZoneDistance are fixed by their getters, and
				// AirportGuessingAGL is recomputed by AirportGuess._RequiresUpdate, so these slots
				// are written only to keep the layout that Deserialize skips over.
				writer.Write( AirportGuessingDistance.Feet );
				writer.Write( AirportGuessingAGL.Feet );

				writer.Write( AirportZoneDistance.Feet );
				writer.Write( CruiseAGLThreshold.Feet );
			}
			
			#endregion
		}
		#endregion PhaseThresholdSettings

        #region FlightPhaseManager
        public static readonly FlightPhaseManager Instance = new FlightPhaseManager();

        /// <summary>
        /// -1 means no settling countdown is active; 0 means the countdown just ended and the held
        /// phase is applied on the next good fix.
        /// </summary>
        private static int _restoredGpsCountdown = -1;

        public static FlightPhaseManager.PhaseThresholdSettings PhaseThresholds;

        public static void SetPhaseThresholds( FlightPhaseManager.PhaseThresholdSettings thresholds )
        {
            PhaseThresholds = thresholds;
            // The query radius is derived from the guessing distance, so thresholds must be set
            // through here rather than by assigning PhaseThresholds directly.
            FlightPhaseManager.AirportGuess.SetQueryRadius( PhaseThresholds.AirportGuessingDistance );
        }

        /// <summary>
        /// The current flight phase is unknown at launch time, so getting the current flight phase immediately
        /// following launch may not be reliable until a few updates have passed.
        /// </summary>
        public FlightPhaseManager()
        {
            // set the default logic for flight phase determination.
			this.Logic = new AirplaneLogic();
			
			// Initialize must run after Logic is assigned, because it gives the logic its back
			// reference to this manager.
			this.Logic.Initialize( this );
			
			// instantiate a TargetWaypointLogic to reset it to initial state
			TargetWaypointCalculator = new TargetWaypointLogic();
        }

		public void OnAirportDBUpdate() {
			// Clearing the cached results alone does not force a requery; QueryLocation still
			// gates when NavDB is searched again.
			Logic.AirportGuess.QueryResult.Clear();
		}

        public FlightPhaseManager.BaseFlightPhaseLogic Logic;

        private Time _timeOfCurrentUpdate;

        private bool _canResumeFlight;

        public Time NextTurn_TimeToStart = Time.Null;
        public Coordinate ActiveTurnWaypoint_Location = Coordinate.Null;
        public Coordinate ActiveTurn_StartLocation = Coordinate.Null;
        public Distance ActiveTurn_Radius = Distance.Null;
        public Coordinate ActiveTurn_ArcPoint = Coordinate.Null;
        public Distance ActiveTurn_ArcRadius = Distance.Null;
        public bool ActiveTurn_IsRightTurn = true;

        /// <summary>
        /// Flight duration is the end time minus the start time, so these two fields are shifted
        /// together rather than storing a duration.
        /// </summary>
        private Time _lastFlightStartTime = Time.ApplicationTime;
        private Time _lastFlightEndTime = Time.Zero;
        /// <summary>
        /// Replaced by the configured reset minutes on each transition from the ground into flight.
        /// </summary>
        private Time _minTimeBetweenLegs = Time.FromSeconds( 45 );

        // if true, we previously knew the flight phase
        public bool WasPhaseEverKnown { get; private set; } = false;

        public FlightPhase CurrentPhase { get; private set; }

        public FlightPhase PreviousPhase { get; private set; }

        public string ErrorMessage { get; private set; }

        public Waypoint CurrentTargetWaypoint { get; private set; }

        /// <summary>
        /// Notifies the listener that the flight phase has changed, i.e. from OnGround to TakeOff.
        /// </summary>
        public event System.Action<FlightPhase, FlightPhase> CurrentPhaseChanged;

        public event System.Action Updated;

        public bool IsGpsDataAvailable { get; private set; }

        public bool IsTakeOff { get; private set; }

        public bool IsLanding { get; private set; }

        /// <summary>
        /// This relies on the enum order: every airborne phase has a byte value above OnGround, and
        /// Unknown is below it.
        /// </summary>
        public bool IsInFlight => (byte)this.CurrentPhase > (byte)FlightPhase.OnGround;

        public bool IsOnGround => this.CurrentPhase == FlightPhase.OnGround;

		public void Reset()
		{	
			this.OnPhaseChange( FlightPhase.OnGround );
		}

        /// <summary>
        /// Time by which the next update is expected.
        /// </summary>
        public Time MaxTimeForNextUpdate { get; private set; }

		/// <summary>
		/// Order matters here: flight plan data first, then the current airport, then the phase,
		/// because phase logic reads CurrentAirport and CurrentRunway.
		/// </summary>
		public void Update( Waypoint currentTargetWaypoint, Waypoint nextLandingPoint, Distance distanceToNextLandingPoint, Waypoint previousTakeOffPoint, Distance distFromPreviousTakeoffPoint )
		{
			// This is a deadline roughly 3 s ahead so watchers can detect a stalled update loop.
			this.MaxTimeForNextUpdate = Time.ApplicationTime + Time.FromSeconds( 3 );

			this.CurrentTargetWaypoint = currentTargetWaypoint;

			this.Logic.UpdateFromFlightPlan( nextLandingPoint, distanceToNextLandingPoint, previousTakeOffPoint, distFromPreviousTakeoffPoint );

			// updates .CurrentAirport and .CurrentRunway
			this.Logic.UpdateCurrentAirport();
			
			// Passing true reads fresh GPS data before the phase is evaluated.
			FlightPhase nextPhase = this.DetermineNextPhase( this.CurrentPhase, true );
			
			if ( nextPhase != this.CurrentPhase )
			{
				this.OnPhaseChange( nextPhase );
			}
			
			if ( this.Updated != null )
			{
				this.Updated();
			}

			// log call: Aircraft Status Phase, Loc, Alt/AGL, Spd, Vspd, Hd
			if ( Time.ApplicationTime > this.TimeToLogStatus )
			{
				// Status is logged at most once every 3 minutes, and only while airborne; a phase
				// change sets TimeToLogStatus to zero to force an immediate entry.
				this.TimeToLogStatus = Time.ApplicationTime  +  Time.FromMinutes (3);

				if ( (byte)this.CurrentPhase > (byte)FlightPhase.OnGround )
				{
					var aircraftState = lorriRo.Data.AircraftState.Current;
					Log.Info("Aircraft Status Phase:{0}, Loc:{1}, Alt:{2}/{3}, Spd:{4}, Vspd:{5}, Hd:{6}", 
						this.CurrentPhase, aircraftState.Location, aircraftState.Altitude, aircraftState.AGL,
						aircraftState.Speed, aircraftState.VerticalSpeed, aircraftState.Course );
				}
			}

			if ( IsInFlight )
			{
				// While airborne the end time keeps moving forward, so CurrentFlightDuration grows
				// until a landing freezes it.
				_lastFlightEndTime = Time.ApplicationTime;
				CurrentState.PersistentState.SaveIfNeeded( false );
			}
		}


		/// <summary>
		/// Returns without doing anything when the phase is unchanged, so listeners only see real
		/// transitions.
		/// </summary>
		private void OnPhaseChange(FlightPhase nextPhase)
		{

			if (nextPhase != CurrentPhase)
			{
				// If going OnGround, the restored flight plan is no longer preserved
				if ((nextPhase == FlightPhase.OnGround) && (CurrentState.FlightPlan.Route.Count > 0)) {
					CurrentState.FlightPlan.IsRestoredPlanPreserved = false;
					CurrentState.FlightPlan.RestorePlanDef = null;
				}

				// A failing listener is logged and does not stop the update, but statements after
				// the throwing call are skipped, including the log timer reset.
				try
				{
					PreviousPhase = CurrentPhase;
					CurrentPhase = nextPhase;

					// Unknown sorts below OnGround, so a change to Unknown does not mark the phase
					// as known.
					if ((byte)nextPhase >= (byte)FlightPhase.OnGround) {
						WasPhaseEverKnown = true;
					}

					// The time in phase restarts at zero; DetermineNextPhase accumulates elapsed
					// time into it.
					_timeInCurrentPhase = Time.Zero;

					// A known phase clears a previous error.
					if (CurrentPhase != FlightPhase.Unknown)
						ErrorMessage = null;

					_OnCurrentPhaseChanged();

					if (this.CurrentPhaseChanged != null)
						this.CurrentPhaseChanged(PreviousPhase, CurrentPhase);

					if (CurrentState.Aircraft != null)
						Log.Info("GPS FlightPhaseManager.Update() - Phase Changed: {0} => {1}, WP={2}, Kts={3}, Alt={4}/{5}, VS={6}", PreviousPhase, CurrentPhase, this.CurrentTargetWaypoint,
                            CurrentState.Aircraft.Speed.Knots, CurrentState.Aircraft.Altitude, CurrentState.Aircraft.AGL, CurrentState.Aircraft.VerticalSpeed);

					// reset this logging timer on a phase change so there's one right away.
					TimeToLogStatus = Time.Zero;
					_isFirstPhaseChange = false;
				}
				catch( Exception ex )
				{
					Log.Error( "OnPhaseChanged() - failed: {0} => {1}, {2}", PreviousPhase, nextPhase, ex );
				}
			}
		}

		/// <summary>
		/// When resumed, GPS data may be less stable than when already running.  For a brief period following application resumption we tolerate the settling in of GPS
		/// to avoid triggering a bogus OnGround notification.
		/// </summary>
		public static void OnResumeApplication() {
			// Five good GPS updates are held at the current phase before the phase computed during
			// that period is applied.
			_restoredGpsCountdown = 5;
		}

		/// <summary>
		/// Determines the next flight phase, optionally reading new GPS data first.
		/// </summary>
		public FlightPhase DetermineNextPhase( FlightPhase startingPhase, bool updateGPS )
		{
			Time previousUpdate = _timeOfCurrentUpdate;
			_timeOfCurrentUpdate = Time.ApplicationTime;

			// On the first call there is no previous timestamp, so no elapsed time is added.
			if ( previousUpdate.Milliseconds > 0 )
			{
				Time elapsed = _timeOfCurrentUpdate - previousUpdate;
				_timeInCurrentPhase.Milliseconds += elapsed.Milliseconds;
			}

			if ( updateGPS )
			{
				if ( !Logic.UpdateGpsData() )
				{
					_noGpsDataCount++;

					if ( IsGpsDataAvailable )
					{
						// A dropout restarts the settling countdown: 2 good updates in cruise, 5
						// otherwise.
						_restoredGpsCountdown = startingPhase == FlightPhase.Cruise ? 2 : 5;

						// Tolerate a short outage before declaring the GPS lost
						if ( _noGpsDataCount < 12 ) return startingPhase;

						Log.Info( "FlightPhaseManager.DetermineNextPhase() - GPS signal lost officially: {0}", startingPhase );
						IsGpsDataAvailable = false;
					}
				}
				else
				{
					_noGpsDataCount = 0;

					if ( !IsGpsDataAvailable )
					{
						Log.Info( "FlightPhaseManager.DetermineNextPhase() - GPS signal acquired: {0}", startingPhase );
						IsGpsDataAvailable = true;
					}

					// During settling the phase is computed but held, and the last computed value
					// is kept for when the countdown ends.
					if ( _restoredGpsCountdown > 0 )
					{
						_restoredGpsCountdown--;
						// This still runs the airplane logic's debounce timer, so the held phase
						// ages normally.
						_nextPhaseOnRestore = Logic.DetermineNextPhase( startingPhase );
						return startingPhase;
					}

					// Once the countdown reaches zero it is dropped to -1, so the held phase is
					// applied only once.
					if ( _restoredGpsCountdown == 0 )
					{
						_restoredGpsCountdown--;
						Log.Info( "FlightPhaseManager.DetermineNextPhase() - GPS Restored, Countdown completed: {0} => {1}", startingPhase, _nextPhaseOnRestore );
						startingPhase = _nextPhaseOnRestore;
					}
				}
			}

			// This is also reached when updateGPS is false and the GPS was already lost.
			if ( !IsGpsDataAvailable )
			{
				return _OnPhaseUnknown( "GPS Data not sufficient." );
			}

			return Logic.DetermineNextPhase( startingPhase );
		}

		public static bool IsHelicopterIcon => CurrentState.Settings.PositionIcon.StartsWith( "Helicopter" );

		public static int MinutesToResetFlightTimerOnGround()
		{
			int minutes = CurrentState.Settings.MinutesToResetFlightTimer;

			// A setting of 0 means use the default, which is 20 minutes for a helicopter icon and
			// 5 otherwise; the result is capped at one day.
			if ( minutes == 0 ) minutes = DefaultMinutestoResetFlightTimerOnGround;
			if ( minutes > 1440 ) minutes = 1440;

			return minutes;
		}

		public static int DefaultMinutestoResetFlightTimerOnGround => IsHelicopterIcon ? 20 : 5;

		private void _OnCurrentPhaseChanged()
		{
			// These ranges depend on the enum order: all takeoff phases lie between Takeoff_Low
			// and Takeoff_Aligned, and all landing phases between Landing_Low and Landing_Aligned.
			IsTakeOff = (byte)CurrentPhase >= (byte)FlightPhase.Takeoff_Low && (byte)CurrentPhase <= (byte)FlightPhase.Takeoff_Aligned;
			IsLanding = (byte)CurrentPhase >= (byte)FlightPhase.Landing_Low && (byte)CurrentPhase <= (byte)FlightPhase.Landing_Aligned;

			if ( IsInFlight )
			{
				// Only a transition from the ground or Unknown into flight starts or resumes the
				// flight timer.
				if ( (byte)PreviousPhase <= (byte)FlightPhase.OnGround )
				{
					// When a resume is not allowed, a new flight starts: the timer is zeroed and
					// alert inhibitions expire.
					if ( !CanResumeFlight )
					{
						Log.Info( "Flight Duration, Reset: {0}", CurrentFlightDuration );
						AlertManager.Instance.ExpireAllInhibitions();
						CurrentFlightDuration = Time.Zero;
						// After this, a brief stop on the ground and a new takeoff continue the
						// same flight duration.
						CanResumeFlight = true;
						CurrentState.PersistentState.SaveIfNeeded( true );
					}
					else
					{
						// restarts the duration clock from the accumulated duration
						CurrentFlightDuration = CurrentFlightDuration;
						Log.Info( "Flight Duration, Resume: {0}, {1}", CurrentFlightDuration, _lastFlightEndTime );
					}

					int minutes = MinutesToResetFlightTimerOnGround();
					_minTimeBetweenLegs = Time.FromMinutes( minutes );
				}
			}
			else
			{
				// Any non-flying phase, including Unknown, clears the missed fix.
				CurrentState.App.MissedFix = null;

				if ( (byte)PreviousPhase > (byte)FlightPhase.OnGround )
				{
					Log.Info( "Flight Duration, Paused: {0}", CurrentFlightDuration );
					// Freezes the end time at landing; the duration stays fixed until the next
					// takeoff.
					_lastFlightEndTime = Time.ApplicationTime;
					CanResumeFlight = true;
					CurrentState.PersistentState.SaveIfNeeded( true );
				}
			}
		}

		public bool CanResumeFlight
		{
			get { return _canResumeFlight; }
			set { _canResumeFlight = value; }
		}

		public Time CurrentFlightDuration
		{
			get { return _lastFlightEndTime - _lastFlightStartTime; }
			set
			{
				// Resetting to zero after a flight has run sets the checklist alert flag.
				if ( value.Milliseconds == 0 && _lastFlightEndTime.Milliseconds != 0 )
				{
					CurrentState.PersistentState2.ShouldShowCheckListAlert = true;
				}

				// A negative duration is clamped to zero.
				if ( value.Milliseconds < 0 ) value = Time.Zero;

				_lastFlightEndTime = Time.ApplicationTime;
				// The end time is set to now and the start time is moved back by the duration,
				// e.g. a 30 minute value starts the flight 30 minutes ago.
				_lastFlightStartTime = _lastFlightEndTime - value;
			}
		}

		private static FlightPhase _OnPhaseUnknown( string formattedErrorMessage, params object[] args )
		{
			try
			{
				// A format error still records an error message, with a prefix, so the Unknown
				// phase always carries a reason.
				Instance.ErrorMessage = string.Format( formattedErrorMessage, args );
			}
			catch
			{
				Instance.ErrorMessage = "<FormatError>" + formattedErrorMessage;
			}

			return FlightPhase.Unknown;
		}

		private Time _timeInCurrentPhase = Time.Zero;
		
		/// <summary>
		/// To allow other modules to trigger a timer movement logging entry.
		/// </summary>
		public Time TimeToLogStatus = Time.Zero;

		/// <summary>
		/// True until the first phase change.
		/// </summary>
		private bool _isFirstPhaseChange = true;

		/// <summary>
		/// Phase determined while waiting for restored GPS data to settle.
		/// </summary>
		private FlightPhase _nextPhaseOnRestore = FlightPhase.Unknown;

		/// <summary>
		/// Number of consecutive updates without GPS data.
		/// </summary>
		private int _noGpsDataCount;

		#region Evaluation Method Implementations

		#region Air
		public class AirplaneLogic : FlightPhaseManager.BaseFlightPhaseLogic
		{
			private Time _timeWhenPhaseChangeMayOccur;
			private bool _receivedGPSSignal;

			/// <summary>
			/// This debounces phase changes: a new phase must persist for 3 s (OnGround) or 5 s
			/// (others) before it is returned.
			/// </summary>
			internal override FlightPhase DetermineNextPhase( FlightPhase startingPhase )
			{
				// Get the current state
				FlightPhase nextPhase = this._DetermineNextPhase( startingPhase );
				
				// Leaving Unknown for OnGround is applied at once, with no debounce wait.
				if ( (nextPhase == startingPhase) || ((nextPhase == FlightPhase.OnGround) && ((byte)startingPhase < (byte)FlightPhase.OnGround)) )
				{
					this._timeWhenPhaseChangeMayOccur = Time.Zero;
					return nextPhase;
				}
				
				// The first sighting of a different phase arms the timer and keeps the old phase.
				if ( _timeWhenPhaseChangeMayOccur.Milliseconds == 0 )
				{
					// If going OnGround give it 3 seconds, otherwise 5
					int phaseChangeWaitInSeconds = nextPhase == FlightPhase.OnGround ? 3 : 5;
					
					this._timeWhenPhaseChangeMayOccur = Time.ApplicationTime + Time.FromSeconds( phaseChangeWaitInSeconds );
					
					return startingPhase;
				}
				
				// If < wait interval (3 or 5sec), re-use previous state
				if ( Time.ApplicationTime < _timeWhenPhaseChangeMayOccur )
				{
					return startingPhase;
				}
				
				// reset so that the next change will wait again.
				_timeWhenPhaseChangeMayOccur = Time.Zero;
				
				return nextPhase;
			}
			
			/// <summary>
			/// Checks run from most to least certain: GPS fix, low and slow, high AGL, no airport,
			/// inside zone, approaching, and then takeoff.
			/// </summary>
			private FlightPhase _DetermineNextPhase( FlightPhase startingPhase )
			{
				// Until a GPS signal has been received, the phase is unknown.
				if ( !_receivedGPSSignal )
				{
					// The first good fix sets this flag and it is never cleared, so later signal
					// problems do not return Unknown from here.
					if ( lorriRo.GPS.Instance.HasFix && !lorriRo.GPS.Instance.SignalProblem ) _receivedGPSSignal = true;
					else return FlightPhase.Unknown;
				}
				
				
				// A missing AGL counts as low, so without terrain data the speed alone decides
				// OnGround.
				bool isLowAGL = Aircraft.AGL.IsNull || Aircraft.AGL.Feet < 320;
				
				// The Vehicle may be a car or a boat for testing...
				int isFlyingMPH = IsHelicopterIcon ? 8 : 35;
				
				if ( isLowAGL )
				{
					// Low but fast continues on to the airport checks and can end up as a takeoff
					// or landing phase.
					if ( Aircraft.Speed.Knots < isFlyingMPH ) return FlightPhase.OnGround;
				}
				// If flying at high AGL even if there's no airport we should be in Cruise.
				else if ( Aircraft.AGL >= FlightPhaseManager.PhaseThresholds.CruiseAGLThreshold )
				{
					bool okayToSetCruise = true;

					// Use a higher threshold for 'Cruise' if the target is an Approach waypoint.
					var target = CurrentState.FlightPlan.CurrentTargetWaypoint;

					// On an approach leg, cruise needs the threshold plus 1000 ft, e.g. 2000 ft
					// AGL with the default 1000 ft threshold.
					if ((target != null)  &&  (target.PathElement != null)  &&  (target.PathElement.PlateType == Charts.Type.Approach)) {
						// Altitude is changed on a local copy, so the shared threshold is not
						// modified.
						var sloppySlopStupdidApproachHerb = PhaseThresholds.CruiseAGLThreshold;
						sloppySlopStupdidApproachHerb.Feet += 1000;

						if (Aircraft.AGL <= sloppySlopStupdidApproachHerb) {
							okayToSetCruise = false;
						}
					}

					if ( okayToSetCruise ) return FlightPhase.Cruise;
				}
				
				var currApt = CurrentAirport;
				
				if ( currApt.IsNull ) // default to cruise!
				{
					// With no airport nearby, near-zero speed above 320 ft is treated as OnGround,
					// e.g. sitting at a high field with bad terrain data; a helicopter icon stays
					// in cruise.
					if ( Aircraft.Speed.Knots < 2 && !IsHelicopterIcon )
					{
						Log.WarnLimited("FlightPhaseManager() - guessing Ground mode, although we're > 320' AGL: {0}, {1}", Aircraft.AGL, Aircraft.Speed);
						return FlightPhase.OnGround;
					}

					return FlightPhase.Cruise;
				}
				
				if ( IsInsideCurrentAirportZone )
				{
					// If slow and close to ground (less than 320 feet AGL), go to OnGround
					if ( Aircraft.Speed.Knots < isFlyingMPH  &&  isLowAGL ) return FlightPhase.OnGround;
					 
					if ( IsApproachingCurrentAirport ) return FlightPhase.Landing_Low;
					
					return FlightPhase.Takeoff_Low;
				}
				
				// not in airport zone
				if ( IsApproachingCurrentAirport )
				{
					// Aligned phases need a known runway, a valid AGL and a distance below the
					// aligned threshold (3 nm landing, 2 nm takeoff by default).
					if ( CurrentRunway != null  &&  CurrentAirportDistance < FlightPhaseManager.PhaseThresholds.MaxAlignedLandingDistance  &&  AGL.IsValid ) return FlightPhase.Landing_Aligned;
					
					return FlightPhase.Landing_High;
				}
				
				if ( CurrentRunway != null  &&  CurrentAirportDistance < FlightPhaseManager.PhaseThresholds.MaxAlignedTakeoffDistance  &&  AGL.IsValid ) return FlightPhase.Takeoff_Aligned;
				
					
				return FlightPhase.Takeoff_High;
			}
		}
		#endregion

		#endregion

        public partial class AirportGuess
        {
            public Airport.Header Airport;

            /// <summary>
			/// The latest distance to the guessed airport.
			/// </summary>
			public Distance DistanceToAirport;

			/// <summary>
			/// Last known location of the airplane.
			/// </summary>
			public Coordinate Location;

			/// <summary>
			/// Last known AGL of the airplane.
			/// </summary>
			public Altitude AGL;

			/// <summary>
			/// Last know course of the airplane.
			/// </summary>
			public Angle Course;
			
			/// <summary>
			/// True, if we know a guessed airport AND the flight phase is TakeOff.
			/// </summary>
			public bool IsTakeOff;

			/// <summary>
			/// Location of the last airport query.
			/// </summary>
			public Coordinate QueryLocation;

			/// <summary>
			/// Time when the search interval expires.
			/// </summary>
			public Time ExpirationTime;
			
			/// <summary>
			/// Minimum spacing between query locations.
			/// </summary>
			private static Coordinate1 s_MinQuerySpacing;
			private static int s_MinQuerySpacing_MinutesSquared;    // squared spacing for an integer comparison
            public static Coordinate1 QueryRadius;
			
			/// <summary>
			/// Time interval for requerying.
			/// </summary>
			public static Time ExpirationInterval;

			/// <summary>
			/// Course change threshold for refreshing the current guess.
			/// </summary>
			public static Angle CourseChangeUpdateThreshold;
			public static Altitude AGLDropUpdateThreshold;
			
			public bool IsExpired => Time.ApplicationTime > this.ExpirationTime;
			
			/// <summary>
			/// Updates the airport guess.
			/// </summary>
			public bool Update( FlightPhase currentMode, lorriRo.Data.AircraftState airplaneState )
            {
				Coordinate location = airplaneState.Location;
				
				// If this new update requires re-querying for airports, re-run the search
				if ( this._RequiresUpdate( currentMode, airplaneState ) )
				{
					this._UpdateQuery( location );
					
					// Reset the expiration time once the update completes
					this.ExpirationTime = Time.FromMilliseconds( Time.ApplicationTime.Milliseconds + ExpirationInterval.Milliseconds );
					
					// Save the details from the last search
					this.Location = location;
					this.AGL = airplaneState.AGL;
					this.Course = airplaneState.Course;
					
					// Get the best guess for where we're heading
					this._UpdateGuess( location );
				}
				else
				{
					// If relative location does not warrant a new DB query, we should still refresh the DistanceToAirport.
					this._UpdateDistanceToAirport( location );
				}

				return this.Airport.IsValid;
			}
			
			/// <summary>
			/// Determines if a search for airports needs to be done based on the criteria.
			/// </summary>
			private bool _RequiresUpdate( FlightPhase phase, lorriRo.Data.AircraftState airplaneState )
			{
				// No AGL, don't do this.
				if ( airplaneState.AGL.IsNull ) return false;
			
				// Start with 1000', raised to the pattern altitude of the guessed airport if higher
				Altitude patternAlt = Altitude.FromFeet( 1000 );
				
				// Start with 1000 ft and use the airport's pattern altitude instead when it is
				// higher.
				int patAlt = this.Airport.IsValid ? this.Airport.MoreInfo.PatternAltitude : 0;

				if ( patAlt > patternAlt.Feet ) patternAlt.Feet = patAlt;

				
				// Add another 250ft to PatternAlt for airport guessing, i.e. 1250ft to Airport
				FlightPhaseManager.PhaseThresholds.AirportGuessingAGL = patternAlt + Altitude.FromFeet( 250 );

				// Drop out if AGL is more than 100ft above the guessing AGL
				Altitude queryCeiling = PhaseThresholds.AirportGuessingAGL;
				// 100 ft of hysteresis, e.g. with a 1000 ft pattern, guessing stops above 1350 ft
				// AGL.
				queryCeiling.Feet += 100;
				
				if ( airplaneState.AGL > queryCeiling )
				{
					// Above the cruise threshold, clear the guess.
					if ( airplaneState.AGL.Feet > FlightPhaseManager.PhaseThresholds.CruiseAGLThreshold.Feet )
					{
						this.Airport = lorriRo.Airport.Header.Null;
						return false;
					}

					// Still allow an airport if we've got one.
					if ( this.Airport.IsNull ) return false;
				}
				
                bool isExpired = this.IsExpired;

                this.IsTakeOff = this.Airport.IsValid && (byte)phase >= (byte)FlightPhase.Takeoff_Low && (byte)phase <= (byte)FlightPhase.Takeoff_Aligned;

                // No update when on takeoff and within the guessing distance of the guessed airport
                if ( this.Airport.IsValid  &&  this.IsTakeOff ) 
				{
					// A zero or negative distance, e.g. one not measured yet, also stops updates
					// during takeoff.
					if ( DistanceToAirport.Feet <= 0 ) return false;
					// During takeoff the departure airport is kept while within 4500 ft of it.
					if (DistanceToAirport < FlightPhaseManager.PhaseThresholds.AirportGuessingDistance) return false;
				}
				
				if ( !isExpired )
				{
					// Measure the difference in course
					Angle course = airplaneState.Course - this.Course;
					
					// Absolute of course change
					if ( course._BaseUnits < 0 ) course._BaseUnits *= -1;
					
					// Check for a difference of 15 degrees
					isExpired = course > CourseChangeUpdateThreshold;
				}
				
				// A drop in AGL of more than 100 ft forces a requery, but only when no airport is
				// held.
				if ( !isExpired  &&  this.Airport.IsNull )
				{
					// Check for a difference in AGL (must be lower)
					isExpired = (this.AGL - airplaneState.AGL) > AGLDropUpdateThreshold;
				}
				
				// return need to update
				return isExpired;
			}
			
			/// <summary>
			/// Updates the current search results.
			/// </summary>
			private void _UpdateQuery( Coordinate loc )
			{
				// Requery only when the location has moved far enough from the last query location
                int latDiff = loc.Latitude.BaseUnits - QueryLocation.Latitude.BaseUnits >> 15;
                int lonDiff = loc.Longitude.BaseUnits - QueryLocation.Longitude.BaseUnits >> 15;
                int comparison =  (latDiff * latDiff) + (lonDiff * lonDiff);

                // The first query always runs; after that, NavDB is searched again only once the
                // aircraft has moved at least QuerySpacing from the last query point.
                if ( QueryLocation.IsNull || comparison >= s_MinQuerySpacing_MinutesSquared ) 
                {
					// Query to 20 miles of current location
					Distance queryRadius = Distance.FromNauticalMiles( 20 );

					// reset the results
					List<Airport.SearchResult> queryResults = NavDB.Find.AirportsByLocation( loc, queryRadius, 40, false, false );

					this.QueryResult.Clear();

                    foreach (var result in queryResults)
                    {
						Airport.Header airport = result.Airport;

						this.QueryResult.Add( airport );
					}

                    QueryLocation = loc;

                    // The nearest custom landing site within range is added as a pseudo airport
                    // alongside the NavDB results.
                    var fakeRes = lorriRo.Data.CustomLocation.Controller.Instance.FindClosestLandingInRange(loc, queryRadius);

                    if (fakeRes != null)
                    {
                        Airport.Header fake = fakeRes.GetFakeAirport();
                        if (fake.IsValid) this.QueryResult.Add(fake);
                    }
                }
            }
			
			/// <summary>
			/// Picks the airport being guessed from the query results: the nearest one whose edge
			/// is within the guessing distance, else the nearest one ahead (within 30 degrees of the
			/// course) and within the landing distance, else none.
			/// </summary>
			private void _UpdateGuess( Coordinate loc )
			{
				Airport.Header nearby = lorriRo.Airport.Header.Null;
				Distance nearbyDist = Distance.Null;
				Airport.Header ahead = lorriRo.Airport.Header.Null;
				Distance aheadDist = Distance.Null;

				foreach ( var airport in this.QueryResult )
				{
					if ( airport.IsNull ) continue;

					Distance dist = Utilities.Geo.FindDistance( loc, airport.Location, false );
					Distance radius = airport.MoreInfo != null ? airport.MoreInfo.Radius : Distance.Zero;
					Distance edgeDist = dist - radius;

					if ( edgeDist < FlightPhaseManager.PhaseThresholds.AirportGuessingDistance )
					{
						if ( nearby.IsNull || dist < nearbyDist ) { nearby = airport; nearbyDist = dist; }
					}
					else if ( dist < FlightPhaseManager.PhaseThresholds.MaxLandingDistance + radius )
					{
						Angle offCourse = Angle.AbsDifference( Utilities.Geo.FindCourse( loc, airport.Location ), this.Course );
						if ( offCourse.Degrees <= 30 && ( ahead.IsNull || dist < aheadDist ) ) { ahead = airport; aheadDist = dist; }
					}
				}

				this.Airport = nearby.IsValid ? nearby : ahead;
				this.DistanceToAirport = nearby.IsValid ? nearbyDist : aheadDist;
			}

			/// <summary>
			/// Updates the distance to airport.
			/// </summary>
			private void _UpdateDistanceToAirport( Coordinate loc )
			{
				if ( this.Airport.IsValid )
				{
					DistanceToAirport = Utilities.Geo.FindDistance( loc, this.Airport.Location, false );
				}
			}

            static AirportGuess()
            {
                // This value is replaced in SetQueryRadius at the end of this constructor.
                QueryRadius = Coordinate1.FromMinutes(15);						// for NavDB query "1/4 degree box"
				ExpirationInterval = Time.FromSeconds(5);
				CourseChangeUpdateThreshold = Angle.FromDegrees(15);
				AGLDropUpdateThreshold = Altitude.FromFeet(100);

                // QuerySpacing must be set before SetQueryRadius, which reads it.
                QuerySpacing = Coordinate1.FromMinutes(15);
                SetQueryRadius(Distance.FromNauticalMiles(2));
			}

            /// <summary>
            /// Minimum separation between locator queries.
            /// </summary>
            public static Coordinate1 QuerySpacing
            {
                get => s_MinQuerySpacing;

                private set
                {
                    // Assigning an unchanged value skips recomputing the squared spacing.
                    if (s_MinQuerySpacing.BaseUnits == value.BaseUnits) return;

                    s_MinQuerySpacing = value;

                    int difference = s_MinQuerySpacing.BaseUnits >> 15;

                    // The square is stored so _UpdateQuery can compare squared distances without a
                    // square root.
                    s_MinQuerySpacing_MinutesSquared = difference * difference;
                }
			}

            /// <summary>
            /// Sets the query radius based on the guessing distance.
            /// </summary>
            internal static void SetQueryRadius( Distance guessDistance )
            {
                int airportSearchRadius = (int)Math.Round(guessDistance.InNauticalMiles);
                // The box is the spacing in minutes plus the search radius plus a 2 minute margin,
                // e.g. 15 + 2 + 2 = 19 minutes for the default 2 nm.
                QueryRadius = Coordinate1.FromMinutes((int)Math.Round(FlightPhaseManager.AirportGuess.QuerySpacing.Degrees * 60.0d) + airportSearchRadius + 2);
            }
            public List<Airport.Header> QueryResult = new List<Airport.Header>();
        }

        #region Logic
        /// <summary>
        /// This class contains the meat of the logic for determining TakeOff or Landing phase of flight.
        /// </summary>
        public abstract partial class BaseFlightPhaseLogic
        {
            protected FlightPhaseManager _manager;

            protected RouteData.RouteData_CurrentProjection _currentProjection;

            /// <summary>
            /// State of the aircraft.
            /// </summary>
            public lorriRo.Data.AircraftState Aircraft;

            public FlightPhaseManager.AirportGuess AirportGuess = new FlightPhaseManager.AirportGuess();

            public BaseFlightPhaseLogic()
            {
                DistanceToNextLandingPoint = Distance.Null;
                Aircraft = lorriRo.Data.AircraftState.Current;
            }

            internal void Initialize( FlightPhaseManager manager )
            {
                _manager = manager;
                _currentProjection = RouteData.GetExisting( RouteData.RouteType.CurrentProjection ) as RouteData.RouteData_CurrentProjection;
            }

            /// <summary>
            /// Next landing point from the flight plan.
            /// </summary>
            public Waypoint NextLandingPoint { get; private set; }

            public Waypoint PreviousTakeoffPoint { get; private set; }

            /// <summary>
            /// The distance from the airplane to the next landing point.
            /// </summary>
            public Distance DistanceToNextLandingPoint { get; private set; }

            /// <summary>
            /// The distance from the airplane to the previous takeoff point.
            /// </summary>
            public Distance DistanceFromPreviousTakeoffPoint { get; private set; }

			/// <summary>
			/// The elevation of the next landing point.
			/// </summary>
			public Altitude NextLandingPointElevation { get; private set; }
		
            private Airport.Header _previousAirport;

            public Airport.Header PreviousAirport
            {
                get => _previousAirport;
                set
                {
                    // Logs only real changes.
                    if ( _previousAirport == value) return;
                    
                    Log.Info("FPM.PreviousAirport changed: {0} => {1}", _previousAirport.AirportCode, value.AirportCode );
                    
                    _previousAirport = value;
                }
            }
            
            private Airport.Header _plannedAirport;

            public Airport.Header PlannedAirport
            {
                get => _plannedAirport;
                set
                {
                    // Compared by airport code only, so another header with the same code does not
                    // replace the stored one or log.
                    if (_plannedAirport.AirportCode._value == value.AirportCode._value) return;
                    
                    Log.Info("FPM.PlannedAirport changed: {0} => {1}", _plannedAirport.AirportCode, value.AirportCode );
                    _plannedAirport = value;
                }
            }
            
            /// <summary>
            /// The current airport is the one the airplane is going to be closest to or at when it is taking off, flying or landing
            /// based on the known NextLandingPoint or PreviousTakeoffPoint and the distanceFrom.
            /// </summary>
            private Airport.Header _currentAirport;

            public Airport.Header CurrentAirport
            {
                get => _currentAirport;
                set
                {
                    if (_currentAirport == value) return;
                    
                    Log.Info("FPM.CurrentAirport changed: {0} => {1}", _currentAirport.AirportCode, value.AirportCode );
                    _currentAirport = value;
                }
            }

			/// <summary>
			/// Whether the airplane is inside the zone of the current airport.
			/// </summary>
			private bool _isInsideCurrentAirportZone;

			public bool IsInsideCurrentAirportZone => _isInsideCurrentAirportZone;

			public void SetIsInsideCurrentAirportZone( bool isInAZ , string reason ) {
				if ( isInAZ != this._isInsideCurrentAirportZone ) {
					Log.Info( "FPM.IsInsideCurrentAirportZone changed: {0} => {1}, {2}", _isInsideCurrentAirportZone, isInAZ, reason );
					this._isInsideCurrentAirportZone = isInAZ;
				}
			}

			/// <summary>
			/// Runway end at the current airport, if known.
			/// </summary>
			public AirportRunway.DirectionalRunway CurrentRunway { get; private set;}

			/// <summary>
			/// CurrentAirportCourse:  the direction to the current airport.
			/// </summary>
			public Angle CurrentAirportCourse;

			/// <summary>
			/// CurrentAirportDistance: the distance between the current GPS location of the airplane and the airport.
			/// </summary>
			public Distance CurrentAirportDistance;

			/// <summary>
            /// DistanceToCurrentAirport: the distance from the airplane to the current Takeoff or Landing Airport.
			/// </summary>
			public Distance DistanceToCurrentAirport;

			/// <summary>
            /// The distance between the current GPS location and the landing threshold.
			/// </summary>
			public Distance CurrentDistanceToLandingThreshold;

			/// <summary>
			/// True while the airplane approaches the current airport.
			/// </summary>
			public bool IsApproachingCurrentAirport;

			/// <summary>Whether filtered elevation data is used for ground elevation lookups.</summary>
			public bool UseFilteredElevationData;

			/// <summary>
			/// True when closing in on, or moving away from, the next landing point.
			/// </summary>
			public bool IsMovingTowardsNextLandingPoint => this._nextLandingPointClosure == ClosureMode.MovingTowards;
			public bool IsMovingAwayFromNextLandingPoint => this._nextLandingPointClosure == ClosureMode.MovingAway;

			/// <summary>
			/// Whether the pilot is coming toward or moving away from the next landing point.
			/// </summary>
			protected FlightPhaseManager.ClosureMode _nextLandingPointClosure;

            /// <summary>
            /// Updates the landing and takeoff point information from the flight plan.
            /// </summary>
            internal void UpdateFromFlightPlan( Waypoint nextLandingPoint, Distance distanceToNextLandingPoint, Waypoint previousTakeOffPoint, Distance distFromPreviousTakeoffPoint )
            {
                #region Next Landing Point
                if ( nextLandingPoint == null )
                {
                    this.NextLandingPoint = null;
                    this.DistanceToNextLandingPoint = Distance.Null;
                }
                else
                {
                    // A different landing point resets the closure state, because distances to
                    // different points cannot be compared.
                    if ( this.NextLandingPoint != nextLandingPoint )
					{
						_nextLandingPointClosure = FlightPhaseManager.ClosureMode.Uknown;
					}
					else if ( this.NextLandingPoint == null || this.DistanceToNextLandingPoint.IsNull )
					{
						_nextLandingPointClosure = ClosureMode.Uknown;
					}
					else if ( distanceToNextLandingPoint.IsNull )
					{
						_nextLandingPointClosure = ClosureMode.Uknown;
					}
					else if ( distanceToNextLandingPoint < DistanceToNextLandingPoint )
					{
						_nextLandingPointClosure = FlightPhaseManager.ClosureMode.MovingTowards;
					}
					else if ( distanceToNextLandingPoint > DistanceToNextLandingPoint )
					{
						_nextLandingPointClosure = FlightPhaseManager.ClosureMode.MovingAway;
					}

					this.NextLandingPoint = nextLandingPoint;
					this.DistanceToNextLandingPoint = distanceToNextLandingPoint;
                }

                // Find the elevation of the next landing point.
                Altitude elevation;
                Airport.Header airport;

                if (this.NextLandingPoint == null) {
                    this.NextLandingPointElevation = Altitude.Null;
                    this._altitudeAboveNextLandingPoint = Altitude.Null;
                    this.PlannedAirport = Airport.Header.Null;
                } else {
                    this.NextLandingPointElevation = Elevations.ElevationService.Instance.GetElevation(0, this.UseFilteredElevationData, this.NextLandingPoint.Location);

                    elevation = this.NextLandingPointElevation;

                    // The height above the landing point uses the GPS altitude from the previous
                    // GPS read, because UpdateGpsData runs after this method.
                    if (elevation.IsValid && this._gpsAltitude.IsValid)
                        this._altitudeAboveNextLandingPoint = this._gpsAltitude - this.NextLandingPointElevation;
                    else
                        this._altitudeAboveNextLandingPoint = Altitude.Null;

                    // If there's an airport close by...
                    if (DistanceToNextLandingPoint.IsValid && DistanceToNextLandingPoint < FlightPhaseManager.PhaseThresholds.MaxLandingDistance) {
                        airport = this.NextLandingPoint.GetAssociatedAirport(false);

                        if (airport != this.PlannedAirport)
                            this.PlannedAirport = airport;
                    } else {
                        this.PlannedAirport = Airport.Header.Null;
                    }
                }
                #endregion
                #region PreviousTakeoffPoint
                if (previousTakeOffPoint == null) {
                    this.PreviousTakeoffPoint = null;
                    this.PreviousAirport = Airport.Header.Null;
                    this.DistanceFromPreviousTakeoffPoint = Distance.Null;
                } else {
                    this.PreviousTakeoffPoint = previousTakeOffPoint;
                    this.DistanceFromPreviousTakeoffPoint = distFromPreviousTakeoffPoint;

                    // Check for associated airports with the current previousTakeOffPoint
                    airport = this.PreviousTakeoffPoint.GetAssociatedAirport(false);

                    // A custom landing with no NavDB airport falls back to its pseudo airport.
                    if (airport.IsNull && this.PreviousTakeoffPoint.IsCustomLanding) {
                        var cl = this.PreviousTakeoffPoint.GetAssociatedCustomLocation();
                        if (cl != null) airport = cl.GetFakeAirport();
                    }

                    if (airport != this.PreviousAirport)
                        this.PreviousAirport = airport;
                }
				#endregion
			}

			public void UpdateCurrentAirport()
			{
				// A failure is logged and the previous current airport is kept, so the phase logic
				// still runs.
				try {
					_UpdateCurrentAirport();
				}
				catch( Exception ex ) {
					Log.Error( "UpdateCurrentAirport() - failed: {0}", ex );
				}
			}

            /// <summary>
            /// Finds the current airport, then the airplane's relation to it: distance and course
            /// to it, whether it is ahead, whether the airplane is inside its zone (within the
            /// zone radius of its edge and below the guessing AGL), and the runway it lines up with.
            /// </summary>
            private void _UpdateCurrentAirport()
            {
                this._DetermineCurrentAirport();

                var airport = this.CurrentAirport;
                if ( airport.IsNull || this._gpsLocation.IsNull )
                {
                    this.CurrentAirportDistance = Distance.Null;
                    this.CurrentAirportCourse = Angle.Null;
                    this.CurrentDistanceToLandingThreshold = Distance.Null;
                    this.IsApproachingCurrentAirport = false;
                    this.CurrentRunway = null;
                    this.SetIsInsideCurrentAirportZone( false, "NoAirport" );
                    return;
                }

                this.CurrentAirportDistance = Utilities.Geo.FindDistance( this._gpsLocation, airport.Location, false );
                this.CurrentAirportCourse = Utilities.Geo.FindCourse( this._gpsLocation, airport.Location );

                var info = airport.MoreInfo;
                Distance radius = info != null ? info.Radius : Distance.Zero;
                bool isLow = this.AGL.IsNull || this.AGL < FlightPhaseManager.PhaseThresholds.AirportGuessingAGL;
                this.SetIsInsideCurrentAirportZone( isLow && this.CurrentAirportDistance < FlightPhaseManager.PhaseThresholds.AirportZoneDistance + radius, airport.AirportCode.ToString() );

                // Ahead: the airport lies within 90 degrees of the course and is not already under
                // the airplane.
                Angle offCourse = Angle.AbsDifference( this.CurrentAirportCourse, this.Aircraft.Course );
                this.IsApproachingCurrentAirport = this.CurrentAirportDistance > radius && offCourse.Degrees < 90;

                // The first runway end the candidate analysis accepts; results older than the
                // candidate interval start over.
                Time expiration = Time.ApplicationTime - AirportRunway.RunwayCandidateResult.ExpirationInterval;
                AirportRunway.DirectionalRunway runway = null;
                if ( info != null ) foreach ( var rwy in info.Runways )
                {
                    runway = this._AnalyzeRunwayForLanding( rwy, expiration );
                    if ( runway != null ) break;
                }

                this.CurrentRunway = runway;
                this.CurrentDistanceToLandingThreshold = runway != null ? runway.CandidateResult.Proximity.DistanceFromThreshold : Distance.Null;
            }

            /// <summary>
            /// Picks the planned or the takeoff airport as the current airport, if one is close enough.
            /// </summary>
            /// <returns>True if a planned or takeoff airport was set as the current airport</returns>
            private bool _UsePlannedAirport()
            {
                var nextLPDist = this.DistanceToNextLandingPoint;
                var takeoffPointDist = this.DistanceFromPreviousTakeoffPoint;

                if ( this.PlannedAirport.IsValid && this.NextLandingPoint != null )
                {
                    // Distances are measured to the airport edge by subtracting its radius, e.g.
                    // 6000 ft to the point minus a 2000 ft radius gives 4000 ft, inside 4500 ft.
                    if ( this.PlannedAirport.IsValid ) nextLPDist -= this.PlannedAirport.MoreInfo.Radius;

                    if ( nextLPDist < FlightPhaseManager.PhaseThresholds.AirportGuessingDistance )
                    {
                        this.CurrentAirport = this.PlannedAirport;
                        this.DistanceToCurrentAirport = nextLPDist;
                        return true;
                    }
                }

                if ( this.PreviousAirport.IsValid && this.PreviousTakeoffPoint != null )
                {
                    if ( this.PreviousAirport.IsValid && this.PreviousAirport.MoreInfo != null ) takeoffPointDist -= this.PreviousAirport.MoreInfo.Radius;

                    if ( takeoffPointDist < FlightPhaseManager.PhaseThresholds.AirportGuessingDistance )
                    {
                        this.CurrentAirport = this.PreviousAirport;
                        this.DistanceToCurrentAirport = takeoffPointDist;
                        
                        return true;
                    }
                }
                
                // Outside of guessing distance, it is likely the planned airport is a landing destination
                if ( this.PlannedAirport.IsValid && nextLPDist < FlightPhaseManager.PhaseThresholds.MaxLandingDistance )
                {
                    // Only when closing in or within half the landing distance.
                    if ( this.IsMovingTowardsNextLandingPoint || (nextLPDist.Feet < FlightPhaseManager.PhaseThresholds.MaxLandingDistance.Feet >> 1) )
                    {
                        this.CurrentAirport = this.PlannedAirport;
                        this.DistanceToCurrentAirport = nextLPDist;
                        return true;
                    }
                }

                // Outside of guessing distance, lock to the takeoff airport
                if ( this.PreviousAirport.IsValid && takeoffPointDist < FlightPhaseManager.PhaseThresholds.MaxTakeoffDistance )
                {
                    this.CurrentAirport = this.PreviousAirport;
                    this.DistanceToCurrentAirport = takeoffPointDist;
                    return true;
                }
                
                return false;
            }

            /// <summary>
			/// Evaluates the airplane relative to known or guessed airports.
			/// </summary>
			private void _DetermineCurrentAirport()
			{
				#region Flight Plan NextLandingPoint and PreviousTakeOffPoint
				if ( this._UsePlannedAirport() ) return;
				
				#endregion
				#region Guess Airport
				// In cruise on a routed flight, no airport is guessed unless any airport is allowed
				bool isRoutedFlight = CurrentState.FlightPlan.Route != null && CurrentState.FlightPlan.Route.Count > 0;
                // Reads the phase from AircraftState, not from this manager.
                bool donotGuessIfRouted = !CurrentState.Settings.ConsiderAnyAirportForAirportZone && isRoutedFlight;
                
                if ( donotGuessIfRouted && Aircraft.FlightPhase == FlightPhase.Cruise )
                {
					CurrentAirport = Airport.Header.Null;
					CurrentRunway = null;
                    return;
                }
                
				this.AirportGuess.Update( this._manager.CurrentPhase, this.Aircraft );

				// If this is a new airport reset last highlighted runway.
				if ( this.CurrentAirport != this.AirportGuess.Airport )
				{
					if ( this.CurrentRunway != null ) 
                        this.HighlightExtendedRunway( this.CurrentAirport, null );
					
					if ( this.AirportGuess.Airport.IsValid  &&  this.AirportGuess.Airport.MoreInfo.HighlightedRunway != null )
					{
						this.HighlightExtendedRunway( this.AirportGuess.Airport, this.AirportGuess.Airport.MoreInfo.HighlightedRunway );
					}

					this.CurrentAirport = this.AirportGuess.Airport;
					this.CurrentRunway = null;

					if ( this.CurrentAirport.IsValid ) this.DistanceToCurrentAirport = this.AirportGuess.DistanceToAirport;
				}
				#endregion
			}

            private void HighlightExtendedRunway( Airport.Header airport, AirportRunway.DirectionalRunway runway )
            {
            }

            /// <summary>
			/// Analyzes the airport runway for best candidate landing direction.
			/// </summary>
			private AirportRunway.DirectionalRunway _AnalyzeRunwayForLanding( AirportRunway runway, Time candidateExpiration )
			{
				// The heading may be closer to the reciprocal
				if ( runway.BaseDirection.CandidateResult.Update( candidateExpiration ) )
				{
					return runway.BaseDirection;
				}
				else if ( runway.ReciprocalDirection.CandidateResult.Update( candidateExpiration ) )
				{
					return runway.ReciprocalDirection;
				}
				
				return null;
			}
   
            internal bool UpdateGpsData()
			{
				GPS gpsData = GPS.Instance;

				if ( gpsData == null || !gpsData.HasFix )
				{
					return false;
				}
				
				if ( gpsData.Location.IsNull ) return false;

				// Without a speed, the fix counts as no GPS data.
				if ( !this._UpdateSpeed( gpsData.Speed ) )
				{
					return false;
				}
                
                this._UpdateClimbRate( gpsData.VerticalSpeedFPM );
                
				this._gpsLocation = gpsData.Location;
				this._gpsAltitude = gpsData.Altitude.HasValue ? gpsData.Altitude.Value : Altitude.Null;

                this._groundElevation = ElevationService.Instance.GetElevation(0, UseFilteredElevationData, this._gpsLocation);
                // AGL is Null whenever the GPS altitude is missing; the phase logic then treats
                // the aircraft as low.
                this.AGL = this._gpsAltitude.IsValid ? this._gpsAltitude - this._groundElevation : Altitude.Null;

				return true;
			}

			private bool _UpdateSpeed( Speed? currentSpeedD )
			{
				// Short outages are tolerated for 10 seconds before the speed is declared unavailable
				if ( currentSpeedD == null )
				{
                    // A missing speed keeps the last value for up to 10 s before reporting it
                    // unavailable with zero speed.
                    if ((_manager._timeOfCurrentUpdate - this._timeOfPreviousSpeedUpdate).Milliseconds >= 10000)
                    {
                        this._isSpeedAvailable = false;
                        this.Speed = lorriRo.Speed.Zero;
                    }
                } else {
                    Speed currentSpeed = currentSpeedD.Value;
                    // The speed is the rounded mean of the previous and current readings, e.g. 60
                    // and 63 knots give 62.
                    this.Speed = Speed.FromKnots((this._previousSpeedReading.Knots + currentSpeed.Knots + 1) >> 1);
					this._isSpeedAvailable = true;
					this._previousSpeedReading = currentSpeed;
					this._timeOfPreviousSpeedUpdate = this._manager._timeOfCurrentUpdate;
				}

				return this._isSpeedAvailable;
			}
			
			private bool _UpdateClimbRate( int? currentClimbRateFpm )
			{
                if ( !currentClimbRateFpm.HasValue )
                {
                    if ((this._manager._timeOfCurrentUpdate - this._timeOfPreviousClimbRate).Milliseconds >= 10000)
                    {
                        this._isClimbRateAvailable = false;
                        this.ClimbRateFPM = Altitude.Zero;
                    }
                } else {
                    Altitude currentClimbRateM = Altitude.FromFeet(currentClimbRateFpm.Value);
                    // Same two-sample rounded mean as the speed, e.g. 500 and 700 fpm give 600.
                    this.ClimbRateFPM = Altitude.FromFeet(this._previousClimbRateFPM.Feet + currentClimbRateM.Feet + 1 >> 1);
					this._isClimbRateAvailable = true;
					this._previousClimbRateFPM = currentClimbRateM;
					this._timeOfPreviousClimbRate = this._manager._timeOfCurrentUpdate;
				}
				
				return this._isClimbRateAvailable;
			}

			#region Private Fields

			/// <summary>
			/// AGL of the airplane.
			/// </summary>
			internal Altitude AGL;

			/// <summary>
			/// GpsData reports speed relative to ground, NOT compass course!
			/// </summary>
			internal Speed Speed;

			/// <summary>
			/// Climb rate in FPM.
			/// </summary>
			internal Altitude ClimbRateFPM;

			/// <summary>
			/// True while speed data is available.
			/// </summary>
			protected bool _isSpeedAvailable;

			/// <summary>
			/// True while climb rate data is available.
			/// </summary>
			protected bool _isClimbRateAvailable;

			/// <summary>
			/// Bearing at takeoff.
			/// </summary>
			protected double _bearingAtTakeoff;

			/// <summary>
			/// Location of GpsData.
			/// </summary>
			protected Coordinate _gpsLocation;

			/// <summary>
			/// Original Altitude of GpsData.
			/// </summary>
			protected Altitude _gpsAltitude;

			/// <summary>
			/// Aircraft ground elevation.
			/// </summary>
			protected Altitude _groundElevation;

			/// <summary>
			/// Altitude relative to the NextLandingPoint elevation.
			/// </summary>
			protected Altitude _altitudeAboveNextLandingPoint;

			/// <summary>
			/// Time of the last speed reading.
			/// </summary>
			private Time _timeOfPreviousSpeedUpdate;

			/// <summary>
			/// Time of the last climb rate reading.
			/// </summary>
			private Time _timeOfPreviousClimbRate;

			/// <summary>
			/// Last climb rate reading.
			/// </summary>
			private Altitude _previousClimbRateFPM;

			/// <summary>
			/// Last speed reading.
			/// </summary>
			private Speed _previousSpeedReading;

            internal abstract FlightPhase DetermineNextPhase( FlightPhase startingPhase );			
            #endregion
        }
        #region Target TargetWaypointLogic
        public class TargetWaypointLogic
		{
			private Waypoint _fixedClosestWP;
			private Time _expirationOfFixedClosestWP;
			private Time _earliestTimeToAutoDetectTargetAgain;

			#region Public Methods
            /// <summary>
            /// Selects the likely target waypoint of the flight plan from the current location and course.
            /// </summary>
            /// <param name="forced">Skips the rate limit and updates the line styles.</param>
            public void AutoDetectTarget( bool forced )
            {
                this._AutoDetectTarget( forced );
            }
            #endregion
            #region AutoDetectTarget
            private bool _okayToAutoDetect( bool forced )
            {
				// Without a location, even a forced call does nothing.
				if ( CurrentState.PersistentState.CurrentLocation.IsNull ) return false;

                if ( forced ) return true;
                if ( Time.ApplicationTime < _earliestTimeToAutoDetectTargetAgain ) return false;

                // The 2 s window starts only when detection is allowed to run.
                _earliestTimeToAutoDetectTargetAgain = Time.ApplicationTime + Time.FromSeconds( 2 );
                return true;
            }

            private void _AutoDetectTarget( bool forced )
            {
                var heading = CurrentState.PersistentState.CurrentCourse;
                var location = CurrentState.PersistentState.CurrentLocation;

                if ( !_okayToAutoDetect( forced ) ) return;

                // Following is performed:
                // 1. With fewer than two waypoints, the plan itself gives the target.
                // 2. Otherwise the closest route line, weighted by course and turn, gives the target.

				try
				{
					Waypoint target = CurrentState.FlightPlan.CurrentTargetWaypoint, nextWP = target != null ? target.NextRealWaypoint : null;
					
					int closestMs = -1, bonusMsAdd = 5000;

					bool isTurning = false;
					
					if ( nextWP == null )
					{
						TurnReset();
					}

					Waypoint closestWP = null;

					// Easy break out of AutoDetectTarget
					if ( CurrentState.FlightPlan.Route.Count < 2 )
					{
						TurnReset();

						if ( CurrentState.FlightPlan.Route.Count == 0 )
						{
							closestWP = null;
						}
						else if ( CurrentState.FlightPlan.Route.Count == 1 )
						{
							closestWP = CurrentState.FlightPlan.Route[0];
						}
						else if ( CurrentState.FlightPlan.Route.Count == 2 )
						{
							closestWP =CurrentState.FlightPlan.Route[1]; // Second WP to show proper course in FPBox
						}

						nextWP = closestWP;
					}
					else
					{
						Waypoint fixedClosest = null;

						// A fixed closest waypoint is held only until it expires.
						if ( this._fixedClosestWP != null  &&  Time.ApplicationTime > this._expirationOfFixedClosestWP ) {
							this._fixedClosestWP = null;
						}

						// A missing time to the next waypoint is treated as roughly 27.8 hours,
						// far away.
						int nextWaypointMs = CurrentState.FlightData.TimeToNextWaypoint.HasValue ? (int) (1000.0 * CurrentState.FlightData.TimeToNextWaypoint.Value.TotalSeconds) : 99999999;
						bool isLanding = _determineIfLanding();

						if ( _fixedClosestWP != null  ||
                            nextWP != null  &&  CurrentState.FlightData.TimeToNextWaypoint.HasValue && CurrentState.FlightData.TimeToNextWaypoint.Value < TimeSpan.MaxValue )
						{
							if ( _fixedClosestWP != null ) {
								fixedClosest = _fixedClosestWP;
							} else {
								int timeTillTurn = 7000;
								int timeTillCourseMatch = 4000;
								
								if ( nextWP != null  &&  ! isLanding ) {
									var currCourse = CurrentState.Aircraft.Course;
									var nextCourse = CurrentState.Aircraft.Course;

									if ( target.RouteLines.Count > 0 ) {
										nextCourse = target.RouteLines[0].Course;
									} else if ( nextWP.BearingFromPreviousWaypoint.HasValue ) {
										nextCourse = nextWP.BearingFromPreviousWaypoint.Value;
									}

									if ( target.BearingFromPreviousWaypoint.HasValue ) {
										currCourse = target.BearingFromPreviousWaypoint.Value;
									}

									if ( nextCourse.IsValid && currCourse.IsValid ) {
										var diff = nextCourse - currCourse;
										// Half the course change drives the lead, e.g. a 90 degree
										// turn gives 45, a 3 s course match and about 19.1 s of
										// lead.
										var diffDeg = System.Math.Abs( diff.Degrees / 2 );

										timeTillCourseMatch = diffDeg * 667;

                                        if ( diffDeg < 23 ) {
                                            // Below 23 half-degrees the lead is linear at a third
                                            // of a second per degree, e.g. 20 gives 6.6 s.
                                            bonusMsAdd = diffDeg * 1000 / 3;
                                        } else {
											if ( diffDeg > 63 )
												diffDeg = 63;
											
											var tan = System.Math.Tan( 0.0174533 * diffDeg ) ;
											// Above that, the lead is 19100 ms times the tangent,
											// with the half angle capped at 63 degrees (about 37.5
											// s).
											bonusMsAdd = (int)(19100.0 * tan);
										}

										isTurning = diffDeg >= 2 ;
										timeTillTurn = bonusMsAdd;
									}

									var nextNextWp = nextWP.ProcedureElement;

									// Fly-over points start the turn late: the lead drops to 1 s
									// and the turn hold grows by 3 s.
									if ( target.IsFlyOverPoint || (nextNextWp != null && nextNextWp.IsFlyOver) ) {
										timeTillTurn += 3000;
										bonusMsAdd = 1000;
									}
									
                                    // closestMs is the time left until the turn should begin.
                                    closestMs = nextWaypointMs - bonusMsAdd;
								}

								if ( bonusMsAdd < 1000 )
									bonusMsAdd = 1000;

								// Within the lead time the current target is held for lead plus
								// turn time, and VMG processing is delayed until the course has
								// settled.
								if ( nextWaypointMs <= bonusMsAdd  &&   ! isLanding ) {
									fixedClosest = target;

									if ( fixedClosest == CurrentState.FlightPlan.LastDirectToWaypoint ) {
										CurrentState.FlightPlan.LastDirectToWaypoint = null;
									}
									
									this._fixedClosestWP = fixedClosest;

									this._expirationOfFixedClosestWP = Time.ApplicationTime + Time.FromMilliseconds( bonusMsAdd + timeTillTurn );

									if ( nextWP.BearingFromPreviousWaypoint.HasValue ) {
										var turnCourseDiff = nextWP.BearingFromPreviousWaypoint.Value - CurrentState.Aircraft.Course;
										var turnCourseDiffAbsDeg = System.Math.Abs( turnCourseDiff.Degrees );

										// This is 333 ms per degree still to turn, e.g. 60 degrees
										// gives about 20 s.
										var timeTillTurn2 = 333 * turnCourseDiffAbsDeg;

										if ( timeTillTurn2 > timeTillCourseMatch )
											timeTillCourseMatch = timeTillTurn2;
									}
									
									CurrentState.FlightData.TimeToStartProcessingVMG = Time.ApplicationTime + Time.FromMilliseconds( 3000 + timeTillCourseMatch );
								} else if ( nextWaypointMs < 10000 ) {
									CurrentState.FlightData.TimeToStartProcessingVMG = Time.ApplicationTime + Time.FromMilliseconds( 3000 );
								}
							}
						}

						// Turn geometry is published only for a turn starting within 60 s whose
						// two legs have known bearings.
						if ( isTurning  &&  closestMs < 60000  &&  target.NextWaypoint.BearingFromPreviousWaypoint.HasValue  &&  target.BearingFromPreviousWaypoint.HasValue )
						{
							FlightPhaseManager.Instance.NextTurn_TimeToStart = Time.ApplicationTime + Time.FromMilliseconds( closestMs );

							var nextCourse = target.NextWaypoint.BearingFromPreviousWaypoint.Value;
							var currCourse = target.BearingFromPreviousWaypoint.Value;
							var course = nextCourse - currCourse;
							
							// Turns under 22 or over 170 degrees get no arc data.
							if ( MathUtil.InRange( System.Math.Abs( course.Degrees ), 22, 170 ) ) {
								// The radius is the lead time multiplied by the ground speed, e.g.
								// 19.1 s at 120 knots gives about 0.64 nm.
								FlightPhaseManager.Instance.ActiveTurn_Radius = Distance.FromNauticalMiles( bonusMsAdd / 3600000f * CurrentState.FlightData.AvgGroundSpeed.Value.Knots );
								FlightPhaseManager.Instance.ActiveTurnWaypoint_Location = target.Location;

								// Start of the turn arc, before the waypoint
								var startLoc = Utilities.Geo.FindCoordinateAtDistanceAndBearing( target.Location, Distance.FromNauticalMiles( -FlightPhaseManager.Instance.ActiveTurn_Radius.InNauticalMiles ), target.BearingFromPreviousWaypoint.Value );
								
								FlightPhaseManager.Instance.ActiveTurn_StartLocation = startLoc;

								double turnRadsHalf = course.InRadians() / 2.0;
								double tan = System.Math.Tan( turnRadsHalf );
								
								// The arc point is the radius divided by the tangent of half the
								// turn, measured 90 degrees right of the inbound course; for a
								// left turn the tangent is negative, which puts it on the left.
								Distance midTurnDistance = Distance.FromNauticalMiles( FlightPhaseManager.Instance.ActiveTurn_Radius.InNauticalMiles / tan );

								Angle midAngle = target.BearingFromPreviousWaypoint.Value.AddDegrees( 90 );
								
								var arcPoint = Utilities.Geo.FindCoordinateAtDistanceAndBearing( startLoc, midTurnDistance, midAngle );
								FlightPhaseManager.Instance.ActiveTurn_ArcPoint = arcPoint;
								FlightPhaseManager.Instance.ActiveTurn_ArcRadius = Distance.FromFeet( System.Math.Abs( midTurnDistance.Feet ) );

								FlightPhaseManager.Instance.ActiveTurn_IsRightTurn = course.Degrees > 0;
							}
							else 
							{
								this.ClearComplexTurnData();
							}
						}
						else 
						{
							TurnReset();
						}

						// Weights of the current and next lines are divided by 2 to the power of
						// these values, so larger values hold that line more strongly.
						int updateOMs = 3;
						int updateOMsLanding = 3;

						if ( isLanding ) updateOMs = 7;

						// If the turn is valid use the value to determine when to snap to next wp....
                        int turnMag = CurrentState.FlightData.Turn.IsValid ? System.Math.Abs( CurrentState.FlightData.Turn.Degrees ) : 45;

						bool lastDirectToHeld = false;

						bool explicitDirectTo = DemoController.IsActive_GPSOverriding  &&  CurrentState.FlightPlan.CurrentTargetWaypoint == null;

						// hold a recent direct-to target
						if ( CurrentState.FlightPlan.LastDirectToWaypoint != null  &&  CurrentState.FlightPlan.LastDirectToWaypoint == CurrentState.FlightPlan.CurrentTargetWaypoint  &&
                            Time.ApplicationTime < CurrentState.FlightPlan.LastDirectToWaypointExpiration ) {
							lastDirectToHeld = true;
							fixedClosest = null;
							// A recent direct-to holds its line strongly, dividing its weight by
							// 2^31.
							updateOMs = 31;
						}
						else if ( CurrentState.FlightData.Turn.IsValid  &&  ! isLanding  &&  ! explicitDirectTo )
						{
							// A smaller turn rate holds the current line more, so a straight track
							// does not jump to another leg.
							if ( turnMag <= 5 )
							{
								updateOMs = 24;
							}
							else if ( turnMag <= 10 )
							{
								updateOMs = 16;
							}
							else if ( turnMag <= 15 )
							{
								updateOMs = 8;
							}
							else if ( turnMag <= 20 )
							{
								updateOMs = 5;
							}
							else 
							{
								bool isLastLegColinear = false;

								// 30 s of lookahead per degree of turn, capped at 30 degrees (900
								// s).
								int timeForHeadingPass = MathUtil.Clamp( turnMag, 0, 30 ) * 30 * 1000;

								// Choose snappy turns when closer to the end of the leg to prevent passing existing waypoint.
								if ( nextWaypointMs < timeForHeadingPass  &&  nextWP != null )
								{
									// degree diff
									var bearing = Utilities.Geo.FindCourse( location, nextWP.Location );
									var bDiff = Angle.FromDegrees( bearing.Degrees - heading.Degrees );

									var bDiffAbs = System.Math.Abs( bDiff.Degrees );

									// When already pointing at the next waypoint, the current line
									// loses its hold and the next line gains it, so the target
									// moves on early.
									if ( bDiffAbs <= 15  &&  bDiffAbs < turnMag >> 1 )
									{
										updateOMs = 0;
										updateOMsLanding = 7;

										isLastLegColinear = true;
									}
								}

								if ( !isLastLegColinear )
								{
									if ( turnMag <= 30 )
									{
										updateOMs = 4;
									}
									else if ( turnMag <= 60 )
									{
										updateOMs = 3;
									}
									else if ( turnMag <= 120 )
									{
										updateOMs = 2;
									}
									else 
									{
										updateOMs = 1;
									}
								}
							}
						}

						if ( fixedClosest == null )
						{
							// On the ground, the first leg or a takeoff leg is strongly preferred,
							// so a restored plan resumes from its start.
							bool firstLegRestore = !FlightPhaseManager.Instance.IsInFlight;

							// Starting above every possible int weight means the first valid line
							// always wins.
							double closestRelDist = Int64.MaxValue;

							Coordinate closestPoint;
							
							// Scale the longitude difference at higher latitudes
							double latCos = location.Latitude.CosOf();
							bool doFactorLongitudeBasedOnLatXY = latCos < 0.8;
							int latModulusMultiplier = 1;
							int latModulusDivisor = 3;
							
							// Longitude differences are scaled down by about cos(latitude) in
							// eighths, e.g. 6/8 when cos is above 0.7.
							if ( doFactorLongitudeBasedOnLatXY )
							{
                                if (latCos > 0.7) {
                                    latModulusMultiplier = 6;
                                } else if (latCos > 0.55) {
                                    latModulusMultiplier = 5;
                                } else if (latCos > 0.45) {
                                    latModulusMultiplier = 4;
                                } else  {
                                    latModulusMultiplier = 3;
                                }
                            }
                            for ( int wpIndex = 0; wpIndex < CurrentState.FlightPlan.Route.Count; wpIndex++ )
							{
								Waypoint wp = CurrentState.FlightPlan.Route[wpIndex];

								bool wpHasFirstLeg = false;

								// This is either the first WP or former takeoff location
								if ( firstLegRestore )
								{
									if ( wpIndex == 0 || wp.IsTakeOffLocation )
									{
										wpHasFirstLeg = true;
									}
								}

								Waypoint nextRealWP = wp.NextRealWaypoint;

								bool wpEqualsIfLineIsCurrent = nextRealWP == target;

								if ( wp.RouteLines != null )
								{
									// Credit the next waypoint when the aircraft already heads towards it.
									int courseRelationsWeight = 0;

									if ( nextRealWP != null  &&  ! lastDirectToHeld  &&  turnMag >= 15 )
									{
										var nextRealWPCourse = Utilities.Geo.FindCourse( location, nextRealWP.Location );

										var deg = Angle.AbsDifference( heading, nextRealWPCourse ).Degrees;

                                        if ( deg < 25)
                                        {
                                            if (deg < 3 && turnMag > 40 )
                                                courseRelationsWeight = 7;
                                            else if (deg < 7 && turnMag > 30 )
                                                courseRelationsWeight = 5;
                                            else if ( deg < 10 && turnMag > 30)
                                                courseRelationsWeight = 4;
                                            else if ( deg < 12 && turnMag > 20 )
                                                courseRelationsWeight = 3;
                                            else if ( deg < 15 )
                                                courseRelationsWeight = 2;
                                            else
                                                courseRelationsWeight = 1;
                                        }

										if ( target != null && turnMag > 90 ) 
										{
											courseRelationsWeight *= 2;
										}
									}

									// for all route lines in this waypoint
									foreach ( WaypointList.RouteLine routeLine in wp.RouteLines )
									{
										// This is the closest point on the line
										closestPoint = routeLine.DFL.FindClosestPoint( location );

										// if the percent is less than 0% or greater than 100%, the point is not closest to this line but to the
										// start or end waypoint.
										var pfp = routeLine.DFL.FindNormalizedDistanceFromStartLocation( location, closestPoint );

										int pathDistWeight = 0;
										
										// Beyond either end of a line, the endpoint is used and
										// the weight is raised 4x at the start (except on the
										// first leg) and 8x at the end.
										if ( pfp._Units < 0 )
										{
											closestPoint = routeLine.StartLocation;

											if ( wpIndex > 0 ) {
												pathDistWeight = 2;
											}
										}
										else if ( pfp._Units > 1024 )
										{
											closestPoint = routeLine.EndLocation;
											pathDistWeight = 3;
										}
										else 
										{
											pathDistWeight = 0;
										}

										// Coarse distance check before weighing the line
										int latDiff = location.Latitude.BaseUnits - closestPoint.Latitude.BaseUnits >> 9;
										int lonDiff = location.Longitude.BaseUnits - closestPoint.Longitude.BaseUnits >> 9;

										if ( doFactorLongitudeBasedOnLatXY )
										{
											lonDiff = (lonDiff * latModulusMultiplier) >> latModulusDivisor;
										}
										
										if ( wpEqualsIfLineIsCurrent || (latDiff <= 4000 && latDiff >= -4000 && lonDiff <= 4000 && lonDiff >= -4000) )
										{
											int distSqFPM = (latDiff * latDiff) + (lonDiff * lonDiff);
											
											// The base weight is 10 plus the squared distance
											// divided by 32, so nearby lines always weigh at least
											// 10.
											int distWeight = 10 + (distSqFPM >> 5);
											
											// Difference between heading and line course, folded into 0..180 degrees.
											var tdiff = Math.Abs( heading.Degrees - routeLine.Course.Degrees );

											if ( tdiff < 0 ) tdiff *= -1;
											if ( tdiff > 180 ) tdiff = 360 - tdiff;

											// Heading misalignment adds roughly 16 degree steps,
											// squared; e.g. a 64 degree difference multiplies the
											// weight by 17.
											int degWeight = firstLegRestore ? 0 : tdiff >> 4;

											if ( explicitDirectTo ) {
												degWeight = 0;
											}

											int weight = distWeight * (1 + (degWeight * degWeight)) ;

											if ( ! firstLegRestore ) {
												if ( wpEqualsIfLineIsCurrent ) {              // current line
													weight = weight >> updateOMs;
												}
												else if ( nextRealWP == nextWP ) {            // next line
													weight = weight >> updateOMsLanding;
												}
											}

											if ( wpHasFirstLeg ) {
												weight = weight >> 5;  // prefer the first leg a LOT
											} else {
												weight = weight << pathDistWeight;	// Counter for being past the line for WP section
											}

											// Lines leading back to earlier waypoints are doubled,
											// so the selection tends to move forward along the
											// route.
											if ( ! wpHasFirstLeg  &&  target != null  &&  nextRealWP != null  &&  (nextRealWP.Index < target.Index) ) {
												weight = weight << 1;
											}

											// A shift can overflow to a negative value, and such a
											// line is skipped.
											if ( weight >= 0 )
											{
												if ( courseRelationsWeight != 0 )
													weight = weight >> courseRelationsWeight;
												
												// On a tie, the later waypoint wins.
												if ( weight <= closestRelDist )
												{
													closestRelDist = weight;

													closestWP = wp;
												}
											}
										} // if lat,lon has proper slop values
									}
								}
							}
						}
						else 
						{
							closestWP = fixedClosest;
						}

						nextWP = closestWP != null ? closestWP.NextRealWaypoint : null;
					}

					// Skip pseudo waypoints that are not part of a procedure
					while ( nextWP != null  &&  nextWP.IsNonProceduralPseudoWaypoint ) {
						nextWP = nextWP.NextWaypoint;
					}

					if ( nextWP != null  &&  nextWP != CurrentState.FlightPlan.CurrentTargetWaypoint ) {
						CurrentState.FlightPlan.SetCurrentTargetWaypoint( nextWP, "AutoDetect" );
					}

					CurrentState.FlightPlan.DetermineDepartureWaypoint();

					if ( forced )
						CurrentState.FlightPlan.UpdateLineStyles();
                    
				} catch ( Exception ex ) {
					Log.Warn( "FlightPlan.AutoDetectTarget() - failed with exception: {0}, {1}, {2}", location, heading, ex );
				}
			}

            private static bool _determineIfLanding()
            {
                bool isLanding = false;

                // Counts as landing only in flight and beyond the second route index, on an
                // airport landing or a procedural runway with a turn under 100 degrees.
                if (CurrentState.FlightPlan.CurrentTargetWaypoint != null && FlightPhaseManager.Instance.IsInFlight && CurrentState.FlightPlan.CurrentTargetWaypoint.Index > 1)
                {
                    if (CurrentState.FlightPlan.CurrentTargetWaypoint.IsAirportLanding)
                    {
                        isLanding = true;
                    }
                    else if (CurrentState.FlightPlan.CurrentTargetWaypoint.IsProceduralRunway && CurrentState.FlightData.Turn.IsValid && Math.Abs(CurrentState.FlightData.Turn.Degrees) < 100)
                        isLanding = true;
                }
                
                return isLanding;
            }

			private void TurnReset() {
				FlightPhaseManager.Instance.NextTurn_TimeToStart = Time.Null;

				if ( FlightPhaseManager.Instance.ActiveTurnWaypoint_Location != Coordinate.Null ) {
					if ( CurrentState.PersistentState.CurrentLocation == Coordinate.Null ) {
						this.ClearComplexTurnData();
						return;
					}

					// Clear the turn once the aircraft is farther from the turn waypoint than the turn radius
					if ( Distance.BetweenCoords( CurrentState.PersistentState.CurrentLocation, FlightPhaseManager.Instance.ActiveTurnWaypoint_Location) >
					     FlightPhaseManager.Instance.ActiveTurn_Radius ) {
						this.ClearComplexTurnData();
					}
				}
			}
			
			private void ClearComplexTurnData()
			{
				FlightPhaseManager.Instance.ActiveTurnWaypoint_Location = Coordinate.Null;
				FlightPhaseManager.Instance.ActiveTurn_StartLocation = Coordinate.Null;
				FlightPhaseManager.Instance.ActiveTurn_Radius = Distance.Null;
				FlightPhaseManager.Instance.ActiveTurn_ArcPoint = Coordinate.Null;
				FlightPhaseManager.Instance.ActiveTurn_ArcRadius = Distance.Null;
			}
			#endregion
		}
		#endregion Target TargetWaypointLogic
		#region Supporting Enums and Structs
		public enum ClosureMode
		{
			/// <summary>
			/// The spelling is used in code as written.
			/// </summary>
			Uknown,
			MovingTowards,
			MovingAway,
		}
		#endregion Supporting Enums and Structs


		public TargetWaypointLogic TargetWaypointCalculator = new FlightPhaseManager.TargetWaypointLogic();
        #endregion

#endregion
    }
}
