/*
 * Each test gets a fresh temporary directory and a socat process that links two pseudo-terminals,
 * ttyA and ttyB, so bytes written to one come out of the other. xUnit makes a new instance of this
 * class for each test, so the constructor and Dispose wrap every test. The test opens ttyA as an
 * event-driven SerialConnection built from explicit settings and ttyB as a polling one built from
 * a profile. It then sends data both ways. socat must be on the PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Cardinal.Io;
using Xunit;

namespace Cardinal.Io.Tests
{
    // Two serial ports joined like a null-modem cable: a pty pair made by socat
    public class SerialConnectionTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
        private readonly Process _socat;

        public SerialConnectionTests()
        {
            _socat = Process.Start("socat", "-d -d pty,raw,echo=0,link=" + _dir + "/ttyA pty,raw,echo=0,link=" + _dir + "/ttyB");
            // Waits up to 100 × 50 ms = 5 s for the ttyB link, and ends silently if it never
            // appears.
            for (int i = 0; i < 100 && !File.Exists(_dir + "/ttyB"); i++)
                Thread.Sleep(50);
        }

        public void Dispose()
        {
            // WaitForExit makes sure socat has ended before the directory holding its links is
            // removed.
            _socat.Kill();
            _socat.WaitForExit();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void EventAndPollingEndsTalk()
        {
            SerialConnection byEvent = new SerialConnection(_dir + "/ttyA", 9600, 8, Parity.None, StopBits.One, Handshake.None, false);
            SerialPortProfile profile = new SerialPortProfile();
            profile.Port = _dir + "/ttyB";
            // Only Port is set, so every other setting comes from SerialPortProfile's defaults.
            SerialConnection byPoll = new SerialConnection(profile, true);
            Assert.True(byEvent.Connect());
            Assert.True(byPoll.Connect());

            // event end to polling end, a write right after another
            byEvent.WriteData(Encoding.ASCII.GetBytes("xpingx"), 1, 2);
            // Offsets 1 and 3, each with count 2, take "pi" and then "ng" from "xpingx". The
            // polling end must return them together as the four bytes "ping".
            byEvent.WriteData(Encoding.ASCII.GetBytes("xpingx"), 3, 2);
            // Polling.Read first offers a 5-byte buffer at offset 2, which leaves 3 bytes for 4
            // and must get -1. It then reads all 4 into a 16-byte buffer.
            Assert.Equal("ping", Polling.Read(byPoll, 4));

            // polling end to event end
            ManualResetEvent got = new ManualResetEvent(false);
            byte[] received = null;
            // The handler is added only after the first exchange, so it sees just "pong".
            byEvent.NotifyDataReceived += (s, e) => { received = e.ReceivedData; got.Set(); };
            byPoll.WriteData(Encoding.ASCII.GetBytes("pong"), 0, 4);
            Assert.True(got.WaitOne(5000));
            Assert.Equal("pong", Encoding.ASCII.GetString(received));

            // The polling end is only disposed, without Disconnect, so Dispose is run on an open
            // port.
            Assert.True(byEvent.Disconnect());
            Assert.False(byEvent.Connected);
            byPoll.Dispose();
        }
    }
}
