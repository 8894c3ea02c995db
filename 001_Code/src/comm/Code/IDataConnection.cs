using System;

namespace Cardinal.Io
{
    /// <summary>
    /// Both implementations return -1 from ReadData when dataBuffer cannot hold start plus the
    /// pending bytes.
    /// </summary>
    public interface IDataConnection
    {
        // Reading and writing standard for all classes
        Int32 ReadData(ref byte[] dataBuffer, int start);
        void WriteData(byte[] data, int start, int length);

        // Notifications for handling data
        event EventHandler<DataReceivedEventArgs> NotifyDataReceived;
    }
}
