/*
 * A command-line example that opens a Cardinal.Io connection over TCP or a serial port, sends the
 * fourth argument as ASCII, prints whatever arrives in the next three seconds, then disconnects.
 * On the TCP path one ManualResetEvent is shared by the connect and disconnect handlers. It is
 * waited on after Connect, reset, and waited on again after Disconnect. The serial path waits on
 * no event and prints "connected" as soon as Connect returns.
 */
using System;
using System.Text;
using System.Threading;
using Cardinal.Io;

namespace Example
{
    // Sends TEXT over TCP or a serial port and prints what comes back for a few seconds
    class Program
    {
        static int Main(string[] args)
        {
            // Any count other than four arguments, or a mode other than tcp or serial, ends with
            // exit code 1 before anything is opened.
            if (args.Length != 4 || (args[0] != "tcp" && args[0] != "serial"))
            {
                Console.WriteLine("usage: example tcp HOST PORT TEXT | example serial PORTNAME BAUD TEXT");
                return 1;
            }

            IDataConnection cnxn;
            TcpIpConnection tcp = null;
            SerialConnection serial = null;
            ManualResetEvent done = new ManualResetEvent(false);

            if (args[0] == "tcp")
            {
                TcpIpProfile profile = new TcpIpProfile();
                profile.Address = args[1];
                // int.Parse throws FormatException on a non-numeric port, and nothing here catches
                // it.
                profile.Port = int.Parse(args[2]);

                // false is the flag the tests pass for ends that receive through
                // NotifyDataReceived rather than ReadData.
                tcp = new TcpIpConnection(profile, false);
                tcp.Name = args[1] + ":" + args[2];
                tcp.NotifyConnected += (s, e) => { Console.WriteLine("connected to " + e.ConnectionName); done.Set(); };
                tcp.NotifyDisconnected += (s, e) => done.Set();
                tcp.Connect();
                // Either handler can release this wait, and so can the 5 s timeout, so the
                // Connected check below decides whether to go on.
                done.WaitOne(5000);
                // Without this reset the event would still be set from connecting, and the wait
                // after Disconnect would return at once.
                done.Reset();
                if (!tcp.Connected)
                {
                    Console.WriteLine("not connected to " + tcp.Name);
                    return 1;
                }
                cnxn = tcp;
            }
            else
            {
                SerialPortProfile profile = new SerialPortProfile();
                profile.Port = args[1];
                // Per the tests, a rate not in BaudRateList, such as "9601", throws
                // KeyNotFoundException.
                profile.Baud = BaudRateList.GetBaudRate(args[2]);

                serial = new SerialConnection(profile, false);
                serial.Connect();
                Console.WriteLine("connected to " + profile.Port);
                cnxn = serial;
            }

            // The whole ReceivedData array is decoded as ASCII, and bytes above 127 print as '?'.
            cnxn.NotifyDataReceived += (s, e) => Console.WriteLine("received " + e.BytesRead + " bytes: " + Encoding.ASCII.GetString(e.ReceivedData));

            byte[] data = Encoding.ASCII.GetBytes(args[3]);
            cnxn.WriteData(data, 0, data.Length);
            Thread.Sleep(3000);

            if (tcp != null)
            {
                tcp.Disconnect();
                done.WaitOne(5000);
            }
            else
            {
                serial.Disconnect();
                serial.Dispose();
            }
            Console.WriteLine("disconnected");
            return 0;
        }
    }
}
