/*
 * Formats times in 24-hour or invariant 12-hour style, chosen by one shared static flag.
 */
using System.Globalization;

namespace CalendarApp.Services;

public static class AppTime
{
    public static bool Use24Hour { get; set; } = true;

    public static string Hm(DateTime dt)
        => Use24Hour ? dt.ToString("HH:mm") : dt.ToString("h:mm tt", CultureInfo.InvariantCulture);

    /// <summary>
    /// 12-hour mode throws unless hour is 0–23.
    /// </summary>
    public static string HourLabel(int hour)
        => Use24Hour ? $"{hour}:00" : new DateTime(1, 1, 1, hour, 0, 0).ToString("h tt", CultureInfo.InvariantCulture);
}
