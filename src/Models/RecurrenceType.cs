/*
 * Kinds of event repetition, each pinned to an explicit integer, with 0 meaning none.
 */
namespace CalendarApp.Models;

public enum RecurrenceType
{
    None = 0,
    Daily = 1,
    Weekly = 2,
    Monthly = 3,
    Yearly = 4,
    /// <summary>毎平日（月～金）。</summary>
    Weekday = 5,
    /// <summary>隔週。</summary>
    BiWeekly = 6,
    /// <summary>対象月の第N週×曜日。</summary>
    MonthlyByWeekday = 7,
}
