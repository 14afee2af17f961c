/*
 * Keeps the server login state in SettingsService, wraps SyncApiClient calls for invites, members
 * and bans, and runs the pull, merge and push sync cycle. SyncNowAsync reads the URL, token and
 * calendar ID from settings and pulls changes since the stored cursor. ApplyPullAsync merges them
 * into the local database and collects conflicts; the server time then becomes the next cursor.
 * Dirty rows and pending-delete rows are pushed afterwards, and their flags are cleared only for
 * rows unchanged since they were read. A 403 on pull and LeaveAsync both remove other users' rows,
 * detach the user's own rows and clear the login settings.
 */
using System.Text.Json;
using CalendarApp.Data;
using CalendarApp.Models;
using Microsoft.EntityFrameworkCore;

namespace CalendarApp.Services.Sync;

/// <summary>
/// サーバー同期の本体。ログイン/サインアップ/設定の永続化と、pull→マージ→push のサイクル。
/// 競合は「更新日時が新しい方が勝ち」に実装して、API 仕様の last-write-wins と同じ挙動にする。
/// 双方で更新されて内容が違う競合はイベント ID ごとに <see cref="SyncResult.Conflicts"/> に積む。
/// 呼び出し側がユーザーに選ばせて <see cref="ResolveConflictKeepLocalAsync"/> で解決する（選ばなければサーバーの内容になる）。
/// </summary>
public class SyncService
{
    /// <summary>
    /// Every database step creates and disposes its own DbContext from this factory, so no tracked
    /// entities are shared between the pull, push and flag-clearing steps.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _factory;
    private readonly SettingsService _settings;
    private readonly SyncApiClient _api;
    private readonly LogService _log;
    /// <summary>
    /// Used for the member-cache interval and for the UpdatedAt written when the local side of a
    /// conflict is kept; it can be injected so both can be controlled from outside.
    /// </summary>
    private readonly IClock _clock;
    // 最終同期時刻が無い時の pull に使う「十分古い」時刻
    private const string Epoch = "1970-01-01T00:00:00.000Z";

    /// <summary>
    /// 0 means idle and 1 means a sync is running; SyncNowAsync swaps in 1 atomically, and a call
    /// that finds 1 already set returns "busy" at once instead of waiting.
    /// </summary>
    private int _syncing; // 二重実行を防ぐ排他フラグ

    // 共有メンバー表示名（SharedMembers 設定）を 10 分おきに再取得する判定に使うインメモリ時刻
    private DateTime _membersRefreshedAt = DateTime.MinValue;

    public SyncService(IDbContextFactory<AppDbContext> factory, SettingsService settings, SyncApiClient api,
                       LogService log, IClock? clock = null)
    {
        _factory = factory;
        _settings = settings;
        _api = api;
        _log = log;
        // A null clock falls back to SystemClock.
        _clock = clock ?? new SystemClock();
    }

    /// <summary>ログイン済み（サーバー URL・トークン・カレンダー ID の 3 つが揃っている）か</summary>
    public async Task<bool> IsConfiguredAsync(CancellationToken ct = default)
    {
        var url = await _settings.GetAsync(SettingsKeys.SyncBaseUrl, ct: ct);
        var token = await _settings.GetAsync(SettingsKeys.SyncToken, ct: ct);
        var calId = await _settings.GetAsync(SettingsKeys.SyncCalendarId, ct: ct);
        // Only checks that the three stored strings are present; whitespace-only values count as
        // missing, and the token is checked in its stored protected form without being
        // unprotected.
        return !string.IsNullOrWhiteSpace(url) && !string.IsNullOrWhiteSpace(token) && !string.IsNullOrWhiteSpace(calId);
    }

    /// <summary>
    /// ログイン（code == null）またはサインアップ（idempotency code を渡す）。成功したら認証情報を保存し、
    /// 既定カレンダー（サーバーが返した default_calendar_id、無ければ一覧の先頭）も保存する。
    /// 例外は投げない（失敗は AuthResponse.Error に入る）ので、ダイアログ側でメッセージを出し分けられる。
    /// </summary>
    public async Task<AuthResponse> AuthenticateAsync(string baseUrl, string email, string password, string? code,
                                                       string? username = null, CancellationToken ct = default)
    {
        // A null code selects login, and any non-null code, even an empty one, selects
        // registration.
        var resp = code is null
            ? await _api.LoginAsync(baseUrl, email, password, ct)
            : await _api.RegisterAsync(baseUrl, email, password, code, username, ct);

        // A non-empty token is the only success test; otherwise nothing is stored and the response
        // goes back to the caller unchanged.
        if (!string.IsNullOrEmpty(resp.Token))
        {
            // Trailing slashes are trimmed before saving, so a URL ending in "//" is stored
            // without either slash.
            await _settings.SetAsync(SettingsKeys.SyncBaseUrl, baseUrl.TrimEnd('/'), ct);
            // The token is kept only in protected form; GetTokenAsync reverses this on every later
            // call.
            await _settings.SetAsync(SettingsKeys.SyncToken, TokenProtector.Protect(resp.Token), ct);
            // An empty cursor makes the next SyncNowAsync pull from the start rather than from a
            // previous account's position.
            await _settings.SetAsync(SettingsKeys.SyncCursor, "", ct); // アカウント/サーバー交換時は再取得
            await _settings.SetAsync(SettingsKeys.SyncUserId, resp.UserId ?? "", ct);              // 抜ける/BAN一覧の「自分」判定用
            await _settings.SetAsync(SettingsKeys.SyncEmail, resp.Email ?? email, ct);
            await _settings.SetAsync(SettingsKeys.SyncUsername, resp.Username ?? username ?? "", ct);
            await _settings.SetBoolAsync(SettingsKeys.SyncIsAdmin, resp.IsAdmin, ct);
            // This call uses the raw token and the untrimmed baseUrl exactly as passed in.
            var cals = await _api.ListCalendarsAsync(baseUrl, resp.Token, ct);
            // The server's default calendar is preferred; otherwise the first listed one is used.
            // With no calendars, SyncCalendarId and SyncRole are cleared and IsConfiguredAsync is
            // false.
            var calId = string.IsNullOrEmpty(resp.DefaultCalendarId)
                ? cals.Calendars.FirstOrDefault()?.Id
                : resp.DefaultCalendarId;
            if (!string.IsNullOrEmpty(calId))
            {
                await _settings.SetAsync(SettingsKeys.SyncCalendarId, calId!, ct);
                // ロールも保存する（無いと編集が閲覧専用と判定される）
                var role = cals.Calendars.FirstOrDefault(c => c.Id == calId)?.Role ?? "";
                await _settings.SetAsync(SettingsKeys.SyncRole, role, ct);
            }
            else
            {
                await _settings.SetAsync(SettingsKeys.SyncCalendarId, "", ct);
                await _settings.SetAsync(SettingsKeys.SyncRole, "", ct);
            }
        }
        // The response is returned whether or not login succeeded, so the caller reads Token or
        // Error itself.
        return resp;
    }

    // ---- サーバーサイド共有カレンダー: 招待リンク / メンバー ----
    // いずれも Owner 専用操作はサーバーが 403 を返す。

    private async Task<string?> GetTokenAsync(CancellationToken ct)
        => TokenProtector.Unprotect(await _settings.GetAsync(SettingsKeys.SyncToken, ct: ct)); // DPAPI で暗号化して保持

    /// <summary>招待リンクを作る（role: editor | viewer）</summary>
    public async Task<InviteResponse> CreateInviteAsync(string role, int maxUses, CancellationToken ct = default)
    {
        // The same guard pattern appears in the wrappers below: missing settings return
        // "not_configured", or return silently, without calling the server.
        var baseUrl = await _settings.GetAsync(SettingsKeys.SyncBaseUrl, ct: ct);
        var token = await GetTokenAsync(ct);
        var calId = await _settings.GetAsync(SettingsKeys.SyncCalendarId, ct: ct);
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(calId))
            return new InviteResponse { Error = "not_configured" };
        // A target-typed request built from the role, the current calendar ID and the use limit.
        return await _api.CreateInviteAsync(baseUrl, token, new(role, calId, maxUses), ct);
    }

    /// <summary>招待コード一覧（作成者/ロール/使用数/有効性）</summary>
    public async Task<InvitesResponse> ListInvitesAsync(CancellationToken ct = default)
    {
        // Listing invites needs only the URL and token, not the calendar ID.
        var baseUrl = await _settings.GetAsync(SettingsKeys.SyncBaseUrl, ct: ct);
        var token = await GetTokenAsync(ct);
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(token))
            return new InvitesResponse { Error = "not_configured" };
        return await _api.ListInvitesAsync(baseUrl, token, ct);
    }

    /// <summary>招待コードを無効化する（多数回招待リンクを止める）</summary>
    public async Task RevokeInviteAsync(string code, CancellationToken ct = default)
    {
        var baseUrl = await _settings.GetAsync(SettingsKeys.SyncBaseUrl, ct: ct);
        var token = await GetTokenAsync(ct);
        // Returns silently when not configured, so the caller cannot tell a skipped call from a
        // successful one.
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(token)) return;
        await _api.RevokeInviteAsync(baseUrl, token, code, ct);
    }

    /// <summary>
    /// ユーザー名を設定する。サーバーが username_taken（日本語メッセージ込み）を返したら
    /// そのまま <see cref="SyncApiException"/> を投げ直すので、呼び出し側のダイアログに表示する。
    /// </summary>
    public async Task SetUsernameAsync(string username, CancellationToken ct = default)
    {
        var baseUrl = await _settings.GetAsync(SettingsKeys.SyncBaseUrl, ct: ct);
        var token = await GetTokenAsync(ct);
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(token)) return;
        // The local username is saved only after the API call returns; if it throws, the stored
        // name is left unchanged.
        await _api.SetUsernameAsync(baseUrl, token, username, ct);
        await _settings.SetAsync(SettingsKeys.SyncUsername, username, ct);
    }

    /// <summary>メンバー一覧。呼び出し側は Error を見る</summary>
    public async Task<MembersResponse> ListMembersAsync(CancellationToken ct = default)
    {
        var baseUrl = await _settings.GetAsync(SettingsKeys.SyncBaseUrl, ct: ct);
        var token = await GetTokenAsync(ct);
        var calId = await _settings.GetAsync(SettingsKeys.SyncCalendarId, ct: ct);
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(calId))
            return new MembersResponse { Error = "not_configured" };
        return await _api.ListMembersAsync(baseUrl, token, calId, ct);
    }

    /// <summary>自分のサーバー上のユーザーID（抜ける操作・「自分」判定に使う）</summary>
    public async Task<string?> GetUserIdAsync(CancellationToken ct = default)
        => await _settings.GetAsync(SettingsKeys.SyncUserId, ct: ct);

    /// <summary>メンバーをキックする（ban=true はカレンダー単位の BAN でアカウント削除はしない）</summary>
    public async Task KickMemberAsync(string userId, bool ban, CancellationToken ct = default)
    {
        var baseUrl = await _settings.GetAsync(SettingsKeys.SyncBaseUrl, ct: ct);
        var token = await GetTokenAsync(ct);
        var calId = await _settings.GetAsync(SettingsKeys.SyncCalendarId, ct: ct);
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(calId)) return;
        // The ban flag is passed straight to the API; the local database is not touched here.
        await _api.KickMemberAsync(baseUrl, token, calId, userId, ban, ct);
    }

    /// <summary>BAN 中ユーザー一覧（email/username/banned_at。招待での再参加拒否はサーバー側でかかる）</summary>
    public async Task<BansResponse> ListBansAsync(CancellationToken ct = default)
    {
        var baseUrl = await _settings.GetAsync(SettingsKeys.SyncBaseUrl, ct: ct);
        var token = await GetTokenAsync(ct);
        var calId = await _settings.GetAsync(SettingsKeys.SyncCalendarId, ct: ct);
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(calId))
            return new BansResponse { Error = "not_configured" };
        return await _api.ListBansAsync(baseUrl, token, calId, ct);
    }

    /// <summary>BAN を解除する（owner のみ。解除すると招待リンク経由で再参加できる＝ ban ≠ 退出）</summary>
    public async Task UnbanMemberAsync(string userId, CancellationToken ct = default)
    {
        var baseUrl = await _settings.GetAsync(SettingsKeys.SyncBaseUrl, ct: ct);
        var token = await GetTokenAsync(ct);
        var calId = await _settings.GetAsync(SettingsKeys.SyncCalendarId, ct: ct);
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(calId)) return;
        await _api.UnbanAsync(baseUrl, token, calId, userId, ct);
    }

    /// <summary>カレンダーから抜ける。抜けたあとのカレンダーデータはローカルから消す（no-ghost）</summary>
    public async Task<LeaveResponse> LeaveAsync(CancellationToken ct = default)
    {
        var baseUrl = await _settings.GetAsync(SettingsKeys.SyncBaseUrl, ct: ct);
        var token = await GetTokenAsync(ct);
        var calId = await _settings.GetAsync(SettingsKeys.SyncCalendarId, ct: ct);
        var myId = await _settings.GetAsync(SettingsKeys.SyncUserId, ct: ct);
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(calId))
            return new LeaveResponse { Error = "not_configured" };
        // The server response is not checked before the local cleanup and logout below.
        var resp = await _api.LeaveAsync(baseUrl, token, calId, ct);
        await ApplyLeaveLocallyAsync(_factory, myId ?? "", ct); // サーバー側の成否に関わらずローカルは掃除する
        // Logout keeps the base URL, user ID, email and username, so the login dialog can prefill
        // them.
        await LogoutAsync(ct);
        return resp;
    }

    /// <summary>
    /// 抜ける/キックされた直後の掃除: 共有（他ユーザー所有）の行を削除し、自分の行は
    /// ローカルのみに戻す（SyncId を新しくして再参加/再ログイン時の pull 取り込みとの衝突を防ぐ）。
    /// </summary>
    public static async Task ApplyLeaveLocallyAsync(IDbContextFactory<AppDbContext> factory, string myUserId,
                                                     CancellationToken ct = default)
    {
        // Loads every event row, not only those of the current calendar. Each row is then either
        // detached or removed.
        await using var db = await factory.CreateDbContextAsync(ct);
        foreach (var e in await db.Events.ToListAsync(ct))
        {
            // Rows with no owner are local-only and count as the user's own. For example, with
            // myUserId "u1", a row owned by "u2" is removed and a row owned by "u1" is kept. With
            // an empty myUserId, only ownerless rows are kept.
            if (string.IsNullOrEmpty(e.OwnerUserId) || e.OwnerUserId == myUserId)
            {
                // A fresh SyncId means a later pull of the old server row creates a separate row
                // instead of overwriting this one.
                e.SyncId = Guid.NewGuid();
                e.OwnerUserId = null;
                // Pending flags are cleared so nothing left over from the lost membership is
                // pushed to another calendar after re-login. Deleted rows stay deleted.
                e.IsDirty = false;
                e.PendingServerDelete = false;
            }
            else db.Events.Remove(e);
        }
        // All removals and detachments are saved in one call.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>サーバーログインを解除する（トークン・接続先などを無効化）。データはローカルに残る</summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // Clears everything that ties this device to a session; the events themselves are not
        // touched.
        await _settings.SetAsync(SettingsKeys.SyncToken, "", ct);
        await _settings.SetAsync(SettingsKeys.SyncCalendarId, "", ct);
        await _settings.SetAsync(SettingsKeys.SyncCursor, "", ct);
        await _settings.SetBoolAsync(SettingsKeys.SyncIsAdmin, false, ct);
        await _settings.SetAsync(SettingsKeys.SyncRole, "", ct);
        await _settings.SetAsync(SettingsKeys.SharedMembers, "", ct); // 表示名解決用のメンバーキャッシュもリセット
        // Resetting to MinValue makes the first sync after the next login refresh the member cache
        // immediately.
        _membersRefreshedAt = DateTime.MinValue;
    }

    // ---- メンバー追加 ----

    /// <summary>
    /// 既存ユーザーを email でカレンダーのメンバーに直接追加する所有者専用機能。
    /// サーバーが 404 user_not_found を返した時は「相手が先にアプリで登録している必要がある」を伝えメッセージを返す
    /// （成功時は null）。403 はメンバー追加が所有者専用である旨を伝える。
    /// </summary>
    public async Task<string?> AddMemberByEmailAsync(string email, CancellationToken ct = default)
    {
        var baseUrl = await _settings.GetAsync(SettingsKeys.SyncBaseUrl, ct: ct);
        var token = await GetTokenAsync(ct);
        var calId = await _settings.GetAsync(SettingsKeys.SyncCalendarId, ct: ct);
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(calId))
            return "未接続です。先にログインしてください。";
        try
        {
            // The email is trimmed, and the role is always "editor"; this method offers no way to
            // add a viewer.
            await _api.AddMemberAsync(baseUrl, token, calId, email.Trim(), "editor", ct);
            return null;
        }
        catch (SyncApiException ex)
        {
            // The order matters: error codes in the message text are checked first, then a 403
            // status. Anything else returns a generic message with the raw text appended.
            if (ex.Message.Contains("user_not_found"))
                return "そのメールアドレスのユーザーが見つかりません（相手が先にアプリで登録している必要があります）。";
            if (ex.Message.Contains("user_banned"))
                return "その相手は BAN 中のため追加できません。先に BAN を解除してください。";
            if (ex.StatusCode == 403)
                return "メンバーの追加はカレンダーの管理者（owner）のみ可能です。";
            return "追加に失敗しました: " + ex.Message;
        }
    }

    /// <summary>
    /// 端末側マージで自動解決できない競合を UI に知らせるイベント。シンクスレッドで上がるので、
    /// ハンドラ側は Dispatcher 越しに UI スレッドで扱う。空で通知されることはない（常に 1 件以上）。
    /// </summary>
    public event Action<IReadOnlyList<SyncConflict>>? ConflictsDetected;

    /// <summary>
    /// Runs one sync cycle and reports the outcome in a SyncResult instead of throwing. Errors are
    /// "busy", "not_configured", "membership_lost" or the exception message.
    /// </summary>
    public async Task<SyncResult> SyncNowAsync(CancellationToken ct = default)
    {
        var result = new SyncResult();
        // Atomically marks a sync as running; an overlapping call gets "busy" with Success false.
        if (Interlocked.Exchange(ref _syncing, 1) == 1)
        {
            result.Error = "busy";
            return result;
        }
        try
        {
            var baseUrl = await _settings.GetAsync(SettingsKeys.SyncBaseUrl, ct: ct);
            var token = await GetTokenAsync(ct);
            var calId = await _settings.GetAsync(SettingsKeys.SyncCalendarId, ct: ct);
            if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(calId))
            {
                result.Error = "not_configured";
                return result;
            }

            // ロールが未保存ならカレンダー一覧から取り直す（無いと編集が閲覧専用と判定される）
            if (string.IsNullOrEmpty(await _settings.GetAsync(SettingsKeys.SyncRole, ct: ct)))
            {
                // A failure here is only logged: the sync goes on with an empty role, and the
                // fetch is tried again next time.
                try
                {
                    var cals = await _api.ListCalendarsAsync(baseUrl, token, ct);
                    var role = cals.Calendars.FirstOrDefault(c => c.Id == calId)?.Role ?? "";
                    if (!string.IsNullOrEmpty(role))
                        await _settings.SetAsync(SettingsKeys.SyncRole, role, ct);
                }
                catch (Exception ex) { _log.Warn("Role fetch failed (retry next sync): " + ex.Message); }
            }

            // Epoch is the fallback when settings return no value, which makes the pull cover all
            // server history.
            var since = await _settings.GetAsync(SettingsKeys.SyncCursor, Epoch, ct) ?? Epoch;
            PullResponse pull;
            try
            {
                // Only a 403 SyncApiException is handled here; any other failure goes to the outer
                // catch with the cursor unchanged.
                pull = await _api.PullAsync(baseUrl, token, calId, since, ct);
            }
            catch (SyncApiException pullEx) when (pullEx.StatusCode == 403)
            {
                // サーバー側でメンバーから外された（キック/owner が抜けた）: ローカルに残った共有データを
                // 消してログアウトする
                _log.Warn("Sync pull returned 403 (membership lost). Cleaning up shared data and logging out.");
                await HandleMembershipLostAsync(ct);
                result.Error = "membership_lost";
                return result;
            }
            // Conflicts go into result.Conflicts, which are raised to the UI after the lock is
            // released.
            result.Pulled = await ApplyPullAsync(pull, result.Conflicts, ct);
            // The cursor moves only after the merge is saved; if ApplyPullAsync throws, the same
            // range is pulled again next time.
            await _settings.SetAsync(SettingsKeys.SyncCursor, pull.ServerTime, ct);

            // push: dirty な行と、サーバーへの削除待ちの行をまとめて送る
            var (dirtyEvents, eventsSnap) = await LoadDirtyAsync(ct);
            // Delete DTOs are appended after the dirty ones and sent in the same request.
            var removeEvents = await LoadPendingServerDeletesAsync(ct);
            var pushEvents = dirtyEvents.Concat(removeEvents).ToList();
            if (pushEvents.Count > 0)
            {
                // If the push throws, no flags are cleared, so every row is sent again on the next
                // sync.
                await _api.PushAsync(baseUrl, token, new PushRequest
                {
                    CalendarId = calId,
                    Events = pushEvents,
                }, ct);
                // Clears the dirty flag using the snapshot taken when the rows were read, not the
                // rows' current state.
                if (dirtyEvents.Count > 0) await ClearDirtyAsync(eventsSnap, ct);
                if (removeEvents.Count > 0)
                    await ClearPendingServerDeletesAsync(removeEvents.Select(d => Guid.Parse(d.SyncId)).ToList(), ct);
                // Pushed counts DTOs sent, including deletions.
                result.Pushed = pushEvents.Count;
            }
            // スナップショットのあと（PushAsync 中）に編集された行は IsDirty のまま残り、次回送られる
            await RefreshMembersCacheAsync(baseUrl, token, calId, ct); // 10 分に一回・ベストエフォート
            // Success is set only when pull, push and member refresh all finished without
            // throwing. The member refresh catches its own errors.
            result.Success = true;
        }
        catch (Exception ex)
        {
            // On failure, Success stays false, and any conflicts collected before the failure are
            // still raised below.
            result.Error = ex.Message;
            _log.Error("Sync failed.", ex);
        }
        finally
        {
            // Releasing the flag in finally covers the early returns as well as exceptions.
            Interlocked.Exchange(ref _syncing, 0);
        }

        // The event is raised on the calling thread after the flag is released, and only with a
        // non-empty list.
        if (result.Conflicts.Count > 0) ConflictsDetected?.Invoke(result.Conflicts);
        return result;
    }

    // 共有メンバー一覧を 10 分おきにキャッシュする。通知の表示名解決に使う。失敗はログして次回再試行
    private async Task RefreshMembersCacheAsync(string baseUrl, string token, string calId, CancellationToken ct)
    {
        // A refresh at 10:00 followed by a sync at 10:07 gives 7 minutes, so the refresh is
        // skipped; at 10:10 it runs. MinValue always passes this check.
        if ((_clock.Now - _membersRefreshedAt).TotalMinutes < 10) return;
        try
        {
            var m = await _api.ListMembersAsync(baseUrl, token, calId, ct);
            // An error response leaves both the cache and the timestamp as they were, so the next
            // sync tries again.
            if (!string.IsNullOrEmpty(m.Error)) return;
            // The display name falls back from username to email to a fixed placeholder.
            var entries = m.Members.Select(x => new SharedMemberEntry
            {
                Id = x.UserId,
                Name = x.Username ?? x.Email ?? "メンバー",
            }).ToList();
            await _settings.SetAsync(SettingsKeys.SharedMembers, JsonSerializer.Serialize(entries), ct);
            // The timestamp moves only after the cache has been written.
            _membersRefreshedAt = _clock.Now;
        }
        catch (Exception ex) { _log.Warn("Members cache refresh failed (retry later): " + ex.Message); }
    }

    // サーバーからメンバー外に追い出された（pull 403）端末の後始末。
    // 共有データを消し、自分の行はローカルのみに戻してログアウトする
    internal async Task HandleMembershipLostAsync(CancellationToken ct = default)
    {
        // Does the same local cleanup as LeaveAsync without calling the server, which has already
        // removed the membership.
        var myId = await _settings.GetAsync(SettingsKeys.SyncUserId, ct: ct);
        await ApplyLeaveLocallyAsync(_factory, myId ?? "", ct);
        await LogoutAsync(ct);
        // Raised after logout, so handlers already see the device logged out.
        MembershipLost?.Invoke();
    }

    /// <summary>サーバーからメンバー外に追い出された（pull 403）時に通知する</summary>
    public event Action? MembershipLost;

    /// <summary>pull の結果を反映する（テストから直接呼ぶため internal）</summary>
    internal async Task<int> ApplyPullAsync(PullResponse pull, List<SyncConflict> conflicts, CancellationToken ct)
    {
        // Counts inserted and updated rows; skipped private or newer-local rows are not counted.
        var applied = 0;
        await using var db = await _factory.CreateDbContextAsync(ct);

        // Read once and compared with each DTO's owner to mark other users' events.
        var myUserId = await _settings.GetAsync(SettingsKeys.SyncUserId, "", ct) ?? ""; // 他人の予定かの判定に使う

        // With no events, the final SaveChangesAsync has nothing to write.
        if (pull.Events.Count > 0)
        {
            // Includes deleted tags; ResolveTags filters them out later.
            var tagBySync = new Dictionary<Guid, Tag>();
            foreach (var t in await db.Tags.ToListAsync(ct))
                tagBySync[t.SyncId] = t;
            // 色キー（ColorHex）→カテゴリ。同色が複数あれば並び順が先のものを使う
            var categoryByColor = new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
            // Rows come in descending order and each one overwrites the last, so the smallest
            // SortOrder (then the smallest Id) wins. With two red categories at SortOrder 3 and 1,
            // the map ends up holding the one at 1.
            foreach (var c in await db.Categories.Where(c => !c.IsDeleted).OrderByDescending(c => c.SortOrder).ThenByDescending(c => c.Id).ToListAsync(ct))
                categoryByColor[c.ColorHex] = c;

            // Guid.Parse throws on a malformed SyncId, which aborts the whole pull before anything
            // is saved.
            var ids = pull.Events.Select(e => Guid.Parse(e.SyncId)).ToList();
            var locals = await db.Events
                .Include(e => e.Reminders)
                // タグIDが Where で混ざらないよう、Include はコレクション自体を絞る
                .Include(e => e.Tags.Where(t => !t.IsDeleted))
                .Include(e => e.EventCategories).ThenInclude(x => x.Category)
                .Where(e => ids.Contains(e.SyncId))
                .ToDictionaryAsync(e => e.SyncId, ct);

            foreach (var dto in pull.Events)
            {
                // Matches the server row to a local row by SyncId; no match means a new row.
                var id = Guid.Parse(dto.SyncId);
                CalendarEvent target;
                if (locals.TryGetValue(id, out var existing))
                {
                    // Private rows are skipped entirely; the server copy is never applied to them.
                    if (existing.IsPrivate) continue; // プライベートは同期しない
                    // Only dirty rows are compared. A clean local row is always overwritten by the
                    // server copy.
                    if (existing.IsDirty)
                    {
                        // 更新日時が新しい方が勝つ: ローカルの方が新しければ対象外
                        if (existing.UpdatedAt.ToUniversalTime() > SyncMapper.ParseUtc(dto.UpdatedAt)) continue;
                    }
                    // Reached only when the server copy is not older. A conflict is recorded when
                    // the contents differ, and the server copy is still applied.
                    if (existing.IsDirty)
                    {
                        // 双方が更新日時を進めて内容も違う: サーバー勝ちで自動解決しつつ記録
                        // ローカルの元の値を記録する（サーバー取り込みで上書きする前に）
                        var local = SyncMapper.ToDto(existing);
                        if (!SyncConflict.IsSameContent(local, dto)) conflicts.Add(new SyncConflict { SyncId = id, Local = local, Server = dto });
                    }
                    // 通知状態は開始時刻が動いたら作り直しに合わせてリセット、動かなければ元の状態を残す
                    var oldStart = existing.StartTime;
                    // Notification state is keyed by MinutesBefore; if two reminders share a
                    // value, the later one overwrites the earlier.
                    var notified = new Dictionary<int, (bool Notified, DateTime? Last)>();
                    foreach (var r in existing.Reminders)
                        notified[r.MinutesBefore] = (r.IsNotified, r.LastNotified);
                    // The old reminder rows are deleted. The loop below reads the reminders
                    // present after ApplyToEntity runs.
                    db.Reminders.RemoveRange(existing.Reminders);
                    SyncMapper.ApplyToEntity(existing, dto);
                    // Saved state is restored only when the start time did not move. For example,
                    // a 15-minute reminder that already fired stays marked as fired after a
                    // title-only change. If the start moves, the reminders keep whatever
                    // ApplyToEntity set, so they can fire again.
                    if (existing.StartTime == oldStart)
                        foreach (var r in existing.Reminders)
                            if (notified.TryGetValue(r.MinutesBefore, out var saved))
                            {
                                r.IsNotified = saved.Notified;
                                r.LastNotified = saved.Last;
                            }
                    target = existing;
                }
                else
                {
                    // Server rows with no local match are inserted with the DTO's fields.
                    target = new CalendarEvent();
                    SyncMapper.ApplyToEntity(target, dto);
                    db.Events.Add(target);
                }

                // With an empty myUserId, every DTO that has an owner counts as foreign.
                var foreign = !string.IsNullOrEmpty(dto.OwnerUserId) && dto.OwnerUserId != myUserId;
                // Other users' events get no tags or categories, since their tag IDs and colors
                // refer to another user's data.
                target.Tags = foreign ? new List<Tag>() : ResolveTags(dto.TagSyncIds, tagBySync); // 他人の予定のタグは表示しない
                ApplyCategoriesFromCsv(target, foreign ? null : dto.CategoryColors, categoryByColor); // 色キーの CSV から全解決する（他人の予定は空）
                // Incremented for both inserted and updated rows.
                applied++;
            }
        }

        // All inserts, updates and reminder removals of this pull are saved together.
        await db.SaveChangesAsync(ct);
        return applied;
    }

    /// <summary>UI の「ローカルを採用」から呼ぶ: 競合した事項をローカル側の値に戻し（UpdatedAt=now, IsDirty=true）、
    /// 次の Push でサーバーに送り返す（双方が新しくなるので再同期しても再び競合にならない）。
    /// 解決できないタグ/カテゴリは無視する。</summary>
    public async Task ResolveConflictKeepLocalAsync(SyncConflict conflict, CancellationToken ct = default)
    {
        // Loads the conflicting row again in a fresh context, because the pull context is gone by
        // now.
        await using var db = await _factory.CreateDbContextAsync(ct);
        var ev = await db.Events
            .Include(e => e.Reminders)
            .Include(e => e.Tags.Where(t => !t.IsDeleted))
            .Include(e => e.EventCategories)
            .FirstOrDefaultAsync(e => e.SyncId == conflict.SyncId, ct);
        // If the row has been deleted since the conflict was reported, nothing happens.
        if (ev is null) return;

        db.Reminders.RemoveRange(ev.Reminders);
        // Reapplies the local DTO captured before the pull overwrote the row.
        SyncMapper.ApplyToEntity(ev, conflict.Local);
        var tagBySync = new Dictionary<Guid, Tag>();
        foreach (var t in await db.Tags.ToListAsync(ct))
            tagBySync[t.SyncId] = t;
        ev.Tags = ResolveTags(conflict.Local.TagSyncIds, tagBySync);
        // 色キーの CSV から全解決する（pull と同じ。削除済み等は無視）
        var categoryByColor = new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in await db.Categories.Where(c => !c.IsDeleted).OrderByDescending(c => c.SortOrder).ThenByDescending(c => c.Id).ToListAsync(ct))
            categoryByColor[c.ColorHex] = c;
        ApplyCategoriesFromCsv(ev, conflict.Local.CategoryColors, categoryByColor);
        // The new timestamp makes the dirty local row newer than the server copy, so the next pull
        // skips it and the push sends it.
        ev.UpdatedAt = _clock.Now;
        ev.IsDirty = true;
        await db.SaveChangesAsync(ct);
    }

    // サーバーから来たカテゴリ色 CSV をローカルカテゴリに反映する（pull/解決の共通部。他人の予定や null は空で落とす）
    internal static void ApplyCategoriesFromCsv(CalendarEvent target, string? csv, Dictionary<string, Category> byColor)
    {
        // Positions follow CSV order, and duplicates are dropped. With "#F00, #0F0,#f00", the
        // case-insensitive map turns "#f00" into the same category as "#F00", giving two entries
        // at positions 0 and 1.
        var list = new List<EventCategory>();
        if (!string.IsNullOrWhiteSpace(csv))
            foreach (var c in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (byColor.TryGetValue(c, out var cat) && list.All(x => x.CategoryId != cat.Id))
                    list.Add(new EventCategory { CategoryId = cat.Id, Position = list.Count });
        // For null, blank or foreign input, an empty list is passed here.
        EventService.ApplyCategoryAssignments(target, list);
    }

    /// <summary>
    /// Unparseable GUIDs, unknown tags and deleted tags are skipped silently; repeated IDs are not
    /// removed.
    /// </summary>
    internal static List<Tag> ResolveTags(string? csv, Dictionary<Guid, Tag> bySync)
    {
        var list = new List<Tag>();
        if (string.IsNullOrWhiteSpace(csv)) return list;
        foreach (var s in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (Guid.TryParse(s, out var g) && bySync.TryGetValue(g, out var tag) && !tag.IsDeleted)
                list.Add(tag);
        return list;
    }

    /// <summary>
    /// push で送る dirty 行を読み出す。同じ context で読んだ UpdatedAt のスナップショットも返し、
    /// 送信後にスナップショット時点のままなら dirty を下ろす（送信中に編集された行は残す = ロス防止）。
    /// </summary>
    private async Task<(List<EventDto> Events, Dictionary<Guid, DateTime> Snapshot)> LoadDirtyAsync(CancellationToken ct)
    {
        // Reads the rows and their UpdatedAt values in the same context, so the snapshot matches
        // what was turned into DTOs.
        await using var db = await _factory.CreateDbContextAsync(ct);
        var events = await db.Events
            .Include(e => e.Reminders)
            .Include(e => e.Tags.Where(t => !t.IsDeleted))
            .Include(e => e.EventCategories).ThenInclude(x => x.Category)
            .Where(e => e.IsDirty && !e.IsPrivate) // プライベート予定は同期しない
            .ToListAsync(ct);
        var snap = new Dictionary<Guid, DateTime>();
        // The snapshot records each row's UpdatedAt at read time for ClearDirtyAsync to compare
        // against.
        foreach (var e in events) snap[e.SyncId] = e.UpdatedAt;
        return (events.Select(SyncMapper.ToDto).ToList(), snap);
    }

    private async Task ClearDirtyAsync(Dictionary<Guid, DateTime> snap, CancellationToken ct)
    {
        // Nothing was dirty, so no context is opened.
        if (snap.Count == 0) return;
        await using var db = await _factory.CreateDbContextAsync(ct);
        var ids = snap.Keys.ToList();
        var rows = await db.Events.Where(e => ids.Contains(e.SyncId) && e.IsDirty).ToListAsync(ct);
        foreach (var e in rows)
            if (snap.TryGetValue(e.SyncId, out var t) && e.UpdatedAt <= t) e.IsDirty = false;
        await db.SaveChangesAsync(ct);
    }

    // サーバーへの削除待ちの行を push 用 DTO（IsDeleted=1）にする
    private async Task<List<EventDto>> LoadPendingServerDeletesAsync(CancellationToken ct)
    {
        // Unlike LoadDirtyAsync, this query does not exclude private rows.
        await using var db = await _factory.CreateDbContextAsync(ct);
        var rows = await db.Events
            .Include(e => e.Reminders)
            .Include(e => e.Tags.Where(t => !t.IsDeleted))
            .Include(e => e.EventCategories).ThenInclude(x => x.Category)
            .Where(e => e.PendingServerDelete)
            .ToListAsync(ct);
        // IsDeleted is set to 1 only on the outgoing DTO; the local row is left unchanged.
        return rows.Select(e => { var d = SyncMapper.ToDto(e); d.IsDeleted = 1; return d; }).ToList();
    }

    private async Task ClearPendingServerDeletesAsync(List<Guid> syncIds, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Clears both flags, so a row that was dirty and pending deletion is not sent again.
        var rows = await db.Events.Where(e => syncIds.Contains(e.SyncId) && e.PendingServerDelete).ToListAsync(ct);
        foreach (var e in rows) { e.PendingServerDelete = false; e.IsDirty = false; }
        await db.SaveChangesAsync(ct);
    }
}
