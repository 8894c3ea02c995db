/*
 * Holds an address and port as an XML-serializable profile of type IP, defaulting to loopback on
 * port 10001. The IPAddress object itself is XmlIgnore; it travels as the string property Address,
 * written as the IPAddress element and parsed back on load.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Net;
using System.Net.Sockets;

namespace Cardinal.Io
{
    [Serializable]
    public class TcpIpProfile : CommunicationProfile 
    {
        private IPAddress _address;        
        private int _port;

        public TcpIpProfile() : base(CommunicationType.IP) 
        {
            _address = IPAddress.Loopback;
            _port = 10001;
        }

        [XmlIgnore]
        public IPAddress IpAddress 
        {
            get { return _address; }
            set { _address = value; }
        }

        [XmlElement("IPPort")]
        public int Port 
        {
            get { return _port; }
            set { _port = value; }
        }

        [XmlIgnore]
        public IPEndPoint EndPoint 
        {
            // Builds a new endpoint on every read, so later address or port changes show up.
            get { return new IPEndPoint(_address, _port); }
        }

        [XmlElement("IPAddress")]
        public string Address 
        {
            get { return _address.ToString(); }
            // IPAddress.Parse throws FormatException on text that is not an address, which makes
            // deserialization fail.
            set { _address = IPAddress.Parse(value); }
        }
    }
}
