/*
 * A checkable weekday choice: a fixed day and label, with a change-notified checked state.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalendarApp.ViewModels;

public sealed partial class WeekdayToggleViewModel : ObservableObject
{
    public DayOfWeek Day { get; init; }
    public string Label { get; init; } = "";

    [ObservableProperty]
    private bool _isChecked;
}
