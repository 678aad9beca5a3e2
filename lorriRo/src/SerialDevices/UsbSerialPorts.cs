/*
 * Helpers for USB serial ports. GetBuiltinPorts returns one shared, lazily created list of names,
 * which SmartSerialPort subtracts from usable ports; as shown, nothing adds to it. GetFtdiPorts
 * passes an FTDI key test to SearchActiveDevices, which as written returns an empty array.
 */
using Android.Bluetooth;
using Android.Content;
using Android.Hardware.Usb;
using Android.OS;
using Android.Widget;
using Java.Lang;
using Java.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace lorriRo.SerialDevices
{
    public static class UsbSerialPorts
    {

        public static string[] GetFtdiPorts()
        {
            return (SearchActiveDevices(IsFtdi ));
        }

        private static List<string> _builtInPorts;

        /// <summary>
        /// The same list instance is returned on every call, so any caller that adds to it changes
        /// the result for all later callers.
        /// </summary>
        public static List<string> GetBuiltinPorts()
        {
            if( _builtInPorts == null )
            {
                _builtInPorts = new List<string>();
            }

            return ( _builtInPorts );
        }

        private static bool IsFtdi( string key )
        {
            if( key.Equals("Drivers\\USB\\ClientDrivers\\FTDI_DEVICE", StringComparison.OrdinalIgnoreCase) )
            {
                return true;
            }

            return false;
        }

        private static string[] SearchActiveDevices(Func<string, bool> keySelector)
        {
            List<string> activePorts = new List<string>();

            return (activePorts.ToArray());
        }
    }
}
