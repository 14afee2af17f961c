/*
 * Holds one event row together with its sync flags, owner, time range, places, links, recurrence
 * rule and the reminders, tags and category links that belong to it. CategoryColorList is not
 * mapped and is worked out on each read from EventCategories. It sorts the links by Position and
 * skips links whose Category was not loaded, so the list is only complete when the links were
 * loaded with their categories.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace CalendarApp.Models;

/// <summary>
/// 予定 1 件（繰り返し予定はマスター 1 行）。テーブル Events。
/// </summary>
public class CalendarEvent
{
    public int Id { get; set; }
    /// <summary>全デバイス共有 ID。新しい行ごとに新しい値を持つ。</summary>
    public Guid SyncId { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Deletion is a flag. BackupService sets it instead of removing the row, and its export skips
    /// flagged events.
    /// </summary>
    public bool IsDeleted { get; set; }
    /// <summary>
    /// BackupService sets this together with UpdatedAt whenever it imports or deletes an event, so
    /// that the sync picks the row up.
    /// </summary>
    public bool IsDirty { get; set; }
    public bool IsPrivate { get; set; }
    public bool PendingServerDelete { get; set; }
    /// <summary>共有イベントの登録者 ID と表示名。</summary>
    public string? OwnerUserId { get; set; }
    public string? OwnerName { get; set; }
    public bool IsHidden { get; set; }

    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// For all-day events the edit dialog stores 00:00 of the first day here and 23:59:59 of the
    /// last day in EndTime.
    /// </summary>
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public bool IsAllDay { get; set; }
    public string? Location { get; set; }
    /// <summary>追加の施設名（改行区切り）。</summary>
    public string? ExtraLocations { get; set; }
    public string? Url { get; set; }
    public bool UrlAutoOpen { get; set; }
    public DateTime? UrlLastOpened { get; set; }
    /// <summary>追加の URL（改行区切り）。</summary>
    public string? ExtraUrls { get; set; }
    public string? Memo { get; set; }
    /// <summary>表示色（先頭カテゴリの色）。</summary>
    public string? ColorTag { get; set; }

    public RecurrenceType RecurrenceType { get; set; }
    /// <summary>
    /// The edit dialog raises this to at least 1. When the event does not repeat, it writes 1 here,
    /// with RecurrenceCount 0 and no end date.
    /// </summary>
    public int RecurrenceInterval { get; set; } = 1;
    public int RecurrenceCount { get; set; }
    public DateTime? RecurrenceEndDate { get; set; }
    /// <summary>曜日の CSV（0=日曜 … 6=土曜）。</summary>
    public string? RecurrenceWeekdays { get; set; }
    public bool RecurrenceMonthEnd { get; set; }
    /// <summary>除外日の CSV（yyyy-MM-dd）。</summary>
    public string? ExceptionDates { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    public List<Reminder> Reminders { get; set; } = new();
    public List<Tag> Tags { get; set; } = new();
    public List<EventCategory> EventCategories { get; set; } = new();

    /// <summary>カテゴリ色を配置順（Position）に並べたもの。</summary>
    [NotMapped]
    public List<string> CategoryColorList => EventCategories
        .OrderBy(x => x.Position)
        .Where(x => x.Category != null)
        .Select(x => x.Category!.ColorHex)
        .ToList();
}
