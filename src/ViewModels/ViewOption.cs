/*
 * Small records for view choices and weekday headers, plus a fixed list of 48 half-hour labels.
 */
namespace CalendarApp.ViewModels;

public record ViewOption(string Label, string Value);

public record WeekdayHeaderItem(string Label, string Color);

public static class TimeSlots
{
    // 00:00 ~ 23:30（30分刻み）
    public static IReadOnlyList<string> HalfHour { get; } =
        Enumerable.Range(0, 48)
            .Select(i => new TimeSpan(0, i * 30, 0).ToString(@"hh\:mm"))
            .ToList();
}
