/*
 * Groups one week's day cells with the span bars drawn over them.
 */
using System.Collections.ObjectModel;

namespace CalendarApp.ViewModels;

/// <summary>カレンダー1週間分（日（上段）＋ 帯イベント（下段）のオーバーレイ）。</summary>
public class WeekRowViewModel
{
    public ObservableCollection<CalendarDayViewModel> Days { get; } = [];

    /// <summary>日セルの上にオーバーレイ描画する帯（終日イベント・複数日イベント）。</summary>
    public ObservableCollection<SpanBarViewModel> SpanBars { get; } = [];
}
