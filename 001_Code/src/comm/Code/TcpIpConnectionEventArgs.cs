/*
 * Carries a connection's Name to connect and disconnect handlers, so one handler can tell
 * connections apart.
 */
using System;

namespace Cardinal.Io
{
    public class TcpIpConnectionEventArgs : EventArgs
    {
        private string _cnxnName;

        public TcpIpConnectionEventArgs(string name)
        {
            _cnxnName = name;
        }

        public string ConnectionName
        {
            get { return _cnxnName; }
            set { _cnxnName = value; }
        }
    }
}
