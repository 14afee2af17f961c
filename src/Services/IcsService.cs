/*
 * Converts stored calendar events to and from iCalendar text. Export loads the events that are not
 * deleted, together with their reminders, and writes each one as a VEVENT through WriteEvent.
 * Every content line, including the RRULE and EXDATE lines built from the recurrence fields,
 * passes through Fold. Import first joins folded lines back together, then walks them as a small
 * state machine: BEGIN:VEVENT opens a new event, VALARM blocks only contribute TRIGGER values to a
 * reminder list, and END:VEVENT normalizes the event and saves it. Lines outside a VEVENT are
 * skipped, and the count of saved events is returned.
 */
using System.Globalization;
using System.IO;
using System.Text;
using CalendarApp.Data;
using CalendarApp.Models;
using Microsoft.EntityFrameworkCore;

namespace CalendarApp.Services;

/// <summary>
/// iCalendar (RFC 5545) 形式で予定を入出力するサービス。
/// エクスポート: アプリ内の全予定を <c>.ics</c> として保存。
/// インポート: 他アプリで生成した <c>.ics</c> を読み込み、予定を追加。
/// </summary>
/// <remarks>
/// 対応範囲:
///   読み込み: VEVENT の SUMMARY/LOCATION/DTSTART/DTEND/DESCRIPTION/URL/RRULE/EXDATE、
///             VALARM の TRIGGER（分単位リマインダーに変換）
///   出力:     上記すべて + VALARM（表示アラーム）
/// 終日予定は日付形式（VALUE=DATE、TZID なし）で扱い、他アプリでも終日として認識される。
/// </remarks>
public class IcsService
{
    private readonly IDbContextFactory<AppDbContext> _factory;
    /// <summary>
    /// Imported events are persisted through this service one at a time; export reads the database
    /// directly through the factory instead.
    /// </summary>
    private readonly EventService _events;
    private readonly IClock _clock;

    public IcsService(IDbContextFactory<AppDbContext> factory, EventService events, IClock? clock = null)
    {
        _factory = factory;
        _events = events;
        // The clock is used only to stamp DTSTAMP on export; without one, the system clock is
        // used.
        _clock = clock ?? new SystemClock();
    }

    #region エクスポート

    public async Task ExportAsync(string path, CancellationToken ct = default)
    {
        // A new context is created for each export and disposed when it ends; the query is
        // read-only and pulls in Reminders because WriteEvent emits one VALARM per reminder.
        await using var db = await _factory.CreateDbContextAsync(ct);
        var events = await db.Events
            .Include(e => e.Reminders)
            .AsNoTracking()
            .Where(e => !e.IsDeleted)
            .ToListAsync(ct);

        var sb = new StringBuilder();
        // These fixed header lines are short, so they are appended directly without Fold; every
        // line ends in CRLF.
        sb.Append("BEGIN:VCALENDAR\r\n");
        sb.Append("VERSION:2.0\r\n");
        sb.Append("PRODID:-//CalendarApp//JP\r\n");
        sb.Append("CALSCALE:GREGORIAN\r\n");

        // Every VEVENT in one export gets the same DTSTAMP, written in UTC with a trailing Z as RFC
        // 5545 requires.
        var stamp = _clock.Now.ToUniversalTime().ToString("yyyyMMddTHHmmss") + "Z";

        foreach (var e in events)
        {
            WriteEvent(sb, e, stamp);
        }

        sb.Append("END:VCALENDAR\r\n");

        // UTF8Encoding(false) writes the file without a byte-order mark.
        await File.WriteAllTextAsync(path, sb.ToString(), new UTF8Encoding(false), ct);
    }

    private static void WriteEvent(StringBuilder sb, CalendarEvent e, string stamp)
    {
        sb.Append("BEGIN:VEVENT\r\n");
        // The UID comes from the database Id, so exporting the same event again produces the same
        // UID.
        Fold(sb, $"UID:calendarapp-{e.Id}@local");
        Fold(sb, "DTSTAMP:" + stamp);
        if (e.IsAllDay)
        {
            // DTEND for a date value is exclusive: a stored end of 23:59:59 on day D becomes DTEND
            // D+1, which NormalizeEvent turns back into D 23:59:59 on import.
            Fold(sb, $"DTSTART;VALUE=DATE:{e.StartTime:yyyyMMdd}");
            Fold(sb, $"DTEND;VALUE=DATE:{e.EndTime.Date.AddDays(1):yyyyMMdd}");
        }
        else
        {
            // Timed values carry neither Z nor TZID, so they are written as floating local clock
            // times.
            Fold(sb, $"DTSTART:{e.StartTime:yyyyMMddTHHmmss}");
            Fold(sb, $"DTEND:{e.EndTime:yyyyMMddTHHmmss}");
        }
        Fold(sb, "SUMMARY:" + Escape(e.Title));
        if (!string.IsNullOrWhiteSpace(e.Location))
        {
            Fold(sb, "LOCATION:" + Escape(e.Location));
        }
        if (!string.IsNullOrWhiteSpace(e.Url))
        {
            // The URL is written without Escape, unlike the text properties, and Import reads it
            // back without Unescape.
            Fold(sb, "URL:" + e.Url);
        }
        if (!string.IsNullOrWhiteSpace(e.Memo))
        {
            Fold(sb, "DESCRIPTION:" + Escape(e.Memo));
        }

        var rrule = BuildRRule(e);
        if (rrule != null)
        {
            Fold(sb, rrule);
        }

        var exdate = BuildExDate(e);
        if (exdate != null)
        {
            Fold(sb, exdate);
        }

        // Each reminder becomes its own VALARM; a value of 15 gives TRIGGER:-PT15M, which
        // ParseTriggerMinutes reads back as 15.
        foreach (var r in e.Reminders)
        {
            sb.Append("BEGIN:VALARM\r\n");
            sb.Append("ACTION:DISPLAY\r\n");
            Fold(sb, "DESCRIPTION:" + Escape(e.Title));
            Fold(sb, "TRIGGER:-PT" + r.MinutesBefore + "M");
            sb.Append("END:VALARM\r\n");
        }

        sb.Append("END:VEVENT\r\n");
    }

    private static string? BuildRRule(CalendarEvent e)
    {
        var parts = new List<string>();

        // Several app types share one FREQ, and the parts added below tell them apart:
        // BYDAY=MO..FR for Weekday, INTERVAL=2 for BiWeekly, and an ordinal BYDAY for
        // MonthlyByWeekday.
        var freq = e.RecurrenceType switch
        {
            RecurrenceType.None => null,
            RecurrenceType.Daily => "DAILY",
            RecurrenceType.Weekday => "WEEKLY",
            RecurrenceType.Weekly => "WEEKLY",
            RecurrenceType.BiWeekly => "WEEKLY",
            RecurrenceType.Monthly => "MONTHLY",
            RecurrenceType.MonthlyByWeekday => "MONTHLY",
            RecurrenceType.Yearly => "YEARLY",
            _ => null,
        };
        if (freq == null)
        {
            return null;
        }

        // INTERVAL is only written when it is above 1.
        if (e.RecurrenceType == RecurrenceType.Daily && e.RecurrenceInterval > 1)
        {
            parts.Add($"INTERVAL={e.RecurrenceInterval}");
        }
        if (e.RecurrenceType == RecurrenceType.Weekday)
        {
            parts.Add("BYDAY=MO,TU,WE,TH,FR");
        }
        if (e.RecurrenceType == RecurrenceType.Weekly)
        {
            if (e.RecurrenceInterval > 1)
            {
                parts.Add($"INTERVAL={e.RecurrenceInterval}");
            }
            var wds = RecurrenceHelper.ParseWeekdays(e.RecurrenceWeekdays);
            if (wds.Count > 0)
            {
                // Days are ordered by their DayOfWeek number, so Sunday comes first, for example
                // BYDAY=SU,WE,FR.
                parts.Add("BYDAY=" + string.Join(",", wds.OrderBy(d => (int)d).Select(IcsDay)));
            }
        }
        if (e.RecurrenceType == RecurrenceType.BiWeekly)
        {
            parts.Add("INTERVAL=2");
        }
        if (e.RecurrenceType == RecurrenceType.Monthly)
        {
            if (e.RecurrenceInterval > 1)
            {
                parts.Add($"INTERVAL={e.RecurrenceInterval}");
            }
            if (e.RecurrenceMonthEnd)
            {
                parts.Add("BYMONTHDAY=-1");
            }
        }
        if (e.RecurrenceType == RecurrenceType.MonthlyByWeekday)
        {
            // Days 1–7 of the month give ordinal 1 and days 8–14 give 2; a Tuesday on the 15th
            // gives (15-1)/7+1 = 3, so the rule reads BYDAY=3TU.
            var day = (e.StartTime.Day - 1) / 7 + 1;
            parts.Add($"BYDAY={day}{IcsDay(e.StartTime.DayOfWeek)}");
        }
        if (e.RecurrenceType == RecurrenceType.Yearly && e.RecurrenceInterval > 1)
        {
            parts.Add($"INTERVAL={e.RecurrenceInterval}");
        }

        var rrule = "RRULE:FREQ=" + freq;
        foreach (var p in parts)
        {
            rrule += ";" + p;
        }
        // COUNT takes precedence, so when both a count and an end date are set, only COUNT is
        // written.
        if (e.RecurrenceCount > 0)
        {
            rrule += $";COUNT={e.RecurrenceCount}";
        }
        else if (e.RecurrenceEndDate is DateTime end)
        {
            // UNTIL is written as a bare date; ApplyRRule reads only its first eight digits back.
            rrule += $";UNTIL={end:yyyyMMdd}";
        }
        return rrule;
    }

    private static string? BuildExDate(CalendarEvent e)
    {
        var ex = RecurrenceHelper.ParseExceptions(e.ExceptionDates);
        if (ex.Count == 0)
        {
            return null;
        }
        // Dates are sorted so the same set of exceptions always yields the same line.
        // A timed event's EXDATE carries the start time of the skipped occurrence, in the same
        // floating form as its DTSTART, so other programs match it; all-day events take dates.
        var list = string.Join(",", ex.OrderBy(d => d).Select(d => e.IsAllDay ? d.ToString("yyyyMMdd") : (d + e.StartTime.TimeOfDay).ToString("yyyyMMddTHHmmss")));
        // The all-day form carries VALUE=DATE, matching the DTSTART written for such events.
        return (e.IsAllDay ? "EXDATE;VALUE=DATE:" : "EXDATE:") + list;
    }

    #endregion

    #region インポート

    public async Task<int> ImportAsync(string path, CancellationToken ct = default)
    {
        // The whole file is read into memory before it is parsed.
        var raw = await File.ReadAllTextAsync(path, ct);
        var lines = Unfold(raw);
        var count = 0;

        // current is null outside a VEVENT, and reminders and inAlarm are reset at each
        // BEGIN:VEVENT, so alarms never carry over between events.
        CalendarEvent? current = null;
        var reminders = new List<int>();
        var inAlarm = false;

        foreach (var line in lines)
        {
            var (propParams, value) = SplitLine(line);
            var prop = Prop(propParams);

            if (prop == "BEGIN" && value == "VEVENT")
            {
                // The placeholder title stays in place when the event has no SUMMARY line.
                current = new CalendarEvent { Title = "(無題)" };
                reminders = new List<int>();
                inAlarm = false;
                continue;
            }
            // Lines before the first VEVENT or between events are dropped here, including the
            // calendar header and any VTIMEZONE block.
            if (current == null)
            {
                continue;
            }

            if (prop == "BEGIN" && value == "VALARM")
            {
                inAlarm = true;
                continue;
            }
            if (prop == "END" && value == "VALARM")
            {
                inAlarm = false;
                continue;
            }
            // On END:VEVENT the event is normalized and its reminders are deduplicated and sorted,
            // so triggers of 30, 10 and 30 minutes become 10 and 30.
            if (prop == "END" && value == "VEVENT")
            {
                NormalizeEvent(current);
                current.Reminders = reminders
                    .Distinct()
                    .OrderBy(m => m)
                    .Select(m => new Reminder { MinutesBefore = m, IsNotified = false })
                    .ToList();
                // Each event is saved as soon as it closes, so an exception on a later event
                // leaves the earlier ones saved.
                await _events.SaveAsync(current, null, null, ct);
                count++;
                current = null;
                continue;
            }

            // Inside a VALARM only TRIGGER is read, so the alarm's own DESCRIPTION does not
            // overwrite the event memo.
            if (inAlarm)
            {
                if (prop == "TRIGGER")
                {
                    var min = ParseTriggerMinutes(value);
                    if (min != null)
                    {
                        reminders.Add(min.Value);
                    }
                }
                continue;
            }

            // Prop has already upper-cased the name and stripped its parameters; unknown
            // properties fall through, and a repeated property keeps its last value.
            switch (prop)
            {
                case "SUMMARY":
                    current.Title = Unescape(value);
                    break;
                case "LOCATION":
                    current.Location = Unescape(value);
                    break;
                case "URL":
                    current.Url = value;
                    break;
                case "DESCRIPTION":
                    current.Memo = Unescape(value);
                    break;
                // The full name with parameters is passed so that ParseDate can see VALUE=DATE;
                // DTSTART alone decides IsAllDay.
                case "DTSTART":
                    (current.StartTime, var allDay) = ParseDate(propParams, value);
                    current.IsAllDay = allDay;
                    break;
                // The all-day flag from DTEND is discarded.
                case "DTEND":
                    (current.EndTime, _) = ParseDate(propParams, value);
                    break;
                case "RRULE":
                    ApplyRRule(current, value);
                    break;
                case "EXDATE":
                    // An event may carry several EXDATE lines; the dates of all of them are kept.
                    current.ExceptionDates = RecurrenceHelper.FormatExceptions(RecurrenceHelper.ParseExceptions(current.ExceptionDates)
                        .Union(RecurrenceHelper.ParseExceptions(ParseExDate(value))).OrderBy(d => d));
                    break;
            }
        }

        return count;
    }

    /// <summary>
    /// 本アプリのモデルに合わせて日時を正規化する。
    /// ・件名が空なら「(無題)」。
    /// ・終了日時がない/開始以前のとき、開始から1時間後（終日なら開始日の末尾）。
    /// ・終日予定の終了日時を前日末（23:59:59）に揃える（DTEND は翌日を指すため）。
    /// </summary>
    private static void NormalizeEvent(CalendarEvent e)
    {
        if (string.IsNullOrWhiteSpace(e.Title))
        {
            e.Title = "(無題)";
        }
        // With no DTEND the end is default(DateTime), so it takes the first branch. An all-day
        // DTSTART D with DTEND D+1 takes the second branch and gives D 23:59:59. A timed event
        // with no end gets one hour.
        if (e.EndTime <= e.StartTime)
        {
            e.EndTime = e.IsAllDay
                ? e.StartTime.Date.AddDays(1).AddSeconds(-1)
                : e.StartTime.AddHours(1);
        }
        else if (e.IsAllDay)
        {
            e.EndTime = e.EndTime.Date.AddSeconds(-1);
        }
    }

    private static void ApplyRRule(CalendarEvent e, string value)
    {
        // The RRULE is split into KEY=VALUE pairs and pairs without '=' are dropped; a key
        // repeated in one rule makes ToDictionary throw, which ends the import.
        var map = value
            .Split(';')
            .Select(p => p.Split('=', 2))
            .Where(a => a.Length == 2)
            .ToDictionary(a => a[0].Trim().ToUpperInvariant(), a => a[1].Trim(), StringComparer.OrdinalIgnoreCase);

        map.TryGetValue("FREQ", out var freq);
        freq = freq?.ToUpperInvariant();

        // INTERVAL defaults to 1 when it is missing or not numeric, and Math.Max raises zero or
        // negative values to 1.
        var interval = map.TryGetValue("INTERVAL", out var iv) && int.TryParse(iv, out var i) ? i : 1;
        var byday = map.TryGetValue("BYDAY", out var bd) ? bd.ToUpperInvariant() : "";

        e.RecurrenceInterval = Math.Max(1, interval);
        // A missing COUNT becomes 0, which BuildRRule treats as no count limit.
        e.RecurrenceCount = map.TryGetValue("COUNT", out var c) && int.TryParse(c, out var cv) ? cv : 0;
        if (map.TryGetValue("UNTIL", out var until))
        {
            // Only the date part of UNTIL is kept, the local date when it is given in UTC.
            var d = LocalDateText(until);
            if (d.Length >= 8 && DateTime.TryParseExact(d[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            {
                e.RecurrenceEndDate = dt;
            }
        }

        // A missing or unknown FREQ gives None. MONTHLY with BYDAY such as 2TU or -1FR becomes
        // MonthlyByWeekday, and a plain MONTHLY becomes Monthly.
        e.RecurrenceType = freq switch
        {
            "DAILY" => RecurrenceType.Daily,
            "WEEKLY" => RecurrenceType.Weekly,
            "MONTHLY" => HasOrdinalByday(byday) ? RecurrenceType.MonthlyByWeekday : RecurrenceType.Monthly,
            "YEARLY" => RecurrenceType.Yearly,
            _ => RecurrenceType.None,
        };

        if (e.RecurrenceType == RecurrenceType.Weekly)
        {
            // Only WEEKLY rules copy BYDAY, so an exported Weekday rule
            // (WEEKLY;BYDAY=MO,TU,WE,TH,FR) comes back as Weekly with those five days.
            e.RecurrenceWeekdays = ParseByDayToWeekdays(byday);
        }
        if (e.RecurrenceType == RecurrenceType.Monthly)
        {
            e.RecurrenceMonthEnd = map.TryGetValue("BYMONTHDAY", out var monthDay) && monthDay.Trim() == "-1";
        }
        if (e.RecurrenceType == RecurrenceType.MonthlyByWeekday)
        {
            // The ordinal in BYDAY is not stored; only the type is set.
            e.RecurrenceInterval = 1; // 本アプリでは月次N番目曜日の間隔は固定
        }
    }

    /// <summary>
    /// Returns null for an empty BYDAY or when no token is a bare two-letter day code; ordinal
    /// tokens such as 1MO match no case and are dropped.
    /// </summary>
    private static string? ParseByDayToWeekdays(string byday)
    {
        if (string.IsNullOrEmpty(byday))
        {
            return null;
        }
        var days = new List<DayOfWeek>();
        foreach (var tok in byday.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var d = tok switch
            {
                "SU" => (DayOfWeek?)DayOfWeek.Sunday,
                "MO" => DayOfWeek.Monday,
                "TU" => DayOfWeek.Tuesday,
                "WE" => DayOfWeek.Wednesday,
                "TH" => DayOfWeek.Thursday,
                "FR" => DayOfWeek.Friday,
                "SA" => DayOfWeek.Saturday,
                _ => null,
            };
            if (d is DayOfWeek wd)
            {
                days.Add(wd);
            }
        }
        return days.Count > 0 ? RecurrenceHelper.FormatWeekdays(days) : null;
    }

    private static string ParseExDate(string value)
    {
        // Each value is reduced to its local date, so the time of a skipped occurrence is not
        // kept, and values that are too short or unparsable are skipped.
        var dates = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(LocalDateText)
            .Select(s =>
            {
                if (s.Length < 8 || !DateTime.TryParseExact(s[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                {
                    return (DateTime?)null;
                }
                return d;
            })
            .Where(d => d.HasValue)
            .Select(d => d!.Value);
        return RecurrenceHelper.FormatExceptions(dates);
    }

    /// <summary>
    /// A UTC time (ending in Z) is turned into local time as DTSTART is, so its local date comes
    /// first; any other value is returned without its Z.
    /// </summary>
    private static string LocalDateText(string s)
    {
        // A failed parse leaves default, and the value minus its Z is returned instead; east of
        // UTC, a late-evening UTC time can fall on the next local date.
        var local = s.EndsWith('Z') ? ParseDate("", s).Value : default;
        return local != default ? local.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : s.TrimEnd('Z');
    }

    private static (DateTime Value, bool AllDay) ParseDate(string nameWithParams, string value)
    {
        value = value.Trim();
        // VALUE=DATE-TIME is a timed value, so only the exact VALUE=DATE parameter marks a date.
        var isDateOnly = nameWithParams.Split(';').Any(p => p.Trim().Equals("VALUE=DATE", StringComparison.OrdinalIgnoreCase))
                         || (value.Length == 8 && !value.Contains('T'));
        var utc = value.EndsWith('Z');
        var core = value.TrimEnd('Z');

        if (isDateOnly)
        {
            // Only the first eight characters are read, so a date-time value under VALUE=DATE
            // still yields its date.
            if (DateTime.TryParseExact(core.Length >= 8 ? core[..8] : core, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            {
                return (d, true);
            }
        }
        if (DateTime.TryParseExact(core, "yyyyMMddTHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
        {
            // Only a trailing Z triggers conversion to machine local time; a TZID parameter is not
            // consulted, so such values are taken as local clock time.
            var local = utc ? DateTime.SpecifyKind(dt, DateTimeKind.Utc).ToLocalTime() : dt;
            return (local, false);
        }
        // This fallback handles other layouts, for example values with separators, and keeps the
        // date-only flag computed above.
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            return (parsed, isDateOnly);
        }
        // When nothing parses, default(DateTime) is returned, and NormalizeEvent then treats the
        // end as missing.
        return (default, isDateOnly);
    }

    /// <summary>ISO 8601 の期間（リマインダーのTRIGGER）を分に変換する。</summary>
    private static int? ParseTriggerMinutes(string value)
    {
        var s = value.Trim();
        // Only negative durations, meaning before the start, are accepted; positive or absolute
        // triggers return null and add no reminder.
        if (!s.StartsWith("-"))
        {
            return null;
        }
        s = s.TrimStart('-', '+');
        if (!s.StartsWith("P"))
        {
            return null;
        }

        var days = 0; var hours = 0; var minutes = 0;
        var isTime = false;
        var number = "";
        // Digits build up until a designator letter arrives. M counts only after T, since M before
        // T would be months, and seconds are ignored. For example, -P1DT2H30M gives 1440 + 120 +
        // 30 = 1590.
        foreach (var ch in s[1..])
        {
            if (ch == 'T')
            {
                isTime = true;
                continue;
            }
            if (char.IsDigit(ch))
            {
                number += ch;
                continue;
            }
            if (number.Length == 0)
            {
                continue;
            }
            var n = int.Parse(number);
            number = "";
            switch (ch)
            {
                case 'W': days += n * 7; break;
                case 'D': days += n; break;
                case 'H': hours += n; break;
                case 'M' when isTime: minutes += n; break;
            }
        }

        return days * 1440 + hours * 60 + minutes;
    }

    private static (string, string) SplitLine(string line)
    {
        // The line is split at the first colon, so colons inside the value, as in URLs, stay in
        // the value.
        var idx = line.IndexOf(':');
        if (idx < 0)
        {
            return (line, string.Empty);
        }
        return (line[..idx], line[(idx + 1)..]);
    }

    private static string Prop(string nameWithParams)
    {
        var semi = nameWithParams.IndexOf(';');
        // For example, DTSTART;VALUE=DATE gives DTSTART.
        return (semi < 0 ? nameWithParams : nameWithParams[..semi]).Trim().ToUpperInvariant();
    }

    /// <summary>継続行（先頭が空白）を1行にまとめる。</summary>
    private static List<string> Unfold(string text)
    {
        // Both CRLF and bare LF files are accepted; a continuation line loses its one leading
        // space or tab and is appended to the previous line.
        var normalized = text.Replace("\r\n", "\n").Replace("\r", "\n");
        var lines = normalized.Split('\n');
        var result = new List<string>();
        foreach (var line in lines)
        {
            if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t') && result.Count > 0)
            {
                result[^1] += line[1..];
            }
            else
            {
                result.Add(line);
            }
        }
        return result;
    }

    #endregion

    #region 出力用ヘルパ

    /// <summary>RFC 5545 に従い 1 行 75 オクテット以内で折り返す。継続行は先頭にスペースを付ける。</summary>
    private static void Fold(StringBuilder sb, string line)
    {
        var i = 0;
        var first = true;
        while (i < line.Length)
        {
            // Each physical line stays at most 73 octets before its CRLF, counting the leading
            // space of a continuation line.
            var max = first ? 73 : 72; // 継続行は先頭のスペース分を差し引いて余裕を持たせる
            var start = i;
            var used = 0;
            while (i < line.Length)
            {
                // A surrogate pair is measured and moved as one unit, and the size is counted in
                // UTF-8 bytes, so a multibyte character is never split; a run of 3-byte characters
                // fits 24 on the first line.
                var len = char.IsHighSurrogate(line[i]) && i + 1 < line.Length ? 2 : 1;
                var bytes = Encoding.UTF8.GetByteCount(line.AsSpan(i, len));
                // The i > start check lets at least one character through per line, so the loop
                // always advances.
                if (used + bytes > max && i > start)
                {
                    break;
                }
                used += bytes;
                i += len;
            }
            if (!first)
            {
                sb.Append(' ');
            }
            sb.Append(line, start, i - start);
            sb.Append("\r\n");
            first = false;
        }
    }

    /// <summary>
    /// The backslash is escaped first so the backslashes added afterwards are not doubled, and CRLF
    /// is replaced before LF so it becomes a single \n.
    /// </summary>
    private static string Escape(string s) =>
        s.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n");

    private static string Unescape(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            // Any other escape, and a trailing lone backslash, are copied unchanged.
            if (s[i] == '\\' && i + 1 < s.Length)
            {
                var next = s[i + 1];
                if (next is 'n' or 'N')
                {
                    sb.Append('\n');
                    i++;
                    continue;
                }
                if (next is ',' or ';' or '\\')
                {
                    sb.Append(next);
                    i++;
                    continue;
                }
            }
            sb.Append(s[i]);
        }
        return sb.ToString();
    }

    private static string IcsDay(DayOfWeek d) => d switch
    {
        DayOfWeek.Monday => "MO",
        DayOfWeek.Tuesday => "TU",
        DayOfWeek.Wednesday => "WE",
        DayOfWeek.Thursday => "TH",
        DayOfWeek.Friday => "FR",
        DayOfWeek.Saturday => "SA",
        _ => "SU",
    };

    /// <summary>
    /// Only the first character is checked: 2TU and -1FR return true, while MO,WE returns false.
    /// </summary>
    private static bool HasOrdinalByday(string byday) =>
        !string.IsNullOrEmpty(byday) && (char.IsDigit(byday[0]) || byday[0] == '-');

    #endregion
}
