using System;

namespace YouTubeLive.ApiBase
{
    /// <summary>
    /// Unix time conversions of the YouTube Live add-in (token issue and expiry times).
    /// </summary>
    public static class Utility
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The local time of a Unix time stamp (seconds since 1970-01-01 UTC).
        /// </summary>
        public static DateTime UnixTimeStampToDateTime(long unixTimeStamp)
        {
            return Epoch.AddSeconds(unixTimeStamp).ToLocalTime();
        }

        /// <summary>
        /// The Unix time stamp of a time; a time of unspecified kind is taken as local.
        /// </summary>
        public static double DateTimeToUnixTimeStamp(DateTime dateTime)
        {
            return (dateTime.ToUniversalTime() - Epoch).TotalSeconds;
        }
    }
}
