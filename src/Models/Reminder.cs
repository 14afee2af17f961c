/*
 * One reminder per row; the edit dialog keeps at most one reminder for each distinct MinutesBefore
 * value.
 */
namespace CalendarApp.Models;

/// <summary>予定の開始 N 分前の通知。テーブル Reminders。</summary>
public class Reminder
{
    public int Id { get; set; }
    public int EventId { get; set; }
    public CalendarEvent? Event { get; set; }
    public int MinutesBefore { get; set; }
    /// <summary>一回限りの予定で通知済みか。</summary>
    public bool IsNotified { get; set; }
    /// <summary>繰り返し予定で最後に通知したオカレンスのリマインド時刻。</summary>
    public DateTime? LastNotified { get; set; }
}
