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
    public System.Windows.Media.Brush CellBackground => IsToday
        ? System.Windows.Media.Brushes.RoyalBlue
        : IsCurrentMonth
            ? System.Windows.Media.Brushes.White
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF1, 0xF3, 0xF5));

    /// <summary>
    /// Days outside the current month have grey text.
    /// </summary>
    public System.Windows.Media.Brush DayTextColor => IsToday
        ? System.Windows.Media.Brushes.White
        : IsCurrentMonth
            ? System.Windows.Media.Brushes.Black
            : System.Windows.Media.Brushes.Gray;

    public FontWeight DayTextWeight => IsToday ? FontWeights.Bold : FontWeights.Normal;
}
