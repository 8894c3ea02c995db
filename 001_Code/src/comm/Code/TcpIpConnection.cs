/*
 * Runs one TCP connection, client-made or accepted, on asynchronous socket callbacks, and hands
 * received bytes either to NotifyDataReceived handlers or to callers polling ReadData. Connect
 * begins the connect; OnConnected then arms a receive. Each OnReceivedData call appends its chunk
 * to a growing buffer and re-arms, so one receive is outstanding at a time. The _internalBuffer
 * list object doubles as the lock shared by the receive callback, ReadData and Disconnect. Events
 * are posted through the SynchronizationContext captured at construction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Cardinal.Io
{
    public class TcpIpConnection : IDataConnection
    {
        /// <summary>
        /// Starting size of both _buffer and _completeBuffer; only _completeBuffer grows.
        /// </summary>
        private const int BUFFER_SIZE = 2048;                               // size of the read buffer

        // Socket and connection information
        private Socket _sock;
        private IPEndPoint _endPoint;

        // Internal buffers
        private List<ArraySegment<byte>> _internalBuffer;
        /// <summary>
        /// _internalBuffer is a one-item list holding this segment over _buffer, the buffer-list
        /// form BeginReceive takes, so each chunk lands in _buffer from index 0.
        /// </summary>
        private ArraySegment<byte> _segment;
        private byte[] _buffer;
        /// <summary>
        /// Gathers chunks until the socket has nothing more available; in poll mode it keeps
        /// growing until ReadData drains it.
        /// </summary>
        private byte[] _completeBuffer;
              
        /// <summary>
        /// Count of valid bytes at the start of _completeBuffer; it changes only under the
        /// _internalBuffer lock.
        /// </summary>
        private Int32 _bytesRead;                                           // the number of bytes actually read in
        /// <summary>
        /// When true, bytes wait for ReadData and NotifyDataReceived is never raised.
        /// </summary>
        private bool _pollOnly;                                             // Poll for data?
        private bool _isConnected;                                          // Are we connected?
        private string _name;

        // Notifications for handling data
        public event EventHandler<DataReceivedEventArgs> NotifyDataReceived = delegate { };
        public event EventHandler<TcpIpConnectionEventArgs> NotifyDisconnected = delegate { };
        public event EventHandler<TcpIpConnectionEventArgs> NotifyConnected = delegate { };

        // Marshal the data to the correct thread
        private readonly SynchronizationContext _syncContext = AsyncOperationManager.SynchronizationContext;

        // Invoke event methods
        private void OnNotifyDataReceived(object e)
        {
            // Runs on the captured context: the UI thread when one was current at construction,
            // otherwise the thread pool.
            NotifyDataReceived(this, (DataReceivedEventArgs)e);
        }

        private void OnNotifyDisconnected(object e)
        {
            NotifyDisconnected(this, (TcpIpConnectionEventArgs)e);
        }

        private void OnNotifyConnected(object e)
        {
            NotifyConnected(this, (TcpIpConnectionEventArgs)e);
        }


        // Socket routines
        private void OnConnected(IAsyncResult ar)
        {
            try
            {
                // Only SocketException is caught, and no NotifyConnected is posted on failure, so
                // a failed attempt shows only as Connected staying false.
                _sock.EndConnect(ar);
            }
            catch (SocketException)
            {
                // refused or timed out: Connect() makes a new socket for the next try
                _sock.Close();
                _sock = null;
                return;
            }

            if (_sock.Connected)
            {
                _isConnected = true;
                // Arms the first receive; from here OnReceivedData keeps the loop going.
                _sock.BeginReceive(_internalBuffer, SocketFlags.None, OnReceivedData, null);
                _syncContext.Post(OnNotifyConnected, new TcpIpConnectionEventArgs(_name));
            }
        }

        private void OnDisconnect(IAsyncResult ar)
        {
            // Reached after Disconnect began a disconnect without reuse. The socket is closed and
            // nulled here, so the next Connect builds a fresh one.
            _sock.EndDisconnect(ar);
            
            if (!_sock.Connected)
            {
                _sock.Close();
                _sock = null;
                _isConnected = false;

                _syncContext.Post(OnNotifyDisconnected, new TcpIpConnectionEventArgs(_name));
            }
        }

        // Disconnect() waits for the data in hand, and after it there is nothing left to receive
        private void OnReceivedData(IAsyncResult ar)
        {
            // Holding the lock makes ReadData wait while a chunk is appended. A callback arriving
            // after Disconnect cleared _isConnected neither ends the receive nor arms another.
            lock (_internalBuffer)
                if (_isConnected)
                    ReceiveData(ar);
        }

        private void ReceiveData(IAsyncResult ar)
        {
            SocketError err;
            // With the out SocketError overload, socket errors come back in err instead of being
            // thrown.
            int recBytes = _sock.EndReceive(ar, out err);

            // Sleep to give the buffer time to fill
            System.Threading.Thread.Sleep(5);

            // if no data the connection was probably closed or broken
            if (recBytes == 0)
            {
                // This thread already holds the _internalBuffer lock. Monitor locks are
                // re-entrant, so Disconnect's own lock succeeds, and no new receive is armed after
                // it.
                Disconnect();
            }
            else
            {
                // Make room for the incoming data if the buffer is too small
                if (_bytesRead + recBytes > _completeBuffer.Length)
                {
                    // Doubling keeps growth rare: with 2048 bytes of room, 2000 held and 100
                    // arriving, 2100 exceeds 2048, so the buffer becomes max(4096, 2100) = 4096.
                    Array.Resize(ref _completeBuffer, Math.Max(_completeBuffer.Length * 2, _bytesRead + recBytes));
                }

                // Copy the data in the buffer so we can handle it
                for(int i=0; i<recBytes; i++) 
                {
                    _completeBuffer[_bytesRead + i] = _buffer[i];
                }

                _bytesRead += recBytes;

                // check if there is more data, if not send to the sender
                if (_sock.Available == 0)
                {
                    // Once nothing is waiting, the gathered bytes count as one message.
                    // DataReceivedEventArgs copies them, so resetting the count right after
                    // posting leaves the handler's data intact. In poll mode they stay, and the
                    // next chunk is appended after them.
                    if (!_pollOnly)
                    {
                        // Send the notification
                        _syncContext.Post(OnNotifyDataReceived, new DataReceivedEventArgs(_completeBuffer, _bytesRead, _name));

                        // Clear out the internal buffer
                        _bytesRead = 0;
                    }
                }

                // Cleanup random stuff in the buffer before we read
                Array.Clear(_buffer, 0, _buffer.Length - 1);
                // Re-arms over the same segment, continuing the loop until a zero-byte read or
                // Disconnect.
                _sock.BeginReceive(_internalBuffer, SocketFlags.None, OnReceivedData, null);
            }
        }

        private void OnSendData(IAsyncResult ar)
        {
            try
            {
                _sock.EndSend(ar);
            }
            catch (Exception)
            {
                // the connection is gone: the receive side reports it as a disconnect
            }
        }


        //*************************************************
        // Constructors
        //*************************************************
        public TcpIpConnection(Byte octet1, Byte octet2, Byte octet3, Byte octet4, int port, bool pollForData)
        {
            // Octets are taken in the order given: 10, 0, 0, 5 becomes 10.0.0.5.
            Byte[] byteAdd = new Byte[]{octet1, octet2, octet3, octet4};
            _endPoint = new IPEndPoint(new IPAddress(byteAdd), port);

            _pollOnly = pollForData;

            InitializeMemberVariables();
            CreateSocket();
        }

        public TcpIpConnection(Byte[] address, int port, bool pollForData)
        {
            // IPAddress takes a 4-byte or 16-byte array and throws ArgumentException for other
            // lengths.
            _endPoint = new IPEndPoint(new IPAddress(address), port);

            _pollOnly = pollForData;

            InitializeMemberVariables();
            CreateSocket();
        }

        public TcpIpConnection(String address, int port, bool pollForData)
        {
            // Splits dotted text by hand. Each field before a dot goes through byte.Parse, and the
            // last field is read when IndexOf returns -1.
            int currentPosition = 0;
            int nextDot = 0;
            int count = 0;
            Byte[] addr = new Byte[4];

            while (currentPosition >= 0)
            {
                nextDot = address.IndexOf('.', currentPosition);
                if (nextDot >= 0)
                {
                    // A non-numeric field, or one over 255, makes byte.Parse throw. A fifth field
                    // overruns addr and throws IndexOutOfRangeException.
                    addr[count++] = byte.Parse(address.Substring(currentPosition, nextDot - currentPosition));
                    currentPosition = nextDot + 1;
                }
                else
                {
                    addr[count++] = byte.Parse(address.Substring(currentPosition));
                    // -1 ends the loop. With fewer than four fields the rest of addr stays zero,
                    // so "10.1" yields 10.1.0.0.
                    currentPosition = nextDot;
                }
            }

            _endPoint = new IPEndPoint(new IPAddress(addr), port);

            _pollOnly = pollForData;

            InitializeMemberVariables();
            CreateSocket();
        }

        public TcpIpConnection(IPAddress address, int port, bool pollForData)
        {
            _endPoint = new IPEndPoint(address, port);

            _pollOnly = pollForData;

            InitializeMemberVariables();
            CreateSocket();
        }

        public TcpIpConnection(TcpIpProfile ipProfile, bool pollForData)
        {
            _endPoint = new IPEndPoint(ipProfile.IpAddress, ipProfile.Port);

            _pollOnly = pollForData;

            InitializeMemberVariables();
            CreateSocket();
        }

        // A connection that already exists (like from a Server.accept)
        public TcpIpConnection(Socket socket, bool pollForData)
        {
            if (socket != null)
            {
                _sock = socket;
                // For an accepted socket the remote side is the connecting client.
                _endPoint = (IPEndPoint)socket.RemoteEndPoint;
                _pollOnly = pollForData;

                InitializeMemberVariables();

                // An already-connected socket starts receiving at once, with no NotifyConnected,
                // and Name is still empty until the caller sets it.
                if (_sock.Connected)
                {
                    _isConnected = true;
                    _sock.BeginReceive(_internalBuffer, SocketFlags.None, OnReceivedData, null);
                }
            }
        }

        public bool Connected { get { return _isConnected; } }
        /// <summary>
        /// Set Name before connecting: each event reads _name when it is posted.
        /// </summary>
        public string Name { get { return _name; } set { _name = value; } }

        private void InitializeMemberVariables()
        {
            _isConnected = false;
            _bytesRead = 0;

            _buffer = new Byte[BUFFER_SIZE];
            _completeBuffer = new Byte[BUFFER_SIZE];

            _segment = new ArraySegment<byte>(_buffer);
            _internalBuffer = new List<ArraySegment<byte>>();
            _internalBuffer.Add(_segment);

            _name = "";
        }

        private void CreateSocket()
        {
            // IPv4 TCP stream socket. OnConnected and OnDisconnect may null it; Connect then calls
            // this again.
            _sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);            
        }


        // Standard Interface Methods
        public void Connect()
        {
            try
            {
                // _sock is null after a failed connect or a finished disconnect, so each attempt
                // gets a fresh socket.
                if(_sock==null)
                    CreateSocket();

                // Returns at once; the outcome arrives in OnConnected, and Connected stays false
                // until then.
                _sock.BeginConnect(_endPoint, OnConnected, null);
            }
            catch (Exception conn_e)
            {
                throw new Exception("Error in CdTcpIpConnection.Connect", conn_e);
            }
        }

        public void Disconnect()
        {
            try
            {
                // Does nothing while not connected, so a repeated call, or one made during a
                // pending connect, is ignored.
                if (_sock != null && _isConnected)
                {
                    // Cleared under the receive lock, so once this line passes, no later receive
                    // callback touches the socket or the buffers.
                    lock (_internalBuffer) _isConnected = false;
                    if (_sock.Connected) _sock.Shutdown(SocketShutdown.Both);
                    // With reuseSocket false, OnDisconnect closes and drops the socket instead of
                    // keeping it.
                    _sock.BeginDisconnect(false, OnDisconnect, null);
                }
            }
            catch (Exception disc_e)
            {
                throw new Exception("Error in CdTcpIpConnection.Disconnect", disc_e);
            }
        }

        public Int32 ReadData(ref byte[] dataBuffer, int start)
        {
            // the receive callback adds to the buffer under the same lock
            lock (_internalBuffer)
            {
                // 0 when nothing has arrived since the last read or notification.
                Int32 byteRead = _bytesRead;
            
                try
                {
                    // Make sure we passed it a big enough buffer
                    bool flag = dataBuffer.Length >= (start + _bytesRead);

                    // if not flag the calling routine didn't pass a big enough buffer
                    if (!flag)
                    {
                        // On -1 nothing is copied and the bytes stay queued. For example, a
                        // 100-byte buffer with start 90 cannot take 20 waiting bytes, since 90 +
                        // 20 = 110.
                        byteRead = -1;
                    }
                    else 
                    {
                        // give the data to the calling program
                        for (int i = 0; i < _bytesRead; i++)
                        {
                            // In event mode the count resets after each notification, so this sees
                            // only a batch still being gathered.
                            dataBuffer[start + i] = _completeBuffer[i];
                        }

                        // reset the read buffer for future data
                        _bytesRead = 0;
                    }
                }
                catch (Exception rdata_e) 
                {
                    throw new Exception("Error in CdTcpIpConnection.ReadData", rdata_e);
                }

                return byteRead;
            }
        }

        public void WriteData(byte[] data, int start, int length)
        {
            try
            {            
                // The caller's array goes to the socket without a copy, and errors at completion
                // are swallowed in OnSendData.
                _sock.BeginSend(data, start, length, SocketFlags.None, OnSendData, null);
            }
            catch (Exception wdata_e) 
            {
                throw new Exception("Error in CdTcpIpConnection.WriteData", wdata_e);
            }
        }

        public string GetRemoteEndpoint() 
        {
           // Needs a live socket: _sock is null after a failed connect or a completed disconnect.
           return _sock.RemoteEndPoint.ToString();
        }
    }
}
