/*
 * Exercises the event service on a temp database. It saves, edits and soft-deletes events, expands
 * recurrences within a range, and applies the range's boundary rules. It covers text and tag
 * search, category links kept in pick order, and how an edit resets reminders and per-event state.
 * Many assertions compare Show strings so that order and occurrences are checked in one step.
 */
using CalendarApp.Models;
using CalendarApp.Services;
using Microsoft.EntityFrameworkCore;

namespace CalendarApp.Tests;

public sealed class EventServiceTests : IDisposable
{
    private readonly TempDb _db = new();
    private readonly EventService _events;

    public EventServiceTests() => _events = new EventService(_db.Factory, _db.Clock);

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Each event becomes "MM-dd HH:mm Title", joined with " | ", so a single string compare checks
    /// which occurrences appear and in what order.
    /// </summary>
    private static string Show(IEnumerable<CalendarEvent> list) =>
        string.Join(" | ", list.Select(e => $"{e.StartTime:MM-dd HH:mm} {e.Title}"));

    [Fact]
    public async Task SavedEventsAreEditedSoftDeletedAndReadBackWithRecurrencesExpanded()
    {
        var daily = await _events.SaveAsync(new CalendarEvent
        {
            Title = "朝会", StartTime = D("2025-06-02 09:00"), EndTime = D("2025-06-02 09:30"),
            RecurrenceType = RecurrenceType.Daily, ExceptionDates = "2025-06-04", IsPrivate = true,
        });
        var single = await _events.SaveAsync(new CalendarEvent
            { Title = "歯医者", StartTime = D("2025-06-03 14:00"), EndTime = D("2025-06-03 15:00") });
        var gone = await _events.SaveAsync(new CalendarEvent
            { Title = "中止", StartTime = D("2025-06-03 16:00"), EndTime = D("2025-06-03 17:00") });

        single.Title = "歯科";
        single.StartTime = D("2025-06-05 14:00");
        single.EndTime = D("2025-06-05 15:00");
        await _events.SaveAsync(single);
        await _events.DeleteAsync(gone.Id);

        // The range runs from 06-02 00:00 to 06-07 00:00. The daily series gives 02, 03, 05 and
        // 06, with 04 excepted and 07 09:00 falling after the end. The moved event adds 06-05
        // 14:00, and results are sorted by start, so 05 09:00 comes before 14:00.
        var list = await _events.GetEventsInRangeAsync(D("2025-06-02"), D("2025-06-07"));

        Assert.Equal("06-02 09:00 朝会 | 06-03 09:00 朝会 | 06-05 09:00 朝会 | 06-05 14:00 歯科 | 06-06 09:00 朝会", Show(list));
        // Expanded occurrences carry the series' own Id and IsPrivate.
        Assert.All(list.Where(e => e.Title == "朝会"), e => Assert.Equal((daily.Id, true), (e.Id, e.IsPrivate)));
        await using var db = await _db.Factory.CreateDbContextAsync();
        // Three rows remain: the deleted one is kept, and occurrences are not stored.
        Assert.Equal(3, await db.Events.CountAsync());
        var deleted = await db.Events.SingleAsync(e => e.Id == gone.Id);
        Assert.True(deleted.IsDeleted && deleted.IsDirty);
    }

    [Fact]
    public async Task RangeKeepsEventsEndingAtItsStartAndOccurrencesRunningIntoIt()
    {
        // This event ends exactly at the range start and is kept. The next one starts exactly at
        // the range end and is dropped, so only the start bound admits touching events.
        await _events.SaveAsync(new CalendarEvent
            { Title = "ends-at-from", StartTime = D("2025-06-09 08:00"), EndTime = D("2025-06-10 00:00") });
        await _events.SaveAsync(new CalendarEvent
            { Title = "starts-at-to", StartTime = D("2025-06-11 00:00"), EndTime = D("2025-06-11 01:00") });
        // A nightly shift that began the evening before the range still overlaps it.
        await _events.SaveAsync(new CalendarEvent
        {
            Title = "night", StartTime = D("2025-06-01 22:00"), EndTime = D("2025-06-02 06:00"),
            RecurrenceType = RecurrenceType.Daily,
        });

        // The night series overlaps 06-10 from its 06-09 22:00 occurrence, which runs to 06-10
        // 06:00, and from its 06-10 22:00 occurrence; 06-11 22:00 starts after the range.
        var list = await _events.GetEventsInRangeAsync(D("2025-06-10"), D("2025-06-11"));

        Assert.Equal("06-09 08:00 ends-at-from | 06-09 22:00 night | 06-10 22:00 night", Show(list));
    }

    [Fact]
    public async Task SearchMatchesTextFieldsAndAnyOfTheTags()
    {
        var tags = new TagService(_db.Factory, _db.Clock);
        var work = await tags.CreateAsync("仕事");
        var home = await tags.CreateAsync("家");
        async Task<CalendarEvent> Save(string title, string? memo = null, string? location = null, int? tag = null)
        {
            var ev = Ev(title);
            (ev.Memo, ev.Location) = (memo, location);
            return await _events.SaveAsync(ev, tag is int t ? [t] : null);
        }
        await Save("東京出張", tag: work.Id);
        await Save("打合せ", memo: "東京支社にて", tag: home.Id);
        await Save("ランチ", location: "東京駅");
        await Save("散歩", tag: work.Id);
        await _events.DeleteAsync((await Save("東京(取消)")).Id);

        // Titles are sorted ordinally, so the result order of SearchAsync does not matter.
        static string Titles(List<CalendarEvent> r) => string.Join(",", r.Select(e => e.Title).Order(StringComparer.Ordinal));
        // The query is trimmed and matches title, memo or location. The soft-deleted "東京(取消)" is
        // left out.
        Assert.Equal("ランチ,打合せ,東京出張", Titles(await _events.SearchAsync(" 東京 ")));
        // With empty text, an event matches if it has any of the given tags.
        Assert.Equal("打合せ,散歩,東京出張", Titles(await _events.SearchAsync("", [work.Id, home.Id])));
        // Text and tags together must both match: only 打合せ has 東京 and the home tag.
        Assert.Equal("打合せ", Titles(await _events.SearchAsync("東京", [home.Id])));
        // Whitespace-only text with no tags returns nothing rather than every event.
        Assert.Empty(await _events.SearchAsync("   "));
    }

    [Fact]
    public async Task SaveKeepsOnlyKnownDistinctCategoriesInContiguousPickOrder()
    {
        var cats = new CategoryService(_db.Factory, _db.Clock);
        await cats.EnsureSeededAsync();
        var all = await cats.GetAllAsync();
        var (a, b, c) = (all[0].Id, all[1].Id, all[2].Id);

        // From [c, 9999, a, c], the unknown 9999 and the second c are dropped, and positions are
        // renumbered 0 and 1.
        var ev = await _events.SaveAsync(Ev(), null, [c, 9999, a, c]);
        Assert.Equal([(c, 0), (a, 1)], await Links(ev.Id));

        // A new list replaces the old links entirely, numbered from 0 in the new order.
        await _events.SaveAsync(ev, null, [a, b]);
        Assert.Equal([(a, 0), (b, 1)], await Links(ev.Id));

        // null leaves the placement as it is.
        await _events.SaveAsync(ev, null, null);
        Assert.Equal([(a, 0), (b, 1)], await Links(ev.Id));
    }

    /// <summary>
    /// Reads the links back sorted by Position, as (category id, position) pairs.
    /// </summary>
    private async Task<List<(int, int)>> Links(int eventId)
    {
        var ev = await _events.GetByIdAsync(eventId);
        return ev!.EventCategories.OrderBy(x => x.Position).Select(x => (x.CategoryId, x.Position)).ToList();
    }

    [Fact]
    public async Task EditingReArmsRemindersAndResetsPerSeriesState()
    {
        var ev = await _events.SaveAsync(new CalendarEvent
        {
            Title = "定例", StartTime = D("2025-06-02 10:00"), EndTime = D("2025-06-02 11:00"),
            Url = "https://meet.example/a", RecurrenceType = RecurrenceType.Weekly, ExceptionDates = "2025-06-09",
            Reminders = [new Reminder { MinutesBefore = 10 }],
        });
        // Marks the reminder as fired, records a URL open and clears the dirty flag, so the next
        // save has state to reset.
        _db.Exec($"UPDATE Reminders SET IsNotified = 1; UPDATE Events SET UrlLastOpened = '2025-06-02 10:00:00', IsDirty = 0 WHERE Id = {ev.Id};");

        // A new object carrying the existing Id is saved, so the row is updated by id. The start
        // moves and recurrence is dropped.
        await _events.SaveAsync(new CalendarEvent
        {
            Id = ev.Id, Title = "定例", StartTime = D("2025-06-02 11:00"), EndTime = D("2025-06-02 12:00"),
            Url = "https://meet.example/a", RecurrenceType = RecurrenceType.None,
            Reminders = [new Reminder { MinutesBefore = 10, IsNotified = true }, new Reminder { MinutesBefore = 30 }],
        });

        var saved = (await _events.GetByIdAsync(ev.Id))!;
        // Both reminders are stored as not notified, even the one passed in with IsNotified set.
        Assert.Equal([(10, false), (30, false)], saved.Reminders.OrderBy(r => r.MinutesBefore).Select(r => (r.MinutesBefore, r.IsNotified)));
        // The stored UrlLastOpened and ExceptionDates are not carried over from the database, and
        // the row becomes dirty.
        Assert.Null(saved.UrlLastOpened);
        Assert.Null(saved.ExceptionDates);
        Assert.True(saved.IsDirty);
        // Saving by Id updates the one row instead of inserting a second.
        Assert.Equal(1, _db.Scalar("SELECT COUNT(*) FROM Events"));
    }
}
