/*
 * Decodes binary packets whose byte 2 is a packet type, writing most values straight into
 * CurrentState.Aircraft and returning only pitch and roll to the caller. Fields are big-endian
 * signed 16-bit pairs, mostly in tenths, and 0x7F 0xFF marks a missing value. Packets of 24 bytes
 * or more add air data and may set the connected ADS-B type, and a type above 1 adds angle of
 * attack and temperature. ParseAOA handles the short packet that carries only those two values.
 */
using System;
using lorriRo.Adsb;
using static lorriRo.Application.Settings;

namespace lorriRo.SerialDevices
{
    public class GyroParseriLevil : IGyroParser
    {
        public string Name {
            get { return "iLevel"; }
        }

        public bool Parse(string line, out int pitch, out int roll)
        {
            throw new NotSupportedException();
        }


        public bool ParseBytes(byte[] data, out int pitch, out int roll)
        {
            bool hasPitchRoll = true;
            byte dataType = data[2];
            // Needs a type of at least 1 and at least 16 bytes, otherwise nothing is written and
            // false is returned; data[2] is read before the length is checked, so input under 3
            // bytes throws.
            if (dataType >= 1 && data.Length >= 16) {
                // If attitude is missing, the other fields are still applied but the method
                // returns false, so the caller keeps its previous pitch and roll.
                if (data[4] == 0x7f && data[5] == 0xff) {
                    roll = 0;
                    pitch = 0;
                    hasPitchRoll = false;
                } else {
                    // Bytes 0xFF 0x38 form -200, so roll becomes 20; integer division truncates
                    // toward zero.
                    roll = -((short)((data[4] << 8) | data[5])) / 10;
                    pitch = ((short)((data[6] << 8) | data[7]) / 10);
                }
                if (isValid(data[8], data[9])) {
                    CurrentState.Aircraft.MagneticHeading = (short) ((data[8] << 8) | data[9]) / 10;
                }
                if (isValid(data[10], data[11])) {
                    CurrentState.Aircraft.Slip = (short) ((data[10] << 8) | data[11]) / 10;
                }
                if (isValid(data[12], data[13])) {
                    CurrentState.Aircraft.TurnRateDegPerSecViaADSB = (short) ((data[12] << 8) | data[13]) / 10;
                }
                if (isValid(data[14], data[15])) {
                    float gLoad = (short) ((data[14] << 8) | data[15]) / 10F;
                    // A G load outside ±100 is discarded and the previous value is kept.
                    if (!(gLoad > 100F) && !(gLoad < -100F)) {
                        CurrentState.Aircraft.GLoad = gLoad;
                    }
                }
                if (data.Length >= 24) {
                    // Marks the connection as iLevil only while no specific type has been set.
                    if (AdsbDevice.ActiveInstance.ConnectedAdsbType == Wifi.Brand.AutoDetect ||
                 AdsbDevice.ActiveInstance.ConnectedAdsbType == Wifi.Brand.UnknownType ||
                 AdsbDevice.ActiveInstance.ConnectedAdsbType == 0) {
                        AdsbDevice.ActiveInstance.ConnectedAdsbType = Wifi.Brand.iLevil;
                    }

                    if (isValid(data[16], data[17])) {
                        CurrentState.Aircraft.IndicatedAirspeed = Speed.FromKnots((short) ((data[16] << 8) | data[17]) / 10); // in Knots
                    }
                    // Pressure altitude is in whole feet, not tenths, and uses 0xFF 0xFF rather
                    // than 0x7F 0xFF as its missing marker.
                    if (!(data[18] == 0xff && data[19] == 0xff)) {
                        CurrentState.Aircraft.PressureAltitude = Altitude.FromFeet((short) ((data[18] << 8) | data[19])); // in Feet
                    }
                    if (isValid(data[20], data[21])) {
                        CurrentState.Aircraft.VerticalAirspeedPressure = VerticalSpeed.FromFPM((short) ((data[20] << 8) | data[21])); // in fpm
                    }
                    if (dataType > 1) {
                        if (!(data[22] == 0xff)) {
                            CurrentState.Aircraft.AngleOfAttack = data[22];          // in degrees
                        }
                        if (!(data[23] == 0xff)) {
                            // adjust by 50 degrees
                            CurrentState.Aircraft.OutsideAirTemperature = data[23] - 50;     // in Celsius
                        }
                    }

                                
                }

                return hasPitchRoll;
            }

            roll = 0;
            pitch = 0;
            return false;

        }

        /// <summary>
        /// Only the exact pair 0x7F 0xFF means missing; every other pair is valid, including 0xFF
        /// 0xFF (-1).
        /// </summary>
        private bool isValid(byte v1, byte v2) {
            if (v1 == 0x7f && v2 == 0xff) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Byte 4 is angle of attack and byte 5 is temperature offset by 50, so 65 gives 15 °C. A
        /// value of 0xFF resets the field to its default rather than keeping the old value. The
        /// data must have at least 6 bytes.
        /// </summary>
        public void ParseAOA(byte[] data) {
            byte angleOfAttack = data[4];
            if (angleOfAttack == 0xff) {
                CurrentState.Aircraft.AngleOfAttack = default;
            } else {
                CurrentState.Aircraft.AngleOfAttack = angleOfAttack;
            }

            byte oat = data[5];
            if (oat == 0xff) {
                CurrentState.Aircraft.OutsideAirTemperature = default;
            } else {
                CurrentState.Aircraft.OutsideAirTemperature = (oat - 50);
            }
        }

    }
}
