using System;
namespace QuataDor {
    public class TimeStamp {
        /// <summary>
        /// Returns whole seconds since the Unix epoch in UTC, with the fraction truncated.
        /// </summary>
        public static double UnixTimeStampUTC() {
            // Current Time
            DateTime currentTime = DateTime.Now;

            // Convert to Universal Time
            DateTime currentTimeUniversal = currentTime.ToUniversalTime();

            // UTC Reference Point
            DateTime unixRef = new DateTime(1970, 1, 1);

            // Time Difference
            return Math.Truncate(currentTimeUniversal.Subtract(unixRef).TotalSeconds);
        }
    }
}
