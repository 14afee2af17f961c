/*
 * Runs a check every 30 seconds, once right after Start, and again when the system resumes from
 * sleep; each check opens its own database context and reads the clock once. A check sends the
 * daily agenda if enabled, opens URLs of auto-open events, then shows due reminders and saves what
 * it marked. One-off reminders are marked with IsNotified, while recurring ones store the remind
 * time in LastNotified so that their next occurrence can fire. An interlocked flag lets only one
 * check run at a time, and Start recreates the token source after Stop has cancelled it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalendarApp.Data;
using CalendarApp.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace CalendarApp.Services;

/// <summary>
/// 既存の WPF カレンダーを開かずに常駐するスケジュール監視サービス。
/// 30 秒ごとにリマインダーを確認し、Windows 通知・サウンドを出します。
/// </summary>
public class ScheduleMonitorService : IDisposable
{
    private readonly IDbContextFactory<AppDbContext> _factory;
    private readonly NotificationService _notification;
    private readonly NotificationSoundService _sound;
    private readonly SettingsService _settings;
    private readonly ReminderService _reminderService;
    private readonly EventService _events;
    private readonly LogService _log;
    private readonly IClock _clock;

    private readonly System.Timers.Timer _timer;
    private const double IntervalMs = 30_000;

    /// <summary>
    /// Gate flag, 0 when idle and 1 while a check runs, so overlapping ticks and resume calls never
    /// run two checks.
    /// </summary>
    private int _checking;
    /// <summary>
    /// Start replaces this once Stop has cancelled it, which is why handlers copy the field before
    /// using its token.
    /// </summary>
    private CancellationTokenSource _cts = new();

    public ScheduleMonitorService(
        IDbContextFactory<AppDbContext> factory,
        NotificationService notification,
        NotificationSoundService sound,
        SettingsService settings,
        ReminderService reminderService,
        EventService events,
        LogService log,
        IClock? clock = null)
    {
        _factory = factory;
        _notification = notification;
        _sound = sound;
        _settings = settings;
        _reminderService = reminderService;
        _events = events;
        _log = log;
        _clock = clock ?? new SystemClock();

        _timer = new System.Timers.Timer(IntervalMs) { AutoReset = true };
        _timer.Elapsed += async (_, _) =>
        {
            var cts = _cts; // キャプチャ時点のトークンソースを使う（Stop→次回Start でのレース回避）
            try { await CheckAsync(cts.Token); } catch (ObjectDisposedException) { /* Dispose 後の残イベントは無視 */ }
        };
    }

    public void Start()
    {
        // タイマー停止後は Stop の Cancel で再開できないため、再開時にトークンを作り直す
        if (_cts.IsCancellationRequested)
        {
            _cts.Dispose();
            _cts = new CancellationTokenSource();
        }
        _timer.Start();
        _log.Info("Schedule monitor started.");

        // 監視中のスリープ復帰でも点検する（停止中に取りこぼしたリマインドも拾う）
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        // Removing the handler just before adding it keeps one subscription when Start is called
        // repeatedly.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;

        // 起動直後に 1 回実行
        _ = CheckAsync(_cts.Token);
    }

    public void Stop()
    {
        _timer.Stop();
        _cts.Cancel();
        _log.Info("Schedule monitor stopped.");
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume)
        {
            _log.Info("System resumed. Running reminder check.");
            var cts = _cts;
            try { _ = CheckAsync(cts.Token); } catch (ObjectDisposedException) { }
        }
    }

    private async Task CheckAsync(CancellationToken ct = default)
    {
        // 前回チェックが残っている場合はスキップ
        if (Interlocked.Exchange(ref _checking, 1) == 1) return;
        try
        {
            // A cancelled token ends here in the OperationCanceledException branch, which treats
            // it as a normal exit.
            ct.ThrowIfCancellationRequested();
            await using var db = await _factory.CreateDbContextAsync(ct);
            // Time is read once so the agenda, URL and reminder steps of one cycle compare against
            // the same instant.
            var now = _clock.Now;

            // 毎日の予定お知らせ（オンにしたら設定時刻ごろに今日の予定をまとめて送る）
            await CheckAgendaAsync(now, ct);

            // 予定時刻にURLを自動で開く（期限ぎれ5分以内のものを対象、1回きり）
            try { await CheckUrlAutoOpenAsync(db, now, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { _log.Error("URL auto-open check failed; skipping.", ex); }

            // 繰り返し予定は通知済みでも次のオカレンスがあるため必ず対象に含める
            // 予定数は十分少ないので一括取得して C# 側でオカレンス計算する
            var pending = await db.Reminders
                .Include(r => r.Event)
                .Where(r => r.Event != null && !r.Event.IsDeleted
                            && (!r.IsNotified || r.Event.RecurrenceType != RecurrenceType.None))
                .ToListAsync(ct);
            if (pending.Count == 0) return;

            var style = await _settings.GetAsync(SettingsKeys.NotificationStyle, "Outlook", ct) ?? "Outlook";
            // Only the value Windows, in any letter case, selects system toasts; any other style
            // uses the in-app reminder surface.
            var useWindows = string.Equals(style, "Windows", StringComparison.OrdinalIgnoreCase);
            var soundEnabled = await _settings.GetBoolAsync(SettingsKeys.NotificationSound, true, ct);

            // Set when at least one reminder was shown, so one sound and one save happen per cycle
            // rather than per reminder.
            var changed = false;
            foreach (var r in pending)
            {
                var ev = r.Event!;
                if (ev.RecurrenceType == RecurrenceType.None)
                {
                    var remind = ev.StartTime.AddMinutes(-r.MinutesBefore);
                    // 開始から 12 時間以上過ぎた予定は通知しない
                    if (r.IsNotified || remind > now || ev.StartTime < now.AddHours(-12)) continue;
                    // IsNotified is set only after Notify returns, so a display failure leaves the
                    // reminder pending for the next cycle.
                    try { Notify(ev, ev.StartTime, useWindows); r.IsNotified = true; changed = true; }
                    catch (Exception toastEx) { _log.Error("Notification display failed; will retry next cycle.", toastEx); }
                    continue;
                }

                // 繰り返し予定: 直近 12 時間以内に始まるオカレンスのうち、リマインド時刻が現在を
                // 通過し、かつ未通知のものを通知する
                var due = FindDueOccurrence(ev, r, now);
                if (due == null) continue;
                // Storing the remind time in LastNotified excludes this occurrence next time,
                // since FindDueOccurrence requires a remind time later than LastNotified.
                try { Notify(ev, due.Value.occurrenceStart, useWindows); r.LastNotified = due.Value.remindTime; changed = true; }
                catch (Exception toastEx) { _log.Error("Notification display failed; will retry next cycle.", toastEx); }
            }

            if (changed)
            {
                // Windows 通知は独自の OS サウンドを伴うため、
                // アプリ側サウンドは Outlook 通知のときのみ再生する
                if (!useWindows && soundEnabled)
                {
                    try { _sound.Play(); }
                    catch (Exception sndEx) { _log.Error("Notification sound failed.", sndEx); }
                }
                await db.SaveChangesAsync(CancellationToken.None); // 通知は出し済み。保存だけは止めない
            }
        }
        catch (OperationCanceledException)
        {
            // キャンセルは正常終了。後片付けは finally のみ
        }
        catch (Exception ex)
        {
            _log.Error("Schedule monitor check failed.", ex);
        }
        finally
        {
            Interlocked.Exchange(ref _checking, 0);
        }
    }

    private async Task CheckAgendaAsync(DateTime now, CancellationToken ct)
    {
        if (!await _settings.GetBoolAsync(SettingsKeys.AgendaEnabled, false, ct)) return;
        var timeStr = await _settings.GetAsync(SettingsKeys.AgendaTime, "08:00", ct) ?? "08:00";
        // An unparseable time string makes the agenda step return on every cycle.
        if (!TimeSpan.TryParse(timeStr, out var at)) return;

        var today = now.Date;
        // Example: with 08:00 set, a check at 07:59 returns here and the first check at or after
        // 08:00 goes on.
        if (now < today + at) return; // まだ設定の時刻より前
        // The date string stored after a successful send limits the agenda to one per calendar
        // day.
        var todayKey = today.ToString("yyyy-MM-dd");
        if (await _settings.GetAsync(SettingsKeys.AgendaLastSent, "", ct) == todayKey) return; // 今日ぶんは送信済み

        var evs = await _events.GetEventsInRangeAsync(today, today.AddDays(1), ct);
        var ordered = evs.OrderBy(e => e.IsAllDay ? 0 : 1).ThenBy(e => e.StartTime).ToList();

        var title = $"本日の予定（{today:M/d}） {ordered.Count}件";
        string body;
        if (ordered.Count == 0)
        {
            body = "予定はありません。";
        }
        else
        {
            // At most eight lines are listed; with 11 events the body has eight lines plus one
            // line giving the remaining 3.
            body = string.Join("\n", ordered.Take(8).Select(e =>
                e.IsAllDay ? $"終日  {e.Title}" : $"{AppTime.Hm(e.StartTime)}  {e.Title}"));
            if (ordered.Count > 8) body += $"\nほか {ordered.Count - 8} 件";
        }

        try
        {
            _notification.ShowAgendaNotification(title, body);
        }
        catch (Exception ex)
        {
            _log.Error("Agenda notification display failed; will retry next cycle.", ex);
            return; // 失敗したら記録しないので次のチェックで再試行される
        }
        // Saved with CancellationToken.None so a shown agenda is recorded even if Stop cancels
        // mid-check.
        await _settings.SetAsync(SettingsKeys.AgendaLastSent, todayKey, CancellationToken.None);
        _log.Info($"Agenda notification sent for {todayKey} ({ordered.Count} events).");
    }

    /// <summary>
    /// 「予定時刻にURLを自動で開く」を監視する。期限が過ぎて5分たたないUrlAutoOpen予定を見て、
    /// まだ開いていないオカレンスならURLをブラウザで開く（1オカレンスにつき1回だけ）。
    /// </summary>
    private async Task CheckUrlAutoOpenAsync(AppDbContext db, DateTime now, CancellationToken ct)
    {
        // The open window is the five minutes up to now; an occurrence older than that is not
        // auto-opened.
        var lower = now.AddMinutes(-5);
        var events = await db.Events
            .Where(e => e.UrlAutoOpen && e.Url != null && e.Url != "" && !e.IsDeleted)
            .ToListAsync(ct);
        if (events.Count == 0) return;

        var changed = false;
        foreach (var ev in events)
        {
            DateTime? due = null; // 今開くべきオカレンスの開始時刻
            if (ev.RecurrenceType == RecurrenceType.None)
            {
                // Example: start 10:00; a check at 10:03 opens it, but a first check at 10:06
                // finds it before 10:01 and leaves it.
                if (ev.StartTime <= now && ev.StartTime >= lower
                    && (ev.UrlLastOpened == null || ev.StartTime > ev.UrlLastOpened))
                    due = ev.StartTime;
            }
            else
            {
                var ex = RecurrenceHelper.ParseExceptions(ev.ExceptionDates);
                // Enumeration begins a day before the window and ends a minute after now; the
                // checks below narrow it to starts between lower and now.
                foreach (var occStart in RecurrenceHelper.EnumerateStarts(
                             ev.StartTime, ev.RecurrenceType, ev.RecurrenceEndDate,
                             lower.AddDays(-1), now.AddMinutes(1), ex,
                             ev.RecurrenceInterval, ev.RecurrenceCount, ev.RecurrenceWeekdays, ev.RecurrenceMonthEnd))
                {
                    if (occStart < lower || occStart > now) continue;
                    if (ev.UrlLastOpened != null && occStart <= ev.UrlLastOpened) continue;
                    due = occStart;
                    break;
                }
            }

            if (due == null) continue;
            if (UrlLauncher.Open(ev.Url))
            {
                ev.UrlLastOpened = due; // 今開いたオカレンスに印を付ける（次に開くのは次のオカレンス）
                changed = true;
                _log.Info($"Auto-opened URL for event {ev.Id}.");
            }
            // 開けなかった場合は印を付けず、次のチェックで再試行する（5分の猶予内）
        }

        if (changed) await db.SaveChangesAsync(CancellationToken.None);
    }

    private void Notify(CalendarEvent ev, DateTime occurrenceStart, bool useWindows)
    {
        if (useWindows)
        {
            _notification.ShowEventNotification(
                ev.Id, ev.Title,
                ev.IsAllDay ? "終日" : $"{occurrenceStart:yyyy/MM/dd} {AppTime.Hm(occurrenceStart)}",
                ev.Location);
        }
        else
        {
            // A recurring event is cloned for the occurrence with the original duration, so a
            // 09:00 to 10:00 event gets an end of 10:00 on the occurrence day.
            var occurrence = ev.RecurrenceType == RecurrenceType.None
                ? ev
                : EventService.CloneOccurrence(ev, occurrenceStart, occurrenceStart + (ev.EndTime - ev.StartTime));
            // Runs the surface on the WPF dispatcher thread; when Application.Current is null
            // nothing is shown and no exception reaches the caller.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                _reminderService.Surface(occurrence));
        }
    }

    /// <summary>
    /// 繰り返し予定で「今通知すべきオカレンス」を探す。直近 12 時間以内に始まるオカレンスを対象に、
    /// リマインド時刻が現在を通過し（<= now）、かつ未通知（> LastNotified）の最初のものを
    /// 開始時刻とリマインド時刻（occurrenceStart - MinutesBefore）の組で返す。
    /// </summary>
    public static (DateTime occurrenceStart, DateTime remindTime)? FindDueOccurrence(
        CalendarEvent ev, Reminder r, DateTime now)
    {
        // earliestStart is the earliest occurrence start that still counts, 12 hours before now.
        var earliestStart = now.AddHours(-12);
        var lastNotified = r.LastNotified ?? DateTime.MinValue;
        var excluded = RecurrenceHelper.ParseExceptions(ev.ExceptionDates);

        // The end bound adds MinutesBefore because an occurrence that far ahead can already have a
        // passed remind time: at 09:00 with 15 minutes, a 09:10 occurrence reminds at 08:55.
        foreach (var occStart in RecurrenceHelper.EnumerateStarts(
                     ev.StartTime, ev.RecurrenceType, ev.RecurrenceEndDate,
                     earliestStart.AddDays(-1), now.AddMinutes(1 + r.MinutesBefore), excluded,
                     ev.RecurrenceInterval, ev.RecurrenceCount, ev.RecurrenceWeekdays, ev.RecurrenceMonthEnd))
        {
            var remindTime = occStart.AddMinutes(-r.MinutesBefore);
            if (remindTime <= now && occStart >= earliestStart && remindTime > lastNotified)
                return (occStart, remindTime);
        }
        return null;
    }

    public void Dispose()
    {
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        // Cancelling before disposal lets a running check exit; a tick arriving after disposal
        // hits ObjectDisposedException, which the Elapsed handler ignores.
        _cts.Cancel();
        _timer.Dispose();
        _cts.Dispose();
    }
}
