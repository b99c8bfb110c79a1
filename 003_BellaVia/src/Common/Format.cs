/*
 * Formats a duration as short English text in seconds, minutes or hours, and exposes the invariant
 * and current culture format providers for callers.
 */
using System;
using System.Globalization;

namespace BellaVia.Common
{
	public static class Format
	{
		public static IFormatProvider DefaultFormatProvider = CultureInfo.InvariantCulture;
		public static IFormatProvider CurrentFormatProvider = CultureInfo.CurrentCulture;
		public static DateTimeFormatInfo DateTimeFormat = CultureInfo.CurrentCulture.DateTimeFormat;
		public static string FormatTime(TimeSpan ts, bool detailed)
		{
			// A fractional part over 500 ms rounds up to the next second. For example, 59.6 s
			// becomes 60.6 s, which is no longer under a minute, and prints as "1 min.".
			if (ts.Milliseconds > 500) { ts = ts.Add(new TimeSpan(0, 0, 1)); }
			if (ts.TotalSeconds < 60)
			{
				return ts.Seconds.ToString("0") + " sec.";
			}
			if (ts.TotalHours < 1)
			{
				if (detailed)
				{
					return ts.Minutes.ToString("0") + " min. and " + ts.Seconds.ToString("0") + " sec.";
				}
				// This rounds to whole minutes. For example, 100 s is 1.67 minutes and prints as
				// "2 min.".
				return ts.TotalMinutes.ToString("0") + " min.";
			}
			else
			{
				if (detailed)
				{
					// Days times 24 plus Hours gives the total whole hours, so 26 hours prints as
					// "26 hr." instead of wrapping back to 2.
					return (ts.Days * 24 + ts.Hours).ToString("0") + " hr., " + ts.Minutes.ToString("0") + " min. and " + ts.Seconds.ToString("0") + " sec.";
				}
				return (ts.Days * 24 + ts.Hours).ToString("0") + " hr. and " + ts.Minutes.ToString("0") + " min.";
			}
		}
	}
}
