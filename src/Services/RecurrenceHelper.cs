using CalendarApp.Models;

namespace CalendarApp.Services;

/// <summary>
/// Recurrence generation + CSV helpers.
/// </summary>
public static class RecurrenceHelper
{
    /// <summary>
    /// Yield occurrence starts (these are what we record as occurrence_start).
    /// Stops at <paramref name="to"/> (exclusive) or when <paramref name="count"/>
    /// occurrences have been yielded. Honors exclusions.
    /// <para>
    /// Performance note: with Count, generation starts at index 0, and candidates
    /// BEFORE the window are skipped (not yielded) AFTER the count check — so a
    /// recurrence with Count still consumes its budget over its whole lifetime and
    /// counts stay correct. An unbounded (Count&lt;=0) recurrence is additionally
    /// lazily started near the window anchor: the first candidate is computed by
    /// arithmetic rather than walked from the seed. Candidates before the window
    /// are still filtered out, so the output within [from,to] is unchanged.
    /// </para>
    /// </summary>
    public static IEnumerable<DateTime> EnumerateStarts(
        DateTime seedStart,
        RecurrenceType type,
        DateTime? endDate,
        DateTime from,
        DateTime to,
        ISet<DateTime>? exceptions = null,
        int interval = 1,
        int count = 0,
        string? weekdays = null,
        bool monthEnd = false)
    {
        // A non-repeating event yields at most its seed, and only when it is inside [from, to) and
        // its date is not excluded.
        if (type == RecurrenceType.None)
        {
            if (seedStart >= from && seedStart < to && !IsExcluded(seedStart, exceptions))
                yield return seedStart;
            yield break;
        }
        // An interval below 1 would stall or reverse the daily, weekly, monthly and yearly
        // arithmetic, so it is clamped to 1.
        if (interval < 1) interval = 1;
        // The end date is inclusive, so the limit is midnight after it; for example, an end date
        // of the 10th lets a 23:00 occurrence on the 10th through.
        DateTime hardEnd = endDate.HasValue
            ? endDate.Value.Date.AddDays(1)
            : DateTime.MaxValue;
        // The effective stop is whichever comes first, the series end or the window end, and both
        // are exclusive.
        if (hardEnd > to) hardEnd = to;
        var days = ParseWeekdays(weekdays);
        // genFrom is a GENERATION lower bound ONLY: it derives the first
        // candidate index but never filters output. In-window filtering is
        // the explicit `h >= from` check below -- so bounded (Count>0)
        // recurrences, which keep the full 0-based enumeration,
        // are unchanged in both content and order.
        // The fast-start skips only candidates that were strictly before
        // [from, to] anyway, so in-window output remains identical.
        DateTime genFrom = count > 0 ? DateTime.MinValue : from;

        int produced = 0;
        int guard = 0;
        foreach (var h in Candidates(seedStart, type, interval, days, monthEnd, genFrom))
        {
            // Candidates come out in ascending order, so the first one past the limit ends the
            // whole series.
            if (h >= hardEnd) break;
            // This caps the work on a very long series; a series that reaches the cap simply stops
            // yielding there.
            if (guard++ > MaxCandidateScan) break;
            // The count is checked before the window filter, so occurrences before the window
            // still use up the budget.
            if (count > 0 && produced >= count) break;
            // Excluded occurrences are not yielded but still count toward the budget, because
            // produced is incremented for every candidate that passes the stop checks.
            if (h >= from && !IsExcluded(h, exceptions))
                yield return h;
            produced++;
        }
    }

    /// <summary>Max candidates scanned per recurrence (safety cap).</summary>
    private const int MaxCandidateScan = 500000;

    /// <summary>
    /// Exceptions are matched by calendar date only, so an excluded date removes every occurrence
    /// on that day whatever its time.
    /// </summary>
    private static bool IsExcluded(DateTime occ, ISet<DateTime>? exceptions) =>
        exceptions != null && exceptions.Contains(occ.Date);

    // ------------------------------------------------------------------
    // Start-anchored candidate enumeration.
    //
    // Only candidates with h >= from become output. So we start
    // generating near `from` instead of at SeedStart -- except when Count>0:
    // Count is a whole-series budget, so those recurrences keep the
    // full 0-based enumeration. EnumerateStarts already forces genFrom to
    // DateTime.MinValue for them, making the fast-start arithmetic below a
    // no-op there; behavior is therefore unchanged for counted recurrences by
    // construction.
    //
    // Invariant: every per-type start index computed below
    // must be a lower bound on the LOWEST index whose candidate has
    // h >= genFrom (or <= 0, which yields 0). Yielding a few extra candidates
    // below genFrom is fine and deliberate (conservative lower bounds): they
    // are filtered by h >= from in the consumer, cost one iteration each, and
    // guarantee we never skip an in-window candidate.
    // ------------------------------------------------------------------

    /// <summary>Lazily yield candidate occurrence starts from the recurrence origin forward.
    /// Each type uses arithmetic to fast-start near
    /// <paramref name="genFrom"/> (lower bound on the first in-window
    /// candidate); DateTime.MinValue means full from-origin.</summary>
    private static IEnumerable<DateTime> Candidates(
        DateTime seed,
        RecurrenceType type,
        int interval,
        HashSet<DayOfWeek> days,
        bool monthEnd,
        DateTime genFrom)
    {
        switch (type)
        {
            case RecurrenceType.Daily:
            {
                // occ = seed + n*interval days  =>  n*interval >= (genFrom-seed).Days.
                long start = StartIndexByDays(seed, interval, genFrom);
                // The loop is infinite by design; the consumer stops it through hardEnd, the count
                // or the scan cap.
                for (long n = start; ; n++)
                    yield return seed.AddDays(n * interval);
            }
            case RecurrenceType.BiWeekly:
            {
                long start = StartIndexByDays(seed, 14, genFrom);
                for (long n = start; ; n++)
                    yield return seed.AddDays(n * 14);
            }
            case RecurrenceType.Weekday:
            {
                // First weekday on/after seed; then hop to the first weekday on/after
                // genFrom so we never walk through weekends from the past.
                var d = FirstWeekdayOnOrAfter(seed);
                // The jump is taken only for an unbounded series whose window starts after the
                // first weekday; otherwise the walk starts at the seed.
                if (genFrom != DateTime.MinValue && genFrom > d)
                {
                    long daysAhead = (long)Math.Floor((genFrom.Date - d.Date).TotalDays);
                    if (daysAhead > 0)
                        d = FirstWeekdayOnOrAfter(d.AddDays(daysAhead));
                }
                while (true)
                {
                    yield return d;
                    d = NextWeekday(d);
                }
            }
            case RecurrenceType.Weekly:
            {
                // When days are listed, they replace the seed's own weekday. With no days listed,
                // the code falls through to the plain step-by-week block below.
                if (days.Count > 0)
                {
                    // Per-week blocks (Sunday-started) ordered by weekday within
                    // each block. Week anchor = the seed's OWN week start
                    // (Sunday of seed's week) + d*interval weeks.
                    var tod = seed.TimeOfDay;
                    var seedWeekStart = StartOfWeekSunday(seed.Date);
                    var ordered = days.OrderBy(x => (int)x).ToList();
                    long start = genFrom == DateTime.MinValue
                        ? 0
                        : Math.Max(0, (long)Math.Floor((genFrom.Date - seedWeekStart).TotalDays / (7.0 * interval)) - 1);
                    for (long d = start; ; d++)
                    {
                        var weekStart = seedWeekStart.AddDays(d * 7 * interval);
                        foreach (var dow in ordered)
                        {
                            var occ = weekStart.AddDays((int)dow) + tod;
                            // Listed weekdays in the seed's first week that fall before the seed
                            // are dropped, so the series never starts earlier than the seed.
                            if (occ >= seed) yield return occ;
                        }
                    }
                }
                {
                    long start = StartIndexByDays(seed, 7 * interval, genFrom);
                    for (long d = start; ; d++)
                        yield return seed.AddDays(d * 7 * interval);
                }
            }
            case RecurrenceType.Monthly:
            {
                // Each occurrence is computed from the seed instead of from the previous month.
                // This keeps the seed's day-of-month; otherwise, a 31st clamped to the 28th in
                // February would stay on the 28th for good.
                int i = genFrom == DateTime.MinValue
                    ? 0
                    : Math.Max(0, MonthsBetween(seed, genFrom) / interval - 1);
                while (true)
                {
                    var occ = seed.AddMonths(i * interval);
                    if (monthEnd)
                    {
                        // In month-end mode, the date is the last day of each month at the seed's
                        // time. For example, a January 15 seed gives Jan 31, Feb 28 or 29, Mar 31.
                        int dim = DateTime.DaysInMonth(occ.Year, occ.Month);
                        yield return new DateTime(occ.Year, occ.Month, dim) + seed.TimeOfDay;
                    }
                    else
                    {
                        yield return occ;
                    }
                    i++;
                }
            }
            case RecurrenceType.MonthlyByWeekday:
            {
                // Advance the day-cursor by whole months near genFrom. NextMonthlyByWeekday
                // preserves the nth-weekday ordinal, so each call hops forward by
                // month; stopping one month before genFrom's month gives margin so the
                // consumer's h >= from filter never misses the lowest in-window
                // member even when it sits earlier in that month.
                var look = seed;
                if (genFrom != DateTime.MinValue && genFrom > seed)
                {
                    // The fast-forward stops one month before genFrom's month, so candidates early
                    // in that month are still produced.
                    var floorMonth = new DateTime(genFrom.Year, genFrom.Month, 1).AddMonths(-1);
                    while (look < floorMonth)
                    {
                        var next = NextMonthlyByWeekday(look);
                        // A non-advancing result, such as MaxValue after no match, ends the walk
                        // instead of looping forever.
                        if (next <= look) break;
                        look = next;
                    }
                }
                while (true)
                {
                    yield return look;
                    var next = NextMonthlyByWeekday(look);
                    if (next <= look) break;
                    look = next;
                }
                break;
            }
            case RecurrenceType.Yearly:
            {
                int i = genFrom == DateTime.MinValue
                    ? 0
                    : Math.Max(0, (genFrom.Year - seed.Year) / interval - 1);
                while (true)
                {
                    yield return seed.AddYears(i * interval);
                    i++;
                }
            }
        }
    }

    /// <summary>Lowest 0-based index from which occurrence (stepping by stepDays)
    /// can be <c>>=</c> genFrom, minus 1 to stay a conservative lower bound. Bounded
    /// recurrences use full enumeration, so genFrom is always MinValue for them.
    /// Returns 0 when there's no start-anchor.</summary>
    private static long StartIndexByDays(DateTime seed, int stepDays, DateTime genFrom)
    {
        if (genFrom == DateTime.MinValue || genFrom <= seed) return 0;
        // For example, with seed day 0, genFrom day 30 and a step of 14, floor(30/14)=2, minus 1
        // gives index 1 (day 14). This is below day 28, the first candidate at or after genFrom.
        return Math.Max(0, (long)Math.Floor(((genFrom - seed).TotalDays) / stepDays) - 1);
    }

    /// <summary>Whole-month distance, clamped at 0.</summary>
    private static int MonthsBetween(DateTime a, DateTime b) =>
        Math.Max(0, (b.Year - a.Year) * 12 + (b.Month - a.Month));

    /// <summary>Week anchor: the Sunday starting the week that
    /// contains <paramref name="date"/>.</summary>
    private static DateTime StartOfWeekSunday(DateTime date) =>
        date.Date.AddDays(-(int)date.DayOfWeek);

    private static DateTime FirstWeekdayOnOrAfter(DateTime d)
    {
        while (d.DayOfWeek == DayOfWeek.Sunday || d.DayOfWeek == DayOfWeek.Saturday)
            d = d.AddDays(1);
        return d;
    }

    private static DateTime NextWeekday(DateTime d)
    {
        d = d.AddDays(1);
        while (d.DayOfWeek == DayOfWeek.Sunday || d.DayOfWeek == DayOfWeek.Saturday)
            d = d.AddDays(1);
        return d;
    }

    // ------------------------------------------------------------------
    // CSV helpers
    // ------------------------------------------------------------------

    public static HashSet<DateTime> ParseExceptions(string? value)
    {
        var set = new HashSet<DateTime>();
        if (string.IsNullOrWhiteSpace(value)) return set;
        foreach (var part in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Unparseable entries are skipped silently. Times are dropped so the values line up
            // with IsExcluded's date-only match.
            if (DateTime.TryParse(part, out var d)) set.Add(d.Date);
        }
        return set;
    }

    public static string FormatExceptions(IEnumerable<DateTime> dates) =>
        string.Join(",", dates.Select(d => d.ToString("yyyy-MM-dd")));

    public static HashSet<DayOfWeek> ParseWeekdays(string? csv)
    {
        var set = new HashSet<DayOfWeek>();
        if (string.IsNullOrWhiteSpace(csv)) return set;
        foreach (var part in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Values follow DayOfWeek numbering, with 0 for Sunday through 6 for Saturday.
            // Anything out of range or non-numeric is ignored.
            if (int.TryParse(part, out int n) && n >= 0 && n <= 6)
                set.Add((DayOfWeek)n);
        }
        return set;
    }

    public static string FormatWeekdays(IEnumerable<DayOfWeek> days) =>
        string.Join(",", days.Select(d => (int)d).Distinct().OrderBy(n => n));

    /// <summary>
    /// The nth weekday of the NEXT month, preserving the same nth-ordinal
    /// and weekday as the given occurrence. If the nth weekday doesn't exist
    /// in a particular month (e.g. 5th Monday in a 4-Monday month), falls
    /// forward to the next valid one.
    /// </summary>
    private static DateTime NextMonthlyByWeekday(DateTime occ)
    {
        var dow = occ.DayOfWeek;
        // The ordinal comes from the day of month. For example, days 1 to 7 give 1 and days 29 to
        // 31 give 5.
        int nth = (occ.Day - 1) / 7 + 1; // 1..5
        var tod = occ.TimeOfDay;

        var cursor = new DateTime(occ.Year, occ.Month, 1);
        // The search gives up after 120 months, and the MaxValue result makes callers stop the
        // series.
        for (int step = 1; step <= 120; step++)
        {
            var candidateMonth = cursor.AddMonths(step);
            var result = NthWeekdayOfMonth(candidateMonth.Year, candidateMonth.Month, dow, nth, tod);
            if (result.HasValue) return result.Value;
        }
        return DateTime.MaxValue;
    }

    /// <summary>
    /// The nth occurrence of <paramref name="dow"/> in the given year/month, at
    /// time <paramref name="tod"/>. Returns null if it doesn't exist (5th
    /// occurrence in a 4-occurrence month).
    /// </summary>
    private static DateTime? NthWeekdayOfMonth(int year, int month, DayOfWeek dow, int ordinal, TimeSpan tod)
    {
        var firstOfMonth = new DateTime(year, month, 1);
        // The offset is the number of days from the 1st to the first matching weekday. The +7
        // keeps the modulo non-negative.
        int offset = (((int)dow) - ((int)firstOfMonth.DayOfWeek) + 7) % 7;
        int day = 1 + offset + (ordinal - 1) * 7;
        if (day > DateTime.DaysInMonth(year, month)) return null;
        return new DateTime(year, month, day) + tod;
    }
}
