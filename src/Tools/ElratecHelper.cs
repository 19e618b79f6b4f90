using QuataDor.Config;
using System;

namespace QuataDor.Tools
{
    public static class ElratecHelper
    {
        // One generator for all calls, so that two calls within the same clock tick differ
        private static readonly Random gen = new Random();

        /// <summary>
        /// Generate a random external message id 
        /// </summary>
        /// <returns>A valid generated message Id</returns>
        public static string GenerateMessageId()
        {
            // The upper bound of Next is exclusive, so the suffix is always 10000000 to 99999998.
            // Format: MID-99999-9999999999-1-99999999
            return "MID-" + CalreZoConfig.Instance.EbXML.CPAID + '-' + TimeStamp.UnixTimeStampUTC() + @"-1-" + gen.Next(10000000, 99999999);
        }

        /// <summary>
        /// Generate a random external conversation id 
        /// </summary>
        /// <returns>A valid generated conversation Id</returns>
        public static string GenerateConversationId()
        {
            // CID-99999-9999999999-1-99999999
            return "CID-" + CalreZoConfig.Instance.EbXML.CPAID + '-' + TimeStamp.UnixTimeStampUTC() + @"-1-" + gen.Next(10000000, 99999999);
        }
    }
}
