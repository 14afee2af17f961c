/*
 * Carries a timed event's precomputed box within a day cell: its top, height, horizontal shift and
 * time-range text, with a color fallback.
 */
using CalendarApp.Models;
using CalendarApp.Services;
using System.Windows;

namespace CalendarApp.ViewModels;

/// <summary>時間指定イベントの配置情報（日セル内の絶対位置）。</summary>
public class TimedEventViewModel
{
    public CalendarEvent Event { get; }
    /// <summary>表示の高さ（px）。</summary>
    public double Height { get; }
    public Thickness Margin { get; }
    public string TimeRange { get; }

    public string Title => Event.Title;
    public string ColorTag => string.IsNullOrWhiteSpace(Event.ColorTag) ? CategoryService.DefaultColorHex : Event.ColorTag!;

    public TimedEventViewModel(CalendarEvent ev, double top, double height, double leftOffset, string timeRange)
    {
        Event     = ev;
        Height    = height;
        // A 2 px base inset plus leftOffset sets side-by-side events apart; the right inset stays
        // fixed at 3.
        Margin    = new Thickness(2 + leftOffset, top, 3, 0);
        TimeRange = timeRange;
    }
}
