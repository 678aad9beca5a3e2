/*
 * Serial port rule that matches a fixed baud, parity, data bits and stop bits, and defers the data
 * check to a caller-supplied CanHandle delegate.
 */
using System;
using System.IO.Ports;

namespace lorriRo.SerialDevices
{
	public class GenericSerialPortRule : ISerialPortRule
	{
        public Func<SerialPortSample, bool> CanHandle { get; set; }

		public int RequiredBaud { get; set; }
		public Parity RequiredParity { get; set; }
		public int RequiredDataBits { get; set; }
		public StopBits RequiredStopBits { get; set; }

		public GenericSerialPortRule(int baud, int dataBits, Parity parity, StopBits stopBits)
		{
			RequiredBaud = baud;
			RequiredDataBits = dataBits;
			RequiredParity = parity;
			RequiredStopBits = stopBits;
		}

        public GenericSerialPortRule()
        {
            // Until a delegate is assigned, any CanHandle call throws InvalidOperationException.
            CanHandle = (str) => { throw new InvalidOperationException("CanHandle was not set."); };
        }

        /// <summary>
        /// The interface call is forwarded to the delegate property.
        /// </summary>
        bool ISerialPortRule.CanHandle(SerialPortSample sample)
        {
            return CanHandle(sample);
        }
    }
}
