/*
 * Computes a terrain-proximity alert by scanning the route's per-sample maximum terrain ahead of
 * the aircraft, then combines it with voice callouts for sink rate, takeoff, landing and the 500
 * ft mark. Updater.UpdateActiveAlerts drives each cycle through TerrainAlert.Update. _UpdateSetup
 * resets per-cycle state and derives per-sample time, distance and descent, then each sample goes
 * through _DetermineAlertSeverity, which fills at most one AlertPoint per clearance threshold.
 * _OnUpdateCompleted publishes those points and hands off to _ProcessCallouts, where
 * CalloutProcessor adds its sounds and severity and per-callout-class acknowledgement levels are
 * kept. Turning collision popups off makes the alert inhibited, disabled and acknowledged, and
 * skips callout processing.
 */
using System;
using System.Collections.Generic;
using System.Text;

using lorriRo.Data;


namespace lorriRo.Alerting
{
    //==============================================================================
    public class TerrainAlert : Alert , IEquivalence
    {
        /// <summary>
        /// Public and static, so every instance shares it. _UpdateSetup overwrites it with the
        /// highest clearance threshold on each setup that gets that far, so 1000 ft holds only
        /// until then.
        /// </summary>
        public static Altitude SafeThreshold = Altitude.FromFeet(1000);

        //==============================================================================
        public readonly RouteData.RouteData_CurrentProjection RouteData;
        /// <summary>
        /// Created in the constructor after the thresholds are set. It keeps a reference back to
        /// this alert so it can read _worstAlertSeverity, CurrentAGL and _currentRamp during
        /// _ProcessCallouts.
        /// </summary>
        public readonly CalloutProcessor Callouts;

        //--------------------------------------------------------------------------

        public override bool IsInhibited
        {
            // OnAcknowledgedChanged reads this before clearing per-class acknowledgement levels,
            // so with popups off those levels are never cleared there.
            get
            {
                if (!CurrentState.Settings.CollisionAlertPopupsEnabled)
                {
                    //Always consider this alert to be Inhibited when settings don't allow it to popup..
                    return true;
                }

                //Otherwise, return the base result..
                return base.IsInhibited;
            }
        }

        //..........................................................................

        public override bool IsDisabled
        {
            // Tied to the popup setting, as IsInhibited and IsAcknowledged are, not to
            // TerrainSettings.IsEnabled; AreTerrainAlertsDisabled covers that case.
            get
            {
                return (!CurrentState.Settings.CollisionAlertPopupsEnabled);
            }
        }

        //..........................................................................

        public override bool IsAcknowledged
        {
            // With popups off the getter reports acknowledged even when the base value is false,
            // while the setter still writes the base value. _ProcessCallouts returns before
            // touching acknowledgement in that case, so the base value keeps whatever it last
            // held.
            get
            {
                // It would be false otherwise
                if (!CurrentState.Settings.CollisionAlertPopupsEnabled)
                {
                    return true;
                }

                return base.IsAcknowledged;
            }
            set
            {
                base.IsAcknowledged = value;
            }
        }

        //..........................................................................

        public bool AreTerrainAlertsDisabled
        {
            get
            {
                // True when either settings object is missing or terrain alerts are switched off.
                // InitializeThresholds stops on this before reading TerrainSettings, and
                // _GetDetailedText stops on it before listing alert points.
                return AlertSettings == null || TerrainSettings == null || !TerrainSettings.IsEnabled;
            }
        }

        //--------------------------------------------------------------------------

        bool _isDisabled;
        /// <summary>
        /// The terrain settings' ETA thresholds, clearance thresholds and ETA-by-clearance severity
        /// table, refreshed on each successful InitializeThresholds.
        /// </summary>
        private AlertSettings.TimeThresholds _etaThresholds;
        private AlertSettings.AltitudeThresholds _clearanceThresholds;
        private AlertSettings.SeverityTable _severitiesTable;

        /// <summary>
        /// Duration and ground distance of one route sample, derived in _UpdateSetup by dividing
        /// the route's covered time and distance by SampleCount.
        /// </summary>
        Time _timePerSample;
        Distance _distPerSample;

        /// <summary>
        /// Both passes of Update go through Lock.Execute on this object. It is public, so code
        /// reading AlertPoints or MainAlertPoint can reach the same object.
        /// </summary>
        public readonly object Lock = new object();
        public AlertPoint MainAlertPoint;
        /// <summary>
        /// Published list rebuilt by _OnUpdateCompleted from _alertPoints. It holds only points
        /// whose severity is not Ignore, ordered from the highest clearance index down.
        /// </summary>
        public List<AlertPoint> AlertPoints = new List<AlertPoint>();
        /// <summary>
        /// Highest severity from the terrain scan, possibly raised by callouts in _ProcessCallouts.
        /// CalloutProcessor.Update reads it as its starting severity, and OnDetermineSeverity
        /// returns it.
        /// </summary>
        AlertSeverity _worstAlertSeverity;

        /// <summary>
        /// Both arrays are indexed by CalloutClass values 0 to 3. An acknowledge level is the
        /// severity at which that class was last acknowledged, and a class stays acknowledged while
        /// the current worst severity does not exceed it. _activeCalloutClasses marks the classes
        /// that have a sound in this cycle's active list.
        /// </summary>
        AlertSeverity[] _calloutClassAcknowledgeLevels = new AlertSeverity[4];
        bool[] _activeCalloutClasses = new bool[4];

        protected int _priorityBoost;

        //--------------------------------------------------------------------------

        Altitude _airplaneAltitude;

        /// <summary>
        /// Vertical change per sample, scaled by 1024 so that fractions of a foot survive integer
        /// math; each use multiplies it by a sample count and shifts right by 10. For example, −600
        /// fpm with 1000 ms samples gives 1024 × −600 × (1/60) = −10240, about −10 ft per sample.
        /// </summary>
        Altitude _projectedRampPer1K;
        VerticalSpeed _currentRamp;

        //Accellerated terrain check
        //If we're descending, then the projected descent at min-altitude is derrived from the AGL..
        int _maxDescentProjectSamples;
        /// <summary>
        /// _maxDescentProjectSamples is the number of samples over which descent is projected
        /// linearly, and _maxProjectedDescent_MSL is the MSL altitude reached at the end of that
        /// span. Samples beyond the span use this fixed altitude; it is zero when the aircraft is
        /// not descending.
        /// </summary>
        Altitude _maxProjectedDescent_MSL;
        /// <summary>
        /// Caps the scan at the samples whose ETA falls within the highest ETA threshold.
        /// </summary>
        int _maxInformDistanceSamples;

        /// <summary>
        /// Maximum terrain elevation per route sample, in feet. Scan sample i reads entry i +
        /// _paddingSampleCount.
        /// </summary>
        short[] _maxElevations;
        int _paddingSampleCount;

        /// <summary>
        /// Per-sample state of the scan in Update, shared with _DetermineAlertSeverity and
        /// _InitializeAlertPoint instead of being passed as arguments.
        /// </summary>
        int _sampleIndex;
        Time _sampleETA;
        Altitude _sampleProjectedAGL;
        AlertSeverity _sampleSeverity;

        AlertPoint _currentAlertPoint;

        /// <summary>
        /// Lowest clearance index recorded during the current scan. It starts at
        /// _alertPoints.Length, so the first qualifying sample at any index gets recorded.
        /// </summary>
        int _lastClearanceIndex;
                public Altitude CurrentAGL { get; private set; }
        public Altitude DisplayAGL { get ; private set; }
                public short[] MaxElevations { get; private set; }

        /// <summary>
        /// One reusable point per clearance threshold, indexed by clearance index. The array is
        /// reallocated only when the threshold count changes.
        /// </summary>
        AlertPoint[] _alertPoints;
        /// <summary>
        /// ETA threshold index found for the previous sample, fed back into FindThresholdIndex on
        /// the next one; reset to 0 at each setup.
        /// </summary>
        int _lastEtaIndex;

        /// <summary>
        /// Reused across calls to _GetDetailedText, which empties it before building.
        /// </summary>
        StringBuilder _detailedText = new StringBuilder();


        //==============================================================================
        public TerrainAlert(RouteData.RouteData_CurrentProjection routeData) : 
        base(null, AlertType.Terrain)
        {
            // InitializeThresholds runs before Callouts is created and its result is ignored here.
            // It runs again on every setup, so settings that are disabled at construction leave
            // _alertPoints unset until a later setup succeeds.
            RouteData = routeData;
            InitializeThresholds();
            Callouts = new CalloutProcessor(this);
        }

        //------------------------------------------------------------------------------
        public override string ToString()
        {
            // Distance is the inherited alert distance set in _OnUpdateCompleted. The main-point
            // part is empty while MainAlertPoint is null.
            return "TerrainAlert[" + Distance.ToStringNM(2) + ", " + MainAlertPoint?.ToString() + "]";
        }

        /// <summary>
        /// Returns false, leaving thresholds and alert points untouched, when terrain alerts are
        /// disabled. Otherwise it ensures one AlertPoint per clearance threshold, resets every
        /// severity to Ignore so the coming scan starts clean, and caches the threshold and
        /// severity tables.
        /// </summary>
        public bool InitializeThresholds()
        {
            _isDisabled = AreTerrainAlertsDisabled;
            if (_isDisabled)
            {
                return false;
            }

            _isDisabled = !TerrainSettings.IsEnabled;
            if (_isDisabled)
            {
                return false;
            }

            int count = TerrainSettings.ClearanceThresholds.List.Count;
            // Existing points are kept when the count is unchanged; the loop below still resets
            // their severities.
            if (_alertPoints == null || _alertPoints.Length != count)
            {
                _alertPoints = new AlertPoint[count];
                for (int i = 0; i < count; i++)
                {
                    _alertPoints[i] = new AlertPoint(i);
                }
            }

            for (int i = 0; i < count; i++)
            {
                _alertPoints[i].Severity = AlertSeverity.Ignore;
            }

            _etaThresholds = TerrainSettings.EtaThresholds;
            _clearanceThresholds = TerrainSettings.ClearanceThresholds;
            _severitiesTable = TerrainSettings.Severities;

            return true;
        }

        //--------------------------------------------------------------------------
        bool _UpdateSetup()
        {
            // Resets every per-cycle value before the scan; anything not cleared here would carry
            // over from the previous update. A false result means too little route data or
            // disabled terrain alerts. Update then skips the scan but still runs
            // _OnUpdateCompleted.
            Callouts.ActiveList.Clear();

            CurrentAGL = CurrentState.Aircraft.AGL;
            DisplayAGL = CurrentState.Aircraft.AGL_Displayed;

            for (int i = 0 ; i < 4 ; i++)
            {
                _activeCalloutClasses[i] = false;
            }

            _worstAlertSeverity = AlertSeverity.Ignore;
            AlertPoints.Clear();

            _currentAlertPoint = null;
            _lastEtaIndex = 0;

            _priorityBoost = 100;

            var timeSpan = RouteData.TimeSpanCovered;
            // Example: 120000 ms covered over 240 samples gives 500 ms per sample. An invalid time
            // span yields Time.Null, and any value not above zero ends setup.
            _timePerSample = (timeSpan.IsValid) ? Time.FromMilliseconds(timeSpan.Milliseconds / RouteData.SampleCount) : Time.Null;
            if (_timePerSample.Milliseconds <= 0)
            {
                //Not enough data..
                return false;
            }

            // Integer division by the sample count, so any fraction of a foot per sample is
            // dropped.
            _distPerSample = Distance.FromFeet((int)(RouteData.DistanceCovered.Feet / RouteData.SampleCount));
            _airplaneAltitude = RouteData.Airplane.Altitude.RoundDown(Altitude.FromFeet(10));

            // Multiplying milliseconds by 1/60000 turns the sample duration into minutes, so it
            // can be multiplied by a feet-per-minute rate.
            double minutesPerSample = (_timePerSample.Milliseconds * 1.666666666666666666666666666667E-5);
            _currentRamp = RouteData.Airplane.VerticalSpeed;
            _projectedRampPer1K = Altitude.FromFeet((int)(1024 * _currentRamp.FPM * minutesPerSample));

            // -1 to look back 1 sample  less than the padding.
            _paddingSampleCount = RouteData.BackwardPaddingSampleCount - 1;
            _maxElevations = RouteData.Elevations.MaxElevations;

            // Runs after the per-sample values are derived. A false result here means disabled
            // settings and ends setup without a scan.
            if (!InitializeThresholds())
            {
                return false;
            }

            _lastClearanceIndex = _alertPoints.Length;

            // Each count is one more than the number of whole samples that fit in its span.
            // Example: a 30000 ms MaxDescentProjection with 1000 ms samples gives 31, and a 60000
            // ms highest ETA threshold gives 61.
            _maxDescentProjectSamples = 1 + (int)(TerrainSettings.MaxDescentProjection.Milliseconds / _timePerSample.Milliseconds);
            _maxInformDistanceSamples = 1 + (int)(_etaThresholds.HighestThreshold.Milliseconds / _timePerSample.Milliseconds);

            if (_projectedRampPer1K.Feet < 0)
            {
                // With the figures above, −10240 × 31 = −317440, which shifted right by 10 is −310
                // ft. An airplane at 5000 ft therefore projects a floor of 4690 ft MSL.
                _maxProjectedDescent_MSL = Altitude.FromFeet(_airplaneAltitude.Feet + ((_projectedRampPer1K.Feet * _maxDescentProjectSamples) >> 10));
            }
            else
            {
                _maxProjectedDescent_MSL = Altitude.Zero;
            }

            SafeThreshold = _clearanceThresholds.HighestThreshold;
            return true;
        }

        //--------------------------------------------------------------------------
        public void Update()
        {
            // With no terrain settings or no elevation data, severity drops to Ignore and nothing
            // else changes, including last cycle's callouts and alert points.
            if (TerrainSettings == null || !Constants.DoesElevationsDataExist)
            {
                //We don't have data..
                _worstAlertSeverity = AlertSeverity.Ignore;
                return;
            }

            // Inside the airport zone, or while the aircraft altitude is unknown, the terrain projection
            // is skipped and an active alert is marked stale. Inside the zone, callouts are still
            // evaluated.
            if (FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone || RouteData.Airplane.Altitude.IsNull)
            {
                if (IsActive)
                {
                    OnStale();
                }

                // Inside the zone only _UpdateSetup and _ProcessCallouts run. Setup empties
                // AlertPoints, no samples are scanned and _OnUpdateCompleted is not reached, so
                // the alert's Distance and ETA keep their last values.
                if (FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone)
                {
                    //
                    // We must do this to continue to check for Sink-Rate Alerts and update the TakeOff/Landing callouts..
                    //
                    Lock.Execute("TerrainAlert.Update", () =>
                    {
                        _UpdateSetup();

                        _ProcessCallouts();

                    }, 300);
                }
                else
                {
                    // Outside the zone with unknown altitude, callouts and severity are cleared
                    // without running setup.
                    Callouts.ActiveList.Clear();
                    _worstAlertSeverity = AlertSeverity.Ignore;
                }

                return;
            }

            Lock.Execute("TerrainAlert.Update", () =>
             {
                 if (_UpdateSetup())
                 {
                     // Samples left after the backward padding, capped at
                     // _maxInformDistanceSamples. Example: 300 samples with a padding of 9 gives
                     // 291, which is cut to 61 under the figures in _UpdateSetup.
                     int count = RouteData.SampleCount - _paddingSampleCount;
                     if (count > _maxInformDistanceSamples)
                     {
                         count = _maxInformDistanceSamples;
                     }

                     _sampleETA = Time.Zero;
                     _sampleIndex = 0;

                     while (_sampleIndex < count)
                     {
                         int maxElevation = _maxElevations[_sampleIndex + _paddingSampleCount];
                         // Clearance above this sample's highest terrain at the airplane's present
                         // altitude, before any descent projection.
                         Altitude currentAGL = Altitude.FromFeet(_airplaneAltitude.Feet - maxElevation);

                         // Only a descent changes the projection; in level flight or a climb the
                         // present altitude is compared with the terrain as it is.
                         if (_projectedRampPer1K.Feet < 0)
                         {
                             if (_sampleIndex >= _maxDescentProjectSamples)
                             {
                                 // From this sample on, the projected altitude stops falling and
                                 // holds at _maxProjectedDescent_MSL. Before it, descent grows
                                 // linearly: at −10240 per sample, sample 5 subtracts (−10240 × 5)
                                 // >> 10 = −50 ft.
                                 _sampleProjectedAGL = Altitude.FromFeet(_maxProjectedDescent_MSL.Feet - maxElevation);
                             }
                             else
                             {
                                 _sampleProjectedAGL = Altitude.FromFeet(currentAGL.Feet + ((_projectedRampPer1K.Feet * _sampleIndex) >> 10));
                             }
                         }
                         else
                         {
                             _sampleProjectedAGL = currentAGL;
                         }

                         _sampleSeverity = _DetermineAlertSeverity();
                         // Only a strictly higher severity replaces the main point, so ties keep
                         // the earliest sample. MainAlertPoint takes whichever point
                         // _DetermineAlertSeverity last recorded, which can belong to an earlier
                         // sample if this one recorded no new point.
                         if (_sampleSeverity != AlertSeverity.Ignore && _sampleSeverity > _worstAlertSeverity)
                         {
                             _worstAlertSeverity = _sampleSeverity;
                             MainAlertPoint = _currentAlertPoint;
                         }

                         // ETA advances one sample after each evaluation, so sample 0 is evaluated
                         // at ETA zero.
                         _sampleETA.Milliseconds += _timePerSample.Milliseconds;
                         ++_sampleIndex;
                     }
                 }

                 _OnUpdateCompleted();
             }, 300);
        }

        //--------------------------------------------------------------------------
        void _OnUpdateCompleted()
        {
            // Runs after the main branch's locked pass even when setup failed. Points are
            // published only when the scan found a severity and popups are enabled; otherwise
            // severity is forced to Ignore and the alert's distance and ETA are zeroed.
            AlertPoints.Clear();
            if (_worstAlertSeverity != AlertSeverity.Ignore &&
                CurrentState.Settings.CollisionAlertPopupsEnabled)
            {
                // The scan records lower clearance indices only at later samples, so walking from
                // the highest index down lists points nearest first.
                for (var i = _alertPoints.Length - 1; i >= 0; --i)
                {
                    var alertPoint = _alertPoints[i];
                    if (alertPoint.Severity != AlertSeverity.Ignore)
                    {
                        AlertPoints.Add(alertPoint);
                    }
                }

                // Distance and ETA come from the point that set the worst severity.
                Distance = MainAlertPoint.Distance;
                ETA = MainAlertPoint.ETA;
            }
            else
            {
                _worstAlertSeverity = AlertSeverity.Ignore;
                Distance = lorriRo.Distance.Zero;
                ETA = Time.Zero;
            }

            // Callouts are processed whether or not any points were published.
            _ProcessCallouts();
        }

        //--------------------------------------------------------------------------
        void _ProcessCallouts()
        {

            // With popups off the callout processor is not updated, so its active list stays as
            // the caller last left it.
            if (!CurrentState.Settings.CollisionAlertPopupsEnabled)
            {
                return;
            }

            Callouts.Update();
            // Callout severity can raise the terrain severity but never lowers it.
            if (Callouts.WorstAlertSeverity > _worstAlertSeverity)
            {
                _worstAlertSeverity = Callouts.WorstAlertSeverity;
            }

            foreach (var soundID in Callouts.ActiveList)
            {
                // Sounds without a class, such as FiveHundred, have no effect on acknowledgement.
                var calloutClass = _GetCalloutClass(soundID);
                if (calloutClass != CalloutClass.None)
                {
                    _activeCalloutClasses[(int)calloutClass] = true;
                }
            }

            // The alert counts as acknowledged unless some active class was acknowledged at a
            // lower severity than the current worst. For example, SinkRate acknowledged at Warning
            // with the worst now Critical makes it unacknowledged, so it can pop up again. With no
            // active class the result stays true.
            bool acknowledged = true;
            for (int i = 0; i < 4; i++)
            {
                if (_activeCalloutClasses[i])
                {
                    if (_calloutClassAcknowledgeLevels[i] < _worstAlertSeverity)
                    {
                        acknowledged = false;
                    }
                }
                else if (_calloutClassAcknowledgeLevels[i] != AlertSeverity.Ignore)
                {
                    // An inactive class drops its acknowledgement so it alerts afresh next time.
                    // The Standard class (index 0) keeps its level while SinkRate is active.
                    if ((i != 0) || !_activeCalloutClasses[(int)CalloutClass.SinkRate])
                    {
                        _calloutClassAcknowledgeLevels[i] = AlertSeverity.Ignore;
                    }
                }
            }

            // Compared first so the setter runs only when the value actually changes.
            if (acknowledged != IsAcknowledged)
            {
                IsAcknowledged = acknowledged;
            }
        }

        //--------------------------------------------------------------------------
        protected override void OnAcknowledgedChanged()
        {
            // On acknowledgement, each active class records the current severity as its level,
            // only ever raising it. On un-acknowledgement, unless inhibited, active classes are
            // cleared to Ignore so they can pop up again.
            base.OnAcknowledgedChanged();

            if (IsAcknowledged)
            {
                for (int i = 0; i < 4; i++)
                {
                    if (_activeCalloutClasses[i] && (_calloutClassAcknowledgeLevels[i] < Severity))
                    {
                        _calloutClassAcknowledgeLevels[i] = Severity;
                    }
                }
            }
            else
            {
                if (!IsInhibited)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        //If it's acknowledged, then reset it so it can popup back up..
                        if (_activeCalloutClasses[i] && (_calloutClassAcknowledgeLevels[i] != AlertSeverity.Ignore))
                        {
                            _calloutClassAcknowledgeLevels[i] = AlertSeverity.Ignore;
                        }
                    }
                }
            }
        }

        //--------------------------------------------------------------------------
        AlertSeverity _DetermineAlertSeverity()
        {
            // Samples with more clearance than the highest threshold are clear. This also skips
            // the ETA lookup, so _lastEtaIndex keeps its previous value.
            if (_sampleProjectedAGL > _clearanceThresholds.HighestThreshold)
            {
                //clear!
                return AlertSeverity.Ignore;
            }

            // A negative index from either lookup means no matching threshold and gives Ignore.
            int clearanceIndex = _clearanceThresholds.FindThresholdIndex(_sampleProjectedAGL);

            _lastEtaIndex = _etaThresholds.FindThresholdIndex(_sampleETA, _lastEtaIndex);

            AlertSeverity sampleSeverity = AlertSeverity.Ignore;
            if ((clearanceIndex >= 0) && (_lastEtaIndex >= 0))
            {
                // The table is indexed by ETA row and clearance column. A point is recorded only
                // when its clearance index is below any recorded earlier in this scan, so each
                // point is filled at most once per scan, at the first sample that reaches it.
                sampleSeverity = _severitiesTable.Table[_lastEtaIndex, clearanceIndex];
                if (sampleSeverity > 0 && (clearanceIndex < _lastClearanceIndex))
                {
                    _currentAlertPoint = _alertPoints[clearanceIndex];
                    _lastClearanceIndex = clearanceIndex;
                    _currentAlertPoint.Severity = sampleSeverity;

                    _InitializeAlertPoint();
                }
            }

            return sampleSeverity;
        }

        //--------------------------------------------------------------------------
        void _InitializeAlertPoint()
        {
            var alertPoint = _currentAlertPoint;

            // Fills the point from the current sample. Elevation comes from the padded elevation
            // array, and distance and ETA are the sample index times the per-sample values.
            // Example: sample 12 with 500 ms and 400 ft samples gives an ETA of 6000 ms and a
            // distance of 4800 ft.
            alertPoint.SampleIndex = _sampleIndex;
            alertPoint.Elevation = Altitude.FromFeet(_maxElevations[_sampleIndex + _paddingSampleCount]).RoundUp(Altitude.FromFeet(10));
            alertPoint.Distance = Distance.FromFeet(_distPerSample.Feet * _sampleIndex);
            alertPoint.ETA = Time.FromMilliseconds(_timePerSample.Milliseconds * _sampleIndex);

            // Uses the unrounded airplane altitude against the rounded elevation.
            alertPoint.CurrentAGL = Altitude.FromFeet(RouteData.Airplane.Altitude.Feet - alertPoint.Elevation.Feet);
            alertPoint.CurrentAGL.RoundDown(Altitude.FromFeet(50));
        }

        //--------------------------------------------------------------------------
        protected override AlertSeverity OnDetermineSeverity(ref int priorityBoost)
        {
            // Active callouts with no terrain severity, such as the 500 ft call, still make the
            // alert Inform, and this value is written back into _worstAlertSeverity.
            if (_worstAlertSeverity == AlertSeverity.Ignore && Callouts.ActiveList.Count > 0)
            {
                _worstAlertSeverity = AlertSeverity.Inform;
            }

            priorityBoost = _priorityBoost;

            return _worstAlertSeverity;
        }

        //--------------------------------------------------------------------------
        CalloutClass _GetCalloutClass(AlertSounds.SoundID soundID)
        {
            // The class selects the slot in the acknowledgement arrays, so sounds in the same
            // class share one acknowledgement level.
            switch (soundID)
            {
                case AlertSounds.SoundID.CautionTerrain:
                case AlertSounds.SoundID.TerrainTerrain:
                    return CalloutClass.Standard;

                case AlertSounds.SoundID.CautionSinkRate:
                case AlertSounds.SoundID.WarningSinkRate:
                case AlertSounds.SoundID.CautionPullUp:
                case AlertSounds.SoundID.WarningPullUp:
                case AlertSounds.SoundID.CriticalPullUp:
                    return CalloutClass.SinkRate;

                case AlertSounds.SoundID.TakeoffDontSink:
                case AlertSounds.SoundID.TakeOffTooLow:
                    return CalloutClass.DontSink;

                case AlertSounds.SoundID.LandingTooLow:
                    return CalloutClass.PDA;

                default:
                    return CalloutClass.None;
            }
        }

        //--------------------------------------------------------------------------
        string _GetCalloutHeaderText(AlertSounds.SoundID soundID)
        {
            // Header for a single sound. GetHeaderText uses it only for the first active sound.
            switch (soundID)
            {
                case AlertSounds.SoundID.CautionPullUp:
                    return "CAUTION TERRAIN.  PULL-UP!";
                case AlertSounds.SoundID.CautionSinkRate:
                    return "CAUTION TERRAIN.  SINK RATE.";
                case AlertSounds.SoundID.CautionTerrain:
                    return "CAUTION TERRAIN.";
                case AlertSounds.SoundID.CriticalPullUp:
                    return "TERRAIN; TERRAIN!!!  PULL-UP!!!!";
                case AlertSounds.SoundID.TakeoffDontSink:
                    return "CAUTION TERRAIN.  DON'T SINK!";
                case AlertSounds.SoundID.FiveHundred:
                    return "DESCENDING BELOW 500 FEET";
                case AlertSounds.SoundID.TerrainTerrain:
                    return "TERRAIN; TERRAIN!";
                case AlertSounds.SoundID.LandingTooLow:
                    return "CAUTION TERRAIN.  TOO LOW.";
                case AlertSounds.SoundID.TakeOffTooLow:
                    return "CAUTION TERRAIN.  TOO LOW.";
                case AlertSounds.SoundID.WarningPullUp:
                    return "TERRAIN; TERRAIN!  PULL-UP!";
                case AlertSounds.SoundID.WarningSinkRate:
                    return "CAUTION TERRAIN!  SINK-RATE!";
                case AlertSounds.SoundID.None:
                    return "<No Terrain Alert>";
                default:
                    return "CAUTION TERRAIN.";
            }
        }

        //--------------------------------------------------------------------------
        string _GetCalloutDetailText(AlertSounds.SoundID soundID)
        {
            // FiveHundred and unlisted sounds return null, and _GetDetailedText skips those
            // without writing a line.
            switch (soundID)
            {
                case AlertSounds.SoundID.CautionPullUp:
                    return "PULL-UP!: Excessive Descent Rate.";
                case AlertSounds.SoundID.CautionSinkRate:
                    return "SINK RATE: Excessive Descent Rate.";
                case AlertSounds.SoundID.CautionTerrain:
                    return "CAUTION: Below Safe Cruise Altitude.";
                case AlertSounds.SoundID.CriticalPullUp:
                    return "PULL-UP!!!: Excessive Descent Rate.";
                case AlertSounds.SoundID.TakeoffDontSink:
                    return "DONT-SINK: Do not descend during TakeOff phase.";
                case AlertSounds.SoundID.FiveHundred:
                    return null;
                case AlertSounds.SoundID.TerrainTerrain:
                    return "WARNING: Below Safe Cruise Altitude.";
                case AlertSounds.SoundID.LandingTooLow:
                    return "TOO LOW!:  Below Safe Altitude during Landing phase.";
                case AlertSounds.SoundID.TakeOffTooLow:
                    return "TOO LOW!:  Below Safe Altitude during Takeoff phase.";
                case AlertSounds.SoundID.WarningPullUp:
                    return "PULL-UP!!: Excessive Descent Rate.";
                case AlertSounds.SoundID.WarningSinkRate:
                    return "SINK RATE!: Excessive Descent Rate.";
                default:
                    return null;
            }
        }

        //--------------------------------------------------------------------------
        public override string GetHeaderText()
        {
            // Only the first active sound sets the header; with none, the generic caution text is
            // used.
            if (Callouts.ActiveList.Count > 0)
            {
                return _GetCalloutHeaderText(Callouts.ActiveList[0]);
            }

            return "CAUTION TERRAIN.";
        }

        //--------------------------------------------------------------------------
        protected override string _GetDetailedText()
        {
            // Builds the altitude line, then one detail line per active sound that has detail
            // text, then the alert-point list unless terrain alerts are disabled.
            _detailedText.Length = 0;

            string phase = FlightPhaseManager.Instance.CurrentPhase.ToString();
            string altitudeMSL = CurrentState.Aircraft.Altitude_Displayed.ToString();

            // The enlarged portrait layout puts the phase on the first line and the indented
            // altitudes on the second.
            if (iFonts.IsLayoutEnlarged && Constants.IsPortraitMode)
            {
                _detailedText.AppendLine("Altitude: <" + phase + ">\n   " + altitudeMSL + "(msl), " + DisplayAGL.ToString() + "(agl)");
            }
            else
            {
                _detailedText.AppendLine("Altitude: " + altitudeMSL + "(msl), " + DisplayAGL.ToString() + "(agl) <" + phase + ">");
            }

            _detailedText.AppendLine();

            // A list whose first entry is None is treated as having no callouts.
            if (Callouts.ActiveList.Count > 0 && Callouts.ActiveList[0] != AlertSounds.SoundID.None)
            {
                foreach (var soundID in Callouts.ActiveList)
                {
                    string detail = _GetCalloutDetailText(soundID);
                    if (detail != null)
                    {
                        _detailedText.AppendLine("   " + detail);
                    }
                }

                _detailedText.AppendLine();
            }

            if (AreTerrainAlertsDisabled)
            {
                return _detailedText.ToString();
            }

            if (AlertPoints.Count == 0)
            {
                // The "no threats" line is left out while callouts are listed.
                if (Callouts.ActiveList.Count == 0)
                {
                    _detailedText.AppendLine("No nearby Terrain Threats detected.");
                }
            }
            else
            {
                _detailedText.AppendLine("Reduced Terrain Clearance Ahead:");
                foreach (var alertPoint in AlertPoints)
                {
                    string below = "Below " + alertPoint.ClearanceThreshold.ToString();
                    // A point under 500 ms away, such as sample 0 with ETA zero, is described as
                    // current rather than with a distance and ETA.
                    if (alertPoint.ETA.Milliseconds < 500)
                    {
                        _detailedText.AppendLine("  <" + alertPoint.Severity.ToString() + "> Currently " + below);
                    }
                    else
                    {
                        _detailedText.AppendLine("  <" + alertPoint.Severity.ToString() + "> " + below + " at " + _FindDistanceAndETA(alertPoint.Distance, alertPoint.ETA));
                    }
                }
            }

            return _detailedText.ToString();
        }

        //--------------------------------------------------------------------------
        bool IEquivalence.IsEquivalentTo(IEquivalence otherItem)
        {
            // Any TerrainAlert is equivalent to any other, whatever its points or severity.
            return otherItem is TerrainAlert;
        }

        //================================================================================================
        //================================================================================================
        public enum CalloutClass
        {
            /// <summary>
            /// Values 0 to 3 index the four-slot arrays in TerrainAlert. None is -1 and is filtered
            /// out before any indexing.
            /// </summary>
            None = -1,
            Standard = 0,
            SinkRate = 1,
            PDA = 2,
            DontSink = 3
        }

        //--------------------------------------------------------------------------
        public class CalloutProcessor
        {
            /// <summary>
            /// Rebuilt on every Update. The parent reads it for severity, acknowledgement classes,
            /// header and detail text.
            /// </summary>
            public List<AlertSounds.SoundID> ActiveList = new List<AlertSounds.SoundID>();

            TerrainAlert _parentAlert;
            /// <summary>
            /// Set when AGL first drops to 500 ft or below after having been above 650 ft. It is
            /// cleared when the FiveHundred sound reports completion or when the aircraft climbs
            /// back above 650 ft.
            /// </summary>
            public bool WasFiveHundredTriggered = false;
            bool _wasAboveFiveHundred;

            /// <summary>
            /// Starts each Update as the parent's terrain severity and is only raised afterwards,
            /// through _SetWorstSeverity. The exception is the first two updates of a phase, when
            /// it is forced to Ignore.
            /// </summary>
            public AlertSeverity WorstAlertSeverity = AlertSeverity.Ignore;

            FlightPhase _currentPhase;
            Altitude _currentAGL;
            Altitude _minProjectedAGL;

            VerticalSpeed _currentRamp;

            /// <summary>
            /// Slopes for the two descent-rate bands in _DetermineSinkRateCallouts: the first pair
            /// applies from 1600 fpm and the second from 6200 fpm.
            /// </summary>
            readonly IntegerFloats.Scalar10 FirstSinkRateSlope = new IntegerFloats.Scalar10() { Value = 0.62 };
            readonly IntegerFloats.Scalar10 FirstPullUpSlope = new IntegerFloats.Scalar10() { Value = 0.48 };

            readonly IntegerFloats.Scalar10 SecondSinkRateSlope = new IntegerFloats.Scalar10() { Value = 0.42 };
            readonly IntegerFloats.Scalar10 SecondPullUpSlope = new IntegerFloats.Scalar10() { Value = 0.35 };

            /// <summary>
            /// Static, so every processor shares it. It is only raised, and is used to log each new
            /// highest severity seen at a sink-rate caution.
            /// </summary>
            static AlertSeverity s_WorstSinkRateSeverity;

            bool _isTakeOff, _isLanding;

            /// <summary>
            /// Counts updates since the phase last changed; callouts wait until the third one.
            /// </summary>
            int _numberOfUpdatesInCurrentPhase;
            FlightPhase _lastUpdatePhase;

            //========================================================================================
            public CalloutProcessor(TerrainAlert parentAlert)
            {
                _parentAlert = parentAlert;
                // Subscribes to the static SoundCompleted event so the 500 ft flag clears once
                // that sound has finished.
                AlertSounds.SoundCompleted += AlertSounds_SoundCompleted;
            }

            //--------------------------------------------------------------------------------
            private void AlertSounds_SoundCompleted(AlertSounds.SoundID soundID)
            {
                if (soundID == AlertSounds.SoundID.FiveHundred)
                {
                    WasFiveHundredTriggered = false;
                }
            }

            //--------------------------------------------------------------------------------
            public void Update()
            {
                // The takeoff and landing flags are read only when the phase changes and are kept
                // until the next change.
                _currentPhase = FlightPhaseManager.Instance.CurrentPhase;
                if (_currentPhase != _lastUpdatePhase)
                {
                    _numberOfUpdatesInCurrentPhase = 0;
                    _lastUpdatePhase = _currentPhase;

                    _isTakeOff = FlightPhaseManager.Instance.IsTakeOff;
                    _isLanding = FlightPhaseManager.Instance.IsLanding;
                }

                ++_numberOfUpdatesInCurrentPhase;

                ActiveList.Clear();
                // Takes the parent's terrain severity, AGL and ramp as computed in _UpdateSetup,
                // plus the projected minimum AGL from the aircraft state.
                WorstAlertSeverity = _parentAlert._worstAlertSeverity;

                _currentAGL = _parentAlert.CurrentAGL;
                _minProjectedAGL = CurrentState.Aircraft.MinAGL_Projected;

                //--- RAMP ---
                _currentRamp = _parentAlert._currentRamp;
                if (_currentRamp.FPM < 0)
                {
                    //.16s is a typical look-ahead for bad updates.. but with a cruise climb we cannot use that assumption..
                    int rampFPS16 = (_currentRamp.FPM + 16) >> 5;

                    //Project our Current AGL ahead by 0.16 sec
                    _currentAGL.Feet += rampFPS16;

                    //Project our minAGL ahead by 0.16 sec
                    _minProjectedAGL.Feet += rampFPS16;
                }

                // The first two updates after a phase change end here with no sounds and Ignore
                // severity, so the parent's severity is not raised by callouts.
                if (_numberOfUpdatesInCurrentPhase <= 2)
                {
                    //Ignore until after:
                    WorstAlertSeverity = AlertSeverity.Ignore;
                    return;
                }

                // Outside the airport zone a sink-rate call takes priority: when it fires, the
                // premature-descent and don't-sink checks are skipped. Inside the zone none of the
                // three run.
                if (!FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone)
                {
                    if (!_DetermineSinkRateCallouts())
                    {
                        _DeterminePrematureDescentCallout();
                        _DetermineDontSinkCallout();
                    }
                }

                // With no specific call, a terrain severity above Inform gets a generic one:
                // CautionTerrain at Warning, and TerrainTerrain for any other severity above
                // Inform.
                if (ActiveList.Count == 0 && WorstAlertSeverity > AlertSeverity.Inform)
                {
                    if (WorstAlertSeverity == AlertSeverity.Warning)
                    {
                        ActiveList.Add(AlertSounds.SoundID.CautionTerrain);
                    }
                    else
                    {
                        ActiveList.Add(AlertSounds.SoundID.TerrainTerrain);
                    }
                }

                // Runs last and independently, so the 500 ft call can be added alongside any other
                // sound.
                _DetermineFiveHundredCallout();
            }

            //--------------------------------------------------------------------------------
            bool _DetermineSinkRateCallouts()
            {
                //This is the important test.  Elevations data should be checked before/around Update();
                //  in case it coobld change between the time it's tested and it's used later..
                if (!Alert.AlertStore.CalloutsEnabled.SinkRate || !Constants.DoesElevationsDataExist)
                {
                    return false;
                }

                AlertSounds.SoundID soundID = AlertSounds.SoundID.None;

                int currentFPM = -_currentRamp.FPM;  //FPM is negitive when we're descending, so we always deal with a positive value in the Threshold Logic
                // No sink-rate call is made below 1600 fpm of descent. From 6200 fpm, the higher
                // band's base thresholds and slopes replace the first band's.
                if (currentFPM >= 1600)
                {
                    int currentThresholdFPM = 1600;
                    int caution_BaseThresholdAGL = 350;
                    int warning_BaseThresholdAGL = 100;
                    var sinkRateSlope = FirstSinkRateSlope;
                    var pullUpSlope = FirstPullUpSlope;

                    if (currentFPM >= 6200)
                    {
                        currentThresholdFPM = 6200;
                        caution_BaseThresholdAGL = 3150;
                        warning_BaseThresholdAGL = 2500;
                        sinkRateSlope = SecondSinkRateSlope;
                        pullUpSlope = SecondPullUpSlope;
                    }

                    int T_OverBaseline = currentFPM - currentThresholdFPM; //Always Positive..

                    // The allowed AGL grows with the rate above the band's baseline. Example: 2000
                    // fpm gives T_OverBaseline = 400 and a caution threshold of 350 + (400 ×
                    // _Units) >> 10, using the first sink-rate slope.
                    int caution_ThresholdAGL = caution_BaseThresholdAGL + ((T_OverBaseline * sinkRateSlope._Units) >> 10);

                    if (_minProjectedAGL.Feet <= caution_ThresholdAGL)
                    {
                        int warning_ThresholdAGL = warning_BaseThresholdAGL + ((T_OverBaseline * pullUpSlope._Units) >> 10);

                        // WorstAlertSeverity is still the terrain value taken from the parent,
                        // since nothing in this update has raised it yet.
                        if (WorstAlertSeverity > s_WorstSinkRateSeverity)
                        {
                            s_WorstSinkRateSeverity = WorstAlertSeverity;
                            Log.Warn("SinkRate Warning: {0}, {1}, {2}, {3} <= {4}, {5}, AC: {6}agl, {7}fpm",
                                     WorstAlertSeverity, currentFPM, currentThresholdFPM, _minProjectedAGL, caution_ThresholdAGL, warning_ThresholdAGL,
                                     CurrentState.Aircraft.AGL, CurrentState.Aircraft.VerticalSpeed);
                        }

                        // Below the warning threshold every branch sets Critical and only the
                        // sound varies with terrain severity. Between the two thresholds, terrain
                        // at Warning or worse gives WarningSinkRate at Critical; otherwise
                        // CautionSinkRate at Warning.
                        if (_minProjectedAGL.Feet <= warning_ThresholdAGL)
                        {
                            if (WorstAlertSeverity >= AlertSeverity.Critical)
                            {
                                _SetWorstSeverity(AlertSeverity.Critical);
                                soundID = AlertSounds.SoundID.CriticalPullUp;
                            }
                            else if (WorstAlertSeverity == AlertSeverity.Warning)
                            {
                                _SetWorstSeverity(AlertSeverity.Critical);
                                soundID = AlertSounds.SoundID.WarningPullUp;
                            }
                            else
                            {
                                _SetWorstSeverity(AlertSeverity.Critical);
                                soundID = AlertSounds.SoundID.CautionPullUp;
                            }
                        }
                        else if (WorstAlertSeverity >= AlertSeverity.Warning)
                        {
                            _SetWorstSeverity(AlertSeverity.Critical);
                            soundID = AlertSounds.SoundID.WarningSinkRate;
                        }
                        else
                        {
                            _SetWorstSeverity(AlertSeverity.Warning);
                            soundID = AlertSounds.SoundID.CautionSinkRate;
                        }

                        _parentAlert._priorityBoost = 100;

                        if (soundID != AlertSounds.SoundID.None)
                        {
                            ActiveList.Add(soundID);
                            return true;
                        }
                    }
                }

                return false;
            }

            //--------------------------------------------------------------------------------
            void _SetWorstSeverity(AlertSeverity severity)
            {
                // Only raises; callouts never lower the severity taken from the parent.
                if (severity > WorstAlertSeverity)
                {
                    WorstAlertSeverity = severity;
                }
            }

            //--------------------------------------------------------------------------------
            bool _DetermineDontSinkCallout()
            {
                // Acts only in takeoff phases with takeoff callouts enabled and low-sink
                // thresholds configured. Returns true when it added a sound.
                if (!_isTakeOff)
                {
                    return false;
                }

                if (!Alert.AlertStore.CalloutsEnabled.TakeOff)
                {
                    return false;
                }

                Altitude agl = _minProjectedAGL;
                VerticalSpeed vs = CurrentState.Aircraft.VerticalSpeed;

                bool alertTookAction = false;
                if (Alert.TerrainSettings.LowSinkThresholds != null)
                {
                    var airport = FlightPhaseManager.Instance.Logic.CurrentAirport;

                    //Stop looking at this callout if we're in "Low"  (Because most airports have terrain under the approach that can cause the Low callout to sound.)
                    bool inResponseSettings = (_currentPhase != FlightPhase.Takeoff_Low);
                    // In Takeoff_Low the check resumes only when projected AGL is above the
                    // airport-zone minimum, no runway is current, and the airport is valid with at
                    // least one runway.
                    if (!inResponseSettings && Alert.AlertSettings.DontSinkThresholds != null)
                    {
                        if (agl > Alert.AlertSettings.DontSinkThresholds.AirportZoneMinAGL)
                        {
                            //Runway is null when _currentPhase == FlightPhase.Takeoff_Low
                            if (FlightPhaseManager.Instance.Logic.CurrentRunway == null && airport.IsValid && airport.MoreInfo.Runways.Count > 0)
                            {
                                inResponseSettings = true;
                            }
                        }
                    }

                    if (inResponseSettings)
                    {
                        AlertSettings.LowSinkThreshold threshold = null;
                        // Takes the first entry, in list order, whose AGL is above the projected
                        // AGL. If there is none, no call is made.
                        foreach (var lowSinkThreshold in Alert.TerrainSettings.LowSinkThresholds)
                        {
                            if (agl < lowSinkThreshold.AGL)
                            {
                                threshold = lowSinkThreshold;
                                break;
                            }
                        }

                        if (threshold != null)
                        {
                            // Severity is Critical when vertical speed is below CriticalRate,
                            // otherwise Warning. DontSink comes before TooLow: below
                            // MaxDescent_Sink gives DontSink, and otherwise below MinClimb_TooLow
                            // gives TooLow.
                            AlertSeverity severity = (vs < threshold.CriticalRate) ? AlertSeverity.Critical : AlertSeverity.Warning;

                            if (vs < threshold.MaxDescent_Sink)
                            {
                                alertTookAction = true;
                                ActiveList.Add(AlertSounds.SoundID.TakeoffDontSink);
                                _SetWorstSeverity(severity);
                            }
                            else if (vs < threshold.MinClimb_TooLow)
                            {
                                alertTookAction = true;
                                ActiveList.Add(AlertSounds.SoundID.TakeOffTooLow);
                                _SetWorstSeverity(severity);
                            }
                        }
                    }
                }

                return alertTookAction;
            }

            //--------------------------------------------------------------------------------
            void _DeterminePrematureDescentCallout()
            {
                // Acts only in landing phases other than Landing_Low, with PDA settings present
                // and landing callouts enabled.
                if (!_isLanding)
                {
                    return;
                }

                if (_currentPhase == FlightPhase.Landing_Low || Alert.TerrainSettings.PDA == null)
                {
                    return;
                }

                if (!Alert.AlertStore.CalloutsEnabled.Landing)
                {
                    return;
                }

                //--------------------------------------------------
                Distance distanceToThreshold = FlightPhaseManager.Instance.Logic.CurrentDistanceToLandingThreshold;

                AircraftState acState = CurrentState.Aircraft;

                //Add half of the AGL uncertainty..
                Altitude postAGL = _minProjectedAGL;
                // Adds half of the AGL error, then, when descending, FPM >> 5 (FPM/32 rounded
                // down); for example, −640 fpm subtracts 20 ft.
                postAGL.Feet += acState.AGL_Error.Feet >> 1;

                if (acState.VerticalSpeed.FPM < 0)
                {
                    //.04ms/60s per ft/sec
                    postAGL.Feet += acState.VerticalSpeed.FPM >> 5;
                }

                // The allowed AGL scales with distance to the landing threshold and is capped at
                // PDA.MaxAGL. Example: 30000 ft out with a ratio of 20 gives 1500 ft before the
                // cap.
                Altitude maxAGL = Altitude.FromFeet(distanceToThreshold.Feet / Alert.TerrainSettings.PDA.MaxGlideDistanceRatio);
                if (maxAGL > Alert.TerrainSettings.PDA.MaxAGL)
                {
                    maxAGL = Alert.TerrainSettings.PDA.MaxAGL;
                }

                if (postAGL < maxAGL)
                {
                    // Fires only when vertical speed is unknown or below a 350 fpm climb.
                    if (acState.VerticalSpeed.IsNull || acState.VerticalSpeed.FPM < 350)
                    {
                        ActiveList.Add(AlertSounds.SoundID.LandingTooLow);
                    }
                }
            }

            //--------------------------------------------------------------------------------
            void _DetermineFiveHundredCallout()
            {
                // The 500 ft call is armed above 650 ft and fires at or below 500 ft. The band
                // between the two keeps small altitude swings around 500 ft from re-arming it.
                if (!Alert.AlertStore.CalloutsEnabled.FiveHundred || !CurrentState.Settings.CollisionAlertPopupsEnabled)
                {
                    return;
                }

                // Dropping to 500 ft or below while armed sets the trigger. While triggered, the
                // sound is requested and listed on every update until SoundCompleted clears it.
                if (_currentAGL.Feet <= 500)
                {
                    if (_wasAboveFiveHundred)
                    {
                        _wasAboveFiveHundred = false;
                        WasFiveHundredTriggered = true;
                    }

                    if (WasFiveHundredTriggered)
                    {
                        AlertSounds.Instance.PlaySound(AlertSounds.SoundID.FiveHundred);
                        ActiveList.Add(AlertSounds.SoundID.FiveHundred);
                    }
                }
                else if (!_wasAboveFiveHundred && _currentAGL.Feet > 650)
                {
                    _wasAboveFiveHundred = true;

                    if (WasFiveHundredTriggered)
                    {
                        WasFiveHundredTriggered = false;
                    }
                }
            }
        }


        //--------------------------------------------------------------------------
        public class AlertPoint
        {
            /// <summary>
            /// One point per clearance threshold, filled by _InitializeAlertPoint at the first
            /// sample in a scan where that threshold gets a severity.
            /// </summary>
            public Altitude Elevation;
            public Distance Distance;
            public Time ETA;

            public Altitude CurrentAGL;
            public AlertSeverity Severity;
            public int SampleIndex;

            public readonly int ClearanceThresholdIndex;
            public Altitude ClearanceThreshold
            {
                // Reads the live settings list, so the value follows TerrainSettings rather than
                // the list in use when the point was created. ClearanceThresholdIndex must stay
                // within that list.
                get
                {
                    return TerrainSettings.ClearanceThresholds.List[ClearanceThresholdIndex];
                }
            }

            //-----------------------
            public AlertPoint(int clearanceThresholdIndex)
            {
                ClearanceThresholdIndex = clearanceThresholdIndex;
            }

            //-----------------------
            public override string ToString()
            {
                // VS is the aircraft's vertical speed at the time of the call, not a value stored
                // with the point.
                return "[<" + Severity.ToString() + "> agl=" + CurrentAGL.ToString() + ", dist=" + Distance.ToString() + ", eta=" + ETA.ToString() + "], VS=" + CurrentState.Aircraft.VerticalSpeed.ToString();
            }
        }

        /// <summary>
        /// Drives the single TerrainAlert it creates. The static Instance points at the most
        /// recently constructed updater.
        /// </summary>
        public class Updater : AlertUpdater
        {
            public static Updater Instance { get; private set; }

            readonly GPS _gps;
            readonly RouteData.RouteData_CurrentProjection _routeData;
            public readonly TerrainAlert AlertInstance;

            //------------------------------------
            public Updater(GPS gps, RouteData.RouteData_CurrentProjection routeData) : 
            base(AlertType.Terrain)
            {
                Instance = this;
                _gps = gps;
                _routeData = routeData;
                AlertInstance = new TerrainAlert(routeData);
            }

            //------------------------------------
            protected override Alert CreateNewAlert(object activeAlertItem, object context)
            {
                // This updater never builds alerts from items. Its one alert is created in the
                // constructor and handled in UpdateActiveAlerts, so both item-based overrides
                // throw.
                throw new Exception("TerrainAlert.Updater.CreateNewAlert() - should never be called: " + activeAlertItem);
            }

            //------------------------------------
            protected override void UpdateAlert(Alert baseAlert, IEquivalence alertItem, object context)
            {
                throw new Exception("TerrainAlert.Updater.UpdateAlert() - should never be called: " + baseAlert);
            }

            //------------------------------------
            protected override void UpdateActiveAlerts()
            {
                // Update runs on every cycle, even inside the airport zone. There, an active alert
                // is marked stale and set to Ignore priority, and severity is not determined.
                AlertInstance.Update();

                if (FlightPhaseManager.Instance.Logic.IsInsideCurrentAirportZone)
                {
                    if (HasActiveAlerts) 
                    {
                        AlertInstance.OnStale();
                        AlertInstance.Priority = AlertPriority.Ignore;
                    }

                    return;
                }

                // A severity above Ignore adds the alert once and calls OnActive with
                // ActivationDelay on every cycle.
                AlertInstance.DetermineSeverity();
                if (AlertInstance.Severity > AlertSeverity.Ignore)
                {
                    if (!HasActiveAlerts)
                    {
                        AddActiveAlert(AlertInstance);
                    }

                    AlertInstance.OnActive(ActivationDelay);
                }

                int level = 0;
                // && binds tighter than ||, so level 2 applies at Warning or worse, or whenever
                // the route layer exists and is being edited. Inform gives level 1, and anything
                // else 0.
                if (AlertInstance.Severity >= AlertSeverity.Warning || lorriRo.MapLayers.RouteLayer.Instance != null && lorriRo.MapLayers.RouteLayer.Instance.IsBeingEdited)
                {
                    level = 2;
                }
                else if (AlertInstance.Severity == AlertSeverity.Inform)
                {
                    level = 1;
                }

                CurrentState.AviationMap._map.TerrainAlertLevel = level;
            }
        }
    }
}
