/*
 * Runs the calendar as a single tray-resident instance. A named mutex marks the first launch, and
 * any later launch sets a named event, which a background listener in the first instance turns
 * into showing its main window. Startup builds the singleton service container, prepares the
 * SQLite database and seed data, and starts the schedule monitor. It then starts automatic sync,
 * driven by one immediate run, a 60-second timer, and a 2-second debounce timer that realtime
 * change notices restart. Toast clicks, sync conflicts and membership loss can arrive on other
 * threads, so they are posted to the dispatcher before they touch windows. ExitApp is the single
 * shutdown path and tears down everything startup created.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CalendarApp.Data;
using CalendarApp.Services;
using CalendarApp.Services.Sync;
using CalendarApp.ViewModels;
using CalendarApp.Views;
using H.NotifyIcon;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Toolkit.Uwp.Notifications;

namespace CalendarApp;

public partial class App : Application
{
    /// <summary>
    /// Set as the process's explicit app user model ID and used to register the toast activator, so
    /// toasts are attributed to this app and their clicks can be routed back to it.
    /// </summary>
    public const string AppUserModelId = "CalendarApp.CalendarNotification";
    /// <summary>
    /// Both names are machine-wide kernel object names shared by every launch. The mutex marks the
    /// first instance, and the event carries show requests from later launches to that instance.
    /// </summary>
    private const string SingleInstanceMutexName = "CalendarApp_SingleInstance_Mutex";
    private const string ShowRequestEventName = "CalendarApp_ShowMainWindow_Event";

    private Mutex? _singleInstanceMutex;
    private EventWaitHandle? _showRequestEvent;
    /// <summary>
    /// When non-null, the show-request listener has already been started; cancelling it ends that
    /// listener's loop.
    /// </summary>
    private CancellationTokenSource? _showRequestListenerCts;
    private TaskbarIcon? _trayIcon;
    private ScheduleMonitorService? _monitor;
    private System.Timers.Timer? _syncTimer;
    /// <summary>
    /// One-shot timer that RequestSyncSoon restarts, so a burst of change notices yields a single
    /// sync 2 seconds after the last notice.
    /// </summary>
    private System.Timers.Timer? _syncDebounceTimer;
    /// <summary>
    /// Its token is shared by the initial sync and both timers, so cancelling it at exit reaches
    /// syncs already running as well as later ones.
    /// </summary>
    private CancellationTokenSource? _syncCts;
    /// <summary>
    /// The handlers are kept so that ExitApp can detach exactly the delegates it attached.
    /// </summary>
    private System.Timers.ElapsedEventHandler? _syncTimerHandler;
    private System.Timers.ElapsedEventHandler? _syncDebounceTimerHandler;
    private SyncRealtimeClient? _realtime;
    private LogService? _log;
    /// <summary>
    /// Created on the first conflict and reused afterwards; closing only hides the window, so later
    /// conflicts accumulate in the same view model.
    /// </summary>
    private SyncConflictWindow? _conflictWindow;
    private SyncConflictViewModel? _conflictViewModel;

    /// <summary>
    /// Assigned once in OnStartup; it is still null in a second instance, which shuts down before
    /// services are built.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        NativeMethods.SetCurrentProcessExplicitAppUserModelID(AppUserModelId);

        // Requests initial ownership of the mutex. createdNew is false when a running instance
        // already holds it, and then this process signals that instance and exits without building
        // anything.
        _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var createdNew);
        if (!createdNew)
        {
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            SignalExistingInstance();
            Shutdown();
            return;
        }

        // Auto-reset, so each Set wakes the listener once and the event then returns to
        // unsignaled.
        _showRequestEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowRequestEventName);

        base.OnStartup(e);
        // Explicit shutdown keeps the process alive in the tray after the main window closes; only
        // ExitApp ends it.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        Services = ConfigureServices();
        _log = Services.GetRequiredService<LogService>();
        // Installed as soon as the log exists, so failures in the rest of startup are recorded.
        SetupGlobalExceptionHandlers(_log);
        _log.Info("Application startup.");
        SetupToastActivation(_log);
        StartShowRequestListener();

        // The database must exist and have an up-to-date schema before any service reads it. The
        // context is disposed right after.
        using (var db = Services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext())
        {
            db.Database.EnsureCreated();
            db.MigrateSchema();
        }

        // Blocking waits are used because OnStartup is synchronous. Only the exact old base URL is
        // replaced, compared case-insensitively and with trailing slashes ignored. A failure is
        // logged, and the stored value is left as it was.
        try
        {
            var settings = Services.GetRequiredService<SettingsService>();
            var baseUrl = settings.GetAsync(SettingsKeys.SyncBaseUrl, null, default).GetAwaiter().GetResult();
            if (string.Equals(baseUrl?.TrimEnd('/'), "https://calendar-sync-legacy.example", StringComparison.OrdinalIgnoreCase))
            {
                settings.SetAsync(SettingsKeys.SyncBaseUrl, "https://calendar-sync.example", default).GetAwaiter().GetResult();
                _log.Info("Sync base URL migrated to custom domain.");
            }
        }
        catch (Exception ex)
        {
            _log.Error("Sync URL migration failed; continuing startup.", ex);
        }

        // A seeding failure is logged but does not stop startup.
        try
        {
            Services.GetRequiredService<CategoryService>().EnsureSeededAsync(default).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _log.Error("Category seeding failed; continuing startup.", ex);
        }

        Services.GetRequiredService<ThemeService>().InitializeAsync(default).GetAwaiter().GetResult();

        _monitor = Services.GetRequiredService<ScheduleMonitorService>();
        _monitor.Start();

        StartAutoSync();
        SetupTrayIcon();

        var window = Services.GetRequiredService<MainWindow>();
        MainWindow = window;

        // With --minimized (auto start passes it) and the StartMinimized setting on, the window is
        // still created and assigned to MainWindow so that tray actions can show it later, but it
        // stays hidden and the update check is skipped.
        var startMinimized = e.Args.Contains("--minimized")
            && Services.GetRequiredService<SettingsService>().GetBoolAsync(SettingsKeys.StartMinimized, true).GetAwaiter().GetResult();
        if (!startMinimized)
            window.Show();

        if (!startMinimized)
            _ = CheckForUpdatesOnStartupAsync();
    }

    /// <summary>
    /// Returns quietly when CheckAsync yields null. Otherwise it asks the user and, on Yes,
    /// downloads and applies the update.
    /// </summary>
    private async Task CheckForUpdatesOnStartupAsync()
    {
        try
        {
            var info = await Services.GetRequiredService<UpdateService>().CheckAsync(default);
            if (info == null)
                return;

            var answer = MessageBox.Show(UpdateService.BuildUpdatePrompt(info), "更新の確認",
                MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (answer != MessageBoxResult.Yes)
                return;

            await DownloadAndApplyUpdateAsync(info);
        }
        catch (Exception ex)
        {
            _log?.Error("Startup update check failed.", ex);
        }
    }

    /// <summary>
    /// On success, the installer is launched and the app leaves through ExitApp. A failure in
    /// either download or launch is logged and shown to the user, and the app keeps running.
    /// </summary>
    private async Task DownloadAndApplyUpdateAsync(UpdateInfo info)
    {
        try
        {
            var svc = Services.GetRequiredService<UpdateService>();
            var installerPath = await svc.DownloadAsync(info, default);
            svc.LaunchInstaller(installerPath);
            ExitApp();
        }
        catch (Exception ex)
        {
            _log?.Error("Update download/apply failed.", ex);
            MessageBox.Show("更新の適用に失敗しました。時間をおいて再度お試しください。\n\n" + ex.Message, "更新の確認",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Every service, the main view model and the main window are singletons; only the dialog view
    /// models are transient, so each dialog gets a fresh instance. The database file sits in a
    /// CalendarApp folder under the user's roaming application data, with SQLite foreign-key
    /// enforcement turned on.
    /// </summary>
    private static IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalendarApp");
        Directory.CreateDirectory(dataDir);
        var dbPath = Path.Combine(dataDir, "calendar.db");

        // A factory rather than a shared context, so each caller creates and disposes its own
        // short-lived context.
        services.AddDbContextFactory<AppDbContext>(
            opt => opt.UseSqlite("Data Source=" + dbPath + ";Foreign Keys=True"),
            ServiceLifetime.Singleton);

        services.AddSingleton<EventService>();
        services.AddSingleton<TagService>();
        services.AddSingleton<CategoryService>();
        services.AddSingleton<IClock, SystemClock>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<HolidayProvider>();
        services.AddSingleton<BackupService>();
        services.AddSingleton<IcsService>();
        services.AddSingleton<HttpClient>();
        services.AddSingleton<SyncApiClient>();
        services.AddSingleton<SyncService>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<ThemeService>();
        services.AddSingleton<LogService>();
        services.AddSingleton<NotificationService>();
        services.AddSingleton<NotificationSoundService>();
        services.AddSingleton<AutoStartService>();
        services.AddSingleton<ReminderService>();
        services.AddSingleton<ScheduleMonitorService>();
        services.AddSingleton<IDialogService, DialogService>();

        services.AddSingleton<MainViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<TagManagerViewModel>();
        services.AddTransient<CategoryManagerViewModel>();

        services.AddSingleton<MainWindow>();

        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Errors are swallowed. If the first instance has not created the event yet, or has just
    /// exited, this launch ends without showing anything.
    /// </summary>
    private static void SignalExistingInstance()
    {
        try
        {
            using var showEvent = EventWaitHandle.OpenExisting(ShowRequestEventName);
            showEvent.Set();
        }
        catch
        {
        }
    }

    private void StartShowRequestListener()
    {
        // Makes repeated calls no-ops, and skips the listener when the event was never created.
        if (_showRequestEvent == null || _showRequestListenerCts != null)
            return;

        _showRequestListenerCts = new CancellationTokenSource();
        var token = _showRequestListenerCts.Token;
        var showEvent = _showRequestEvent;

        // Waits with a 500 ms timeout so that cancellation is noticed within about half a second
        // even without a signal. Each signal posts ShowMainWindow to the UI thread, because this
        // loop runs on a pool thread.
        Task.Run(() =>
        {
            while (!token.IsCancellationRequested)
            {
                bool signaled;
                try
                {
                    signaled = showEvent.WaitOne(TimeSpan.FromMilliseconds(500));
                }
                catch (ObjectDisposedException)
                {
                    // ExitApp disposes the event, which ends the loop here.
                    break;
                }

                if (!signaled)
                    continue;

                if (token.IsCancellationRequested)
                    break;

                Dispatcher.BeginInvoke(new Action(ShowMainWindow));
            }
        }, token);
    }

    /// <summary>
    /// A registration failure is only logged, and the app carries on without toast click handling.
    /// </summary>
    private static void SetupToastActivation(LogService log)
    {
        try
        {
            DesktopNotificationManagerCompat.RegisterAumidAndComServer<ToastActivator>(AppUserModelId);
            DesktopNotificationManagerCompat.RegisterActivator<ToastActivator>();
            ToastNotificationManagerCompat.OnActivated += args => OnToastActivated(args.Argument);
        }
        catch (Exception ex)
        {
            log.Warn("Toast activation registration failed. Windows toast click handling may be unavailable.");
            log.Error("Toast activation registration error.", ex);
        }
    }

    /// <summary>
    /// Reached from the OnActivated callback, which may run on any thread. The handling is
    /// therefore posted to the UI dispatcher, and exceptions from the async delegate are logged
    /// rather than lost.
    /// </summary>
    public static void OnToastActivated(string arguments)
    {
        if (Current is not App app)
            return;

        app.Dispatcher.BeginInvoke(new Func<Task>(async () =>
        {
            try
            {
                await app.HandleToastActivatedAsync(arguments);
            }
            catch (Exception ex)
            {
                app._log?.Error("Toast activation handling failed.", ex);
            }
        }));
    }

    /// <summary>
    /// The window is always shown first. Only arguments with action=openEvent and an integer
    /// eventId go further; for example, action=openEvent;eventId=42 opens event 42 for editing,
    /// while a non-numeric id stops after showing the window.
    /// </summary>
    private async Task HandleToastActivatedAsync(string arguments)
    {
        ShowMainWindow();

        if (string.IsNullOrWhiteSpace(arguments))
            return;

        var args = ToastArguments.Parse(arguments);
        if (!args.Contains("action", "openEvent") ||
            !args.TryGetValue("eventId", out string eventIdText) ||
            !int.TryParse(eventIdText, out var eventId))
            return;

        await Services.GetRequiredService<MainViewModel>().EditEventExternalAsync(eventId);
    }

    /// <summary>
    /// Dispatcher exceptions are marked handled, so the app keeps running after showing a message.
    /// Unobserved task exceptions are marked observed. AppDomain exceptions can only be logged.
    /// </summary>
    private static void SetupGlobalExceptionHandlers(LogService log)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
            {
                log.Error("Unhandled AppDomain exception.", ex);
                return;
            }

            // A thrown object that is not an Exception is logged through its string form.
            log.Error($"Unhandled AppDomain exception object: {args.ExceptionObject}", null);
        };

        Current.DispatcherUnhandledException += (_, args) =>
        {
            log.Error("Unhandled UI dispatcher exception.", args.Exception);
            MessageBox.Show("予期しないエラーが発生しました。ログを確認してください。\n\n" + args.Exception.Message,
                "カレンダー通知アプリ", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            log.Error("Unobserved task exception.", args.Exception);
            args.SetObserved();
        };
    }

    /// <summary>
    /// Falls back to the generic system icon when the embedded icon cannot be loaded.
    /// </summary>
    private void SetupTrayIcon()
    {
        _trayIcon = new TaskbarIcon
        {
            ToolTipText = "カレンダー通知アプリ",
            Icon = LoadAppIcon() ?? System.Drawing.SystemIcons.Application
        };

        var menu = new ContextMenu();

        var openItem = new MenuItem { Header = "開く" };
        openItem.Click += (_, _) => ShowMainWindow();

        var newEventItem = new MenuItem { Header = "新規予定" };
        // Shows the window, then runs the command with a null date only if it can execute.
        newEventItem.Click += (_, _) =>
        {
            ShowMainWindow();
            var vm = Services.GetRequiredService<MainViewModel>();
            DateTime? noDate = null;
            if (vm.NewEventCommand.CanExecute(noDate))
                vm.NewEventCommand.Execute(noDate);
        };

        var settingsItem = new MenuItem { Header = "設定" };
        settingsItem.Click += (_, _) => Services.GetRequiredService<IDialogService>().ShowSettings();

        var exitItem = new MenuItem { Header = "終了" };
        exitItem.Click += (_, _) => ExitApp();

        menu.Items.Add(openItem);
        menu.Items.Add(newEventItem);
        menu.Items.Add(settingsItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(exitItem);

        _trayIcon.ContextMenu = menu;
        _trayIcon.TrayMouseDoubleClick += (_, _) => ShowMainWindow();
        // A TaskbarIcon made in code rather than placed in XAML appears only once it is created.
        // Efficiency mode stays off: the main window may be shown at the same time.
        _trayIcon.ForceCreate(enablesEfficiencyMode: false);
    }

    /// <summary>
    /// Any failure, including a missing resource, returns null instead of throwing.
    /// </summary>
    private static System.Drawing.Icon? LoadAppIcon()
    {
        try
        {
            var stream = GetResourceStream(new Uri("pack://application:,,,/Resources/app.ico"))?.Stream;
            if (stream == null)
                return null;

            using (stream)
            {
                return new System.Drawing.Icon(stream);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Restores the window from minimized and activates it. Topmost is set and then cleared to
    /// bring the window in front of other apps without leaving it pinned on top.
    /// </summary>
    private void ShowMainWindow()
    {
        var window = MainWindow;
        if (window == null)
            return;

        window.Show();
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;

        window.Activate();
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }

    /// <summary>
    /// Raised by SyncService, possibly off the UI thread, and skipped once shutdown has begun. The
    /// view model and window are built only once, new conflicts are added to them, and the window
    /// is shown. It hides when the view model reports that all conflicts are resolved, and
    /// cancelling Closing keeps pending conflicts in the reused window.
    /// </summary>
    private void OnSyncConflictsDetected(IReadOnlyList<SyncConflict> conflicts)
    {
        if (Dispatcher.HasShutdownStarted)
            return;

        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_conflictViewModel == null)
            {
                _conflictViewModel = new SyncConflictViewModel(
                    Services.GetRequiredService<SyncService>(),
                    Services.GetRequiredService<MainViewModel>());
                _conflictViewModel.AllResolved += () => _conflictWindow?.Hide();
            }

            _conflictViewModel.AddConflicts(conflicts);

            if (_conflictWindow == null)
            {
                _conflictWindow = new SyncConflictWindow { DataContext = _conflictViewModel };
                _conflictWindow.Closing += (_, e) =>
                {
                    e.Cancel = true;
                    _conflictWindow.Hide();
                };
            }

            _conflictWindow.Show();
            _conflictWindow.Activate();
        }));
    }

    /// <summary>
    /// The event handlers are attached before the first sync so that conflicts or membership loss
    /// from that run are not missed. Both timers call TrySyncAsync with the shared token, while
    /// realtime change notices only restart the debounce timer.
    /// </summary>
    private void StartAutoSync()
    {
        _syncCts = new CancellationTokenSource();
        var token = _syncCts.Token;

        var sync = Services.GetRequiredService<SyncService>();
        sync.ConflictsDetected += OnSyncConflictsDetected;
        sync.MembershipLost += OnMembershipLost;

        // The first sync runs immediately instead of waiting 60 seconds.
        _ = TrySyncAsync(token);

        _syncTimerHandler = (_, _) => _ = TrySyncAsync(token);
        // System.Timers raises Elapsed on a pool thread, which is why TrySyncAsync posts its UI
        // work through the Dispatcher.
        _syncTimer = new System.Timers.Timer(60000) { AutoReset = true };
        _syncTimer.Elapsed += _syncTimerHandler;
        _syncTimer.Start();

        _syncDebounceTimerHandler = (_, _) => _ = TrySyncAsync(token);
        _syncDebounceTimer = new System.Timers.Timer(2000) { AutoReset = false };
        _syncDebounceTimer.Elapsed += _syncDebounceTimerHandler;

        _realtime = new SyncRealtimeClient(Services.GetRequiredService<SettingsService>(), _log);
        _realtime.ChangeNotified += RequestSyncSoon;
        _realtime.Start();
    }

    /// <summary>
    /// Restarts the existing realtime client; does nothing when no client was created.
    /// </summary>
    public static void RestartRealtimeSync()
    {
        (Current as App)?._realtime?.Start();
    }

    /// <summary>
    /// Restarts the realtime client and reloads the main view model on the UI thread, then tells
    /// the user that sharing has ended.
    /// </summary>
    private void OnMembershipLost()
    {
        if (Dispatcher.HasShutdownStarted)
            return;

        Dispatcher.BeginInvoke(new Action(() =>
        {
            _realtime?.Start();
            _ = Services.GetRequiredService<MainViewModel>().LoadAsync();
            MessageBox.Show(
                "共有カレンダーのメンバーから外されたため、共有を終了しました。\n\n・他の人の予定はこの端末から削除されました。\n・あなたが作成した予定はローカルに残っています。\n\n再度参加するには、管理者に追加を依頼してください。",
                "共有の終了", MessageBoxButton.OK, MessageBoxImage.Information);
        }));
    }

    /// <summary>
    /// Stop followed by Start resets the 2-second countdown; for example, notices at 0 s, 1 s and
    /// 1.5 s produce a single sync at 3.5 s. Has no effect before StartAutoSync, or after ExitApp
    /// has set the timer to null.
    /// </summary>
    public static void RequestSyncSoon()
    {
        if (Current is not App app)
            return;

        var timer = app._syncDebounceTimer;
        if (timer == null)
            return;

        timer.Stop();
        timer.Start();
    }

    /// <summary>
    /// Does nothing when sync is not configured. The view is reloaded on the UI thread only when
    /// items were pulled and neither cancellation nor shutdown has started. Cancellation is silent
    /// and other errors are logged, so the timers keep firing after a failed sync.
    /// </summary>
    private async Task TrySyncAsync(CancellationToken ct = default)
    {
        try
        {
            var sync = Services.GetRequiredService<SyncService>();
            if (!await sync.IsConfiguredAsync(ct))
                return;

            var result = await sync.SyncNowAsync(ct);
            if (result.Pulled > 0 && !ct.IsCancellationRequested && !Dispatcher.HasShutdownStarted)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _ = Services.GetRequiredService<MainViewModel>().LoadAsync();
                }));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _log?.Error("Auto-sync failed.", ex);
        }
    }

    /// <summary>
    /// Public entry point that lets other parts of the app end the process through the same
    /// teardown.
    /// </summary>
    public void RequestExit()
    {
        ExitApp();
    }

    /// <summary>
    /// The realtime client is disposed first so no new debounce requests arrive. The shared token
    /// is then cancelled before the timers are detached and disposed, so syncs already running see
    /// the cancellation. Setting the debounce timer to null turns later RequestSyncSoon calls into
    /// no-ops, and the show-request listener is cancelled before its event is disposed.
    /// </summary>
    private void ExitApp()
    {
        _log?.Info("Application exit.");
        _realtime?.Dispose();
        _syncCts?.Cancel();

        if (_syncTimer != null && _syncTimerHandler != null)
            _syncTimer.Elapsed -= _syncTimerHandler;
        _syncTimer?.Stop();
        _syncTimer?.Dispose();

        if (_syncDebounceTimer != null && _syncDebounceTimerHandler != null)
            _syncDebounceTimer.Elapsed -= _syncDebounceTimerHandler;
        _syncDebounceTimer?.Stop();
        _syncDebounceTimer?.Dispose();
        _syncDebounceTimer = null;

        _syncCts?.Dispose();

        _showRequestListenerCts?.Cancel();
        _showRequestListenerCts?.Dispose();
        _showRequestEvent?.Dispose();

        _monitor?.Stop();
        _monitor?.Dispose();
        _trayIcon?.Dispose();

        // Releases the mutex taken in OnStartup so the next launch becomes the first instance.
        _singleInstanceMutex?.ReleaseMutex();
        _singleInstanceMutex?.Dispose();

        Shutdown();
    }
}
