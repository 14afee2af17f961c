/*
 * Holds the active reminders for calendar events and serves as the reminder window's DataContext.
 * Surface adds an event unless one with the same Id and start time is already listed, then brings
 * the window forward. A 20-second timer refreshes every listed item and moves snoozed items back
 * into the list once their due time passes. Snooze, Dismiss and DismissAll remove items and hide
 * the window when nothing remains, and closing the window only hides it.
 */
using System.Collections.ObjectModel;
using CalendarApp.ViewModels;
using CalendarApp.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CalendarApp.Services;

/// <summary>Reminder window service. Keeps the window open until dismissed.</summary>
public partial class ReminderService : ObservableObject
{
    private readonly MainViewModel _main;
    private readonly IClock _clock;
    private ReminderWindow? _window;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    /// <summary>
    /// Each snoozed item is stored with the clock time at which it returns. OnTick re-adds it when
    /// that time is reached, and DismissAll drops all of them.
    /// </summary>
    private readonly List<(ActiveReminderViewModel Item, DateTime RemindAt)> _snoozed = new();

    public ObservableCollection<ActiveReminderViewModel> Reminders { get; } = new();

    [ObservableProperty] private ActiveReminderViewModel? _selected;
    [ObservableProperty] private int _snoozeMinutes = 5;

    // Re-title when count changes (ObservableCollection INPC is not
    // propagated to dependent computed properties, so we hook it directly).
    public string HeaderText =>
        Reminders.Count == 1
            ? "1 件のリマインダー"
            : $"{Reminders.Count} 件のリマインダー";

    public List<ReminderOption> SnoozeOptions { get; } = new()
    {
        new("5分", 5), new("10分", 10), new("15分", 15),
        new("30分", 30), new("1時間", 60), new("1日", 1440),
    };

    public ReminderService(MainViewModel main, IClock? clock = null)
    {
        _main = main;
        _clock = clock ?? new SystemClock();

        Reminders.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HeaderText));

        _timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(20)
        };
        _timer.Tick += (_, _) => OnTick();
        _timer.Start();
    }

    /// <summary>Surface a reminder window for the supplied event.</summary>
    public void Surface(Models.CalendarEvent ev)
    {
        // Matching on both Id and StartTime means a different occurrence of the same event gets
        // its own entry.
        if (Reminders.Any(r =>
            r.Event.Id == ev.Id && r.Event.StartTime == ev.StartTime))
        {
            // Already active; bring to the front.
            ShowWindow();
            return;
        }
        var item = new ActiveReminderViewModel(ev, _clock);
        Reminders.Add(item);
        Selected ??= item;
        ShowWindow();
    }

    private void OnTick()
    {
        foreach (var r in Reminders) r.Refresh();

        if (_snoozed.Count == 0) return;
        var now = _clock.Now;
        // ToList takes a snapshot so that _snoozed can be changed inside the loop. For example, an
        // item snoozed for 5 minutes at 10:00 returns on the first tick at or after 10:05, which
        // can be up to 20 seconds late.
        var due = _snoozed.Where(s => s.RemindAt <= now).ToList();
        foreach (var s in due)
        {
            _snoozed.Remove(s);
            // Re-add unless already there
            if (!Reminders.Any(r => r.Event.Id == s.Item.Event.Id && r.Event.StartTime == s.Item.Event.StartTime))
            {
                s.Item.Refresh();
                Reminders.Add(s.Item);
                Selected ??= s.Item;
            }
        }
        // The window is shown whenever anything came due, even if every due item was already
        // active.
        if (due.Count > 0) ShowWindow();
    }

    [RelayCommand]
    private void Snooze()
    {
        if (Selected is not { } item) return;
        Reminders.Remove(item);
        // RemindAt is the current time plus SnoozeMinutes, so snoozing for 30 minutes at 14:10
        // gives 14:40.
        _snoozed.Add((item, _clock.Now.AddMinutes(SnoozeMinutes)));
        // The selection moves to the first remaining item, or to null when the list is empty.
        Selected = Reminders.FirstOrDefault();
        HideIfEmpty();
    }

    [RelayCommand]
    private void Dismiss()
    {
        if (Selected is not { } item) return;
        Reminders.Remove(item);
        Selected = Reminders.FirstOrDefault();
        HideIfEmpty();
    }

    [RelayCommand]
    private void DismissAll()
    {
        Reminders.Clear();
        _snoozed.Clear();
        Selected = null;
        _window?.Hide();
    }

    [RelayCommand]
    private async Task OpenItem()
    {
        if (Selected is not { } item) return;
        await _main.EditEventExternalAsync(item.Event.Id);
    }

    private void ShowWindow()
    {
        if (_window == null) _window = CreateWindow();
        _window.Show();
        if (_window.WindowState == System.Windows.WindowState.Minimized)
            _window.WindowState = System.Windows.WindowState.Normal;
        // Setting Topmost around Activate lifts the window above other windows without leaving it
        // pinned on top.
        _window.Topmost = true;
        _window.Activate();
        _window.Topmost = false;
    }

    private ReminderWindow CreateWindow()
    {
        var w = new ReminderWindow { DataContext = this };
        w.Closing += (_, e) =>
        {
            // Cancelling the close keeps this single window instance alive, so ShowWindow can show
            // it again.
            e.Cancel = true; // we manage lifetime
            w.Hide();
        };
        return w;
    }

    private void HideIfEmpty()
    {
        if (Reminders.Count == 0) _window?.Hide();
    }
}
