/*
 * Reads and writes calendar events, opening a new EF Core context from the factory in each method
 * and disposing it before the method returns. Range queries load non-deleted masters and expand
 * recurring ones into in-memory occurrences through RecurrenceHelper; these occurrences are never
 * saved. SaveAsync inserts or updates an event with its reminders, tags and ordered category
 * assignments, takes timestamps from the injected clock and sets IsDirty. DeleteAsync only sets
 * IsDeleted. Exception dates are kept as one formatted string that RecurrenceHelper parses and
 * rewrites.
 */
using Microsoft.EntityFrameworkCore;
using CalendarApp.Data;
using CalendarApp.Models;

namespace CalendarApp.Services;

public class EventService
{
    private readonly IDbContextFactory<AppDbContext> _factory;
    private readonly IClock _clock;

    public EventService(IDbContextFactory<AppDbContext> factory, IClock? clock = null)
    {
        _factory = factory;
        // When no clock is passed, a SystemClock is used, so every CreatedAt and UpdatedAt this
        // class writes comes from this one source.
        _clock = clock ?? new SystemClock();
    }

    // 指定期間の予定を返す。繰り返し予定はマスター1件を、期間内に発生する
    // 回数ぶんの「仮想オカレンス」に展開して返す（仮想分は保存しない）。
    public async Task<List<CalendarEvent>> GetEventsInRangeAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);

        // The database filter only checks the start against `to`. Single events that ended before
        // `from`, and recurring masters that started long before it, are still loaded and filtered
        // in memory below. Deleted tags are left out of each event's Tags.
        var masters = await db.Events
            .Include(e => e.Reminders)
            .Include(e => e.Tags.Where(t => !t.IsDeleted))
            .Include(e => e.EventCategories)
            .ThenInclude(x => x.Category)
            .Where(e => e.StartTime < to && !e.IsDeleted)
            .ToListAsync(ct);

        var result = new List<CalendarEvent>();
        foreach (var m in masters)
        {
            if (m.RecurrenceType == RecurrenceType.None)
            {
                // This is an overlap test with an inclusive end. With a range starting at 10:00,
                // an event from 9:00 to 10:00 is included and one ending at 9:59 is not.
                if (m.EndTime >= from && m.StartTime < to)
                    result.Add(m);
            }
            else
            {
                // A recurring master is never added directly. Only the occurrences produced by
                // expansion reach the result.
                result.AddRange(ExpandOccurrences(m, from, to));
            }
        }
        // Expansion yields each master's occurrences as a separate run, so the merged list is
        // sorted by start time at the end.
        return result.OrderBy(e => e.StartTime).ToList();
    }

    // マスターの繰り返し設定を展開し、期間内の各発生を返す。
    private static IEnumerable<CalendarEvent> ExpandOccurrences(CalendarEvent master, DateTime from, DateTime to)
    {
        // Every occurrence gets the master's length. Each occurrence end is its start plus this
        // duration.
        var duration = master.EndTime - master.StartTime;
        var exceptions = RecurrenceHelper.ParseExceptions(master.ExceptionDates);
        // The window start passed in is moved back by one duration, so occurrences that begin
        // before `from` but run into the range are found. With a 2-hour event and a range from
        // 10:00, starts from 8:00 on are enumerated, which includes a 9:00–11:00 occurrence.
        var starts = RecurrenceHelper.EnumerateStarts(
            master.StartTime,
            master.RecurrenceType,
            master.RecurrenceEndDate,
            from - duration,
            to,
            exceptions,
            master.RecurrenceInterval,
            master.RecurrenceCount,
            master.RecurrenceWeekdays,
            master.RecurrenceMonthEnd);
        foreach (var s in starts)
        {
            var e = s + duration;
            // This is the same inclusive-end overlap test used for single events.
            if (e >= from && s < to)
                yield return CloneOccurrence(master, s, e);
        }
    }

    // 仮想オカレンスを作る。開始・終了だけをオカレンスの時刻へ差し替え、
    // 関連エンティティは同一インスタンスを共有する。
    internal static CalendarEvent CloneOccurrence(CalendarEvent m, DateTime start, DateTime end)
    {
        // Each occurrence keeps the master's Id and shares the master's Reminders, Tags and
        // EventCategories instances, so changing one occurrence's collections changes them for the
        // master and all its siblings. IsDirty and PendingServerDelete are not copied and keep
        // their defaults.
        return new CalendarEvent
        {
            Id = m.Id,
            SyncId = m.SyncId,
            IsDeleted = m.IsDeleted,
            IsPrivate = m.IsPrivate,
            OwnerUserId = m.OwnerUserId,
            OwnerName = m.OwnerName,
            IsHidden = m.IsHidden,
            Title = m.Title,
            StartTime = start,
            EndTime = end,
            IsAllDay = m.IsAllDay,
            Location = m.Location,
            ExtraLocations = m.ExtraLocations,
            Url = m.Url,
            UrlAutoOpen = m.UrlAutoOpen,
            UrlLastOpened = m.UrlLastOpened,
            ExtraUrls = m.ExtraUrls,
            Memo = m.Memo,
            ColorTag = m.ColorTag,
            EventCategories = m.EventCategories,
            RecurrenceType = m.RecurrenceType,
            RecurrenceInterval = m.RecurrenceInterval,
            RecurrenceCount = m.RecurrenceCount,
            RecurrenceEndDate = m.RecurrenceEndDate,
            RecurrenceWeekdays = m.RecurrenceWeekdays,
            RecurrenceMonthEnd = m.RecurrenceMonthEnd,
            ExceptionDates = m.ExceptionDates,
            CreatedAt = m.CreatedAt,
            UpdatedAt = m.UpdatedAt,
            Reminders = m.Reminders,
            Tags = m.Tags,
        };
    }

    // 手元の予定に現れるオーナーを返す。
    // 削除済みの予定は含めない。オーナー未設定の予定は含めない。
    public async Task<List<(string UserId, string Name)>> GetOwnersAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Grouping runs in the database. Max picks one name per owner when that owner's events
        // carry different OwnerName values.
        var rows = await db.Events
            .Where(e => !e.IsDeleted && e.OwnerUserId != null)
            .GroupBy(e => e.OwnerUserId!)
            .Select(g => new { UserId = g.Key, Name = g.Max(e => e.OwnerName) })
            .ToListAsync(ct);
        // A null or blank name is replaced with a fixed placeholder label.
        return rows
            .Select(r => (r.UserId, string.IsNullOrWhiteSpace(r.Name) ? "メンバー" : r.Name))
            .ToList();
    }

    // マスター予定に例外日を追加する（時刻部分は無視して日付単位で記録）
    public async Task AddExceptionDateAsync(int eventId, DateTime date, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // An unknown id returns without doing anything. FindAsync does not check IsDeleted, so a
        // deleted event can still receive exception dates.
        var ev = await db.Events.FindAsync(new object[] { eventId }, ct);
        if (ev is null) return;
        var set = RecurrenceHelper.ParseExceptions(ev.ExceptionDates);
        // Only the date part is stored, so adding the same day at 09:00 and at 18:00 records one
        // entry. A duplicate makes Add return false, and nothing is written.
        if (set.Add(date.Date))
        {
            ev.ExceptionDates = RecurrenceHelper.FormatExceptions(set);
            await db.SaveChangesAsync(ct);
        }
    }

    // 全期間を対象に、タイトル・メモ・場所や紐づきタグで予定を検索する。
    // 複数のタグ指定は OR で結ぶ。どちらの条件もなければ空リストを返す。
    public async Task<List<CalendarEvent>> SearchAsync(string query, IReadOnlyCollection<int>? tagIds = null, int limit = 200, CancellationToken ct = default)
    {
        query = query.Trim();
        var hasText = query.Length > 0;
        var hasTags = tagIds is { Count: > 0 };
        // A whitespace-only query with no tags returns early without opening a context.
        if (!hasText && !hasTags) return new List<CalendarEvent>();

        await using var db = await _factory.CreateDbContextAsync(ct);

        IQueryable<CalendarEvent> q = db.Events
            .Include(e => e.Reminders)
            .Include(e => e.Tags.Where(t => !t.IsDeleted))
            .Include(e => e.EventCategories)
            .ThenInclude(x => x.Category)
            .Where(e => !e.IsDeleted);

        if (hasText)
        {
            // The query is inserted unescaped, so any % or _ it contains keeps its LIKE wildcard
            // meaning.
            var like = $"%{query}%";
            q = q.Where(e =>
                EF.Functions.Like(e.Title, like) ||
                (e.Memo != null && EF.Functions.Like(e.Memo, like)) ||
                (e.Location != null && EF.Functions.Like(e.Location, like)) ||
                (e.ExtraLocations != null && EF.Functions.Like(e.ExtraLocations, like)));
        }

        // When both text and tags are given, the two filters combine with AND.
        if (hasTags)
        {
            // 指定のタグのどれか 1 つでも紐づく予定（OR）
            q = q.Where(e => e.Tags.Any(t => tagIds!.Contains(t.Id)));
        }

        // Results are newest first and capped at `limit`. Recurring events come back as single
        // masters and are not expanded.
        return await q
            .OrderByDescending(e => e.StartTime)
            .Take(limit)
            .ToListAsync(ct);
    }

    public async Task<CalendarEvent?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // A deleted event is reported as null, the same as a missing one.
        return await db.Events
            .Include(e => e.Reminders)
            .Include(e => e.Tags.Where(t => !t.IsDeleted))
            .Include(e => e.EventCategories)
            .ThenInclude(x => x.Category)
            .FirstOrDefaultAsync(e => e.Id == id && !e.IsDeleted, ct);
    }

    // categoryIds は配置順（Position 0 始まり）。
    // null は配置を変更しない、空配列は全カテゴリを外す。
    public async Task<CalendarEvent> SaveAsync(CalendarEvent ev, IReadOnlyCollection<int>? tagIds = null, IReadOnlyList<int>? categoryIds = null, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // These stamps go on the caller's object. In the update branch, UpdatedAt is copied onto
        // the tracked row further down.
        ev.UpdatedAt = _clock.Now;
        ev.IsDirty = true;

        // Tag ids that do not exist are silently dropped.
        var tags = tagIds is { Count: > 0 }
            ? await db.Tags.Where(t => tagIds.Contains(t.Id)).ToListAsync(ct)
            : new List<Tag>();

        List<EventCategory>? assignments = null;
        if (categoryIds != null)
        {
            // 存在しないカテゴリ ID は FK 制約違反でロールバックを招くため、保存前に除外する
            var existing = await db.Categories
                .Where(c => categoryIds.Contains(c.Id))
                .Select(c => c.Id)
                .ToListAsync(ct);
            // Caller order is kept, unknown ids and repeats are dropped, and positions are then
            // numbered without gaps. For [5, 9, 5, 7] where 9 does not exist, the result is 5 at
            // position 0 and 7 at position 1.
            assignments = categoryIds
                .Where(existing.Contains).Distinct()
                .Select((cid, i) => new EventCategory { CategoryId = cid, Position = i })
                .ToList();
        }

        // An Id of 0 marks a new event.
        if (ev.Id == 0)
        {
            ev.CreatedAt = _clock.Now;
            ev.Tags = tags;
            if (assignments != null) ev.EventCategories = assignments;
            db.Events.Add(ev);
        }
        else
        {
            var existing = await db.Events
                .Include(e => e.Reminders)
                .Include(e => e.Tags)
                .Include(e => e.EventCategories)
                .FirstOrDefaultAsync(e => e.Id == ev.Id, ct);
            // An id with no stored row is handled exactly like a new event.
            if (existing is null)
            {
                ev.CreatedAt = _clock.Now;
                ev.Tags = tags;
                if (assignments != null) ev.EventCategories = assignments;
                db.Events.Add(ev);
            }
            else
            {
                // 開始時刻または開く先 URL が変わったら「最終起動」を消去する（再度 1 回自動起動されるように）
                var startOrUrlChanged =
                    existing.StartTime != ev.StartTime ||
                    !string.Equals(existing.Url, ev.Url, StringComparison.Ordinal);

                // startOrUrlChanged was computed from the stored values, so it has to be evaluated
                // before these assignments overwrite them.
                existing.Title = ev.Title;
                existing.StartTime = ev.StartTime;
                existing.EndTime = ev.EndTime;
                existing.IsAllDay = ev.IsAllDay;
                existing.Location = ev.Location;
                existing.ExtraLocations = ev.ExtraLocations;
                existing.Url = ev.Url;
                existing.UrlAutoOpen = ev.UrlAutoOpen;
                if (startOrUrlChanged) existing.UrlLastOpened = null;
                existing.ExtraUrls = ev.ExtraUrls;
                existing.Memo = ev.Memo;
                existing.ColorTag = ev.ColorTag;
                existing.RecurrenceType = ev.RecurrenceType;
                existing.RecurrenceInterval = ev.RecurrenceInterval;
                existing.RecurrenceCount = ev.RecurrenceCount;
                existing.RecurrenceEndDate = ev.RecurrenceEndDate;
                existing.RecurrenceWeekdays = ev.RecurrenceWeekdays;
                existing.RecurrenceMonthEnd = ev.RecurrenceMonthEnd;
                existing.IsDirty = true;
                // 共有 → プライベートに変わったら、サーバ側から消すための目印を立てる
                if (!existing.IsPrivate && ev.IsPrivate) existing.PendingServerDelete = true;
                else if (existing.IsPrivate && !ev.IsPrivate) existing.PendingServerDelete = false;
                // The PendingServerDelete checks above read the old IsPrivate, so this assignment
                // has to come after them.
                existing.IsPrivate = ev.IsPrivate;
                existing.IsHidden = ev.IsHidden;
                // ExceptionDates is never copied from `ev`. The stored exceptions are kept unless
                // the event becomes one-off, so they change only through AddExceptionDateAsync or
                // this clearing.
                if (ev.RecurrenceType == RecurrenceType.None)
                    existing.ExceptionDates = null; // 一回限りに戻した場合は例外日をクリア
                existing.UpdatedAt = ev.UpdatedAt;

                // Reminders are deleted and recreated from MinutesBefore alone, with IsNotified
                // reset, so every save re-arms all reminders.
                db.Reminders.RemoveRange(existing.Reminders);
                existing.Reminders = ev.Reminders.Select(r => new Reminder
                {
                    MinutesBefore = r.MinutesBefore,
                    IsNotified = false
                }).ToList();

                // The Tags include used for this row has no IsDeleted filter, so deleted tags are
                // removed too. The replacement tags were loaded through this same context.
                existing.Tags.Clear();
                foreach (var t in tags)
                    existing.Tags.Add(t);

                // Passing null for categoryIds leaves the stored category assignments unchanged.
                if (assignments != null)
                    ApplyCategoryAssignments(existing, assignments);
            }
        }

        // A single SaveChangesAsync commits all changes, including the insert, field updates,
        // reminders, tags and categories.
        await db.SaveChangesAsync(ct);
        // In the update branch this is the caller's object, not the tracked row. Its reminders,
        // tags and categories are the ones passed in, not the saved ones.
        return ev;
    }

    // 指定の配置で target のカテゴリ配置を置き換える。指定に含まれない配置は除去し、
    // 既存の配置は Position を上書きし、新しいものは追加する。
    internal static void ApplyCategoryAssignments(CalendarEvent target, IReadOnlyList<EventCategory> assignments)
    {
        // Assignments whose category is not in the list are removed. With stored categories {1, 2,
        // 3} and assignments [3 at 0, 4 at 1], categories 1 and 2 are removed, 3 moves to position
        // 0, and 4 is added at position 1.
        target.EventCategories.RemoveAll(x => assignments.All(a => a.CategoryId != x.CategoryId));
        var existingByCat = target.EventCategories.ToDictionary(x => x.CategoryId);
        foreach (var a in assignments)
        {
            if (existingByCat.TryGetValue(a.CategoryId, out var existing))
            {
                existing.Position = a.Position;
            }
            else
            {
                // New entries set only CategoryId and Position. They are linked to the event
                // through the navigation collection.
                target.EventCategories.Add(new EventCategory
                {
                    CategoryId = a.CategoryId,
                    Position = a.Position
                });
            }
        }
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // An event that is missing or already deleted causes no write, and its UpdatedAt stays as
        // it was.
        var ev = await db.Events.FindAsync(new object[] { id }, ct);
        if (ev is not null && !ev.IsDeleted)
        {
            ev.IsDeleted = true; ev.IsDirty = true; ev.UpdatedAt = _clock.Now;
            await db.SaveChangesAsync(ct);
        }
    }
}
