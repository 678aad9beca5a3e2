/*
 * Holds the aircraft's own position, altitudes and fix quality in one shared instance, Current,
 * which the static decoders update in place and return. Altitude and pressure altitude expire 20 s
 * after their last refresh and read as null afterwards, and zero readings are filtered in some
 * cases. Indicated altitude is built from pressure altitude plus an altimeter setting taken from
 * the nearest METAR with a pressure, or from an override, and is recomputed at most every 400 ms.
 * Each pressure-altitude update also refreshes TrafficPAOffset, the gap between a reference
 * altitude and pressure altitude.
 */
using System;
using static lorriRo.Weather.Metar;

namespace lorriRo.Adsb.Messages
{
    public class OwnshipReport : IMessage
    {
        /// <summary>
        /// Declaration order matters: SetFixQuality treats anything below fix (unknown, nofix) as a
        /// lost fix.
        /// </summary>
        public enum FixQualityENUM
        {
            unknown,
            nofix,
            fix,
            waas,
        }

        /// <summary>
        /// Both Deserialize methods write into this one instance and return it, so callers share
        /// state rather than getting a new report.
        /// </summary>
        public static OwnshipReport Current = new OwnshipReport();

        public Coordinate Location;
        /// <summary>
        /// The lifetime applied to altitude, pressure altitude and the pressure-altitude offset; a
        /// value not refreshed within it is dropped when read.
        /// </summary>
        static private Time s_ExpireTime = Time.FromSeconds(20);

        private Altitude _altitude = Altitude.Null;
        private Time _altitudeExpireTime;
        private Time _paOffsetExpiration;
        private Altitude _trafficPAOffset = Altitude.Null;

        public Altitude Altitude
        {
            get
            {
                // Expiry is checked lazily on read, so the warning is logged once, on the first
                // read after the 20 s lapse.
                if (_altitude.IsValid && Time.ApplicationTime > _altitudeExpireTime) {
                    Log.Warn("GPS Alert - OwnshipReport.Altitude Timed out: {0}", _altitude);
                    _altitude = Altitude.Null;
                }
                return _altitude;
            }
            set
            {
                
                // A zero reading is turned into null when the stored value is null or more than
                // 500 ft from zero. For example, 3000 then 0 gives null, while 200 then 0 is
                // accepted as 0.
                if (value._Feet == 0 && _altitude._Feet != 0) {
                    if (_altitude.IsNull || Math.Abs(_altitude._Feet) > 500) {
                        value = Altitude.Null;
                    }
                }
                
                if (_altitude.IsNull && value.IsValid) {
                    Log.Info("GPS - OwnshipReport.Altitude Detected: {0}", value);
                }

                _altitude = value;
                // The expiry is refreshed even when the new value is null.
                _altitudeExpireTime = Time.ApplicationTime + s_ExpireTime;
            }
        }
        public Altitude TrafficPAOffset
        {
            get
            {
                if (_trafficPAOffset.IsValid && Time.ApplicationTime > _paOffsetExpiration) {
                    _trafficPAOffset = Altitude.Null;
                }
                return _trafficPAOffset;
            }
        }
        /// <summary>
        /// Stores alt minus pa, so alt 5200 ft and pa 5000 ft give +200 ft. A missing input clears
        /// the offset without touching its expiry.
        /// </summary>
        void _UpdatePAOffset(Altitude pa, Altitude alt)
        {
            if (pa.IsNull || alt.IsNull) {
                _trafficPAOffset = Altitude.Null;
                return;
            }
            _paOffsetExpiration = Time.ApplicationTime + s_ExpireTime;
            _trafficPAOffset = Altitude.FromFeet(alt.Feet - pa.Feet);
        }

        /// <summary>
        /// Starts at the standard 29.92 inHg and is replaced by UpdateClosestMetarWithPressure
        /// unless overridden.
        /// </summary>
        public double AltimeterPressureSetting = 29.92;
        public bool IsAltimeterPressureSettingOverridden = false;

        public bool IsAltimeterPressureSettingValid
        {
            get { return ClosestMetarWithPressure.IsValid || IsAltimeterPressureSettingOverridden; }
        }

        public Stub ClosestMetarWithPressure;
        public ParsedPressure ClosestMetarPressure;
        public bool IsClosestMetarPressureValid;
        public void UpdateClosestMetarWithPressure()
        {
            ParsedPressure pressure;
            // The out parameter always replaces ClosestMetarWithPressure, but the pressure is kept
            // only when non-null, so the last known METAR pressure survives a failed lookup.
            IsClosestMetarPressureValid = CurrentState.WeatherController.GetCurrentPressure(out pressure, out ClosestMetarWithPressure);
            if (pressure != null) ClosestMetarPressure = pressure;
            if (!IsAltimeterPressureSettingOverridden && ClosestMetarPressure != null) {
                
                // At or above 18000 ft the setting is forced to standard pressure regardless of
                // the METAR.
                if (CurrentState.PersistentState.CurrentAltitude.Feet >= 18000) {
                    AltimeterPressureSetting = 29.92;
                }
                else if (ClosestMetarWithPressure.IsValid) {
                    AltimeterPressureSetting = ClosestMetarPressure.ValueD;
                }

                if (FlightPhaseManager.Instance.IsInFlight) {
                    double warnAt = WarningThresholdInHg;
                    // A threshold of 0 disables the check and leaves the warning flag as it was.
                    // For example, acknowledged 30.10, new 29.95 and threshold 0.10 give a delta
                    // of 0.15, so the warning is raised.
                    if (warnAt != 0) {
                        var deltaSetting = AltimeterPressureSetting - _lastAcknowledgedAltimeterSetting;
                        WarnUserOfPressureChange = Math.Abs(deltaSetting) >= warnAt;
                    }
                }
                else {
                    // On the ground, and whenever the setting is overridden or no METAR pressure
                    // is known, the baseline follows the current setting, so only in-flight
                    // changes can warn.
                    AcknowledgeAltimeterSetting();
                }

            }
            else {
                AcknowledgeAltimeterSetting();
            }
        }

        private Altitude _indicatedAltitude;
        private Time _indicatedAltitudeExpiration = Time.Zero;
        public Altitude IndicatedAltitude
        {
            get
            {
                // The expiration starts at Time.Zero, so the first read computes a value; later
                // reads reuse it for 400 ms, which also limits how often the METAR lookup runs.
                if (Time.ApplicationTime > _indicatedAltitudeExpiration) {
                    _indicatedAltitude = _GetIndicatedAltitude();
                    _indicatedAltitudeExpiration = Time.ApplicationTime + Time.FromMilliseconds(400);
                }
                return _indicatedAltitude;
            }
        }

        public bool WarnUserOfPressureChange { get; private set; }
        private double _lastAcknowledgedAltimeterSetting;
        public static double WarningThresholdInHg { get { return CurrentState.Settings.AltSettingWarningInHg; } }
        /// <summary>
        /// Makes the current setting the new baseline for the in-flight change warning and clears
        /// the warning.
        /// </summary>
        public void AcknowledgeAltimeterSetting()
        {
            _lastAcknowledgedAltimeterSetting = AltimeterPressureSetting;
            WarnUserOfPressureChange = false;
        }

        private Altitude _GetIndicatedAltitude()
        {
            UpdateClosestMetarWithPressure();
            if (IsAltimeterPressureSettingValid) {
                var pressureAlt = PressureAltitude;
                if (pressureAlt.IsValid) {
                    // About 1000 ft per inHg of difference from 29.92, so 30.12 adds roughly 200
                    // ft to a 5000 ft pressure altitude; the int cast truncates toward zero.
                    return Altitude.FromFeet(pressureAlt.Feet + (int)((AltimeterPressureSetting - 29.92) * 1000));
                }
            }
            return Altitude.Null;
        }

        private Altitude _pressureAltitude = Altitude.Null;
        private Time _pressureAltitudeExpireTime;
        public Altitude PressureAltitude
        {
            get
            {
                if (_pressureAltitude.IsValid && Time.ApplicationTime > _pressureAltitudeExpireTime) {
                    Log.Warn("GPS Alert - OwnshipReport.PressureAltitude Timed out: {0}", _pressureAltitude);
                    _pressureAltitude = Altitude.Null;
                }
                return _pressureAltitude;
            }
            set
            {
                // A suppression setting makes every incoming pressure altitude null, which also
                // clears the offset below.
                if (CurrentState.Settings.SuppressPressureAltitude) {
                    value = Altitude.Null;
                }
                bool wasNull = _pressureAltitude.IsNull;
                _pressureAltitude = value;
                if (value.IsValid) {
                    // Only a nonzero reading refreshes the expiry. A zero arriving when nothing
                    // was stored is discarded, and a zero after a valid value is kept but left to
                    // expire.
                    if (value.Feet != 0) {
                        _pressureAltitudeExpireTime = Time.ApplicationTime + s_ExpireTime;
                    }
                    else if (wasNull) {
                        _pressureAltitude = Altitude.Null;
                    }
                }
                // Reading IndicatedAltitude may recompute it from the value just stored. The
                // offset reference is indicated altitude when that is valid and enabled, otherwise
                // the aircraft altitude; if neither is valid the old offset stays until it
                // expires.
                Altitude ia = this.IndicatedAltitude;
                if (ia.IsValid && CurrentState.Settings.ShowTrafficIndicatedAltitudes) {
                    _UpdatePAOffset(_pressureAltitude, ia);
                }
                else if (CurrentState.Aircraft.Altitude.IsValid) {
                    _UpdatePAOffset(_pressureAltitude, CurrentState.Aircraft.Altitude);
                }
            }
        }
        private FixQualityENUM _fixQuality;
        public FixQualityENUM FixQuality
        {
            get
            {
                return _fixQuality;
            }
        }
        
        public void SetFixQuality(FixQualityENUM newQuality, string reason)
        {
            // Repeating the same quality is a no-op, so each change is logged once.
            if (_fixQuality == newQuality) return;
            
            if (newQuality < FixQualityENUM.fix) {
                Log.Warn("GPS ADSB OwnshipReport - Lost Fix: {0} => {1}, {2}", _fixQuality, newQuality, reason);
            }
            else {
                Log.Info("GPS ADSB OwnshipReport - Fix Quality Changed: {0} => {1}, {2}", _fixQuality, newQuality, reason);
            }
            _fixQuality = newQuality;
        }
        
        public HeadingType HeadingType;
        public Angle Heading;
        public ushort HorizontalVelocityKnots;
        public bool IsHorizontalVelocityAvailable;
        public Time DecodedTime;

        public override string ToString()
        {
            return "OwnShip[" + $", loc={Location}, msl={Altitude}]";
        }

        public virtual MessageType MessageType
        {
            get
            {
                return MessageType.OwnshipReport;
            }
        }
        
        public static OwnshipReport DeserializeGA(byte[] bytes)
        {
            // Big-endian signed 16-bit count of 5 ft steps in bytes 1–2; for example 0x0190 is
            // 400, giving 2000 ft. The Altitude setter then applies its zero filter and expiry.
            short alt = (short) ((bytes[1] << 8) | bytes[2]);
            Current.Altitude = Altitude.FromFeet(alt * 5);
            return Current;
        }
        
        public static OwnshipReport Deserialize(byte[] bytes)
        {
            // Only the low two bits of byte 12 select the heading type.
            HeadingType headType = (HeadingType)((byte) ((bytes[12] & 0xF)) & 0x3);

            // Set before the position check, so it changes even when the rest of the report is
            // rejected.
            Current.DecodedTime = Time.ApplicationTime;
            // Bytes 5–7 form a big-endian 24-bit signed value, sign-extended by setting the top
            // byte when bit 23 is set; 2^23 counts span 180°. For example 0x400000 gives 90° and
            // 0xC00000 gives -90°.
            uint latuint1 = (
                ((bytes[5] & 128) == 128 ? 0xFF000000 : (uint)0) |
                (uint) ((bytes[5] << 16) | (bytes[6] << 8) | bytes[7]));
            var lat = MathUtil.DegreesToRadians(((int)latuint1 / 8388608.0) * 180.0);
            
            uint lonuint2 = (
                ((bytes[8] & 128) == 128 ? 0xFF000000 : (uint)0) |
                (uint) ((bytes[8] << 16) | (bytes[9] << 8) | bytes[10]));
            var lon = MathUtil.DegreesToRadians(((int)lonuint2 / 8388608.0) * 180.0);

            // A position inside this fixed radian window is rejected: fix quality becomes nofix,
            // and location, velocity, heading and pressure altitude keep their previous values.
            if (lat < -0.7504915783575618 && lat > -0.75921822461753330 && lon < -0.70336768855371480 && lon > -0.71383966406568070) {
                Current.SetFixQuality(FixQualityENUM.nofix, "InvalidOwnshipReport");
                return Current;
            }
            
            Current.Location = Coordinate.FromRadians(lat, lon);
            
            Current.HeadingType = headType;
            
            // A 12-bit value from all of byte 14 and the high nibble of byte 15; 0xFFF marks
            // velocity as unavailable.
            Current.HorizontalVelocityKnots = (ushort) (bytes[14] << 4 | bytes[15] >> 4);
            Current.IsHorizontalVelocityAvailable = Current.HorizontalVelocityKnots != 0xFFF;
            
            // 256 counts per full turn, 360/256 = 1.40625° each, so 64 gives 90°.
            Current.Heading = Angle.FromDegrees(bytes[17] * 1.40625);
            
            // A 12-bit value from byte 11 and the high nibble of byte 12, in 25 ft steps offset by
            // -1000 ft; 240 gives 5000 ft and 0 gives -1000 ft. Being 12 bits, it cannot be
            // negative, so the 0xFFF no-data test works. Both branches go through the
            // PressureAltitude setter and refresh the offset.
            short altitude = (short) (bytes[11] << 4 | bytes[12] >> 4);
            if (altitude != 0xFFF) {
                Current.PressureAltitude = Altitude.FromFeet((altitude * 25) - 1000);
            }
            else {
                Current.PressureAltitude = Altitude.Null;
            }
            
            return Current;
        }
    }
}
