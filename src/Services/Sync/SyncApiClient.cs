using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace CalendarApp.Services.Sync;

/// <summary>
/// CalendarSyncServer 와 통신하는 얇은 HTTP 클라이언트. (어떤 서버든 이 프로토콜만
/// 구현하면 앱은 그대로 사용 — 클라이언트·서버는 분리된 프로젝트)
/// </summary>
public class SyncApiClient
{
    private readonly HttpClient _http;
    public SyncApiClient(HttpClient http) { _http = http; }

    private static Uri Url(string baseUrl, string path)
        => new(new Uri(baseUrl.TrimEnd('/') + "/"), path.TrimStart('/'));

    /// <summary>
    /// Register and login send no token; PostAsync only adds the header when the token is non-null.
    /// </summary>
    public Task<AuthResponse> RegisterAsync(string baseUrl, string email, string password,
        string code, string username, CancellationToken ct = default)
        => PostAsync<AuthResponse>(Url(baseUrl, "auth/register"),
            new { email, password, code, username }, null, ct);

    public Task<AuthResponse> LoginAsync(string baseUrl, string email, string password,
        CancellationToken ct = default)
        => PostAsync<AuthResponse>(Url(baseUrl, "auth/login"), new { email, password }, null, ct);

    public async Task<PullResponse> PullAsync(string baseUrl, string token, string calendarId,
        string since, CancellationToken ct = default)
    {
        // Both query values are escaped because a since timestamp can hold characters such as '+'
        // or ':' that would otherwise change the query.
        var uri = Url(baseUrl, $"sync/pull?calendarId={Uri.EscapeDataString(calendarId)}&since={Uri.EscapeDataString(since)}");
        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        // Each request sets its own bearer header instead of using default headers, so one shared
        // HttpClient can serve different servers and tokens.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await _http.SendAsync(req, ct);
        return await ReadAsync<PullResponse>(resp, ct);
    }

    /// <summary>
    /// The push reply is returned as a raw JsonElement, so callers read whatever fields they need
    /// without a fixed model.
    /// </summary>
    public Task<JsonElement> PushAsync(string baseUrl, string token, PushRequest body, CancellationToken ct = default)
        => PostAsync<JsonElement>(Url(baseUrl, "sync/push"), body, token, ct);

    public async Task<CalendarsResponse> ListCalendarsAsync(string baseUrl, string token, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, Url(baseUrl, "calendars"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await _http.SendAsync(req, ct);
        return await ReadAsync<CalendarsResponse>(resp, ct);
    }

    public Task<InviteResponse> CreateInviteAsync(string baseUrl, string token, InviteRequest body, CancellationToken ct = default)
        => PostAsync<InviteResponse>(Url(baseUrl, "invites"), body, token, ct);

    public async Task<InvitesResponse> ListInvitesAsync(string baseUrl, string token, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, Url(baseUrl, "invites"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await _http.SendAsync(req, ct);
        return await ReadAsync<InvitesResponse>(resp, ct);
    }

    /// <summary>
    /// Action endpoints with no payload still post an empty JSON object so the request always
    /// carries a JSON body.
    /// </summary>
    public Task<JsonElement> RevokeInviteAsync(string baseUrl, string token, string code, CancellationToken ct = default)
        => PostAsync<JsonElement>(Url(baseUrl, $"invites/{Uri.EscapeDataString(code)}/revoke"), new { }, token, ct);

    public Task<LeaveResponse> LeaveAsync(string baseUrl, string token, string calendarId, CancellationToken ct = default)
        => PostAsync<LeaveResponse>(Url(baseUrl, $"calendars/{Uri.EscapeDataString(calendarId)}/leave"), new { }, token, ct);

    // ────────── 멤버 관리(v13, 캘린더 작성자/관리자) ──────────
    public async Task<MembersResponse> ListMembersAsync(string baseUrl, string token, string calendarId, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, Url(baseUrl, $"calendars/{Uri.EscapeDataString(calendarId)}/members"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await _http.SendAsync(req, ct);
        return await ReadAsync<MembersResponse>(resp, ct);
    }

    public Task<JsonElement> AddMemberAsync(string baseUrl, string token, string calendarId, string email, string role, CancellationToken ct = default)
        => PostAsync<JsonElement>(Url(baseUrl, $"calendars/{Uri.EscapeDataString(calendarId)}/invite"), new { email, role }, token, ct);

    /// <summary>
    /// One call covers both removals; the flag only picks the last path segment, "ban" or "kick".
    /// </summary>
    public Task<JsonElement> KickMemberAsync(string baseUrl, string token, string calendarId, string userId, bool ban, CancellationToken ct = default)
        => PostAsync<JsonElement>(Url(baseUrl, $"calendars/{Uri.EscapeDataString(calendarId)}/members/{Uri.EscapeDataString(userId)}/{(ban ? "ban" : "kick")}"), new { }, token, ct);

    public Task<JsonElement> SetUsernameAsync(string baseUrl, string token, string username, CancellationToken ct = default)
        => PostAsync<JsonElement>(Url(baseUrl, "me/username"), new { username }, token, ct);

    // ────────── v14: 밴 목록 / 밴 해제 ──────────
    public async Task<BansResponse> ListBansAsync(string baseUrl, string token, string calendarId, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, Url(baseUrl, $"calendars/{Uri.EscapeDataString(calendarId)}/bans"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await _http.SendAsync(req, ct);
        return await ReadAsync<BansResponse>(resp, ct);
    }
    public Task<JsonElement> UnbanAsync(string baseUrl, string token, string calendarId, string userId, CancellationToken ct = default)
        => PostAsync<JsonElement>(Url(baseUrl, $"calendars/{Uri.EscapeDataString(calendarId)}/members/{Uri.EscapeDataString(userId)}/unban"), new { }, token, ct);

    /// <summary>
    /// Shared POST path: the body is serialized with System.Text.Json defaults, so property names
    /// come from JsonPropertyName attributes or stay as written for anonymous objects.
    /// </summary>
    private async Task<T> PostAsync<T>(Uri uri, object body, string? token, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, uri) { Content = JsonContent.Create(body) };
        if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await _http.SendAsync(req, ct);
        return await ReadAsync<T>(resp, ct);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage resp, CancellationToken ct)
    {
        // The body is read before the status check so a failure message can include the server's
        // error text.
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new SyncApiException((int)resp.StatusCode, body);
        // A literal JSON null deserializes to null and is reported as an error even with a success
        // status.
        return JsonSerializer.Deserialize<T>(body) ?? throw new SyncApiException((int)resp.StatusCode, "empty response");
    }
}

/// <summary>
/// Carries the numeric HTTP status so callers can branch on codes such as 401 or 403; the message
/// holds the raw response body.
/// </summary>
public class SyncApiException : Exception
{
    public int StatusCode { get; }
    public SyncApiException(int status, string body) : base($"HTTP {status}: {body}") { StatusCode = status; }
}
