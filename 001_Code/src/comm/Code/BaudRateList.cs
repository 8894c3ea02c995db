/*
 * Maps the text form of sixteen standard serial baud rates to their integer values, for pick lists
 * and lookups. The private constructor runs once, through the static initializer of _br, and fills
 * the shared static dictionary. Every static method reads that table: GetBaudList supplies the
 * strings to show, and GetBaudRate turns a chosen string back into a number.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cardinal.Io
{
    public class BaudRateList
    {
        private static Dictionary<string, int> _baudRates;
        private static BaudRateList _br = new BaudRateList();

        private BaudRateList() 
        {
            _baudRates = new Dictionary<string, int>();
            
            _baudRates.Add("110", 110);
            _baudRates.Add("300", 300);
            _baudRates.Add("600", 600);
            _baudRates.Add("1200", 1200);
            _baudRates.Add("2400", 2400);
            _baudRates.Add("4800", 4800);
            _baudRates.Add("9600", 9600);
            _baudRates.Add("14400", 14400);
            _baudRates.Add("19200", 19200);
            _baudRates.Add("28800", 28800);
            _baudRates.Add("38400", 38400);
            _baudRates.Add("56000", 56000);
            _baudRates.Add("57600", 57600);
            _baudRates.Add("115200", 115200);
            _baudRates.Add("128000", 128000);
            _baudRates.Add("256000", 256000);
        }


        public static int GetBaudCount()
        {
            return _baudRates.Count;
        }

        public static string[] GetBaudList()
        {
            return _baudRates.Keys.ToArray();
        }

        public static int GetBaudRate(string strVal)
        {
            // Only the listed strings resolve. Any other text makes the dictionary indexer throw
            // KeyNotFoundException: "9600" gives 9600, but "9600 " throws.
            return _baudRates[strVal];
        }
    }
}
