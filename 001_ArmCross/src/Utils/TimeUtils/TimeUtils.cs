/*
 * Converts a DateTime to whole Unix seconds and back. With utc false, the input is first converted
 * to UTC and the output is converted to local time. The long cast truncates fractions of a second
 * toward zero. The uint overload just widens its value to long.
 */
using System;

namespace ArmCross.Utils.TimeUtils
{
    /// <summary>
    /// Перевод между DateTime и временем Unix (секунды). utc = false: DateTime в местном времени.
    /// </summary>
    public static class TimeUtils
    {
        public static long DateTimeToUnixTimestamp(this DateTime dateTime, bool utc = false)
        {
            if (!utc)
                dateTime = dateTime.ToUniversalTime();
            return (long)(dateTime - DateTime.UnixEpoch).TotalSeconds;
        }

        public static DateTime UnixTimestampToDateTime(this long unixTime, bool utc = false)
        {
            DateTime dateTime = DateTime.UnixEpoch.AddSeconds(unixTime);
            return utc ? dateTime : dateTime.ToLocalTime();
        }

        public static DateTime UnixTimestampToDateTime(this uint unixTime, bool utc = false) => ((long)unixTime).UnixTimestampToDateTime(utc);
    }
}
