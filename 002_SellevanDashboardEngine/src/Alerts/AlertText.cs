using System;
using System.Globalization;

namespace Sellevan.Dashboard.Engine.Alerts
{
    /// Duration and percent text shared by the alert message templates.
    public static class AlertText
    {
        /// "less than a minute" / "12 minutes" / "2 hours" / "1 hour 30 minutes" /
        /// "3 days". One unit and the most significant remainder, so a toast stays
        /// one line.
        public static string Duration(TimeSpan span)
        {
            // A negative span also lands here.
            if (span < TimeSpan.FromMinutes(1))
            {
                return "less than a minute";
            }
            // The value is floored, never rounded, so 12 minutes 59.9 seconds reads "12 minutes".
            long totalMinutes = (long)Math.Floor(span.TotalMinutes);
            if (totalMinutes < 60)
            {
                return Plural(totalMinutes, "minute");
            }
            long totalHours = totalMinutes / 60;
            // Up to 47 hours 59 minutes reads in hours. From 48 hours on it reads in days, and
            // leftover minutes are dropped, e.g. 50 h 30 min gives "2 days 2 hours".
            if (totalHours < 48)
            {
                long minutes = totalMinutes % 60;
                return Plural(totalHours, "hour") + (minutes == 0 ? "" : " " + Plural(minutes, "minute"));
            }
            long days = totalHours / 24;
            long hours = totalHours % 24;
            return Plural(days, "day") + (hours == 0 ? "" : " " + Plural(hours, "hour"));
        }

        /// "Front Door in Entry" / "Front Door" - the room name may not be
        /// there, so absence is not an error.
        public static string NameInRoom(string name, string roomName)
        {
            string subject = string.IsNullOrEmpty(name) ? "A device" : name;
            return string.IsNullOrEmpty(roomName) ? subject : subject + " in " + roomName;
        }

        /// A whole threshold reads as "85%"; invariant culture so a fraction
        /// prints with a period, not a comma.
        public static string Percent(double value)
        {
            // "0.#" keeps at most one decimal place, e.g. 85 gives "85%" and 85.27 gives "85.3%".
            return value.ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        private static string Plural(long count, string unit)
        {
            // Any count other than 1, including 0, takes the plural "s".
            return count.ToString(CultureInfo.InvariantCulture) + " " + unit + (count == 1 ? "" : "s");
        }
    }
}
