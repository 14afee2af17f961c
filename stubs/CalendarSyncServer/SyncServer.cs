using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Text.Unicode;

namespace CalendarSyncServer;

/// <summary>Builds the stand-in server. Every route but auth/* needs a bearer token.</summary>
public static class SyncServer
{
    public static WebApplication Build(string[] args)
    {
        // Read from the command line only, so nothing else (environment, defaults) picks the address.
        var cmd = new ConfigurationBuilder().AddCommandLine(args).Build();
        string Required(string key) => cmd[key] is { Length: > 0 } v ? v : throw new ArgumentException($"--{key} is required");
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(Required("urls"));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = null; // wire names are written as they are
            o.SerializerOptions.Encoder = JavaScriptEncoder.Create(UnicodeRanges.All); // Japanese stays readable
        });
        var app = builder.Build();
        var s = new Store();
        var owner = s.AddUser(Required("owner-email"), Required("owner-password"), cmd["owner-username"], isAdmin: true);
        var first = new Cal { Id = Guid.NewGuid().ToString(), OwnerId = owner.Id };
        first.Members[owner.Id] = "owner";
        s.Cals[first.Id] = first;
        app.UseWebSockets();

        // Auth failures answer 200 with error and no token; the app shows the error.
        app.MapPost("auth/login", (Creds b) =>
        {
            lock (s)
            {
                var u = s.ByEmail(b.email);
                if (u is null || !Store.Verify(u, b.password ?? "")) return Fail("invalid_credentials");
                var cal = s.Cals.Values.Where(c => c.Members.ContainsKey(u.Id)).OrderBy(c => c.OwnerId != u.Id).FirstOrDefault();
                return s.Session(u, cal?.Id);
            }
        });
        // Needs a live invite code. An existing account giving its right password joins the invite's
        // calendar this way (a kicked member coming back), unless it is banned there.
        app.MapPost("auth/register", (Creds b) =>
        {
            lock (s)
            {
                if (string.IsNullOrWhiteSpace(b.email) || string.IsNullOrEmpty(b.password)) return Fail("invalid_request");
                if (!s.Invites.TryGetValue(b.code?.Trim() ?? "", out var inv) || !inv.Live || !s.Cals.TryGetValue(inv.CalendarId, out var cal)) return Fail("invalid_code");
                var u = s.ByEmail(b.email);
                if (u is not null && !Store.Verify(u, b.password)) return Fail("email_taken");
                if (u is not null && cal.Bans.Contains(u.Id)) return Fail("user_banned");
                var name = string.IsNullOrWhiteSpace(b.username) ? null : b.username.Trim();
                if (u is null && name is not null && s.NameTaken(name, null)) return Fail("username_taken");
                u ??= s.AddUser(b.email, b.password, name, isAdmin: false);
                if (cal.Members.TryAdd(u.Id, inv.Role)) inv.Uses++;
                return s.Session(u, cal.Id);
            }
        });

        var api = app.MapGroup("").AddEndpointFilter(async (ctx, next) =>
        {
            var h = ctx.HttpContext;
            var header = h.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Trim() : "";
            lock (s)
            {
                if (!s.Tokens.TryGetValue(token, out var uid)) return Error("unauthorized", 401);
                h.Items["me"] = s.Users[uid];
                h.Items["token"] = token;
            }
            return await next(ctx);
        });

        api.MapGet("calendars", (HttpContext h) =>
        {
            lock (s)
                return Results.Json(new
                {
                    calendars = s.Cals.Values.Where(c => c.Members.ContainsKey(Me(h).Id))
                        .Select(c => new { id = c.Id, role = c.Members[Me(h).Id] }).ToList(),
                });
        });

        // since empty or epoch: everything; otherwise the changes stamped after it. serverTime, the
        // next cursor, is the latest stamp issued, read under the same lock as the events.
        api.MapGet("sync/pull", (HttpContext h, string calendarId, string? since) =>
        {
            var d = DateTime.MinValue;
            if (!string.IsNullOrEmpty(since) && !Store.TryUtc(since, out d)) return Error("invalid_since", 400);
            lock (s)
            {
                if (s.MemberCal(calendarId, Me(h)) is not { } cal) return Forbidden();
                var events = cal.Events.Values.Where(e => e.Stamp > d.Ticks).OrderBy(e => e.Stamp).Select(s.Out).ToList();
                return Results.Json(new { serverTime = Store.Fmt(s.LastStamp), events, tags = new object[0], categories = new object[0] });
            }
        });

        // Last write wins by updated_at; a new event belongs to its pusher, and only that owner or the
        // calendar's owner may change it later (others' changes are skipped).
        api.MapPost("sync/push", async (HttpContext h, PushBody b) =>
        {
            var (me, token, applied) = (Me(h), Token(h), 0);
            Cal? cal;
            lock (s)
            {
                if ((cal = s.MemberCal(b.calendarId, me)) is null) return Forbidden();
                foreach (var o in b.events ?? [])
                {
                    if (!Guid.TryParse(Store.Str(o["sync_id"]), out var gid) || !Store.TryUtc(Store.Str(o["updated_at"]), out var at)) continue;
                    var id = gid.ToString();
                    if (cal.Events.TryGetValue(id, out var old)
                        && (at <= old.UpdatedAt || (me.Id != old.OwnerId && me.Id != cal.OwnerId))) continue;
                    o.Remove("owner_user_id"); // the server fills these in on pull
                    o.Remove("owner_username");
                    cal.Events[id] = new Ev { Data = o, OwnerId = old?.OwnerId ?? me.Id, UpdatedAt = at, Stamp = s.NextStamp() };
                    applied++;
                }
            }
            if (applied > 0) await s.Notify(cal, c => c.Token != token);
            return Results.Json(new { ok = true, applied });
        });

        // A member's WebSocket: "ping" gets "pong"; others' changes send "changed".
        api.MapGet("calendars/{id}/ws", async (HttpContext h, string id) =>
        {
            if (!h.WebSockets.IsWebSocketRequest) return Error("websocket_required", 400);
            Cal? cal;
            lock (s) cal = s.MemberCal(id, Me(h));
            if (cal is null) return Forbidden();
            using var ws = await h.WebSockets.AcceptWebSocketAsync();
            var conn = new Conn(ws, Token(h), Me(h).Id);
            lock (s) cal.Sockets.Add(conn);
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(h.RequestAborted, app.Lifetime.ApplicationStopping);
            try
            {
                var buf = new byte[1024];
                while (ws.State == WebSocketState.Open)
                {
                    var r = await ws.ReceiveAsync(buf, stop.Token);
                    if (r.MessageType == WebSocketMessageType.Close)
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    else if (Encoding.UTF8.GetString(buf, 0, r.Count) == "ping")
                        await conn.Send("pong");
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            finally
            {
                lock (s) cal.Sockets.Remove(conn);
            }
            return Results.Empty;
        });

        api.MapPost("invites", (HttpContext h, InviteBody b) =>
        {
            lock (s)
            {
                if (s.OwnedCal(b.calendarId, Me(h)) is not { } cal) return Forbidden();
                if (b.role is not ("editor" or "viewer") || b.maxUses < 1) return Error("invalid_request", 400);
                var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 10);
                s.Invites[code] = new Invite { CalendarId = cal.Id, Role = b.role, MaxUses = b.maxUses };
                return Results.Json(new { code });
            }
        });
        api.MapGet("invites", (HttpContext h) =>
        {
            lock (s)
                return Results.Json(new
                {
                    invites = s.Invites.Where(i => i.Value.Live && s.OwnedCal(i.Value.CalendarId, Me(h)) is not null)
                        .Select(i => new { code = i.Key }).ToList(),
                });
        });
        api.MapPost("invites/{code}/revoke", (HttpContext h, string code) =>
        {
            lock (s)
            {
                if (!s.Invites.TryGetValue(code, out var inv)) return Error("not_found", 404);
                if (s.OwnedCal(inv.CalendarId, Me(h)) is null) return Forbidden();
                inv.Revoked = true;
                return Ok();
            }
        });

        api.MapGet("calendars/{id}/members", (HttpContext h, string id) =>
        {
            lock (s)
                return s.MemberCal(id, Me(h)) is { } cal ? Results.Json(new { members = cal.Members.Keys.Select(s.Info).ToList() }) : Forbidden();
        });
        api.MapGet("calendars/{id}/bans", (HttpContext h, string id) =>
        {
            lock (s)
                return s.OwnedCal(id, Me(h)) is { } cal ? Results.Json(new { bans = cal.Bans.Select(s.Info).ToList() }) : Forbidden();
        });
        // Adds an existing account by e-mail.
        api.MapPost("calendars/{id}/invite", (HttpContext h, string id, MemberBody b) =>
        {
            lock (s)
            {
                if (s.OwnedCal(id, Me(h)) is not { } cal) return Forbidden();
                if (s.ByEmail(b.email) is not { } u) return Error("user_not_found", 404);
                if (cal.Bans.Contains(u.Id)) return Error("user_banned", 409);
                cal.Members.TryAdd(u.Id, b.role == "viewer" ? "viewer" : "editor");
                return Ok();
            }
        });
        // kick | ban | unban; the owner cannot remove itself.
        api.MapPost("calendars/{id}/members/{uid}/{action}", async (HttpContext h, string id, string uid, string action) =>
        {
            Cal? cal;
            lock (s)
            {
                if ((cal = s.OwnedCal(id, Me(h))) is null) return Forbidden();
                if (uid == cal.OwnerId) return Error("cannot_remove_owner", 400);
                if (!s.Users.ContainsKey(uid)) return Error("user_not_found", 404);
                switch (action)
                {
                    case "kick": if (!cal.Members.Remove(uid)) return Error("not_member", 404); break;
                    case "ban": cal.Members.Remove(uid); cal.Bans.Add(uid); break;
                    case "unban": cal.Bans.Remove(uid); break;
                    default: return Error("not_found", 404);
                }
            }
            // The removed user's open devices sync at once and find they are out.
            if (action != "unban") await s.Notify(cal, c => c.UserId == uid);
            return Ok();
        });

        api.MapPost("me/username", (HttpContext h, NameBody b) =>
        {
            var name = b.username?.Trim();
            if (string.IsNullOrEmpty(name)) return Error("invalid_username", 400);
            lock (s)
            {
                if (s.NameTaken(name, Me(h).Id))
                    return Results.Json(new { error = "username_taken", message = "このユーザー名は既に使われています。" }, statusCode: 409);
                Me(h).Name = name;
                return Ok();
            }
        });

        // Tombstones the caller's events there and ends its membership. The owner leaving ends the
        // calendar for everyone.
        api.MapPost("calendars/{id}/leave", async (HttpContext h, string id) =>
        {
            var (me, token, count) = (Me(h), Token(h), 0);
            Cal? cal;
            lock (s)
            {
                if ((cal = s.MemberCal(id, me)) is null) return Forbidden();
                var now = DateTime.UtcNow;
                foreach (var e in cal.Events.Values.Where(e => e.OwnerId == me.Id && (int?)e.Data["is_deleted"] != 1))
                {
                    e.Data["is_deleted"] = 1;
                    e.Data["updated_at"] = now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                    (e.UpdatedAt, e.Stamp) = (now, s.NextStamp());
                    count++;
                }
                cal.Members.Remove(me.Id);
                if (cal.OwnerId == me.Id)
                {
                    cal.Members.Clear();
                    s.Cals.Remove(cal.Id);
                }
            }
            await s.Notify(cal, c => c.Token != token);
            return Results.Json(new { ok = true, tombstoned = count });
        });
        return app;
    }

    static User Me(HttpContext h) => (User)h.Items["me"]!;
    static string Token(HttpContext h) => (string)h.Items["token"]!;
    static IResult Ok() => Results.Json(new { ok = true });
    static IResult Fail(string error) => Error(error, 200);
    static IResult Error(string error, int status) => Results.Json(new { error }, statusCode: status);
    static IResult Forbidden() => Error("forbidden", 403);
}

sealed record Creds(string? email, string? password, string? code, string? username);
sealed record PushBody(string? calendarId, List<JsonObject>? events);
sealed record InviteBody(string? role, string? calendarId, int maxUses);
sealed record MemberBody(string? email, string? role);
sealed record NameBody(string? username);

sealed class User { public string Id = Guid.NewGuid().ToString(), Email = ""; public string? Name; public bool IsAdmin; public byte[] Salt = [], Hash = []; }
sealed class Invite { public string CalendarId = "", Role = ""; public int MaxUses, Uses; public bool Revoked; public bool Live => !Revoked && Uses < MaxUses; }
/// <summary>An event as pushed (every wire field kept), with its owner and change stamp.</summary>
sealed class Ev { public JsonObject Data = new(); public string OwnerId = ""; public DateTime UpdatedAt; public long Stamp; }

sealed class Cal
{
    public string Id = "", OwnerId = "";
    public readonly Dictionary<string, string> Members = new(); // user id -> role
    public readonly HashSet<string> Bans = new();
    public readonly Dictionary<string, Ev> Events = new(); // sync id -> event
    public readonly List<Conn> Sockets = new();
}

sealed record Conn(WebSocket Ws, string Token, string UserId)
{
    private readonly SemaphoreSlim _gate = new(1, 1); // one send at a time per socket

    public async Task Send(string text)
    {
        await _gate.WaitAsync();
        try
        {
            if (Ws.State == WebSocketState.Open)
                await Ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
        finally { _gate.Release(); }
    }
}

/// <summary>All state. Callers lock the store itself around every read and change.</summary>
sealed class Store
{
    public readonly Dictionary<string, User> Users = new();
    public readonly Dictionary<string, string> Tokens = new(); // token -> user id
    public readonly Dictionary<string, Cal> Cals = new();
    public readonly Dictionary<string, Invite> Invites = new(); // code -> invite
    public long LastStamp = DateTime.UnixEpoch.Ticks;

    /// <summary>Strictly increasing, so no two changes share a stamp.</summary>
    public long NextStamp() => LastStamp = Math.Max(DateTime.UtcNow.Ticks, LastStamp + 1);
    public static string Fmt(long ticks) => new DateTime(ticks, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);
    public static bool TryUtc(string? s, out DateTime d)
        => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d);
    public static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public User AddUser(string email, string password, string? name, bool isAdmin)
    {
        var u = new User { Email = email.Trim(), Name = name, IsAdmin = isAdmin, Salt = RandomNumberGenerator.GetBytes(16) };
        u.Hash = HashOf(password, u.Salt);
        return Users[u.Id] = u;
    }
    static byte[] HashOf(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
    public static bool Verify(User u, string password) => CryptographicOperations.FixedTimeEquals(HashOf(password, u.Salt), u.Hash);

    /// <summary>A new random token for each login or registration.</summary>
    public IResult Session(User u, string? calendarId)
    {
        var token = RandomNumberGenerator.GetHexString(64, lowercase: true);
        Tokens[token] = u.Id;
        return Results.Json(new { token, user_id = u.Id, email = u.Email, username = u.Name, is_admin = u.IsAdmin, default_calendar_id = calendarId });
    }

    public User? ByEmail(string? email) => Users.Values.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));
    public bool NameTaken(string name, string? exceptUserId)
        => Users.Values.Any(u => u.Id != exceptUserId && string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
    public Cal? MemberCal(string? id, User u) => id is not null && Cals.TryGetValue(id, out var c) && c.Members.ContainsKey(u.Id) ? c : null;
    public Cal? OwnedCal(string? id, User u) => MemberCal(id, u) is { } c && c.OwnerId == u.Id ? c : null;
    public object Info(string userId) => new { user_id = userId, username = Users[userId].Name, email = Users[userId].Email };

    /// <summary>A copy of the stored event with its owner's id and current name.</summary>
    public JsonObject Out(Ev e)
    {
        var o = (JsonObject)e.Data.DeepClone();
        o["owner_user_id"] = e.OwnerId;
        o["owner_username"] = Users[e.OwnerId].Name ?? Users[e.OwnerId].Email;
        return o;
    }

    /// <summary>Sends "changed" to the calendar's open sockets that match.</summary>
    public async Task Notify(Cal cal, Func<Conn, bool> who)
    {
        Conn[] targets;
        lock (this) targets = cal.Sockets.Where(who).ToArray();
        foreach (var c in targets) await c.Send("changed");
    }
}
