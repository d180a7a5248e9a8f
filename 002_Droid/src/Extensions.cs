/*
 * Converts a DateTime to UTC and then into the local time zone, looked up again by the local
 * zone's id, so the result is expressed as local time.
 */
using System;

namespace com.torrolix.mobile.droid
{
    public static class Extensions
    {
        public static DateTime Fixed(this DateTime Value)
        {
            return TimeZoneInfo.ConvertTime(Value.ToUniversalTime(), TimeZoneInfo.Utc, TimeZoneInfo.FindSystemTimeZoneById(TimeZoneInfo.Local.Id));
        }
    }
}
