/*
 * Holds one cell of the month grid: its date, fixed flags for current month, today and selection,
 * weekend and holiday tests derived from the date and holiday name, and the events drawn in the
 * cell.
 */
using CalendarApp.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;

namespace CalendarApp.ViewModels
{
    public partial class CalendarDayViewModel : ObservableObject
    {
        public DateTime Date { get; }
        public int DayNumber => Date.Day;
        public bool IsCurrentMonth { get; }
        public bool IsToday { get; }
        public string? HolidayName { get; }
        /// <summary>
        /// Any non-null name marks the day as a holiday, so the holiday test depends only on what
        /// the constructor received.
        /// </summary>
        public bool IsHoliday => HolidayName != null;
        public bool IsSunday => Date.DayOfWeek == DayOfWeek.Sunday;
        public bool IsSaturday => Date.DayOfWeek == DayOfWeek.Saturday;
        public bool IsSelectedDay { get; }

        /// <summary>
        /// The collection instance never changes; events are added to or removed from it after
        /// construction.
        /// </summary>
        public ObservableCollection<CalendarEvent> Events { get; } = new();

        /// <summary>期間タグの帯(スパン)が入る領域の高さ。週ごとに調整する。</summary>
        public double SpanAreaHeight { get; set; }

        public CalendarDayViewModel(DateTime date, bool isCurrentMonth, bool isToday,
            string? holidayName = null, bool isSelectedDay = false)
        {
            Date = date;
            IsCurrentMonth = isCurrentMonth;
            IsToday = isToday;
            HolidayName = holidayName;
            IsSelectedDay = isSelectedDay;
        }
    }
}
