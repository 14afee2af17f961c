/*
 * Wraps one calendar event for the reminder display, formatting its title, start time and optional
 * location, and keeps a countdown text that Refresh recomputes from the event start and an
 * injectable clock. The constructor calls Refresh once, so the countdown is set before any view
 * binds to it.
 */
using CalendarApp.Models;
using CalendarApp.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalendarApp.ViewModels
{
    public partial class ActiveReminderViewModel : ObservableObject
    {
        private readonly IClock _clock;

        public CalendarEvent Event { get; }
        public string Title => Event.Title;
        public string TimeText => Event.IsAllDay
            ? $"{Event.StartTime:M月d日} 終日"
            : $"{Event.StartTime:M月d日} {AppTime.Hm(Event.StartTime)} 開始";
        public string? Location => string.IsNullOrWhiteSpace(Event.Location) ? null : $"場所: {Event.Location}";

        [ObservableProperty] private string _dueText = string.Empty;

        public ActiveReminderViewModel(CalendarEvent ev, IClock? clock = null)
        {
            Event = ev;
            // With no clock given, the system clock is used; passing one lets the countdown be
            // computed against a fixed time.
            _clock = clock ?? new SystemClock();
            Refresh();
        }

        public void Refresh()
        {
            // Minutes are truncated toward zero: 90 seconds ahead gives 1.5 minutes and shows 1
            // minute left, and anything strictly between -1 and 1 minute falls through to the
            // starting-soon text.
            var diff = Event.StartTime - _clock.Now;
            if (diff.TotalMinutes >= 1) DueText = $"あと {(int)diff.TotalMinutes} 分";
            else if (diff.TotalMinutes <= -1) DueText = $"{(int)-diff.TotalMinutes} 分経過";
            else DueText = "まもなく開始";
        }
    }
}
