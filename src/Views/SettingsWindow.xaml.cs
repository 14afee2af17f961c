/*
 * Code-behind for the settings window. It shows the app version and the per-user data folder, and
 * opens that folder and its logs and backups subfolders in Explorer. It exports and imports JSON
 * backups and ICS files, signs in to the sync server, runs manual sync and manages invites,
 * members and bans, and checks for updates. Every service is resolved from App.Services at click
 * time. The sharing handlers read and write their state through the SettingsViewModel in
 * DataContext and do nothing when it is absent. File operations report through message boxes, and
 * sync operations report through SyncStatus.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using CalendarApp.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace CalendarApp.Views;

/// <summary>設定ウィンドウ。</summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Recomputed on each access as the roaming AppData folder plus "CalendarApp". The logs and
    /// backups paths used below are built under it.
    /// </summary>
    private static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalendarApp");

    public SettingsWindow()
    {
        InitializeComponent();
        VersionText.Text = "バージョン " + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?");
        DataPathText.Text = DataDir;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Website_Click(object sender, RoutedEventArgs e)
    {
        // UrlLauncher.Open reports failure by returning false rather than throwing, so only the
        // false case needs a warning.
        if (!Services.UrlLauncher.Open("https://calendar.example"))
            MessageBox.Show(this, "サイトを開けませんでした。既定ブラウザを確認してください。", "公式サイト",
                MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void OpenDataFolder_Click(object sender, RoutedEventArgs e) => OpenFolder(DataDir);
    private void OpenLogFolder_Click(object sender, RoutedEventArgs e) => OpenFolder(Path.Combine(DataDir, "logs"));
    private void OpenBackupFolder_Click(object sender, RoutedEventArgs e) => OpenFolder(Path.Combine(DataDir, "backups"));

    /// <summary>フォルダをエクスプローラーで開く（存在しなければ作成してから）。</summary>
    private void OpenFolder(string path)
    {
        try
        {
            // CreateDirectory is a no-op when the folder already exists. This lets the logs or
            // backups folder open even before anything has been written there.
            Directory.CreateDirectory(path);
            // The path is wrapped in quotes so a folder with spaces reaches Explorer as one
            // argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // The failure is logged before the message box so the details survive after the user
            // dismisses it.
            App.Services.GetRequiredService<Services.LogService>().Error("Open folder failed.", ex);
            MessageBox.Show(this, $"フォルダを開けませんでした。\n{ex.Message}", "エラー",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ---------------- エクスポート / インポート ----------------

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        // The suggested name carries today's local date in yyyyMMdd form, so daily backups don't
        // overwrite each other by default.
        var dlg = new SaveFileDialog
        {
            Title = "予定のエクスポート",
            Filter = "JSON ファイル (*.json)|*.json",
            FileName = $"calendar-backup-{DateTime.Now:yyyyMMdd}.json",
        };
        // ShowDialog returns a nullable bool. Cancel or close gives false or null, and the handler
        // returns silently without touching the service.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // This is an async void event handler, so the surrounding catch is the only place an
            // export exception is handled.
            await App.Services.GetRequiredService<Services.BackupService>().ExportAsync(dlg.FileName);
            MessageBox.Show(this, "エクスポートが完了しました。", "完了", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            App.Services.GetRequiredService<Services.LogService>().Error("Export failed.", ex);
            MessageBox.Show(this, $"エクスポートに失敗しました。\n{ex.Message}", "エラー",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void ExportIcs_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Title = "ICS エクスポート",
            Filter = "iCalendar (*.ics)|*.ics",
            FileName = $"calendar-{DateTime.Now:yyyyMMdd}.ics",
        };
        // As with the JSON export, only an explicit OK proceeds.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            await App.Services.GetRequiredService<Services.IcsService>().ExportAsync(dlg.FileName);
            MessageBox.Show(this, "ICS のエクスポートが完了しました。", "完了", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            App.Services.GetRequiredService<Services.LogService>().Error("ICS export failed.", ex);
            MessageBox.Show(this, $"ICS のエクスポートに失敗しました。\n{ex.Message}", "エラー",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void ImportIcs_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "ICS インポート", Filter = "iCalendar (*.ics)|*.ics" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The returned count is the number of events added. Unlike the JSON import, no replace
            // warning is shown first.
            var count = await App.Services.GetRequiredService<Services.IcsService>().ImportAsync(dlg.FileName);
            // The main view is reloaded from storage so imported events appear without reopening
            // the window. The sync request then lets them propagate to other devices.
            await App.Services.GetRequiredService<MainViewModel>().LoadAsync();
            App.RequestSyncSoon();
            MessageBox.Show(this, $"{count} 件の予定を追加しました。", "完了", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            App.Services.GetRequiredService<Services.LogService>().Error("ICS import failed.", ex);
            MessageBox.Show(this, $"ICS のインポートに失敗しました。\n{ex.Message}", "エラー",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        // Confirmation comes before the file dialog because the JSON import replaces all existing
        // events. Any answer other than Yes aborts.
        if (MessageBox.Show(this, "インポートすると既存の予定はすべて置き換えられます。続行しますか？", "確認",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        var dlg = new OpenFileDialog { Title = "予定のインポート", Filter = "JSON ファイル (*.json)|*.json" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The count shown afterwards is whatever BackupService.ImportAsync returns for the
            // loaded file.
            var count = await App.Services.GetRequiredService<Services.BackupService>().ImportAsync(dlg.FileName);
            await App.Services.GetRequiredService<MainViewModel>().LoadAsync();
            App.RequestSyncSoon();
            MessageBox.Show(this, $"{count} 件の予定をインポートしました。", "完了", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            App.Services.GetRequiredService<Services.LogService>().Error("Import failed.", ex);
            MessageBox.Show(this, $"インポートに失敗しました。\n{ex.Message}", "エラー",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ---------------- 複数端末共有 ----------------

    private SettingsViewModel? Vm => DataContext as SettingsViewModel;

    /// <summary>
    /// The operation name gets " failed." appended, so "Sync now" is logged as "Sync now failed.".
    /// </summary>
    private static void LogSyncError(string operation, Exception ex)
    {
        App.Services.GetRequiredService<Services.LogService>().Error(operation + " failed.", ex);
    }

    private async void SyncLogin_Click(object sender, RoutedEventArgs e) => await AuthAsync(register: false);
    private async void SyncRegister_Click(object sender, RoutedEventArgs e) => await AuthAsync(register: true);

    private async System.Threading.Tasks.Task AuthAsync(bool register)
    {
        // The pattern match exits when DataContext is null or not a SettingsViewModel. The same
        // guard opens every sharing handler.
        if (Vm is not { } vm) return;
        var url = vm.SyncUrl?.Trim();
        var email = vm.SyncEmail?.Trim();
        // The password is read straight from the SyncPassword control rather than the view model.
        // It is not trimmed, and since only emptiness is checked, a whitespace-only password
        // passes.
        var password = SyncPassword.Password;
        var code = vm.SyncCode?.Trim();
        var name = vm.SyncUsername?.Trim();

        // URL, email and password are required for both login and registration. A miss only sets a
        // status message.
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
        {
            vm.SyncStatus = "URL・メール・パスワードを入力してください。";
            return;
        }
        // 新規登録にはコードが必須（ログインは不要）。
        if (register && string.IsNullOrWhiteSpace(code))
        {
            vm.SyncStatus = "新規登録にはコード（オプションキー/招待コード）が必要です。";
            return;
        }
        // The status is set before the network call so the user sees progress while it is awaited.
        vm.SyncStatus = register ? "登録中…" : "ログイン中…";
        try
        {
            var sync = App.Services.GetRequiredService<Services.Sync.SyncService>();
            // The code and username are sent only when registering; a login passes null for both.
            var auth = await sync.AuthenticateAsync(url, email, password,
                register ? code : null, register ? name : null);
            // An empty token is treated as failure even without an exception. auth.Error, or
            // "unknown" when it is null, is shown.
            if (string.IsNullOrEmpty(auth.Token))
            {
                vm.SyncStatus = "認証に失敗しました: " + (auth.Error ?? "不明");
                return;
            }
            // On success the view model switches to signed-in and takes the admin flag and
            // server-side username. The one-time code and password are cleared so they are not
            // left on screen.
            vm.SyncLoggedIn = true;
            vm.SyncIsAdmin = auth.IsAdmin;
            if (!string.IsNullOrEmpty(auth.Username)) vm.SyncUsername = auth.Username;
            vm.SyncCode = "";
            SyncPassword.Clear();
            // A sync runs right after authentication. Its pulled and pushed counts appear in the
            // status, e.g. "pull 3 / push 1". A failed sync still counts as connected.
            var result = await sync.SyncNowAsync();
            vm.SyncStatus = result.Success
                ? $"接続済み: {email}（pull {result.Pulled} / push {result.Pushed}）"
                : "接続しましたが同期に失敗: " + result.Error;
            App.RestartRealtimeSync();   // 接続できたので常時接続を開始する。
            await App.Services.GetRequiredService<MainViewModel>().LoadAsync();
            // Only admins load the invite, member and ban lists. Each reload catches its own
            // errors, so one failure does not stop the others.
            if (vm.SyncIsAdmin)
            {
                await ReloadInvitesAsync();
                await ReloadMembersAsync();
                await ReloadBansAsync();
            }
        }
        catch (Exception ex)
        {
            // Any exception from auth, sync or the admin reloads lands here and replaces the
            // status text.
            App.Services.GetRequiredService<Services.LogService>().Error("Sync auth failed.", ex);
            vm.SyncStatus = "エラー: " + ex.Message;
        }
    }

    private async void SyncNow_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        vm.SyncStatus = "同期中…";
        try
        {
            // A manual sync reports pulled and pushed counts. The main view is reloaded afterwards
            // even when the result is unsuccessful.
            var result = await App.Services.GetRequiredService<Services.Sync.SyncService>().SyncNowAsync();
            vm.SyncStatus = result.Success
                ? $"同期完了（pull {result.Pulled} / push {result.Pushed}）"
                : "同期エラー: " + result.Error;
            await App.Services.GetRequiredService<MainViewModel>().LoadAsync();
        }
        catch (Exception ex)
        {
            LogSyncError("Sync now", ex);
            vm.SyncStatus = "エラー: " + ex.Message;
        }
    }

    private async void SyncLogout_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        // The logout call has no try/catch, unlike the other sync handlers. The view-model reset
        // below runs only if it completes.
        await App.Services.GetRequiredService<Services.Sync.SyncService>().LogoutAsync();
        App.RestartRealtimeSync();   // トークンが無くなったので常時接続を止める。
        // Signed-in and admin flags and the last generated invite are reset. The invite, member
        // and ban collections are left as they were.
        vm.SyncLoggedIn = false;
        vm.SyncIsAdmin = false;
        vm.GeneratedInvite = "";
        vm.SyncStatus = "ログアウトしました。ローカルの予定は残ります。";
    }

    private async void GenerateInvite_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        try
        {
            // This requests an invite with role "editor" and the number 5, which the status
            // message presents as a five-person limit.
            var inv = await App.Services.GetRequiredService<Services.Sync.SyncService>()
                .CreateInviteAsync("editor", 5);
            // An empty code signals failure without an exception. inv.Error, or "unknown", is
            // shown instead.
            if (!string.IsNullOrEmpty(inv.Code))
            {
                vm.GeneratedInvite = inv.Code;
                vm.SyncStatus = "招待コードを生成しました。共有相手に渡してください（最大5人・editor）。";
                // The invite list is refreshed so the new code shows in it.
                await ReloadInvitesAsync();   // 一覧に反映する。
            }
            else
            {
                vm.SyncStatus = "招待生成に失敗: " + (inv.Error ?? "不明");
            }
        }
        catch (Exception ex)
        {
            LogSyncError("Generate invite", ex);
            vm.SyncStatus = "エラー: " + ex.Message;
        }
    }

    private async void RefreshInvites_Click(object sender, RoutedEventArgs e) => await ReloadInvitesAsync();

    /// <summary>有効な招待コード一覧（＋残り人数）を取得する。管理者のみ。</summary>
    private async System.Threading.Tasks.Task ReloadInvitesAsync()
    {
        if (Vm is not { } vm) return;
        try
        {
            // The collection is cleared and refilled from the result even when res.Error is set. A
            // failed fetch therefore shows whatever invites the result carried, possibly none.
            var res = await App.Services.GetRequiredService<Services.Sync.SyncService>().ListInvitesAsync();
            vm.Invites.Clear();
            foreach (var inv in res.Invites) vm.Invites.Add(inv);
            if (!string.IsNullOrEmpty(res.Error)) vm.SyncStatus = "招待一覧の取得に失敗: " + res.Error;
        }
        catch (Exception ex)
        {
            LogSyncError("Reload invites", ex);
            vm.SyncStatus = "エラー: " + ex.Message;
        }
    }

    private async void SaveUsername_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        // The username is trimmed, and an empty value is rejected before any server call.
        var name = vm.SyncUsername?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            vm.SyncStatus = "ユーザ名を入力してください。";
            return;
        }
        try
        {
            await App.Services.GetRequiredService<Services.Sync.SyncService>().SetUsernameAsync(name);
            vm.SyncStatus = $"ユーザ名を「{name}」に設定しました。";
        }
        catch (Exception ex)
        {
            LogSyncError("Save username", ex);
            vm.SyncStatus = "エラー: " + ex.Message;
        }
    }

    private async void AddMember_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        var email = vm.AddMemberEmail?.Trim();
        if (string.IsNullOrEmpty(email))
        {
            vm.SyncStatus = "追加するメールアドレスを入力してください。";
            return;
        }
        try
        {
            // AddMemberByEmailAsync signals success with a null string. Any other value is an
            // error message shown as is, and the email field is kept for correction.
            var error = await App.Services.GetRequiredService<Services.Sync.SyncService>().AddMemberByEmailAsync(email);
            if (error == null)
            {
                vm.SyncStatus = $"{email} をメンバーに追加しました（editor）。";
                vm.AddMemberEmail = "";
                // The member list reloads only on success.
                await ReloadMembersAsync();
            }
            else
            {
                vm.SyncStatus = error;
            }
        }
        catch (Exception ex)
        {
            LogSyncError("Add member", ex);
            vm.SyncStatus = "エラー: " + ex.Message;
        }
    }

    private async void RefreshMembers_Click(object sender, RoutedEventArgs e) => await ReloadMembersAsync();

    /// <summary>メンバー一覧を取得する（自分以外）。管理者のみ。</summary>
    private async System.Threading.Tasks.Task ReloadMembersAsync()
    {
        if (Vm is not { } vm) return;
        try
        {
            var svc = App.Services.GetRequiredService<Services.Sync.SyncService>();
            // The caller's own user id is fetched first so the loop below can drop that entry from
            // the member list.
            var myId = await svc.GetUserIdAsync();
            var res = await svc.ListMembersAsync();
            // The list is cleared and refilled on every reload, even when res.Error is set.
            vm.Members.Clear();
            foreach (var m in res.Members)
                if (m.UserId != myId) vm.Members.Add(m);   // 自分は表示しない
            if (!string.IsNullOrEmpty(res.Error)) vm.SyncStatus = "メンバー一覧の取得に失敗: " + res.Error;
        }
        catch (Exception ex)
        {
            LogSyncError("Reload members", ex);
            vm.SyncStatus = "エラー: " + ex.Message;
        }
    }

    /// <summary>Tag（user_id）のメンバーをキックする（再参加は可能）。管理者のみ。</summary>
    private async void Kick_Click(object sender, RoutedEventArgs e) => await KickAsync(sender, ban: false);

    /// <summary>Tag（user_id）のメンバーを BAN する（再参加も不可。招待を再使用しても戻れない）。管理者のみ。</summary>
    private async void Ban_Click(object sender, RoutedEventArgs e) => await KickAsync(sender, ban: true);

    private async System.Threading.Tasks.Task KickAsync(object sender, bool ban)
    {
        if (Vm is not { } vm) return;
        // The target user id comes from the clicked element's Tag. A missing, non-string or empty
        // Tag returns with no message.
        if (sender is not FrameworkElement fe || fe.Tag is not string userId || userId.Length == 0) return;
        var verb = ban ? "BAN（再参加禁止）" : "キック";
        if (MessageBox.Show(this, $"このメンバーを{verb}しますか？", "メンバー管理",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // One server call covers both actions, with the ban flag choosing between them. The
            // ban list is reloaded only after a ban, since a kick does not change it.
            await App.Services.GetRequiredService<Services.Sync.SyncService>().KickMemberAsync(userId, ban);
            vm.SyncStatus = ban ? "BAN しました。" : "キックしました。";
            await ReloadMembersAsync();
            if (ban) await ReloadBansAsync();
        }
        catch (Exception ex)
        {
            LogSyncError("Kick/ban member", ex);
            vm.SyncStatus = "エラー: " + ex.Message;
        }
    }

    private async void RefreshBans_Click(object sender, RoutedEventArgs e) => await ReloadBansAsync();

    /// <summary>BAN 中のユーザ一覧を取得する。管理者のみ。</summary>
    private async System.Threading.Tasks.Task ReloadBansAsync()
    {
        if (Vm is not { } vm) return;
        try
        {
            // Same clear-and-refill pattern as the invite and member lists.
            var res = await App.Services.GetRequiredService<Services.Sync.SyncService>().ListBansAsync();
            vm.BannedUsers.Clear();
            foreach (var m in res.Bans) vm.BannedUsers.Add(m);
            if (!string.IsNullOrEmpty(res.Error)) vm.SyncStatus = "BAN一覧の取得に失敗: " + res.Error;
        }
        catch (Exception ex)
        {
            LogSyncError("Reload bans", ex);
            vm.SyncStatus = "エラー: " + ex.Message;
        }
    }

    /// <summary>Tag（user_id）のユーザの BAN を解除する。解除後は再招待で再参加可能。管理者のみ。</summary>
    private async void Unban_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        // Unlike kick and ban, unban runs without a confirmation prompt.
        if (sender is not FrameworkElement fe || fe.Tag is not string userId || userId.Length == 0) return;
        try
        {
            await App.Services.GetRequiredService<Services.Sync.SyncService>().UnbanMemberAsync(userId);
            vm.SyncStatus = "BAN を解除しました。再招待で復帰できます。";
            // The ban list is refreshed so the unbanned user disappears from it.
            await ReloadBansAsync();
        }
        catch (Exception ex)
        {
            LogSyncError("Unban member", ex);
            vm.SyncStatus = "エラー: " + ex.Message;
        }
    }

    /// <summary>生成直後のコードを手動でコピーする。</summary>
    private void CopyGeneratedInvite_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when no invite has been generated in this session.
        if (Vm is not { } vm || string.IsNullOrEmpty(vm.GeneratedInvite)) return;
        TryCopy(vm.GeneratedInvite, vm);
    }

    /// <summary>一覧の行からコード（Tag）を取得してクリップボードへ入れる。</summary>
    private void CopyInvite_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        // The code comes from the list row's Tag; an empty or non-string Tag is ignored silently.
        if (sender is FrameworkElement fe && fe.Tag is string c && c.Length > 0) TryCopy(c, vm);
    }

    private void TryCopy(string code, SettingsViewModel vm)
    {
        try
        {
            // Clipboard.SetText can throw when another process holds the clipboard. The failure is
            // reported in the status only, not logged.
            Clipboard.SetText(code);
            vm.SyncStatus = "招待コード " + code + " をコピーしました。";
        }
        catch (Exception ex)
        {
            vm.SyncStatus = "コピーに失敗: " + ex.Message;
        }
    }

    /// <summary>Tag（コード）の招待コードを失効させる。</summary>
    private async void RevokeInvite_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        // The invite code to revoke comes from the row's Tag and must be a non-empty string.
        if (sender is not FrameworkElement fe || fe.Tag is not string code || code.Length == 0) return;
        try
        {
            await App.Services.GetRequiredService<Services.Sync.SyncService>().RevokeInviteAsync(code);
            vm.SyncStatus = "招待コード " + code + " を失効しました。";
            await ReloadInvitesAsync();   // 一覧から外す。
        }
        catch (Exception ex)
        {
            LogSyncError("Revoke invite", ex);
            vm.SyncStatus = "エラー: " + ex.Message;
        }
    }

    /// <summary>共有を解除する（自分の予定は共有相手から削除され、ローカルには残る）。</summary>
    private async void Leave_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        // The prompt spells out both effects before leaving: the user's own events are removed
        // from others, and others' events are removed from this device.
        if (MessageBox.Show(this,
                "共有を解除します。\n\n" +
                "・あなたが作成した予定は、共有相手のカレンダーから削除されます（あなたのローカルには残ります）。\n" +
                "・他の人が作成した予定は、この端末から削除されます。\n\n" +
                "続行しますか？",
                "共有の解除", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // After leaving, real-time sync is restarted and the signed-in, admin, invite and
            // generated-code state is cleared. This happens even when res.Ok is false.
            var res = await App.Services.GetRequiredService<Services.Sync.SyncService>().LeaveAsync();
            App.RestartRealtimeSync();
            vm.SyncLoggedIn = false;
            vm.SyncIsAdmin = false;
            vm.GeneratedInvite = "";
            vm.Invites.Clear();
            // res.Tombstoned is the count of the user's events the status reports as removed for
            // everyone.
            vm.SyncStatus = res.Ok
                ? $"共有を解除しました（あなたの予定 {res.Tombstoned} 件を全体から削除）。ローカルには自分の予定が残っています。"
                : "解除に失敗: " + (res.Error ?? "不明");
            // The main view is reloaded so events removed from this device disappear at once.
            await App.Services.GetRequiredService<MainViewModel>().LoadAsync();
        }
        catch (Exception ex)
        {
            LogSyncError("Leave sharing", ex);
            vm.SyncStatus = "エラー: " + ex.Message;
        }
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        var svc = App.Services.GetRequiredService<Services.UpdateService>();
        // The button is disabled for the whole check so a second click cannot start a parallel
        // check or download. The finally block re-enables it on every path.
        CheckUpdateButton.IsEnabled = false;
        UpdateStatusText.Text = "確認中…";
        try
        {
            var info = await svc.CheckAsync();
            // A null result from CheckAsync means no newer version, and the current version is
            // shown.
            if (info is null)
            {
                UpdateStatusText.Text = $"最新版です（v{Services.UpdateService.CurrentVersion}）";
                return;
            }
            if (MessageBox.Show(this, Services.UpdateService.BuildUpdatePrompt(info), "更新の確認",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
            {
                // Declining keeps the available version in the status text so the user can see an
                // update is still pending.
                UpdateStatusText.Text = $"更新 v{info.Version} が利用可能です";
                return;
            }
            UpdateStatusText.Text = "ダウンロード中…";
            // The installer is downloaded, then launched, then the app is asked to exit. A
            // download failure falls to the catch, and the app keeps running.
            var path = await svc.DownloadAsync(info);
            svc.LaunchInstaller(path);
            (Application.Current as App)?.RequestExit();   // 新インストーラへ本体を明け渡す。
        }
        catch (Exception ex)
        {
            App.Services.GetRequiredService<Services.LogService>().Error("Update check failed.", ex);
            // The status text stays generic; the exception details go only to the log.
            UpdateStatusText.Text = "更新の確認に失敗しました";
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
        }
    }
}
