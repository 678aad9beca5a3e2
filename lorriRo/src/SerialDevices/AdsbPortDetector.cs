/*
 * Wraps one candidate ADS-B input, either a UDP port or a Bluetooth port, and reports whether it
 * has started delivering ADS-B data. The constructor opens the port (hole-punching UDP first),
 * AdsbController's loop polls Test repeatedly, and ReleasePort closes the port and drops the
 * parser. Without network capability no port is created, so Test always returns false.
 */
using Android.Bluetooth;
using lorriRo.Adsb;
using lorriRo.Adsb.DualXGPS;
using lorriRo.Adsb.XPlane;
using lorriRo.Application;
using lorriRo.Data;
using System;
using System.Net.Sockets;

namespace lorriRo.SerialDevices
{
    public class AdsbPortDetector
    {
        /// <summary>
        /// Zero for the Bluetooth detector.
        /// </summary>
        public int PortNumber;
        public bool IsBluetooth;

        public ISmartSerialPort UdpSerialPort;
        public ISmartSerialPortBlueTooth BluetoothPort { get; private set; }
        AdsbMessageParser _parser;
        Func<bool> _testMethod;
        /// <summary>
        /// When set, the controller that should receive this port instead of AdsbController.
        /// </summary>
        public ISerialDeviceController OverrideController;
        /// <summary>
        /// Decremented by AdsbController's loop once per pass; Test is skipped until it reaches
        /// zero.
        /// </summary>
        public int DelayCount;

        public string Name
        {
            // Prefers the UDP port's name, then the Bluetooth port's, and is used in logs.
            get { return UdpSerialPort?.Name ?? BluetoothPort?.Name ?? "_NoPort_"; }
        }

        public override string ToString()
        {
            return "AdsbDet["+ PortNumber +", "+ IsBluetooth + ", "+ _testMethod +"]";
        }

        /// <summary>
        /// Port 0, no test method, no override and no delay.
        /// </summary>
        public static AdsbPortDetector CreateBlueToothDetector()
        {
            return new AdsbPortDetector(0, true, null, null, null, 0);
        }

        public AdsbPortDetector(int portNumber, int delayCount = 0)
            : this(portNumber, false, null, null, null, delayCount)
        {
        }

        public AdsbPortDetector(int portNumber, Func<bool> testMethod, ISmartSerialPort port, int delayCount = 0)
            : this(portNumber, false, testMethod, port, null, delayCount)
        {
        }

        public AdsbPortDetector(int portNumber, Func<bool> testMethod, ISmartSerialPort port, ISerialDeviceController controller, int delayCount = 0)
            : this(portNumber, false, testMethod, port, controller, delayCount)
        {
        }

        private AdsbPortDetector(int portNumber, bool isBluetooth, Func<bool> testMethod, ISmartSerialPort port, ISerialDeviceController controller, int delayCount = 0)
        {
            OverrideController = controller;

            // Each detector owns its parser, so bytes from different ports are never mixed.
            _parser = new AdsbMessageParser(7000);

            PortNumber = portNumber;
            IsBluetooth = isBluetooth;
            _testMethod = testMethod;
            DelayCount = delayCount;

            Log.Info("AdsbPortDetector Initializer {0}: portNumber{1}, isBluetooth{2}", this, portNumber, isBluetooth);

            if (Constants.IsNetworkCapable)
            {
                if (isBluetooth)
                {
                    BluetoothPort = new BlueToothSerialPort();
                }
                else
                {
                    // The hole is punched even when the caller supplies its own port object.
                    HolePuncher.PunchHole(portNumber);
                    if (port != null)
                    {
                        UdpSerialPort = port;
                    }
                    else
                        UdpSerialPort = new UDPSerialPort(portNumber);
                }
            }
        }

        /// <summary>
        /// Set by the Bluetooth callback and never cleared, so once data arrives every later Test
        /// for that port returns true.
        /// </summary>
        bool _bluetoothDataArrived;
        bool _bluetoothListenInit;
        void BluetoothDataArrived(byte[] data)
        {
            _bluetoothDataArrived = true;
        }

        /// <summary>
        /// Two stages: _Test checks that data arrived, then any test method has the final say.
        /// Exceptions return false so polling goes on.
        /// </summary>
        public bool Test()
        {
            try
            {
                bool result = _Test();
                if (result)
                {
                    if (_testMethod != null)
                    {
                        result = _testMethod.Invoke();
                    }
                }

                return result;
            }
            catch(Exception e)
            {
                Log.Error("AdsbPortDetect.Test() - exception: {0}, {1}", Name, e);
                return false;
            }
        }

        /// <summary>
        /// The Bluetooth branch starts listening once, then reports the flag. For UDP, the bytes
        /// read are used up here; with a test method any non-empty read passes, because the method
        /// judges next. Otherwise the parser must yield at least one message.
        /// </summary>
        private bool _Test()
        {
            if (BluetoothPort != null)
            {
                if (!_bluetoothListenInit)
                {
                    BluetoothPort.ListenOnce("_Test:"+ BluetoothPort.Name, BluetoothDataArrived);
                    _bluetoothListenInit = true;
                }
                if (_bluetoothDataArrived)
                {
                    Log.Info("Auto-Detected BlueTooth ADSB device, possibly...");
                }
                return _bluetoothDataArrived;
            }

            byte[] bytes = null;
            if (UdpSerialPort != null && UdpSerialPort.IsOpen)
            {
                bytes = UdpSerialPort.ReadExistingBytes();
            }
            else if (BluetoothPort != null && BluetoothPort.IsOpen)
            {
                bytes = BluetoothPort.ReadExistingBytes();
            }

            if (bytes != null && bytes.Length > 0)
            {
                if (_testMethod != null)
                {
                    return true;
                }
                _parser.Consume(bytes, bytes.Length);
                if (_parser.Parse().Count > 0)
                {
                    Log.Info("ADSB Auto-Detected Port#: {0}", PortNumber);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Closes and nulls both ports, then resets and drops the parser; after this, Test returns
        /// false.
        /// </summary>
        public void ReleasePort()
        {
            Log.Info("Autodetect Service Releasing Port: {0}, Bluetooth: {1}", PortNumber, IsBluetooth);

            try
            {
                if (UdpSerialPort != null)
                {
                    UdpSerialPort.Close();
                    UdpSerialPort.Dispose();
                    UdpSerialPort = null;
                }

                if (BluetoothPort != null)
                {
                    BluetoothPort.Close();
                    BluetoothPort.Dispose();
                    BluetoothPort = null;
                }

                _parser.Reset("ReleasePort");
                _parser = null;
            }
            catch (Exception ex)
            {
                Log.Error("AdsbPortDetector.ReleasePort() - failed: {0}, {1}, {2}", PortNumber, IsBluetooth, ex);
            }
        }

		/// <summary>
		/// Parses one sample and resets, so each sample is judged on its own bytes.
		/// </summary>
		bool CanHandle(SerialPortSample sample)
		{
			Utilities.CheckArgumentNotNull("sample", sample);

            _parser.Consume(sample.Bytes, sample.Bytes.Length);
            var result = _parser.Parse().Count != 0;
            _parser.Reset("Detect-CanHandle");
            return result;
		}
    }
}
