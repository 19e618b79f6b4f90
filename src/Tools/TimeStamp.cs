using System;

namespace QuataDor.Tools
{
    public class TimeStamp
    {
        /// <summary>
        /// TimeStamp in Unix format
        /// Epoch start January 1, 1970 00:00:00
        /// removing milliseconds
        /// </summary>
        public static Double UnixTimeStampUTC()
        {
            DateTime now = DateTime.Now;
            DateTime utcNow = now.ToUniversalTime();
            DateTime epoch = new DateTime(1970, 1, 1);
            return Math.Truncate(utcNow.Subtract(epoch).TotalSeconds);
        }
    }
}
