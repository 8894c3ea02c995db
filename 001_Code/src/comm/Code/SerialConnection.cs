using System;
using System.ComponentModel;
using System.Linq;
using System.IO.Ports;
using System.Threading;

namespace Cardinal.Io
{
    // Serial Connection Object  
    public class SerialConnection : IDataConnection, IDisposable
    {
        private const int BUFFER_SIZE = 2048;                               // size of the read buffer

        private byte[] _internalBuffer;
        private byte[] _sendBuffer;                                         // Data to be sent
        private int _bytesRead;                                             // the number of bytes actually read in
        private bool _dataToSend;                                           // if there is data to send
        private readonly object _sendLock = new object();                   // guards the send buffer and its flag
        private bool _pollOnly;                                             // Poll for data?
        private bool _okToRun;                                              // flag for running or not
        private EventWaitHandle _okToRead;                                  // waiting until we can read
        private bool _isConnected;                                          // Are we connected?
        private SerialPort _sp;                                             // Serial port that we are connected to
        private SerialPortProfile _connectionInfo;                          // The serial port information   
        private Thread _serialRoutineThread;                                // Serial Comm Thread

        // Notifications for handling data
        public event EventHandler<DataReceivedEventArgs> NotifyDataReceived = delegate { };
        public event EventHandler<SerialPinChangedEventArgs> PinChanged = delegate { };

        // Marshal the data to the correct thread
        private readonly SynchronizationContext _syncContext = AsyncOperationManager.SynchronizationContext;

        /// <summary>
        /// Serial Communications thread.  This runs the serial communications for the port.
        /// The function sits in a loop and checks for incoming data or for data that needs to be sent.
        /// The reads are done in a non-blocking manner to be friendly to the OS.
        /// </summary>
        public void SerialRoutine()
        {
            // loop until told to stop
            while (_okToRun)
            {
                // read data if we are clear to read
                if (_sp.IsOpen && _sp.BytesToRead > 0)
                {
                    // ReadData resets _okToRead to hold reads. The 50 ms timeout keeps the loop
                    // checking _okToRun and sending while reads are held.
                    if (_okToRead.WaitOne(50, false))
                    {
                        int available = _sp.BytesToRead;

                        // Make room for the incoming data if the buffer is too small
                        if (_bytesRead + available > _internalBuffer.Length)
                        {
                            // Grows to double or to the exact need, whichever is larger. For
                            // example, 2000 bytes held in a 2048 buffer plus 100 arriving gives
                            // 4096. In poll mode data keeps accumulating until ReadData.
                            Array.Resize(ref _internalBuffer, Math.Max(_internalBuffer.Length * 2, _bytesRead + available));
                        }

                        // Read may return fewer bytes than requested, so only the actual count is
                        // added.
                        _bytesRead += _sp.Read(_internalBuffer, _bytesRead, available);

                        if (!_pollOnly)
                        {
                            // The event args take their own copy, so the buffer can be refilled
                            // from offset zero right after posting.
                            DataReceivedEventArgs e = new DataReceivedEventArgs(_internalBuffer, _bytesRead);
                            _syncContext.Post(OnNotifyDataReceived, e);
                            _bytesRead = 0;
                        }
                    }
                }

                // send some data if we need to
                if (_sp.IsOpen && _dataToSend)
                {
                    // take the buffer, so that a WriteData from now on is sent on the next pass
                    byte[] sendBuffer;
                    lock (_sendLock) { sendBuffer = _sendBuffer; _dataToSend = false; }
                    // The write runs outside the lock, so WriteData callers do not wait on the
                    // port.
                    _sp.Write(sendBuffer, 0, sendBuffer.Length);
                }

                // if nothing to do, yield to avoid chewing up the CPU
                System.Threading.Thread.Sleep(0);
            }
        }

        private void OnNotifyDataReceived(object e)
        {
            NotifyDataReceived(this, (DataReceivedEventArgs)e);
        }

        private void OnPinChanged(object e)
        {
            PinChanged(this, (SerialPinChangedEventArgs)e);
        }


// Constructors

        public SerialConnection(string portName, int baudRate, int dataBits, Parity parity, StopBits stopBits, Handshake flowControl, bool pollForData)
        {
            _connectionInfo = new SerialPortProfile();

            _connectionInfo.Port = portName;
            _connectionInfo.Baud = baudRate;
            _connectionInfo.DataBits = dataBits;
            _connectionInfo.Parity = parity;
            _connectionInfo.StopBits = stopBits;
            _connectionInfo.FlowControl = flowControl;
            // When true, NotifyDataReceived is never raised. Data stays buffered until ReadData
            // collects it.
            _pollOnly = pollForData;

            InitializeInternalVariables();
        }

        public SerialConnection(SerialPortProfile connectionInfo, bool pollForData)
        {
            _connectionInfo = connectionInfo;
            _pollOnly = pollForData;

            InitializeInternalVariables();
        }

        public bool Connected { get { return _isConnected; } }
        /// <summary>
        /// These read the live port lines and work whether or not the port is open.
        /// </summary>
        public bool CTSHolding { get { return _sp.CtsHolding; } }
        public bool CDHolding { get { return _sp.CDHolding; } }
        public bool DSRHolding { get { return _sp.DsrHolding; } }

        public bool DTREnable { get { return _sp.DtrEnable; } set { _sp.DtrEnable = value; } }
        public bool RTSEnable { get { return _sp.RtsEnable; } set { _sp.RtsEnable = value; } }

        private void InitializeInternalVariables()
        {
            _okToRun = true;
            _dataToSend = false;
            _internalBuffer = new byte[BUFFER_SIZE];
            _bytesRead = 0;
            _isConnected = false;
            // Starts signalled, so the loop may read as soon as it runs.
            _okToRead = new EventWaitHandle(true, EventResetMode.ManualReset);

            CreateSerialPort();           
        }

        private void CreateSerialPort()
        {
            // port settings
            _sp = new SerialPort(_connectionInfo.Port, _connectionInfo.Baud, _connectionInfo.Parity, _connectionInfo.DataBits, _connectionInfo.StopBits);
            _sp.Handshake = _connectionInfo.FlowControl;

            // Event notifications
            _sp.PinChanged += new SerialPinChangedEventHandler(_sp_PinChanged);
        }

        // Post the pin change event onto the correct thread
        private void _sp_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            _syncContext.Post(OnPinChanged, e);
        }
        
        
        // Standard Interface Methods

        /// <summary>
        /// Connect
        /// </summary>
        /// <returns></returns>
        public bool Connect()
        {
            try
            {
                // Set again so that Connect after Disconnect restarts the loop.
                _okToRun = true;
                _sp.Open();
                if (_sp.IsOpen)
                {
                    _isConnected = true;

                    // kick off the communications thread
                    _serialRoutineThread = new Thread(new ThreadStart(SerialRoutine));
                    _serialRoutineThread.Start();
                }
            }
            catch (Exception sp_e)
            {
                throw new Exception("Error in CdSerialConnection.Connect", sp_e);
            }

            return _sp.IsOpen;
        }

        /// <summary>
        /// Disconnect
        /// </summary>
        /// <returns></returns>
        public bool Disconnect()
        {
            try
            {
                if (_sp.IsOpen)
                {
                    // shutdown the serial port thread
                    _okToRun = false;

                    // The loop exits at its next _okToRun check. The port is closed only after the
                    // thread has stopped, so the loop never uses a closed port.
                    if (!_serialRoutineThread.Join(2000))
                    {
                        _serialRoutineThread.Abort();
                    }
                    _sp.Close();
                    _isConnected = false;
                }
            }
            catch (Exception c_e)
            {
                throw new Exception("Error in CdSerialConnection.Disconnect", c_e);
            }

            // Also true when the port was never open.
            return !_sp.IsOpen;
        }

        /// <summary>
        /// Meant for poll mode. In event mode each read is handed off and the count reset, so this
        /// usually returns 0.
        /// </summary>
        public Int32 ReadData(ref byte[] dataBuffer, int start)
        {
            // Check the data just in case the program blasts it away
            Int32 byteRead = _bytesRead;

            try
            {
                // No more reads until the data is sent to the calling program
                _okToRead.Reset();

                // make sure the routine has time to finish
                System.Threading.Thread.Sleep(200);
                byteRead = _bytesRead;

                // Make sure we passed it a big enough buffer
                bool flag = dataBuffer.Length >= (start + byteRead);

                // if not flag the calling routine didn't pass a big enough buffer
                if (!flag)
                {
                    // The data is kept and _okToRead stays reset, so no more is read from the port
                    // until a call with a large enough buffer.
                    byteRead = -1;
                }
                else
                {
                    // give the data to the calling program
                    for (int i = 0; i < byteRead; i++)
                    {
                        dataBuffer[start + i] = _internalBuffer[i];
                    }

                    // reset the read buffer and let the serial thread go again
                    _bytesRead = 0;
                    _okToRead.Set();
                }
            }
            catch (Exception rdata_e)
            {
                throw new Exception("Error in CdSerialConnection.ReadData", rdata_e);
            }

            return byteRead;
        }

        public void WriteData(byte[] data, int start, int length)
        {
            try
            {
                lock (_sendLock)
                {
                    // keep what is still waiting to be sent in front of the new data
                    byte[] waiting = _dataToSend ? _sendBuffer : new byte[0];
                    _sendBuffer = new byte[waiting.Length + length];
                    waiting.CopyTo(_sendBuffer, 0);

                    for (int i = 0; i < length; i++)
                    {
                        // data must hold start + length bytes. Otherwise the copy throws and is
                        // wrapped below.
                        _sendBuffer[waiting.Length + i] = data[start + i];
                    }
                    _dataToSend = true;
                }
            }
            catch (Exception wdata_e)
            {
                throw new Exception("Error in CdSerialConnection.WriteData", wdata_e);
            }
        }

        /// <summary>
        /// Does nothing unless connected. The port is disposed only when Disconnect reports it
        /// still open.
        /// </summary>
        public void Dispose()
        {
            // check if we are connected
            if (_isConnected)
            {
                // clean up if we had an issue disconnecting
                if (!Disconnect())
                {
                    // stop the thread if it is still running
                    if (_serialRoutineThread.IsAlive) _serialRoutineThread.Abort();

                    _sp.Dispose();
                }
            }
        }
    }
}
