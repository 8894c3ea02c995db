/*
 * Round-trips both connection profiles through XmlSerializer. Each test checks the serialized
 * element names and values, then the fields read back. The TCP test expects the elements IPAddress
 * and IPPort rather than the property names Address and Port. It also expects the read-back
 * profile to rebuild its EndPoint and report its CommunicationType.
 */
using System.IO;
using System.IO.Ports;
using System.Xml.Serialization;
using Cardinal.Io;
using Xunit;

namespace Cardinal.Io.Tests
{
    public class ProfileTests
    {
        // Serialize, check the element names, and read back
        private static T RoundTrip<T>(T profile, params string[] elements)
        {
            XmlSerializer xs = new XmlSerializer(typeof(T));
            StringWriter sw = new StringWriter();
            xs.Serialize(sw, profile);
            foreach (string element in elements)
                Assert.Contains("<" + element + "<", sw.ToString());
            return (T)xs.Deserialize(new StringReader(sw.ToString()));
        }

        [Fact]
        public void SerialPortProfileGoesThroughXml()
        {
            SerialPortProfile p = new SerialPortProfile();
            p.Port = "COM3";
            p.Baud = 115200;
            p.DataBits = 7;
            p.Parity = Parity.Even;
            p.StopBits = StopBits.Two;
            p.FlowControl = Handshake.XOnXOff;

            SerialPortProfile back = RoundTrip(p, "Port>COM3", "Baud>115200", "DataBits>7", "Parity>Even", "StopBits>Two", "FlowControl>XOnXOff");
            // Type is never set on the profile, so the serial type comes from the class itself and
            // survives the XML.
            Assert.Equal(CommunicationProfile.CommunicationType.Serial, back.Type);
            // Comparing two object arrays checks all six settings in one assert, including the
            // enum values, which come back from their names.
            Assert.Equal(new object[] { "COM3", 115200, 7, Parity.Even, StopBits.Two, Handshake.XOnXOff },
                new object[] { back.Port, back.Baud, back.DataBits, back.Parity, back.StopBits, back.FlowControl });
        }

        [Fact]
        public void TcpIpProfileGoesThroughXml()
        {
            TcpIpProfile p = new TcpIpProfile();
            p.Address = "192.168.1.20";
            p.Port = 502;

            TcpIpProfile back = RoundTrip(p, "IPAddress>192.168.1.20", "IPPort>502");
            Assert.Equal(CommunicationProfile.CommunicationType.IP, back.Type);
            // EndPoint is built from the read-back address and port and formats as "address:port".
            Assert.Equal("192.168.1.20:502", back.EndPoint.ToString());
        }
    }
}
