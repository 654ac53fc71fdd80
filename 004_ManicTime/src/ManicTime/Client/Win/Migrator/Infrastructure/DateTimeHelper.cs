/*
 * Static helpers for comparing and clamping times, building offsets from paired local and UTC
 * values, writing and reading one shared ISO 8601 pattern, quoting values for SQL text, and
 * finding day, week, month and year boundaries. FormatIso8601 and both JSON parse methods use the
 * same format string, so text written by one is read back on the exact-match path. No state is
 * shared between methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace ManicTime.Client.Win.Migrator.Infrastructure
{
    public static class DateTimeHelper
    {
        /// <summary>
        /// FFFFFFF writes up to seven fractional digits and drops trailing zeros, and K writes the
        /// offset, so the fraction varies in length.
        /// </summary>
        private const string ObjectIso8601Format = @"yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFFFFFK";

        public static DateTime GetMinTime(DateTime time1, DateTime time2)
        {
            // DateTime comparison ignores Kind. On a tie, time2 is returned.
            return time1 < time2 ? time1 : time2;
        }

        public static DateTime GetMaxTime(DateTime time1, DateTime time2)
        {
            return time1 > time2 ? time1 : time2;
        }

        public static DateTimeOffset CreateDateTimeOffset(DateTime localTime, DateTime utcTime)
        {
            // The offset is local minus UTC: a local 10:00 with UTC 08:00 gives +02:00. The
            // constructor throws if that difference is not whole minutes or exceeds 14 hours.
            return new DateTimeOffset(localTime, localTime - utcTime);
        }

        public static string FormatIso8601(this DateTimeOffset time)
        {
            return time.ToString(ObjectIso8601Format, CultureInfo.InvariantCulture);
        }

        public static string ToSqlString(this DateTime time)
        {
            // Routed through the nullable overload so the quoting is done in one place.
            return new DateTime?(time).ToSqlString();
        }

        public static string ToSqlString(this DateTime? time)
        {
            if (!time.HasValue)
                throw new NullReferenceException("time");
            
            // Wraps the invariant culture's default date-time text in single quotes. A null value
            // throws rather than producing SQL NULL.
            return string.Format(CultureInfo.InvariantCulture, "'{0}'", time);
        }

        public static string ToSqlString(this DateTimeOffset time)
        {
            return new DateTimeOffset?(time).ToSqlString();
        }

        public static string ToSqlString(this DateTimeOffset? time)
        {
            if (!time.HasValue)
                throw new NullReferenceException("time");

            return string.Format(CultureInfo.InvariantCulture, "'{0}'", time);
        }

        public static DateTime ParseJsonDateTime(this string time)
        {
            DateTime result;
            // The exact pattern is tried first. AdjustToUniversal converts any offset in the text
            // to UTC.
            if (DateTime.TryParseExact(time, ObjectIso8601Format, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AdjustToUniversal, out result))
            {
                return result;
            }

            // Fallback for other layouts; unparseable text throws FormatException here.
            return DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AdjustToUniversal);
        }

        public static DateTimeOffset ParseJsonDateTimeOffset(this string time)
        {
            DateTimeOffset result;
            if (DateTimeOffset.TryParseExact(time, ObjectIso8601Format, CultureInfo.InvariantCulture, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AdjustToUniversal, out result))
            {
                return result;
            }

            return DateTimeOffset.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AdjustToUniversal);
        }

        public static DateTime GetLatter(this DateTime time, DateTime other) => time > other ? time : other;

        public static DateTime GetEarlier(this DateTime time, DateTime other) => time < other ? time : other;

        public static TimeSpan GetDateDuration(this DateTime date, DateTime startTime, DateTime endTime)
        {
            // Clips the calendar day [midnight, next midnight) to [startTime, endTime]. Start
            // 20:00 that day and end 03:00 the next day give 20:00 to 24:00, so 4 hours. With no
            // overlap the result is negative.
            var date1 = date.Date;
            var date2 = date1.AddDays(1);
            var date1ToUse = date1.GetLatter(startTime);
            var date2ToUse = date2.GetEarlier(endTime);
            var duration = date2ToUse - date1ToUse;
            return duration;
        }

        public static IEnumerable<DateTime> GetDatesBetween(DateTime start, DateTime end, DayOfWeek[] daysOfWeek)
        {
            var endDate = end.Date;
            var current = start.Date;
            // Both ends are inclusive at date level.
            while (current <= endDate)
            {
                // A null filter yields every date; an empty array yields none.
                if (daysOfWeek == null || daysOfWeek.Contains(current.DayOfWeek))
                {
                    yield return current;    
                }
                
                current = current.AddDays(1);
            }
        }

        public static DateTime GetWeekFirstDate(this DateTime date, DayOfWeek firstDayOfWeek)
        {
            if (firstDayOfWeek == date.DayOfWeek)
                return date.Date;

            int daysFromStart;
            // With Sunday as 0, a Sunday date and a Monday week start give 7 - (1 - 0) = 6 days
            // back; a Wednesday (3) gives 3 - 1 = 2.
            if (firstDayOfWeek > date.DayOfWeek)
                daysFromStart = 7 - ((int)firstDayOfWeek - (int)date.DayOfWeek);
            else
                daysFromStart = (int)date.DayOfWeek - (int)firstDayOfWeek;
            
            var weekFirstDate = date.AddDays(-daysFromStart);
            weekFirstDate = weekFirstDate.Date;
            return weekFirstDate;
        }

        public static DateTime GetMonthFirstDate(this DateTime date)
        {
            return new DateTime(date.Year, date.Month, 1);
        }

        public static DateTimeOffset GetMonthFirstDate(this DateTimeOffset date)
        {
            // The new DateTime has Unspecified kind, so the implicit conversion applies the
            // machine's local offset, not the input's.
            return new DateTime(date.Year, date.Month, 1);
        }

        public static DateTime GetYearFirstDate(this DateTime date)
        {
            return new DateTime(date.Year, 1, 1);
        }
    }
}
