using System;
using System.Globalization;

namespace Tulpep.Zallario.Utils.Helpers
{
    public static class DateTimeHelper
    {
        /// <summary>
        /// Parses the "yyyy-MM-dd HH:mm:ss" time stamps that the agent writes to the registry.
        /// </summary>
        public static DateTime StringtoDateTime(string value)
        {
            return DateTime.ParseExact(value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A password has expired unless its expiration time is a FILETIME (UTC, as text) after now,
        /// so "0" and an empty value have expired.
        /// </summary>
        public static bool HasExpired(string fileTime)
        {
            return !long.TryParse(fileTime, out long value) || value <= DateTime.UtcNow.ToFileTimeUtc();
        }

        public static string FileTimeInDays(int days)
        {
            return DateTime.UtcNow.AddDays(days).ToFileTimeUtc().ToString();
        }
    }
}
