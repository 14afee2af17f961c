/*
 * Runs the app's sync stack against a server built by SyncServer.Build inside the test process.
 * SyncServerFixture starts one server for the class on a free port. Each test makes Device
 * objects, each with its own temp database and services, and signs them in as the server's owner
 * or as members invited by the owner. The test then calls SyncNowAsync on the devices in a chosen
 * order to move events between them. Every device in a test shares one FixedClock, which moves
 * forward a minute before each save or edit, so later changes carry later timestamps.
 */
using CalendarApp.Data;
using CalendarApp.Models;
using CalendarApp.Services;
using CalendarApp.Services.Sync;
using CalendarSyncServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CalendarApp.Tests;

/// <summary>Hosts the stand-in sync server (stubs/CalendarSyncServer) in-process on a free port.</summary>
public sealed class SyncServerFixture : IAsyncLifetime
{
    /// <summary>
    /// The owner account is passed to the server at start-up; OwnerAsync signs in with it.
    /// </summary>
    public const string OwnerEmail = "owner@example.com", OwnerPassword = "owner-secret", OwnerName = "owner";
    private WebApplication? _app;
    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port, and Url then reads back the bound address; Single
        // fails if the server listens on more than one.
        _app = SyncServer.Build(["--urls", "http://127.0.0.1:0", "--owner-email", OwnerEmail,
            "--owner-password", OwnerPassword, "--owner-username", OwnerName]);
        await _app.StartAsync();
        Url = _app.Urls.Single();
    }

    public async Task DisposeAsync()
    {
        await _app!.StopAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>
/// Drives the app's SyncService, SyncApiClient and SyncRealtimeClient against the stand-in server.
/// The tests share one server (run one after another), so each works only with its own events and
/// users.
/// </summary>
public sealed class SyncTests(SyncServerFixture server) : IClassFixture<SyncServerFixture>, IAsyncLifetime
{
    /// <summary>One installation of the app: its own SQLite file and services, joined as App joins them.</summary>
    private sealed class Device : IAsyncDisposable
    {
        /// <summary>
        /// Each device owns a created TempDb and its own HttpClient, so devices share nothing but
        /// the server and the clock.
        /// </summary>
        private readonly TempDb _db = new();
        private readonly HttpClient _http = new();
        public IDbContextFactory<AppDbContext> Factory => _db.Factory;
        public SettingsService Settings { get; }
        public EventService Events { get; }
        public SyncApiClient Api { get; }
        public SyncService Sync { get; }
        public SyncRealtimeClient Realtime { get; }

        public Device(IClock clock)
        {
            // Logs go under the device's temp directory, so they are deleted with the database.
            var log = new LogService(Path.Combine(_db.Dir, "logs"), clock: clock);
            Settings = new SettingsService(Factory);
            Events = new EventService(Factory, clock);
            Api = new SyncApiClient(_http);
            Sync = new SyncService(Factory, Settings, Api, log, clock);
            // Realtime is given the same SettingsService instance that SyncService writes its
            // sign-in values into (SyncToken, SyncCalendarId, SyncUsername).
            Realtime = new SyncRealtimeClient(Settings, log);
        }

        public async Task<List<CalendarEvent>> RowsAsync()
        {
            // Reads the table directly with AsNoTracking, so rows marked IsDeleted are included,
            // unlike GetEventsInRangeAsync.
            await using var db = await Factory.CreateDbContextAsync();
            return await db.Events.AsNoTracking().ToListAsync();
        }

        /// <summary>
        /// Looks a row up by SyncId, because local Ids differ from device to device;
        /// SingleOrDefault throws if two rows share one.
        /// </summary>
        public async Task<CalendarEvent?> RowAsync(Guid syncId) => (await RowsAsync()).SingleOrDefault(e => e.SyncId == syncId);

        public ValueTask DisposeAsync()
        {
            // The database goes last because its Dispose deletes the directory that holds the
            // logs.
            Realtime.Dispose();
            _http.Dispose();
            _db.Dispose();
            return ValueTask.CompletedTask;
        }
    }

    private const string Password = "pass-word";
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test starts with its own clock at
    /// 09:00 today.
    /// </summary>
    private readonly FixedClock _clock = new(DateTime.Today.AddHours(9));
    /// <summary>
    /// Every device is kept here so DisposeAsync can release all of them, including those made
    /// inside helpers.
    /// </summary>
    private readonly List<Device> _devices = [];

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var d in _devices) await d.DisposeAsync();
    }

    private Device NewDevice()
    {
        var d = new Device(_clock);
        _devices.Add(d);
        return d;
    }

    private async Task<Device> OwnerAsync()
    {
        var d = NewDevice();
        // A null invite code signs in to an existing account without joining anything.
        var auth = await d.Sync.AuthenticateAsync(server.Url, SyncServerFixture.OwnerEmail, SyncServerFixture.OwnerPassword, null);
        Assert.Null(auth.Error);
        return d;
    }

    /// <summary>
    /// Adds the first 8 hex digits of a new Guid, so names and emails don't collide between tests
    /// that share the server.
    /// </summary>
    private static string Unique(string name) => name + Guid.NewGuid().ToString("N")[..8];

    /// <summary>Registers a new account with a fresh one-use invite of the owner's calendar.</summary>
    private async Task<(Device Device, string UserId, string Email, string Name)> JoinAsync(Device owner, string name)
    {
        // An editor invite limited to one use, made fresh for each join.
        var code = (await owner.Sync.CreateInviteAsync("editor", 1)).Code!;
        var (d, email) = (NewDevice(), Unique(name) + "@example.com");
        // The name is replaced by its unique form before registering, and the returned name is the
        // one the server stores.
        name = Unique(name);
        var auth = await d.Sync.AuthenticateAsync(server.Url, email, Password, code, name);
        Assert.Null(auth.Error);
        return (d, auth.UserId!, email, name);
    }

    /// <summary>
    /// Each attempt uses a new device, so a refused registration leaves that device unconfigured.
    /// </summary>
    private Task<AuthResponse> RegisterAsync(string code, string email)
        => NewDevice().Sync.AuthenticateAsync(server.Url, email, Password, code, Unique("user"));

    private static async Task<SyncResult> SyncAsync(Device d)
    {
        var r = await d.Sync.SyncNowAsync();
        // Passes r.Error as the assertion message, so a failed sync shows the server's error.
        Assert.True(r.Success, r.Error);
        return r;
    }

    private Task<CalendarEvent> SaveAsync(Device d, string title, bool isPrivate = false)
    {
        // The clock moves forward first, so this event is newer than any earlier change; it runs
        // 10:00–11:00 tomorrow, inside the today-plus-three-days range read later.
        _clock.Now = _clock.Now.AddMinutes(1);
        return d.Events.SaveAsync(new CalendarEvent
        {
            Title = title, StartTime = _clock.Today.AddDays(1).AddHours(10), EndTime = _clock.Today.AddDays(1).AddHours(11),
            IsPrivate = isPrivate,
        });
    }

    /// <summary>Edits the device's copy of the event as the edit window does (a later clock each time).</summary>
    private async Task EditAsync(Device d, Guid syncId, string title, bool? isPrivate = null)
    {
        // Finds the local Id from the SyncId, then loads the event through GetByIdAsync before
        // editing.
        var ev = (await d.Events.GetByIdAsync((await d.RowAsync(syncId))!.Id))!;
        ev.Title = title;
        // A null isPrivate keeps the event's current privacy.
        ev.IsPrivate = isPrivate ?? ev.IsPrivate;
        _clock.Now = _clock.Now.AddMinutes(1);
        await d.Events.SaveAsync(ev);
    }

    [Fact]
    public async Task EventSavedOnOneDeviceReachesAnotherWithItsOwner()
    {
        var owner = await OwnerAsync();
        var (alice, aliceId, _, aliceName) = await JoinAsync(owner, "alice");
        Assert.True(await alice.Sync.IsConfiguredAsync());
        await SyncAsync(alice);

        var ev = await SaveAsync(alice, "Dentist");
        // Exactly one change is pushed: the new event.
        Assert.Equal(1, (await SyncAsync(alice)).Pushed);
        await SyncAsync(owner);

        var got = await owner.RowAsync(ev.SyncId);
        Assert.Equal("Dentist", got!.Title);
        // The receiving device stores the author's user id and registered name on the event.
        Assert.Equal(aliceId, got.OwnerUserId);
        Assert.Equal(aliceName, got.OwnerName);
    }

    [Fact]
    public async Task ConflictAppliesTheServerVersionAndKeepLocalSendsTheLocalOneBack()
    {
        // Two devices signed in to the same owner account.
        var (a, b) = (await OwnerAsync(), await OwnerAsync());
        var ev = await SaveAsync(a, "Plan");
        await SyncAsync(a);
        await SyncAsync(b);
        await EditAsync(b, ev.SyncId, "B's plan");
        // B edits first and A a minute later, then A syncs first, so the server holds A's version
        // while B still has an unpushed edit.
        await EditAsync(a, ev.SyncId, "A's plan"); // later, so the server keeps A's
        await SyncAsync(a);

        IReadOnlyList<SyncConflict>? seen = null;
        // The handler keeps the conflict list raised during B's sync.
        b.Sync.ConflictsDetected += c => seen = c;
        await SyncAsync(b);
        var conflict = Assert.Single(seen!);
        Assert.Equal(ev.SyncId, conflict.SyncId);
        Assert.Equal("B's plan", conflict.Local.Title);
        // B's row already holds the server version, while conflict.Local still has B's own edit.
        Assert.Equal("A's plan", (await b.RowAsync(ev.SyncId))!.Title);

        // The clock moves forward so the kept local copy is newer than the server's version.
        _clock.Now = _clock.Now.AddMinutes(1);
        await b.Sync.ResolveConflictKeepLocalAsync(conflict);
        await SyncAsync(b);
        await SyncAsync(a);
        // After B pushes the resolved copy, A pulls B's title.
        Assert.Equal("B's plan", (await a.RowAsync(ev.SyncId))!.Title);
    }

    [Fact]
    public async Task KickedMemberKeepsOnlyItsOwnEventsAsLocalOnlyAndIsLoggedOut()
    {
        var owner = await OwnerAsync();
        var (kim, kimId, _, _) = await JoinAsync(owner, "kim");
        var mine = await SaveAsync(kim, "Mine");
        var gone = await SaveAsync(kim, "Gone");
        // "Gone" is deleted on kim's device before its first sync, so it exists only as a deleted
        // row.
        await kim.Events.DeleteAsync(gone.Id);
        var theirs = await SaveAsync(owner, "Theirs");
        await SyncAsync(kim);
        await SyncAsync(owner);
        await SyncAsync(kim);
        Assert.NotNull(await kim.RowAsync(theirs.SyncId));

        await owner.Sync.KickMemberAsync(kimId, ban: false);
        var lost = false;
        // The handler is attached after the kick but before the sync that finds out about it.
        kim.Sync.MembershipLost += () => lost = true;
        // SyncNowAsync reports membership_lost as its error rather than throwing.
        Assert.Equal("membership_lost", (await kim.Sync.SyncNowAsync()).Error);

        Assert.True(lost);
        Assert.False(await kim.Sync.IsConfiguredAsync());
        var rows = await kim.RowsAsync();
        Assert.DoesNotContain(rows, e => e.SyncId == theirs.SyncId);
        // After the kick, the owner's event is removed; kim's own event stays, with no owner and a
        // new SyncId.
        var kept = Assert.Single(rows, e => e.Id == mine.Id);
        Assert.Equal("Mine", kept.Title);
        Assert.Null(kept.OwnerUserId);
        Assert.NotEqual(mine.SyncId, kept.SyncId);
        // The locally deleted event stays as a deleted row.
        Assert.True(Assert.Single(rows, e => e.Id == gone.Id).IsDeleted);
    }

    [Fact]
    public async Task InvitesCanBeListedRevokedAndUsedUpToTheirLimit()
    {
        var owner = await OwnerAsync();
        var once = (await owner.Sync.CreateInviteAsync("editor", 1)).Code!;
        // A five-use viewer invite that is revoked before anyone uses it.
        var revoked = (await owner.Sync.CreateInviteAsync("viewer", 5)).Code!;
        Assert.Contains(revoked, (await owner.Sync.ListInvitesAsync()).Invites.Select(i => i.Code));
        await owner.Sync.RevokeInviteAsync(revoked);

        var joined = await RegisterAsync(once, Unique("ivy") + "@example.com");
        Assert.False(string.IsNullOrEmpty(joined.Token));
        // The new account's default calendar is the owner's SyncCalendarId.
        Assert.Equal(await owner.Settings.GetAsync("SyncCalendarId"), joined.DefaultCalendarId);
        // The one-use code is used up after one registration, and the revoked code is refused the
        // same way.
        Assert.Equal("invalid_code", (await RegisterAsync(once, Unique("late") + "@example.com")).Error);
        Assert.Equal("invalid_code", (await RegisterAsync(revoked, Unique("rex") + "@example.com")).Error);
        // _devices[^1] is the device from the last RegisterAsync call, which was refused.
        Assert.False(await _devices[^1].Sync.IsConfiguredAsync());

        var live = (await owner.Sync.ListInvitesAsync()).Invites.Select(i => i.Code).ToList();
        Assert.DoesNotContain(once, live);
        Assert.DoesNotContain(revoked, live);
    }

    [Fact]
    public async Task AddingMembersByEmailAndBanningGiveTheAppsMessages()
    {
        var owner = await OwnerAsync();
        var (bob, bobId, bobEmail, _) = await JoinAsync(owner, "bob");
        // AddMemberByEmailAsync returns null on success and a message otherwise; these are
        // compared word for word, first for a non-owner caller, then for an unknown email.
        Assert.Equal("メンバーの追加はカレンダーの管理者（owner）のみ可能です。", await bob.Sync.AddMemberByEmailAsync(bobEmail));
        Assert.Equal("そのメールアドレスのユーザーが見つかりません（相手が先にアプリで登録している必要があります）。",
            await owner.Sync.AddMemberByEmailAsync(Unique("nobody") + "@example.com"));

        // ban: true removes bob from the members and adds him to the bans.
        await owner.Sync.KickMemberAsync(bobId, ban: true);
        Assert.Contains(bobId, (await owner.Sync.ListBansAsync()).Bans.Select(m => m.UserId));
        Assert.DoesNotContain(bobId, (await owner.Sync.ListMembersAsync()).Members.Select(m => m.UserId));
        Assert.Equal("その相手は BAN 中のため追加できません。先に BAN を解除してください。", await owner.Sync.AddMemberByEmailAsync(bobEmail));
        var code = (await owner.Sync.CreateInviteAsync("editor", 1)).Code!;
        // A banned user is refused with user_banned even when given a valid new invite.
        Assert.Equal("user_banned", (await bob.Sync.AuthenticateAsync(server.Url, bobEmail, Password, code)).Error);

        await owner.Sync.UnbanMemberAsync(bobId);
        Assert.DoesNotContain(bobId, (await owner.Sync.ListBansAsync()).Bans.Select(m => m.UserId));
        // After the unban, the address with a leading space and in upper case still adds bob.
        Assert.Null(await owner.Sync.AddMemberByEmailAsync(" " + bobEmail.ToUpperInvariant()));
        Assert.Contains(bobId, (await owner.Sync.ListMembersAsync()).Members.Select(m => m.UserId));
    }

    [Fact]
    public async Task TakenUserNameIsRefusedWithTheServersMessageAndNotSaved()
    {
        var owner = await OwnerAsync();
        var (nina, _, _, ninaName) = await JoinAsync(owner, "nina");

        // The owner's name in upper case still counts as taken; the exception carries HTTP 409,
        // the error code and the server's text.
        var ex = await Assert.ThrowsAsync<SyncApiException>(() => nina.Sync.SetUsernameAsync(SyncServerFixture.OwnerName.ToUpperInvariant()));
        Assert.Equal(409, ex.StatusCode);
        Assert.Contains("username_taken", ex.Message);
        Assert.Contains("既に使われています", ex.Message);
        // The refused name is not stored in the local settings.
        Assert.Equal(ninaName, await nina.Settings.GetAsync("SyncUsername"));
    }

    [Fact]
    public async Task LeavingTombstonesOwnEventsForOthersKeepsThemLocallyAndLogsOut()
    {
        var owner = await OwnerAsync();
        var (leo, _, _, _) = await JoinAsync(owner, "leo");
        var e1 = await SaveAsync(leo, "L1");
        var e2 = await SaveAsync(leo, "L2");
        await SyncAsync(leo);
        await SyncAsync(owner);

        var res = await leo.Sync.LeaveAsync();
        Assert.True(res.Ok);
        // Tombstoned counts leo's two events; his local copies stay undeleted, with no owner.
        Assert.Equal(2, res.Tombstoned);
        Assert.False(await leo.Sync.IsConfiguredAsync());
        Assert.Equal(["L1", "L2"], (await leo.RowsAsync()).Where(e => !e.IsDeleted && e.OwnerUserId == null).Select(e => e.Title).Order());

        await SyncAsync(owner);
        // On the owner's next sync, both of leo's events arrive as deleted.
        Assert.True((await owner.RowAsync(e1.SyncId))!.IsDeleted);
        Assert.True((await owner.RowAsync(e2.SyncId))!.IsDeleted);
    }

    [Fact]
    public async Task RealtimeClientIsNotifiedWhenAnotherDevicePushes()
    {
        var (a, b) = (await OwnerAsync(), await OwnerAsync());
        // Counts change notices; each WaitAsync(500) waits up to half a second for one.
        var notified = new SemaphoreSlim(0);
        a.Realtime.ChangeNotified += () => notified.Release();
        a.Realtime.Start();

        var ev = await SaveAsync(b, "Live");
        var deadline = DateTime.UtcNow.AddSeconds(15);
        // Each round pushes from B and waits; if no notice comes, B edits again so there is a new
        // push, until the 15-second deadline fails the test.
        for (var i = 0; ; i++)
        {
            await SyncAsync(b);
            if (await notified.WaitAsync(500)) break;
            Assert.True(DateTime.UtcNow < deadline, "no change notice within 15 s");
            await EditAsync(b, ev.SyncId, "Live " + i); // a connection may not be open yet: push again
        }
    }

    [Fact]
    public async Task OnlyTheEventsOwnerOrTheCalendarOwnerCanChangeIt()
    {
        var owner = await OwnerAsync();
        var (mia, _, _, _) = await JoinAsync(owner, "mia");
        var (max, _, _, _) = await JoinAsync(owner, "max");
        var ev = await SaveAsync(mia, "Mia's");
        await SyncAsync(mia);
        await SyncAsync(max);
        await SyncAsync(owner);

        await EditAsync(max, ev.SyncId, "Max was here");
        // Max pushes an edit to Mia's event, yet Mia keeps her own title after syncing.
        await SyncAsync(max);
        await SyncAsync(mia);
        Assert.Equal("Mia's", (await mia.RowAsync(ev.SyncId))!.Title);

        await EditAsync(owner, ev.SyncId, "Owner's fix");
        await SyncAsync(owner);
        await SyncAsync(mia);
        // The calendar owner's edit of the same event does reach Mia.
        Assert.Equal("Owner's fix", (await mia.RowAsync(ev.SyncId))!.Title);
    }

    [Fact]
    public async Task DeletedEventReachesTheOtherDeviceAsDeleted()
    {
        var (a, b) = (await OwnerAsync(), await OwnerAsync());
        var ev = await SaveAsync(a, "Cancelled");
        await SyncAsync(a);
        await SyncAsync(b);

        // The delete is stamped a minute after the save.
        _clock.Now = _clock.Now.AddMinutes(1);
        await a.Events.DeleteAsync(ev.Id);
        await SyncAsync(a);
        await SyncAsync(b);

        Assert.True((await b.RowAsync(ev.SyncId))!.IsDeleted);
        // GetEventsInRangeAsync leaves out the deleted row, though RowAsync still finds it.
        Assert.DoesNotContain(await b.Events.GetEventsInRangeAsync(_clock.Today, _clock.Today.AddDays(3)), e => e.SyncId == ev.SyncId);
    }

    [Fact]
    public async Task PrivateEventIsNeverPushedAndAnEventMadePrivateIsDeletedForOthers()
    {
        var (a, b) = (await OwnerAsync(), await OwnerAsync());
        var secret = await SaveAsync(a, "Private", isPrivate: true);
        var shared = await SaveAsync(a, "Shared");
        await SyncAsync(a);
        await SyncAsync(b);
        Assert.NotNull(await b.RowAsync(shared.SyncId));

        await EditAsync(a, shared.SyncId, "Shared", isPrivate: true);
        await SyncAsync(a);
        await SyncAsync(a); // pulls its own tombstone back, which must not touch the private copy
        await SyncAsync(b);

        // The event saved as private never reaches B.
        Assert.Null(await b.RowAsync(secret.SyncId));
        Assert.True((await b.RowAsync(shared.SyncId))!.IsDeleted);
        var kept = (await a.RowAsync(shared.SyncId))!;
        Assert.False(kept.IsDeleted);
        // A keeps its copy undeleted and private, even after pulling back the tombstone it pushed.
        Assert.True(kept.IsPrivate);
    }

    [Fact]
    public async Task PullCursorDoesNotRepeatEvents()
    {
        var (a, b) = (await OwnerAsync(), await OwnerAsync());
        await SaveAsync(a, "Once");
        await SyncAsync(a);
        // The first sync pushes, and the second pulls that same event back once.
        await SyncAsync(a); // gets its own push back once
        Assert.Equal(0, (await SyncAsync(a)).Pulled);

        await SyncAsync(b);
        await SaveAsync(b, "From B");
        await SyncAsync(b);
        // B's new event is pulled once, and the sync after that pulls nothing.
        Assert.Equal(1, (await SyncAsync(a)).Pulled);
        Assert.Equal(0, (await SyncAsync(a)).Pulled);
    }

    [Fact]
    public async Task WrongPasswordSavesNothingAndAnUnknownTokenGets401()
    {
        var d = NewDevice();
        var auth = await d.Sync.AuthenticateAsync(server.Url, SyncServerFixture.OwnerEmail, "wrong", null);
        Assert.Equal("invalid_credentials", auth.Error);
        // A refused sign-in saves nothing, so the device stays unconfigured.
        Assert.False(await d.Sync.IsConfiguredAsync());

        var owner = await OwnerAsync();
        // Overwrites the stored token, so the next sync is sent with a token the server doesn't
        // know.
        await owner.Settings.SetAsync("SyncToken", "not-a-token");
        var r = await owner.Sync.SyncNowAsync();
        Assert.False(r.Success);
        Assert.StartsWith("HTTP 401", r.Error);
    }
}
