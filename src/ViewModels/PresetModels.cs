/*
 * Defines immutable label/value records for reminder and recurrence presets, plus a fixed list of
 * reminder lead times for selection.
 */
using CalendarApp.Models;

namespace CalendarApp.ViewModels;

/// <summary>
/// リマインダー先行時間のプリセット項目。
/// </summary>
public record ReminderOption(string Label, int Minutes);

/// <summary>
/// 繰り返し設定プリセット項目。
/// </summary>
public record RecurrenceOption(string Label, RecurrenceType Value);

/// <summary>
/// リマインダー先行時間のプリセット一覧。
/// </summary>
public static class ReminderPresets
{
    /// <summary>
    /// Values are minutes before the start, in ascending order. 0 means at the start, and 1440 is
    /// 24 × 60, one day.
    /// </summary>
    public static IReadOnlyList<ReminderOption> LeadTimes { get; } = new[]
    {
        new ReminderOption("開始時刻", 0),
        new ReminderOption("5分前", 5),
        new ReminderOption("10分前", 10),
        new ReminderOption("30分前", 30),
        new ReminderOption("1時間前", 60),
        new ReminderOption("1日前", 1440)
    };
}
