/*
 * Holds one log entry and formats it as a fixed-width line: the 19-character timestamp padded to
 * 20, the level name padded to 5, then a colon and the message.
 */
using System;

namespace ScanSnapScanner
{
    public class Log
    {
        public DateTime Time { get; set; }
        public LogLevel Level { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            return string.Format("{0,-20}{1,-5}: {2}", Time.ToString("yyyyMMdd-HHmmss.fff"), Level, Message);
        }
    }
}
