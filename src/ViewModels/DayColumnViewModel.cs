/*
 * Describes one day column of a time-based view: its date, a header text built by the caller, a
 * today flag, an optional holiday, and separate lists for timed and all-day events.
 */
using CalendarApp.Models;
using System;
using System.Collections.ObjectModel;

namespace CalendarApp.ViewModels
{
    /// <summary>
    /// Has no change notification; scalar values are fixed at construction, and only the two
    /// collections change afterwards.
    /// </summary>
    public class DayColumnViewModel
    {
        public DateTime Date { get; }
        public string HeaderText { get; }
        public bool IsToday { get; }
        public string? HolidayName { get; }
        public bool IsHoliday => HolidayName != null;
        public ObservableCollection<TimedEventViewModel> TimedEvents { get; } = new();
        public ObservableCollection<CalendarEvent> AllDayEvents { get; } = new();

        public DayColumnViewModel(DateTime date, string headerText, bool isToday, string? holidayName = null)
        {
            Date = date;
            HeaderText = headerText;
            IsToday = isToday;
            HolidayName = holidayName;
        }
    }
}
