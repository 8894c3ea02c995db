using System.Text;
using System.Threading;
using Cardinal.Io;
using Xunit;

namespace Cardinal.Io.Tests
{
    internal static class Polling
    {
        // Waits for length bytes on a polling connection: -1 for a buffer that is too small, the data on the next call
        internal static string Read(IDataConnection cnxn, int length)
        {
            // With offset 2 this leaves one byte too few, e.g. length 4 gives 5 bytes and room for
            // 3, so the first successful read returns -1.
            byte[] small = new byte[length + 1];
            int read = 0;
            // Up to 40 tries 50 ms apart, about 2 s, while nothing has arrived.
            for (int i = 0; i < 40 && (read = cnxn.ReadData(ref small, 2)) == 0; i++)
                Thread.Sleep(50);
            Assert.Equal(-1, read);
            byte[] buffer = new byte[16];
            Assert.Equal(length, cnxn.ReadData(ref buffer, 2));
            return Encoding.ASCII.GetString(buffer, 2, length);
        }
    }
}
