/*
 * Round-trips events through an iCalendar file and checks how a hand-written file is read. The
 * first test exports a recurring event with reminders and an all-day event. It imports them into a
 * second database and checks that both expand to identical occurrences, that lines fit the fold
 * limit and that exception dates are written out. The second test feeds edge cases and checks the
 * stored rows field by field.
 */
using System.Text;
using CalendarApp.Models;
using CalendarApp.Services;
using Microsoft.EntityFrameworkCore;

namespace CalendarApp.Tests;

public sealed class IcsServiceTests : IDisposable
{
    private readonly TempDb _db = new();
    private readonly EventService _events;
    private readonly IcsService _ics;

    public IcsServiceTests()
    {
        _events = new EventService(_db.Factory, _db.Clock);
        _ics = new IcsService(_db.Factory, _events, _db.Clock);
    }

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Renders every field that matters on one line, with reminders sorted, so whole lists compare
    /// as strings.
    /// </summary>
    private static string Dump(IEnumerable<CalendarEvent> list) => string.Join("\n", list.Select(e =>
        $"{e.StartTime:s}~{e.EndTime:s} allday={e.IsAllDay} {e.Title} memo={e.Memo} loc={e.Location} " +
        $"rem=[{string.Join(",", e.Reminders.Select(r => r.MinutesBefore).Order())}] " +
        $"{e.RecurrenceType}/{e.RecurrenceInterval}/{e.RecurrenceCount}/{e.RecurrenceWeekdays}/{e.RecurrenceEndDate:d}/{e.ExceptionDates}"));

    [Fact]
    public async Task ExportedCalendarImportsBackTheSameEvents()
    {
        await _events.SaveAsync(new CalendarEvent
        {
            Title = "週次レビュー：" + new string('長', 40), Memo = "議題, 進捗; 課題\n次回", Location = "会議室A",
            StartTime = D("2025-06-02 10:00"), EndTime = D("2025-06-02 11:30"),
            RecurrenceType = RecurrenceType.Weekly, RecurrenceWeekdays = "1,3", RecurrenceEndDate = D("2025-06-30"),
            ExceptionDates = "2025-06-11",
            Reminders = [new Reminder { MinutesBefore = 15 }, new Reminder { MinutesBefore = 1440 }],
        });
        await _events.SaveAsync(new CalendarEvent
            { Title = "合宿", IsAllDay = true, StartTime = D("2025-06-20"), EndTime = D("2025-06-21 23:59:59") });
        var file = Path.Combine(_db.Dir, "export.ics");

        await _ics.ExportAsync(file);
        // Importing into a separate fresh database means the comparison is against rows built only
        // from the file.
        using var target = new TempDb();
        var imported = new EventService(target.Factory, target.Clock);
        var count = await new IcsService(target.Factory, imported, target.Clock).ImportAsync(file);

        Assert.Equal(2, count);
        // RFC 5545 limits content lines to 75 octets, so each line is measured in UTF-8 bytes, not
        // characters.
        Assert.All(File.ReadAllLines(file), line => Assert.True(Encoding.UTF8.GetByteCount(line) <= 75, line));
        // The exception is written as a local date-time at the series' start time, followed by
        // CRLF.
        Assert.Contains("EXDATE:20250611T100000\r\n", File.ReadAllText(file));
        var expected = await _events.GetEventsInRangeAsync(D("2025-06-01"), D("2025-07-15"));
        // Mondays 2, 9, 16, 23 and 30 plus Wednesdays 4, 18 and 25 (11 is excepted) make 8
        // occurrences; the all-day event makes 9.
        Assert.Equal(9, expected.Count);
        Assert.Equal(Dump(expected), Dump(await imported.GetEventsInRangeAsync(D("2025-06-01"), D("2025-07-15"))));
    }

    [Fact]
    public async Task ImportNormalisesEndsAlarmsUtcTimesFoldedLinesAndExDates()
    {
        var file = Path.Combine(_db.Dir, "in.ics");
        await File.WriteAllTextAsync(file, """
            BEGIN:VCALENDAR
            VERSION:2.0
            BEGIN:VEVENT
            SUMMARY:no end
            DTSTART:20250603T090000
            END:VEVENT
            BEGIN:VEVENT
            SUMMARY:trip
            DTSTART;VALUE=DATE:20250610
            DTEND;VALUE=DATE:20250612
            END:VEVENT
            BEGIN:VEVENT
            SUMMARY:one day
            DTSTART;VALUE=DATE:20250615
            END:VEVENT
            BEGIN:VEVENT
            SUMMARY:utc call
            DTSTART:20250604T000000Z
            DTEND:20250604T010000Z
            BEGIN:VALARM
            DESCRIPTION:alarm text
            TRIGGER:-P1DT2H30M
            END:VALARM
            BEGIN:VALARM
            TRIGGER;RELATED=START:-PT15M
            END:VALARM
            BEGIN:VALARM
            TRIGGER:PT5M
            END:VALARM
            END:VEVENT
            BEGIN:VEVENT
            SUMMARY:a long summary that the sender fol
             ded in two
            DESCRIPTION:line1\nline2\, with comma
            DTSTART:20250605T100000
            DTEND:20250605T110000
            RRULE:FREQ=MONTHLY;BYDAY=1TH;COUNT=3
            END:VEVENT
            BEGIN:VEVENT
            SUMMARY:weekly
            DTSTART;VALUE=DATE-TIME:20250602T100000
            DTEND;VALUE=DATE-TIME:20250602T110000
            RRULE:FREQ=WEEKLY;UNTIL=20250629T230000Z
            EXDATE:20250609T100000
            EXDATE:20250616T100000
            EXDATE:20250622T230000Z
            END:VEVENT
            END:VCALENDAR
            """);

        // Each of the six VEVENT blocks becomes one event.
        Assert.Equal(6, await _ics.ImportAsync(file));

        await using var db = await _db.Factory.CreateDbContextAsync();
        // Ordering by Id gives the rows in file order, matching the expected lines.
        var rows = await db.Events.Include(e => e.Reminders).OrderBy(e => e.Id).ToListAsync();
        // UTC values are converted to local time here the same way, so the expectation holds in
        // any time zone.
        var utc = new DateTime(2025, 6, 4, 0, 0, 0, DateTimeKind.Utc).ToLocalTime();
        var (utcExDate, utcUntil) = (new DateTime(2025, 6, 22, 23, 0, 0, DateTimeKind.Utc).ToLocalTime(), new DateTime(2025, 6, 29, 23, 0, 0, DateTimeKind.Utc).ToLocalTime());
        // A missing DTEND gives one hour, and a date-only DTEND is exclusive, so 20250612 ends
        // 06-11 23:59:59. The alarm -P1DT2H30M is 1440+120+30 = 1590 minutes, and PT5M (after the
        // start) is dropped. The folded line is joined, \n and \, are unescaped, and BYDAY=1TH
        // becomes MonthlyByWeekday with count 3. UNTIL keeps only its local date, and EXDATE lines
        // are joined with commas.
        Assert.Equal($"""
            2025-06-03T09:00:00~2025-06-03T10:00:00 allday=False no end memo= loc= rem=[] None/1/0///
            2025-06-10T00:00:00~2025-06-11T23:59:59 allday=True trip memo= loc= rem=[] None/1/0///
            2025-06-15T00:00:00~2025-06-15T23:59:59 allday=True one day memo= loc= rem=[] None/1/0///
            {utc:s}~{utc.AddHours(1):s} allday=False utc call memo= loc= rem=[15,1590] None/1/0///
            2025-06-05T10:00:00~2025-06-05T11:00:00 allday=False a long summary that the sender folded in two memo=line1
            line2, with comma loc= rem=[] MonthlyByWeekday/1/3///
            2025-06-02T10:00:00~2025-06-02T11:00:00 allday=False weekly memo= loc= rem=[] Weekly/1/0//{utcUntil.Date:d}/2025-06-09,2025-06-16,{utcExDate:yyyy-MM-dd}
            """.ReplaceLineEndings("\n"), Dump(rows));
    }
}
