using CalendarApp.Models;
using CalendarApp.Services;

namespace CalendarApp.Tests;

public sealed class RecurrenceTests
{
    [Fact]
    public void DueReminderIsTheUnnotifiedOccurrenceWhoseRemindTimeHasPassed()
    {
        var ev = new CalendarEvent
        {
            StartTime = D("2025-06-02 09:00"), EndTime = D("2025-06-02 10:00"),
            RecurrenceType = RecurrenceType.Daily, ExceptionDates = "2025-06-05",
        };
        var reminder = new Reminder { MinutesBefore = 15 };

        Assert.Null(ScheduleMonitorService.FindDueOccurrence(ev, reminder, D("2025-06-04 08:44")));
        Assert.Equal((D("2025-06-04 09:00"), D("2025-06-04 08:45")),
            ScheduleMonitorService.FindDueOccurrence(ev, reminder, D("2025-06-04 08:50")));

        reminder.LastNotified = D("2025-06-04 08:45");
        Assert.Null(ScheduleMonitorService.FindDueOccurrence(ev, reminder, D("2025-06-04 08:50")));
        Assert.Null(ScheduleMonitorService.FindDueOccurrence(ev, reminder, D("2025-06-05 08:50")));
        Assert.Equal((D("2025-06-06 09:00"), D("2025-06-06 08:45")),
            ScheduleMonitorService.FindDueOccurrence(ev, reminder, D("2025-06-06 08:50")));
    }

    [Theory]
    // Excluded dates still use up the count.
    [InlineData(RecurrenceType.Daily, "2025-06-02 09:00", 1, 4, null, false, "2025-06-04", "2025-06-01", "2025-07-01",
        "06-02,06-03,06-05")]
    // Listed weekdays replace the seed's weekday; days before the seed in its first week are dropped.
    [InlineData(RecurrenceType.Weekly, "2025-06-04 10:00", 2, 0, "5,1", false, null, "2025-06-01", "2025-06-21",
        "06-06,06-16,06-20")]
    // Each month is computed from the seed, so the 31st comes back after a short month.
    [InlineData(RecurrenceType.Monthly, "2025-01-31 10:00", 1, 0, null, false, null, "2025-02-01", "2025-06-01",
        "02-28,03-31,04-30,05-31")]
    // Month-end mode, with the window long after the seed.
    [InlineData(RecurrenceType.Monthly, "2024-01-15 10:00", 1, 0, null, true, null, "2025-01-01", "2025-04-01",
        "01-31,02-28,03-31")]
    // A 5th Wednesday skips months that have only four.
    [InlineData(RecurrenceType.MonthlyByWeekday, "2025-01-29 10:00", 1, 0, null, false, null, "2025-01-01", "2025-08-01",
        "01-29,04-30,07-30")]
    public void OccurrencesFollowTheRecurrenceRules(RecurrenceType type, string seed, int interval, int count,
        string? weekdays, bool monthEnd, string? exceptions, string from, string to, string expected)
    {
        var starts = RecurrenceHelper.EnumerateStarts(D(seed), type, null, D(from), D(to),
            RecurrenceHelper.ParseExceptions(exceptions), interval, count, weekdays, monthEnd);

        Assert.Equal(expected, string.Join(",", starts.Select(s => s.ToString("MM-dd"))));
        Assert.All(starts, s => Assert.Equal(D(seed).TimeOfDay, s.TimeOfDay));
    }
}
