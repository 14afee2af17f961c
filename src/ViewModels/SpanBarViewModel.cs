/*
 * Holds the placement of one event bar in a week row: its start column, its column span and its
 * stacked lane, turned into a top margin.
 */
using CalendarApp.Models;
using CalendarApp.Services;
using System.Windows;

namespace CalendarApp.ViewModels;

/// <summary>一本のバーに詰められたイベント。lane ごとに 1 行ずつ重ねて描く。</summary>
public class SpanBarViewModel
{
    private const double LaneHeight = 20.0;
    private const double LaneGap = 2.0;

    public CalendarEvent Event { get; }
    public int StartCol { get; }
    public int Span { get; }
    public int Lane { get; }

    public string Title => Event.Title;
    /// <summary>
    /// A blank or whitespace tag falls back to the default category color.
    /// </summary>
    public string ColorTag => string.IsNullOrWhiteSpace(Event.ColorTag) ? CategoryService.DefaultColorHex : Event.ColorTag!;
    public Thickness Margin { get; }

    public SpanBarViewModel(CalendarEvent ev, int startCol, int span, int lane)
    {
        Event = ev;
        StartCol = startCol;
        Span = span;
        Lane = lane;
        // Each lane sits 22 px below the one before it, so lane 2 gets a top margin of 44.
        Margin = new Thickness(2, lane * (LaneHeight + LaneGap), 2, 0);
    }

    /// <summary>この週行の合計高さ（レーンが無ければ 0）。</summary>
    public static double TotalHeight(int laneCount) => laneCount * (LaneHeight + LaneGap);
}
