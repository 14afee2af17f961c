using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace CalendarApp.ViewModels;

/// <summary>
/// A null date marks a padding cell that belongs to no day.
/// </summary>
public class CalendarDayViewModel(DateTime? date, bool isCurrentMonth)
{
    public DateTime? Date { get; } = date;
    public bool IsCurrentMonth { get; } = isCurrentMonth;

    /// <summary>日セルに出す時間イベント（上段表示用）。</summary>
    public ObservableCollection<TimedEventViewModel> TimedEvents { get; } = [];

    /// <summary>
    /// Padding cells show an empty label.
    /// </summary>
    public string DisplayText => Date?.Day.ToString() ?? "";
    public string TagsText { get; set; } = "";
    /// <summary>
    /// Compared with today's date at midnight, so it is true only when Date has no time part.
    /// </summary>
    public bool IsToday => Date == DateTime.Today;

    /// <summary>
    /// Today wins over the month check, then padding stays transparent; other-month days get a new
    /// brush on every read.
    /// </summary>
    public System.Windows.Media.Brush CellBackground => IsToday
        ? System.Windows.Media.Brushes.RoyalBlue
        : Date == null
            ? System.Windows.Media.Brushes.Transparent
            : IsCurrentMonth
                ? System.Windows.Media.Brushes.White
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF1, 0xF3, 0xF5));

    /// <summary>
    /// A padding cell is not in the current month, so its text is grey.
    /// </summary>
    public System.Windows.Media.Brush DayTextColor => IsToday
        ? System.Windows.Media.Brushes.White
        : IsCurrentMonth
            ? System.Windows.Media.Brushes.Black
            : System.Windows.Media.Brushes.Gray;

    public FontWeight DayTextWeight => IsToday ? FontWeights.Bold : FontWeights.Normal;
}
