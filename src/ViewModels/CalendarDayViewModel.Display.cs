using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace CalendarApp.ViewModels;

public partial class CalendarDayViewModel
{
    /// <summary>日セルに出す時間イベント（上段表示用）。</summary>
    public ObservableCollection<TimedEventViewModel> TimedEvents { get; } = [];

    public string DisplayText => Date.Day.ToString();
    public string TagsText { get; set; } = "";
    /// <summary>
    /// Today wins over the month check; other-month days get a new brush on every read.
    /// </summary>
    public Brush CellBackground => IsToday
        ? Brushes.RoyalBlue
        : IsCurrentMonth
            ? Brushes.White
            : new SolidColorBrush(Color.FromRgb(0xF1, 0xF3, 0xF5));

    /// <summary>
    /// Days outside the current month have grey text.
    /// </summary>
    public Brush DayTextColor => IsToday
        ? Brushes.White
        : IsCurrentMonth
            ? Brushes.Black
            : Brushes.Gray;

    public FontWeight DayTextWeight => IsToday ? FontWeights.Bold : FontWeights.Normal;
}
