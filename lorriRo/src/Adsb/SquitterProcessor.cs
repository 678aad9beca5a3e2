/*
 * Decodes raw ADS-B extended squitter frames into per-aircraft state. ProcessTrafficMessage passes
 * a frame to MsgDecode, which reads a 24-bit id from bytes 2 to 4, finds or creates that
 * aircraft's AircraftInfo in Aircrafts, and routes the frame by the top five bits of byte 5 to
 * position or velocity decoding. Position decoding stores the even or odd compact position, and
 * once both halves are recent it solves latitude and longitude with NL, Pmod and _CorrectLatitude,
 * then decodes altitude. The same AircraftInfo instance is mutated and returned on every frame for
 * that id.
 */
using System;
using System.Collections.Generic;

namespace lorriRo.Adsb
{
    public class SquitterProcessor
    {
        #region - Primary Data Structures -

        /// <summary>
        /// Joins bytes 2, 3 and 4 big-endian, e.g. 0x4D, 0x22, 0x04 gives 0x4D2204 = 5054980.
        /// </summary>
        static int _GetID(byte[] data)
        {
            int id1 = data[2];
            int id2 = data[3];
            int id3 = data[4];

            return (id1 << 16) + (id2 << 8) + id3;
        }

    

        public AircraftInfo ProcessTrafficMessage(byte[] msgData)
        {
            return MsgDecode(msgData);
        }

        /// <summary>
        /// Keyed by the id from _GetID; an entry is added on first sight of an id and is never
        /// removed here.
        /// </summary>
        Dictionary<int, AircraftInfo> Aircrafts = new Dictionary<int, AircraftInfo>();
        /// <summary>
        /// Shared processor; the public constructor still allows separate instances, each with its
        /// own Aircrafts.
        /// </summary>
        public static readonly SquitterProcessor Instance = new SquitterProcessor();

        public SquitterProcessor()
        {
        }

        #endregion

        #region - NL() - Resolve NL - 

        /// <summary>
        /// Returns the number of longitude zones used in CPR decoding for a latitude, ignoring its
        /// sign; the first threshold the absolute latitude is below decides, e.g. 45.0 lies between
        /// 44.19454951 and 45.54626723 and gives 42, while 87 and above gives 1.
        /// </summary>
        int NL(double rlat)
        {
            double lat = (rlat >= 0) ? rlat : -rlat;

            switch (lat)
            {
                case var _ when lat < 10.47047130:
                    return 59;
                case var _ when lat < 14.82817437:
                    return 58;
                case var _ when lat < 18.18626357:
                    return 57;
                case var _ when lat < 21.02939493:
                    return 56;
                case var _ when lat < 23.54504487:
                    return 55;
                case var _ when lat < 25.82924707:
                    return 54;
                case var _ when lat < 27.93898710:
                    return 53;
                case var _ when lat < 29.91135686:
                    return 52;
                case var _ when lat < 31.77209708:
                    return 51;
                case var _ when lat < 33.53993436:
                    return 50;
                case var _ when lat < 35.22899598:
                    return 49;
                case var _ when lat < 36.85025108:
                    return 48;
                case var _ when lat < 38.41241892:
                    return 47;
                case var _ when lat < 39.92256684:
                    return 46;
                case var _ when lat < 41.38651832:
                    return 45;
                case var _ when lat < 42.80914012:
                    return 44;
                case var _ when lat < 44.19454951:
                    return 43;
                case var _ when lat < 45.54626723:
                    return 42;
                case var _ when lat < 46.86733252:
                    return 41;
                case var _ when lat < 48.16039128:
                    return 40;
                case var _ when lat < 49.42776439:
                    return 39;
                case var _ when lat < 50.67150166:
                    return 38;
                case var _ when lat < 51.89342469:
                    return 37;
                case var _ when lat < 53.09516153:
                    return 36;
                case var _ when lat < 54.27817472:
                    return 35;
                case var _ when lat < 55.44378444:
                    return 34;
                case var _ when lat < 56.59318756:
                    return 33;
                case var _ when lat < 57.72747354:
                    return 32;
                case var _ when lat < 58.84763776:
                    return 31;
                case var _ when lat < 59.95459277:
                    return 30;
                case var _ when lat < 61.04917774:
                    return 29;
                case var _ when lat < 62.13216659:
                    return 28;
                case var _ when lat < 63.20427479:
                    return 27;
                case var _ when lat < 64.26616523:
                    return 26;
                case var _ when lat < 65.31845310:
                    return 25;
                case var _ when lat < 66.36171008:
                    return 24;
                case var _ when lat < 67.39646774:
                    return 23;
                case var _ when lat < 68.42322022:
                    return 22;
                case var _ when lat < 69.44242631:
                    return 21;
                case var _ when lat < 70.45451075:
                    return 20;
                case var _ when lat < 71.45986473:
                    return 19;
                case var _ when lat < 72.45884545:
                    return 18;
                case var _ when lat < 73.45177442:
                    return 17;
                case var _ when lat < 74.43893416:
                    return 16;
                case var _ when lat < 75.42056257:
                    return 15;
                case var _ when lat < 76.39684391:
                    return 14;
                case var _ when lat < 77.36789461:
                    return 13;
                case var _ when lat < 78.33374083:
                    return 12;
                case var _ when lat < 79.29428225:
                    return 11;
                case var _ when lat < 80.24923213:
                    return 10;
                case var _ when lat < 81.19801349:
                    return 9;
                case var _ when lat < 82.13956981:
                    return 8;
                case var _ when lat < 83.07199445:
                    return 7;
                case var _ when lat < 83.99173563:
                    return 6;
                case var _ when lat < 84.89166191:
                    return 5;
                case var _ when lat < 85.75541621:
                    return 4;
                case var _ when lat < 86.53536998:
                    return 3;
                case var _ when lat < 87.00000000:
                    return 2;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Keeps the remainder non-negative for a positive b when a is negative, e.g. Pmod(-3, 59)
        /// gives -3 + 59 = 56.
        /// </summary>
        int Pmod(int a, int b)
        {
            var result = a % b;
            if (a < 0)
                result += b;
            return result;
        }

        /// <summary>
        /// Moves a latitude beyond ±90 by a full turn, e.g. 354 becomes -6; in-range values pass
        /// through.
        /// </summary>
        double _CorrectLatitude(double lat)
        {
            if (lat > 90) return lat - 360;
            if (lat < -90) return lat + 360;
            return lat;
        }

        #endregion

        #region - MsgDecode() - Decode adsb packet -

        AircraftInfo MsgDecode(byte[] data)
        {
            var id = _GetID(data);
            if (!Aircrafts.TryGetValue(id, out var aircraft))
            {
                aircraft = new AircraftInfo(id);
                Aircrafts.Add(id, aircraft);
            }

            // dfformat is the top five bits of byte 5: 19 goes to velocity decoding; 0, 9 to 18
            // and 20 to 22 go to position decoding; any other value only leaves the aircraft
            // registered.
            int dfformat = data[5] >> 3;
            switch(dfformat)
            {
                case 0:
                case 9:
                case 10:
                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                case 16:
                case 17:
                case 18: 
                case 20:
                case 21:
                case 22:
                    _HandlePositionMessage(aircraft, data);
                    break;
                    
                case 19:
                    _HandleVelocityMessage(aircraft, data);
                    break;

                default:
                    break;
            }
                
            return aircraft;
        }

        private void _HandleVelocityMessage(AircraftInfo aircraft, byte[] data)
        {
            // stype is the low three bits of byte 5; 1 and 2 carry east-west and north-south
            // components, while 3 and 4 carry a heading and a speed directly.
            var stype = data[5] & 0b00000111;
            int airspeed = 0;
            double heading = 0.0;

            switch(stype)
            {
                case 1:
                case 2:
                {
                    // v_ew_dir[bit 14]
                    int v_ew_dir = (data[6] & 0b00000100) >> 2;
                    // v_ew_val[bit 15-24]
                    var v_ew_val = ((data[6] & 0b00000011) << 8) | data[7];
                    // For stype 2 each component is scaled by four before the shared minus one
                    // below, e.g. raw 101 becomes 401 and then 400.
                    if (stype == 2 && v_ew_val > 0)
                        v_ew_val = (v_ew_val - 1) * 4 + 1;
                    
                    // v_ns_dir[bit 25)]
                    var v_ns_dir = (data[8] & 0b10000000) >> 7;
                    // v_ns_val[bit 26-35]
                    var v_ns_val = ((data[8] & 0b01111111) << 3) | ((data[9] & 0b11100000) >> 5);
                    if (stype == 2 && v_ns_val > 0)
                        v_ns_val = (v_ns_val - 1) * 4 + 1;

                    // 0-1023
                    if (v_ew_dir == 1)
                        v_ew_val = -(v_ew_val - 1);
                    else
                        v_ew_val = v_ew_val - 1;

                    if (v_ns_dir == 1)
                        v_ns_val = -(v_ns_val - 1);
                    else
                        v_ns_val = v_ns_val - 1;

                    // Speed is the length of the signed east and north components, and heading is
                    // atan2(east, north) in degrees, running from -180 to 180 with west negative;
                    // e.g. east raw 101 direction 0 and north raw 1 give 100 and 0, speed 100 and
                    // heading about 90.
                    airspeed = (int)System.Math.Sqrt(v_ew_val * v_ew_val + v_ns_val * v_ns_val);
                    heading = System.Math.Atan2(v_ew_val, v_ns_val) * 57.2975;

                }
                    break;
                case 3:
                case 4:
                {
                    // Heading is a 10-bit fraction of a full turn, e.g. 256 gives 90 degrees; the
                    // speed field is used as read, and for stype 4 scaled by four (raw 101 becomes
                    // 401) with no minus one in this branch.
                    heading = (((data[6] & 0b00000011) << 8) | data[7]) * 360.0 / 1024.0;
                    airspeed = ((data[8] & 0b01111111) << 3) | ((data[9] & 0b11100000) >> 5);
                    if (stype == 4 && airspeed > 0)
                        airspeed = (airspeed - 1) * 4 + 1;
                }
                    break;

                default:
                    // An unrecognised subtype returns before any aircraft field or the velocity
                    // timestamp is touched.
                    Log.WriteConsole("Unknown SubType: {0}", stype);
                    return;
            }

            // Bit 3 of byte 9, vt_src, sets the sign; the 9-bit magnitude spans the low three bits
            // of byte 9 and the top six of byte 10, and is reduced by one.
            var vt_src = ((data[9] & 0b00001000) >> 3);
            var vs_magnitude = ((data[9] & 0b00000111) << 6) | ((data[10] & 0b11111100) >> 2);

            vs_magnitude -= 1;
            if (vt_src == 1)
                vs_magnitude = -vs_magnitude;

            aircraft.OnVelocityUpdate();
            aircraft.Airspeed = airspeed;
            aircraft.Heading = heading;

            // About 64 per step, rounded to a multiple of 50: raw 11 becomes 10, 10 × 1.28 = 12.8
            // rounds to 13, giving 650.
            var vs = 50 * (int)Math.Round(vs_magnitude * 1.28);
            aircraft.VerticalSpeed = vs;
        }

        private void _HandlePositionMessage(SquitterProcessor.AircraftInfo aircraft, byte[] data)
        {
            // alt gathers 12 bits, all of byte 6 and the high nibble of byte 7; f_bit, bit 2 of
            // byte 7, marks the compact position as even (0) or odd (1).
            int alt = data[6];
            alt <<= 4;
            alt += (data[7] & 0b11110000) >> 4;
            var f_bit  = (data[7] & 0b00000100) >> 2;

            // Decode 17 bits of latitude in CPR Format
            int lat_cpr = data[7] & 0b00000011;
            // lat_cpr and long_cpr are 17-bit values from 0 to 131071, which is why they are
            // divided by 131072 below.
            lat_cpr <<= 15;
            lat_cpr += (data[8] << 7);
            lat_cpr += data[9] >> 1;
            
            // Decode 17 bits of longitude in CPR format
            int long_cpr = data[9] & 0b00000001;
            long_cpr <<= 16;
            long_cpr += (data[10] << 8);
            long_cpr += data[11];

            // The matching timestamp is refreshed before the values are stored, and the other
            // parity's stored values are kept so the two can be paired.
            if (f_bit == 0)
            {
                aircraft.OnEvenPositionUpdate();
                aircraft.Latitude_Even = lat_cpr;      //Decode even latitude
                aircraft.Longitude_Even = long_cpr;    //Decode even longitude
            }
            else
            {
                aircraft.OnOddPositionUpdate();
                aircraft.Latitude_Odd = lat_cpr;       //Decode odd latitude
                aircraft.Longitude_Odd = long_cpr ;    //Decode odd longitude
            }
                        
            //Globally unambiguous position decoding
            if (aircraft.IsExpired) return;
            // The IsExpired check above lets decoding continue only when both an even and an odd
            // frame arrived within the last 300 seconds. j is the latitude zone index; with even
            // 93000 and odd 74158, (59 × 93000 − 60 × 74158) / 131072 = 7.9157, plus 0.5 floors to
            // 8.
            var j = (int)Math.Floor((59 * aircraft.Latitude_Even - 60 * aircraft.Latitude_Odd) * (1 / 131072.0) + 1 / 2.0);
            	            
            //Compute Latitude for latest frame
            var rlat_even = _CorrectLatitude(6.0 * (j % 60 + aircraft.Latitude_Even * (1 / 131072.0)));
            // Even zones are 6 degrees wide and odd zones 6.101694; continuing the example,
            // rlat_even = 6 × (8 + 93000/131072) ≈ 52.257 and rlat_odd ≈ 52.266.
            var rlat_odd = _CorrectLatitude(6.101694 * (j % 59 + aircraft.Latitude_Odd * (1 / 131072.0)));

            // Invalidity check
            if (Math.Abs(rlat_even) > 90 || Math.Abs(rlat_odd) > 90) return;			
            var nl_even = NL(rlat_even);
            var nl_odd = NL(rlat_odd);
            // If the two latitudes fall in different NL zones the pair cannot be combined, so the
            // method returns with position and altitude unchanged; in the example both give 36.
            if (nl_even != nl_odd) return;
            
            //Compute latitude, Resolve longitude     
            var rlat = (f_bit == 0) ? rlat_even : rlat_odd;
            // The zone count is NL for an even frame and NL minus 1 for an odd one, floored at 1,
            // and Dlon is the zone width; as nl_even equals nl_odd here, nl_adj is that shared
            // value either way.
            int nl = (f_bit == 0) ? nl_even : nl_odd - 1;
            if(nl < 1) nl = 1;
            
            double Dlon = 360.0 / nl;
            int nl_adj = (f_bit == 1) ? nl_odd : nl_even;
            // m is the longitude zone index; with even 51372, odd 50194 and NL 36, (51372 × 35 −
            // 50194 × 36) / 131072 + 0.5 ≈ 0.43 floors to 0, so an even frame gives rlon = 10 × (0
            // + 51372/131072) ≈ 3.919.
            int m = (int)System.Math.Floor((aircraft.Longitude_Even * (nl_adj - 1) - aircraft.Longitude_Odd * nl_adj) * (1 / 131072.0) + 1 / 2.0);            
            int loncpr_i = (int) ((f_bit == 1) ? aircraft.Longitude_Odd : aircraft.Longitude_Even);                   //assumes i eq f.
        	var rlon = Dlon * (Pmod(m, nl) + loncpr_i / 131072.0);
            // Longitudes past 180 move to the western side, e.g. 190 becomes -170.
            if(rlon > 180.0) rlon -= 360.0;
            
            // The previous fix is kept in the Old fields before the new one overwrites it.
            aircraft.LatitudeOld = aircraft.Latitude;
            aircraft.Latitude = rlat;
            aircraft.LongitudeOld = aircraft.Longitude;
            aircraft.Longitude = rlon;

            // decode altitude
            int altCode = ((alt & 0b111111100000) >> 1) + (alt & 0b1111);
            if ((alt & 0b10000) != 0) 
                aircraft.Altitude = 25 * altCode - 1000;
            else 
                aircraft.Altitude = null;
        }

        #endregion

        #region - AircraftInfo -

        /// <summary>
        /// Per-aircraft state shared by the decoders: raw even and odd CPR values, the last decoded
        /// fix and motion values, and the timestamps that decide whether an even/odd pair is recent
        /// enough to combine.
        /// </summary>
        public class AircraftInfo
        {
            public int ID { get; private set; }
            public long Latitude_Even = 0;
            public long Longitude_Even = 0;
            public long Latitude_Odd = 0;
            public long Longitude_Odd = 0;
            public double Latitude = 0;
            public double Longitude = 0;
            public int? Altitude;
            public int Airspeed;
            public double Heading;
            public int VerticalSpeed;
            public double LatitudeOld;
            public double LongitudeOld;

            public Time LastOddPositionUpdateTime = Time.Null;
            public Time LastEvenPositionUpdateTime = Time.Null;
            public Time LastVelocityUpdateTime = Time.Null;

            public AircraftInfo(Byte[] data)
            {
                ID = _GetID(data);
            }

            public AircraftInfo(int id)
            {
                this.ID = id;
            }

            public override string ToString()
            {      
                return "Aircraft[" 
                    + this.ID 
                    + ", Lt=" + Latitude 
                    + ", Lg=" + Longitude 
                    + ", Spd=" + Airspeed
                    + ", Hd=" + Heading
                    + ", VS=" + VerticalSpeed
                    + ", Valid=" + IsValid
                    + "]";
            }

            /// <summary>
            /// The cutoff is 300 seconds before the current application time; a position timestamp
            /// older than this counts as stale.
            /// </summary>
            static Time GetExpirationTime()
            {
                return Time.ApplicationTime - Time.FromSeconds(300);
            }

            public bool IsValid => !CheckExpiration();
            public bool IsExpired => CheckExpiration();
        
            /// <summary>
            /// Returns true when either position timestamp is null or older than the cutoff, and
            /// resets a stale one to Time.Null; IsValid, IsExpired and ToString go through here, so
            /// reading them can change the timestamps. The velocity timestamp is not considered.
            /// </summary>
            public bool CheckExpiration()
            {
                var expirationTime = GetExpirationTime();
                bool hasExpiration = false;
            
                if (LastOddPositionUpdateTime.IsNull || LastOddPositionUpdateTime < expirationTime)
                {
                    LastOddPositionUpdateTime = Time.Null;
                    hasExpiration = true;
                }
            
                if (LastEvenPositionUpdateTime.IsNull || LastEvenPositionUpdateTime < expirationTime)
                {
                    LastEvenPositionUpdateTime = Time.Null;
                    hasExpiration = true;
                }
            
                return hasExpiration;
            }

            /// <summary>
            /// Clearing stale stamps first means a fresh odd frame cannot pair with an even frame
            /// older than the cutoff.
            /// </summary>
            public void OnOddPositionUpdate()
            {
                CheckExpiration();
                LastOddPositionUpdateTime = Time.ApplicationTime;
            }

            public void OnEvenPositionUpdate()
            {
                CheckExpiration();
                LastEvenPositionUpdateTime = Time.ApplicationTime;
            }

            public void OnVelocityUpdate()
            {
                LastVelocityUpdateTime = Time.ApplicationTime;
            }
        }

        #endregion

    }
}
