/*
 * Holds serial port settings as an XML-serializable profile of type Serial, which SerialConnection
 * turns into a SerialPort. Each property maps one-to-one onto a private field and an XML element.
 * The parameterless constructor, which XmlSerializer needs, sets the defaults: 9600 baud, 8 data
 * bits, no parity, one stop bit and no handshake. The port name stays empty until it is set.
 */
using System;
using System.IO.Ports;
using System.Xml;
using System.Xml.Serialization;

namespace Cardinal.Io
{
    [Serializable]
    public sealed class SerialPortProfile : CommunicationProfile
    {
        // Internal folding
        private string _port;                                   // Port number  
        private int _baud;                                      // Baud Rate
        private Parity _parity;                                 // parity
        private int _dataBits;                                  // databits
        private StopBits _stopBits;                             // Stop bits
        private Handshake _handshake;                           // Handshake control protocol

        [XmlElement("Port")]
        public string Port
        {
            get { return _port; }
            set { _port = value; }
        }

        [XmlElement("Baud")]
        public int Baud
        {
            get { return _baud; }
            set { _baud = value; }
        }

        [XmlElement("DataBits")]
        public int DataBits
        {
            get { return _dataBits; }
            set { _dataBits = value; }
        }

        [XmlElement("Parity")]
        public Parity Parity
        {
            get { return _parity; }
            set { _parity = value; }
        }

        [XmlElement("StopBits")]
        public StopBits StopBits
        {
            get { return _stopBits; }
            set { _stopBits = value; }
        }

        /// <summary>
        /// The element is named FlowControl although it sets the port's Handshake mode, so XML
        /// files must use this name.
        /// </summary>
        [XmlElement("FlowControl")]
        public Handshake FlowControl
        {
            get { return _handshake; }
            set { _handshake = value; }
        }

        /// <summary>
        /// These defaults also fill any element that is absent from the XML being read.
        /// </summary>
        public SerialPortProfile()
            : base(CommunicationType.Serial)
        {
            _port = "";
            _baud = 9600;
            _parity = Parity.None;
            _dataBits = 8;
            _stopBits = StopBits.One;
            _handshake = Handshake.None;
        }        
    }
}
