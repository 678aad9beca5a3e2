/*
 * Pushes a wanted transceiver setup (code, N-number, squawk, transmit enable, optional ident) to a
 * device over UDP and waits for confirmation. UpdateTransceiver pauses map rendering, tries a
 * handshake method, then optionally a burst fallback. The handshake is driven by static handlers
 * called from outside: StatusMessageReceived sends the prepared message once an update is
 * initiated, and SkyGuardTwxACKReceived marks success. SkyGuardTwxDataReceived refreshes
 * CurrentTransceiverState, which also counts as confirmation when it matches the request and no
 * ident was asked for. All this state is static, so overlapping updates would share it.
 */
using System;
using System.Collections.Generic;
using lorriRo.Adsb;

namespace lorriRo.SerialDevices
{
    /// <summary>
    /// Wanted or reported transceiver fields; the strings default to empty rather than null so Trim
    /// in ToString has something to work on.
    /// </summary>
    public class AdsbTransceiverState
    {
        public string NNumber = "";
        public string TransponderCode = "";
        public string SquawkCode = "";
        public bool TransmitterEnabled;

        /// <summary>
        /// Field-by-field copy; strings are immutable, so the copy is independent of the original.
        /// </summary>
        public AdsbTransceiverState Copy()
        {
            return new AdsbTransceiverState
            {
                TransmitterEnabled = TransmitterEnabled
                            ,
                NNumber = NNumber
                            ,
                TransponderCode = TransponderCode
                            ,
                SquawkCode = SquawkCode
            };
        }

        /// <summary>
        /// Serves as the equality key between a request and CurrentTransceiverState; trimming makes
        /// space padding irrelevant, e.g. "N123    " matches "N123".
        /// </summary>
        public override string ToString()
        {
            return TransmitterEnabled + "," + NNumber.Trim() + "," + TransponderCode.Trim() + "," + SquawkCode.Trim();
        }
    }

    public class SkyGuardTWXController
    {
        /// <summary>
        /// While false, OpenConnectionIfNeeded builds the UDP endpoint and socket.
        /// </summary>
        private static bool s_IsSerialConnection = false;
        /// <summary>
        /// Progress of one handshake: Step1 is set by the standard method, Step2 and Step3 when a
        /// status message arrives and the message is sent, and Step4 when an ACK follows the send.
        /// </summary>
        public enum UpdateStateENUM
        {
            Step0_NoUpdatePending,
            Step1_UpdateInitiated,
            Step2_DeviceIndicatedReadyForUpdate,
            Step3_UpdatedDataSent,
            Step4_DeviceAcknowledgedUpdateSuccess
        }


        private static System.Net.IPEndPoint _skyGuardEndPoint = null;
        private static System.Net.Sockets.Socket _skyGuardSocket = null;
        /// <summary>
        /// Holds the encoded message from PrepareSkyGuardUpdateMsgVer1; each send uses whatever was
        /// prepared last.
        /// </summary>
        private static byte[] _skyGuardUpdateMsg = new byte[23];
        public static SkyGuardTWXController.UpdateStateENUM UpdateState;
        public static Time LastUpdateStatusChange;

        /// <summary>
        /// Rendering stays stopped for the whole update and restarts in finally even on exceptions.
        /// numNormalAttempts of 0 skips the handshake entirely, and any exception makes the result
        /// false.
        /// </summary>
        public static bool UpdateTransceiver(AdsbTransceiverState state, bool sendIdent, int numNormalAttempts, bool useFallBackIfNeeded)
        {
            bool success = false;

            try
            {
                var dev = AdsbController.GetActiveDevice(); //just to verify
                CurrentState.AviationMap.StopRendering(state, "UpdatingTWX");

                // Attempts share one socket; it is closed only after the loop, before the fallback
                // opens its own.
                for (int i = 0; i < numNormalAttempts && !success; i++)
                {
                    success = UpdateTransceiverStandardMethod(state, sendIdent);
                }

                CloseConnection();

                if (!success  &&  useFallBackIfNeeded)
                {
                    success = UpdateTransceiverFallbackMethod(state, sendIdent);
                }

                CloseConnection();                
            }
            catch (Exception x)
            {
                Log.Error("UpdateTransceiverAndWaitTilDone - failed with exception: {0}", x);
                success = false;
            }
            finally
            {
                CloseConnection();
                CurrentState.AviationMap.StartRendering(state, "UpdatingTWX");
            }
            return success;
        }

        public static bool UpdateTransceiverFallbackMethod(AdsbTransceiverState state, bool sendIdent)
        {
            // Fallback skips the status step: the message is prepared and sent repeatedly without
            // waiting for the device to ask.
            PrepareSkyGuardUpdateMsgVer1(state, sendIdent);

            OpenConnectionIfNeeded();

            //send a burst to the skyguard
            double offset = Time.ApplicationTime.Milliseconds + 1200;
            while (Time.ApplicationTime.Milliseconds < offset)
            {
                Time.UpdateApplicationTime();
                // Each send also sets Step3, so an ACK arriving from the burst can move the state
                // to Step4.
                SendUpdateMessage(false);
                Utilities.ThreadSleep(25);
            }

            Log.Info("UpdateTransceiverFallbackMethod() - sent Update Msg Burst");

            CloseConnection();

            //check against current state
            offset = Time.ApplicationTime.Milliseconds + 2000;
            bool abortWait = false;
            while (!abortWait)
            {
                Time.UpdateApplicationTime();
                if (Time.ApplicationTime.Milliseconds > offset) //timeout
                {
                    abortWait = true;
                }
                else if (CurrentTransceiverState.ToString() == state.ToString() && !sendIdent)    //target state ACK'd
                {
                    abortWait = true;
                }
                else if (UpdateState == UpdateStateENUM.Step4_DeviceAcknowledgedUpdateSuccess)    //target state ACK'd
                {
                    abortWait = true;
                }
                else
                {
                    abortWait = false;
                    Utilities.ThreadSleep(50);
                }
            }

            // With sendIdent true a matching state is not enough, since CurrentTransceiverState
            // has no ident field; only an ACK counts.
            bool success = UpdateState == UpdateStateENUM.Step4_DeviceAcknowledgedUpdateSuccess
                            || (CurrentTransceiverState.ToString() == state.ToString() && !sendIdent);

            if (success)
            {
                Log.Info("SkyGuardTWXController.UpdateTransceiverFallbackMethod() - succeeded: {0}", state);
            }
            else
            {
                Log.Warn("SkyGuardTWXController.UpdateTransceiverFallbackMethod() - FAILED: {0}", state);
            }
            return success;
        }

        public static bool UpdateTransceiverStandardMethod(AdsbTransceiverState state, bool sendIdent)
        {
            // The message is prepared before Step1 is set, so a status message arriving at once
            // sends the new data and not the previous message.
            OpenConnectionIfNeeded();
            PrepareSkyGuardUpdateMsgVer1(state, sendIdent);

            Log.Info("SkyGuardTWXController.UpdateTransceiverStandardMethod() - called: {0}, {1}", state, sendIdent);
            SetUpdateState(UpdateStateENUM.Step1_UpdateInitiated, true);

            //wait or time out
            double offset = Time.ApplicationTime.Milliseconds + 2500;
            bool abortWait = false;
            while (!abortWait)
            {
                Time.UpdateApplicationTime();
                Utilities.ThreadSleep(40);
                Platform.Instance.DoEvents("SkyGuardTWXCtrlr.UpdateTxStndrd");
                if (Time.ApplicationTime.Milliseconds > offset) //timeout
                {
                    abortWait = true;
                }
                else if (UpdateState == UpdateStateENUM.Step4_DeviceAcknowledgedUpdateSuccess)    //target state ACK'd
                {
                    abortWait = true;
                }
                else if (CurrentTransceiverState.ToString() == state.ToString() && !sendIdent)    //target state ACK'd
                {
                    abortWait = true;
                }
                else
                {
                    abortWait = false;
                }
            }

            bool success = UpdateState == UpdateStateENUM.Step4_DeviceAcknowledgedUpdateSuccess || (CurrentTransceiverState.ToString() == state.ToString() && !sendIdent);
            if (success)
            {
                Log.Info("SkyGuardTWXController.UpdateTransceiverStandardMethod() - message confirmed");
                return success;
            }
            Log.WarnLimited("SkyGuardTWXController.UpdateTransceiverStandardMethod() - message NOT confirmed!");
            return success;
        }

        public static void StatusMessageReceived(byte[] bytes)
        {
            // Only reacts while Step1 is set, so repeated status messages trigger one send per
            // attempt.
            if (UpdateState == UpdateStateENUM.Step1_UpdateInitiated)
            {
                SetUpdateState(UpdateStateENUM.Step2_DeviceIndicatedReadyForUpdate, true);
                SendUpdateMessage(true);
            }
        }

        /// <summary>
        /// Builds the endpoint and socket only when the endpoint is null; the address comes from
        /// settings, and IPAddress.Parse throws on malformed text, which UpdateTransceiver catches.
        /// </summary>
        private static void OpenConnectionIfNeeded()
        {
            if (s_IsSerialConnection == false)
            {
                if (_skyGuardEndPoint == null)
                {
                    _skyGuardEndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(CurrentState.Settings.SkyGuardTWXAddress), 2000);
                    _skyGuardSocket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
                }
            }
        }

        /// <summary>
        /// Nulling both fields makes the next OpenConnectionIfNeeded create a fresh socket; errors
        /// from Close are swallowed.
        /// </summary>
        private static void CloseConnection()
        {
            if (_skyGuardSocket != null)
            {
                try
                {
                    _skyGuardSocket.Close();
                    _skyGuardEndPoint = null;
                    _skyGuardSocket = null;
                }
                catch { }
            }
        }

        /// <summary>
        /// Opens if needed, so it also works after a close. The state is set before SendTo so a
        /// fast ACK is matched against Step3.
        /// </summary>
        public static void SendUpdateMessage(bool logIt)
        {
          
            OpenConnectionIfNeeded();
            SetUpdateState(UpdateStateENUM.Step3_UpdatedDataSent, logIt);
            _skyGuardSocket.SendTo(_skyGuardUpdateMsg, _skyGuardUpdateMsg.Length, System.Net.Sockets.SocketFlags.None, _skyGuardEndPoint);
        }

        private static Time s_TimeOfLastACKRx;
        /// <summary>
        /// Logging happens at most once per 100 ms; the state moves to Step4 only after a send, so
        /// ACKs at other times are ignored.
        /// </summary>
        public static void SkyGuardTwxACKReceived(byte[] bytes)
        {
            if (Time.ApplicationTime.Milliseconds >= (s_TimeOfLastACKRx.Milliseconds + 100))
            {
                s_TimeOfLastACKRx = Time.ApplicationTime;
                Log.Info("SkyGuardTWXController.SkyGuardTwxACKReceived(): {0}", UpdateState);
            }

            if (UpdateState == UpdateStateENUM.Step3_UpdatedDataSent)
            {
                SetUpdateState(UpdateStateENUM.Step4_DeviceAcknowledgedUpdateSuccess, true);
            }
        }

        private static void SetUpdateState(UpdateStateENUM newState, bool logIt)
        {
            if(logIt)
                Log.Info("SkyGuardTWXController.SetUpdateState(): {0}", newState);
            UpdateState = newState;
        }

        /// <summary>
        /// Last state reported by the device, overwritten in place by SkyGuardTwxDataReceived.
        /// </summary>
        public static AdsbTransceiverState CurrentTransceiverState = new AdsbTransceiverState();
        public static void SkyGuardTwxDataReceived(byte[] bytes)
        {
            // Only 25-byte packets are parsed; anything else is ignored and leaves the state
            // unchanged.
            if (bytes.Length == 25)
            {
                int devStatus1 = bytes[5];
                int devStatus2 = bytes[6];
                byte tmpTransceiverEnableStatus = bytes[7];
                CurrentTransceiverState.TransmitterEnabled = tmpTransceiverEnableStatus != 0;
                bool devIsGPSSensorPresent = (bytes[8] == 1);
                bool devIsBaroSensorPresent = (bytes[9] == 1);
                // Bytes 10-17 are the N-number and 18-21 the squawk as ASCII; bytes 22-24 become
                // six uppercase hex digits, e.g. A1 2B 03 gives "A12B03".
                CurrentTransceiverState.NNumber = System.Text.Encoding.ASCII.GetString(bytes, 10, 8);
                CurrentTransceiverState.SquawkCode = System.Text.Encoding.ASCII.GetString(bytes, 18, 4);
                CurrentTransceiverState.TransponderCode = bytes[22].ToString("X2") + bytes[23].ToString("X2") + bytes[24].ToString("X2");

                // Values above 1 still count as enabled; both that case and zero are only logged.
                if (tmpTransceiverEnableStatus > 1)
                {
                    Log.WarnLimited("SkyGuard Enable byte has unexpected value: {0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}", tmpTransceiverEnableStatus, devStatus1, devStatus2, devIsGPSSensorPresent, devIsBaroSensorPresent, CurrentTransceiverState.NNumber, CurrentTransceiverState.SquawkCode, CurrentTransceiverState.TransponderCode);
                }
                else if (tmpTransceiverEnableStatus == 0)
                {
                    Log.WarnLimited("SkyGuard disabled: {0}, {1}, {2}, {3}, {4}, {5}, {6}", devStatus1, devStatus2, devIsGPSSensorPresent, devIsBaroSensorPresent, CurrentTransceiverState.NNumber, CurrentTransceiverState.SquawkCode, CurrentTransceiverState.TransponderCode);
                }
            }
        }

        /// <summary>
        /// Builds the 20-byte payload: two fixed header bytes, code bytes at 2, N-number
        /// space-padded to 8 at 5, squawk padded to 4 at 13, enable at 17, a fixed byte at 18,
        /// ident at 19; empty fields stay zero. The result is encoded by MessageEncoder and
        /// replaces _skyGuardUpdateMsg.
        /// </summary>
        public static void PrepareSkyGuardUpdateMsgVer1(AdsbTransceiverState state, bool sendIdent)
        {
            byte[] msg = new byte[20];

            msg[0] = 0x99;
            msg[1] = 0x31;

            // A six-digit code such as "A12B03" gives three bytes, filling offsets 2 to 4.
            byte[] bytes = GetBytesFromHexString(state.TransponderCode);
            if (bytes.Length > 0)
            {
                bytes.CopyTo(msg, 2);
            }

            if (!string.IsNullOrEmpty(state.NNumber))
            {
                char padChar = System.Convert.ToChar(" ");
                System.Text.Encoding.ASCII.GetBytes(state.NNumber.PadRight(8, padChar)).CopyTo(msg, 5);
            }

            if (!string.IsNullOrEmpty(state.SquawkCode))
            {
                char padChar = System.Convert.ToChar(" ");
                System.Text.Encoding.ASCII.GetBytes(state.SquawkCode.PadRight(4, padChar)).CopyTo(msg, 13);
            }

            if (state.TransmitterEnabled)
                msg[17] = 0x01;
            else
                msg[17] = 0x00;

            msg[18] = 0x11;

            if (sendIdent)               
                msg[19] = 0x01;
            else
                msg[19] = 0;

            _skyGuardUpdateMsg = MessageEncoder.EncodeButNoInternalEscapesCauseOfSkyguardBug(msg);
        }

        /// <summary>
        /// BitConverter gives uppercase pairs separated by dashes, e.g. {0x0A, 0x1B} becomes
        /// "0A-1B".
        /// </summary>
        public static string GetHexStringFromByteArray(byte[] bytes)
        {
            return System.BitConverter.ToString(bytes);
        }

        /// <summary>
        /// Parses two characters at a time in base 16; null or empty gives an empty array, an odd
        /// trailing character is ignored, and a non-hex pair makes Convert.ToByte throw
        /// FormatException.
        /// </summary>
        public static byte[] GetBytesFromHexString(string hex)
        {
            if (string.IsNullOrEmpty(hex))
            {
                return new byte[0];
            }
            else
            {
                byte[] bytesToReturn = new byte[hex.Length / 2];

                for (int i = 0; i < hex.Length / 2; i++)
                {
                    string temp = hex.Substring(i * 2, 2);
                    bytesToReturn[i] = System.Convert.ToByte(temp, 16);
                }

                return bytesToReturn;
            }
        }

    }
}
