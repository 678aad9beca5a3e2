/*
 * XML-serializable settings for one NMEA output port: port name, baud rate, output mode and a list
 * of custom sentence types. Description and ToString format these for display. GetDefaultSettings
 * builds an Extended-mode, 4800-baud entry for a given port.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace lorriRo.SerialDevices
{
    [System.Serializable, System.Xml.Serialization.XmlRootAttribute("NmeaOutputPortSettings")]
    public class NmeaOutputPortSettings
    {
        /// <summary>
        /// The list is created here so it is never null after construction, including when an XML
        /// serializer builds the object.
        /// </summary>
        public NmeaOutputPortSettings()
        {
            CustomSentenceTypes = new List<NmeaSentenceType>();
        }


        [System.Xml.Serialization.XmlElement(ElementName = "PortName")]
        public string PortName { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "BaudRate")]
        public int BaudRate { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "Mode")]
        public NmeaOutputMode Mode { get; set; }

        [System.Xml.Serialization.XmlElement(ElementName = "CustomSentenceTypes")]
        public List<NmeaSentenceType> CustomSentenceTypes { get; set; }

        public string Description()
        {
            if (Mode == NmeaOutputMode.Off)
            {
                return "off";
            }
            // For example, 4800 baud in Extended mode gives "4800, Extended".
            return BaudRate + ", " + Mode;
        }


        public override string ToString()
        {
            return "NMEAOutSetting[" + this.PortName + ", " + BaudRate + "bps, " + Mode + "]";
        }


        public static NmeaOutputPortSettings GetDefaultSettings(string portName)
        {
            return new NmeaOutputPortSettings
                {
                    BaudRate=4800,
                    CustomSentenceTypes=NmeaOutputController.ExtendedSentenceTypes.ToList(),
                    Mode=NmeaOutputMode.Extended,
                    PortName=portName
                    
                };
        }
    }
}
