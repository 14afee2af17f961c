/*
 * Loads stored calendar preferences and sync-account details into bindable properties, then writes
 * each later change back through the matching service. LoadAsync raises the _loading flag while it
 * reads every key, so the generated change handlers skip writing back values that were only just
 * read. After loading, each property setter triggers its On…Changed handler, which saves the value
 * without waiting. The three collections and option lists are exposed for binding and are not
 * filled or saved here.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CalendarApp.Services;
using CalendarApp.Services.Sync;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalendarApp.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly AutoStartService _autoStart;
    private readonly SettingsService _settings;
    private readonly ThemeService _theme;
    /// <summary>
    /// True only while LoadAsync runs. Every handler except the 24-hour and sign-in ones checks it,
    /// so loading never rewrites the store.
    /// </summary>
    private bool _loading;

    [ObservableProperty] private bool _autoStartEnabled;
    [ObservableProperty] private bool _startMinimized;
    [ObservableProperty] private bool _isDarkTheme;
    [ObservableProperty] private bool _weekStartsMonday;
    [ObservableProperty] private bool _monthScrollByWeek;   // 月ビューのマウス操作の単位
    [ObservableProperty] private bool _agendaEnabled;       // 指定時刻に予定の一覧を表示
    [ObservableProperty] private string _notificationStyle = "Outlook";
    [ObservableProperty] private bool _notificationSound = true;
    [ObservableProperty] private bool _use24Hour = true;
    [ObservableProperty] private string _defaultView = "Month";
    [ObservableProperty] private int _defaultReminderMinutes = 10;
    [ObservableProperty] private string _agendaTime = "08:00";

    [ObservableProperty] private bool _syncLoggedIn;
    /// <summary>
    /// Derived from SyncLoggedIn. The handler at the end of the class raises its change
    /// notification, because no field backs it.
    /// </summary>
    public bool SyncNotLoggedIn => !SyncLoggedIn;
    [ObservableProperty] private bool _syncIsAdmin;
    [ObservableProperty] private string _syncUrl = "";
    [ObservableProperty] private string _syncEmail = "";
    [ObservableProperty] private string _syncUsername = "";
    [ObservableProperty] private string _syncCode = "";
    [ObservableProperty] private string _syncStatus = "未接続";

    public ObservableCollection<InviteInfo> Invites { get; } = new();
    public ObservableCollection<MemberInfo> Members { get; } = new();
    public ObservableCollection<MemberInfo> BannedUsers { get; } = new();
    [ObservableProperty] private string _generatedInvite = "";
    [ObservableProperty] private string _addMemberEmail = "";

    public IReadOnlyList<string> AgendaTimeOptions { get; } = TimeSlots.HalfHour;
    public List<ViewOption> ViewOptions { get; } = new()
    {
        new ViewOption("月", "Month"),
        new ViewOption("週", "Week"),
        new ViewOption("日", "Day"),
    };

    /// <summary>
    /// Puts a "no notification" entry with value -1 ahead of the preset lead times, so it is always
    /// the first choice.
    /// </summary>
    public IReadOnlyList<ReminderOption> ReminderOptions { get; } =
        new[] { new ReminderOption("通知なし", -1) }
            .Concat(ReminderPresets.LeadTimes)
            .ToList();

    public SettingsViewModel(AutoStartService autoStart, SettingsService settings, ThemeService theme)
    {
        _autoStart = autoStart;
        _settings = settings;
        _theme = theme;
    }

    /// <summary>
    /// Each key is read with its own default, and stored strings are turned into flags by exact
    /// match. For example, Theme "Dark" gives true, while "dark" or a missing key gives false.
    /// </summary>
    public async Task LoadAsync()
    {
        _loading = true;
        AutoStartEnabled = _autoStart.IsEnabled();
        StartMinimized = await _settings.GetBoolAsync(SettingsKeys.StartMinimized, true);
        var style = await _settings.GetAsync(SettingsKeys.NotificationStyle, "Outlook");
        // Any stored value except "Windows" becomes "Outlook", including null, so the property
        // only ever holds those two values.
        NotificationStyle = style == "Windows" ? "Windows" : "Outlook";
        NotificationSound = await _settings.GetBoolAsync(SettingsKeys.NotificationSound, true);
        IsDarkTheme = (await _settings.GetAsync(SettingsKeys.Theme, "Light")) == "Dark";
        WeekStartsMonday = (await _settings.GetAsync(SettingsKeys.WeekStart, "Sunday")) == "Monday";
        Use24Hour = await _settings.GetBoolAsync(SettingsKeys.TimeFormat24h, true);
        MonthScrollByWeek = (await _settings.GetAsync(SettingsKeys.MonthScrollUnit, "Month")) == "Week";
        DefaultView = await _settings.GetAsync(SettingsKeys.DefaultView, "Month") ?? "Month";
        var mins = await _settings.GetAsync(SettingsKeys.DefaultReminderMinutes, "10");
        // An unparsable value such as "abc" falls back to 10, while "-1" parses to -1 and matches
        // the no-notification option.
        DefaultReminderMinutes = int.TryParse(mins, out var m) ? m : 10;
        AgendaEnabled = await _settings.GetBoolAsync(SettingsKeys.AgendaEnabled, false);
        AgendaTime = await _settings.GetAsync(SettingsKeys.AgendaTime, "08:00") ?? "08:00";
        SyncUrl = await _settings.GetAsync(SettingsKeys.SyncBaseUrl, "") ?? "";
        // An empty or whitespace-only stored address is replaced with the built-in default before
        // display.
        if (string.IsNullOrWhiteSpace(SyncUrl)) SyncUrl = AppEndpoints.SyncBaseUrl;
        SyncEmail = await _settings.GetAsync(SettingsKeys.SyncEmail, "") ?? "";
        SyncUsername = await _settings.GetAsync(SettingsKeys.SyncUsername, "") ?? "";
        var token = await _settings.GetAsync(SettingsKeys.SyncToken, "");
        // Sign-in state is inferred only from whether a token is stored. The token itself is not
        // kept in this model.
        SyncLoggedIn = !string.IsNullOrEmpty(token);
        SyncIsAdmin = await _settings.GetBoolAsync(SettingsKeys.SyncIsAdmin, false);
        SyncStatus = SyncLoggedIn ? $"接続済み: {SyncEmail}" : "未接続";
        _loading = false;
    }

    /// <summary>
    /// Auto-start goes to its own service rather than the settings store, and the call is
    /// synchronous.
    /// </summary>
    partial void OnAutoStartEnabledChanged(bool value) { if (!_loading) _autoStart.SetEnabled(value); }
    /// <summary>
    /// The returned task is discarded so the setter returns at once, and this pattern repeats in
    /// the handlers below.
    /// </summary>
    partial void OnStartMinimizedChanged(bool value) { if (!_loading) _ = _settings.SetBoolAsync(SettingsKeys.StartMinimized, value); }
    partial void OnNotificationStyleChanged(string value) { if (!_loading) _ = _settings.SetAsync(SettingsKeys.NotificationStyle, value == "Windows" ? "Windows" : "Outlook"); }
    partial void OnNotificationSoundChanged(bool value) { if (!_loading) _ = _settings.SetBoolAsync(SettingsKeys.NotificationSound, value); }
    /// <summary>
    /// Theme changes go through ThemeService rather than the settings store directly.
    /// </summary>
    partial void OnIsDarkThemeChanged(bool value) { if (!_loading) _ = _theme.SetThemeAsync(value ? "Dark" : "Light"); }
    partial void OnWeekStartsMondayChanged(bool value) { if (!_loading) _ = _settings.SetAsync(SettingsKeys.WeekStart, value ? "Monday" : "Sunday"); }
    /// <summary>
    /// The global clock format is updated even during loading, so it follows the stored value as
    /// soon as LoadAsync reads it.
    /// </summary>
    partial void OnUse24HourChanged(bool value) { AppTime.Use24Hour = value; if (!_loading) _ = _settings.SetBoolAsync(SettingsKeys.TimeFormat24h, value); }
    partial void OnMonthScrollByWeekChanged(bool value) { if (!_loading) _ = _settings.SetAsync(SettingsKeys.MonthScrollUnit, value ? "Week" : "Month"); }
    partial void OnDefaultViewChanged(string value) { if (!_loading) _ = _settings.SetAsync(SettingsKeys.DefaultView, value); }
    partial void OnDefaultReminderMinutesChanged(int value) { if (!_loading) _ = _settings.SetAsync(SettingsKeys.DefaultReminderMinutes, value.ToString()); }
    partial void OnAgendaEnabledChanged(bool value) { if (!_loading) _ = _settings.SetBoolAsync(SettingsKeys.AgendaEnabled, value); }
    /// <summary>
    /// An empty or null time is not saved, so the previously stored agenda time stays in effect.
    /// </summary>
    partial void OnAgendaTimeChanged(string value) { if (!_loading && !string.IsNullOrEmpty(value)) _ = _settings.SetAsync(SettingsKeys.AgendaTime, value); }
    partial void OnSyncLoggedInChanged(bool value) => OnPropertyChanged(nameof(SyncNotLoggedIn));
}
