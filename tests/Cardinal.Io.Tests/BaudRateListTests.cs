/*
 * Checks that BaudRateList's names, its count and its name-to-rate lookup agree, and that an
 * unlisted rate such as "9601" throws KeyNotFoundException.
 */
using System.Collections.Generic;
using Cardinal.Io;
using Xunit;

namespace Cardinal.Io.Tests
{
    public class BaudRateListTests
    {
        [Fact]
        public void ListCountAndRatesAgree()
        {
            string[] list = BaudRateList.GetBaudList();
            Assert.Equal(BaudRateList.GetBaudCount(), list.Length);
            Assert.Contains("115200", list);
            Assert.Equal(115200, BaudRateList.GetBaudRate("115200"));
            Assert.Throws<KeyNotFoundException>(() => BaudRateList.GetBaudRate("9601"));
        }
    }
}
