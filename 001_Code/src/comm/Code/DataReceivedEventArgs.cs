/*
 * Carries one batch of received bytes to event handlers. It copies the first bytesRead bytes of
 * the reader's buffer into a new array, so the reader may reuse its own buffer at once. The
 * three-argument constructor also records the connection name; with the two-argument one,
 * ConnectionName stays null.
 */
using System;

namespace Cardinal.Io
{
    public class DataReceivedEventArgs: EventArgs
    {
        private Int32 _bytesRead;
        private byte[] _data;
        private string _cnxnName;

        // Encapsulate the data
        public Int32 BytesRead 
        {
            get { return _bytesRead; }
        }

        public byte[] ReceivedData 
        {
            get { return _data; }
        }

        public string ConnectionName
        {
            get { return _cnxnName; }
        }

        public DataReceivedEventArgs(byte[] byteData, int bytesRead)
        {
            _bytesRead = bytesRead;
            // Sized to bytesRead, not to the source: a 2048-byte buffer holding 5 bytes yields a
            // 5-byte ReceivedData.
            _data = new byte[bytesRead];

            for (int i = 0; i < _bytesRead; i++)
            {
                _data[i] = byteData[i];
            }
        }

        public DataReceivedEventArgs(byte[] byteData, int bytesRead, string name) {
            _bytesRead = bytesRead;
            _data = new byte[bytesRead];

            for (int i = 0; i < _bytesRead; i++) {
                _data[i] = byteData[i];
            }

            _cnxnName = name;
        }

    }
}
