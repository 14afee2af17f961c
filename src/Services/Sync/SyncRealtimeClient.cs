using System;
using System.Buffers;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CalendarApp.Data;
using Microsoft.EntityFrameworkCore;

namespace CalendarApp.Services.Sync;

/// <summary>
/// Websocket client to the sync backend. When the remote calendar changes, the server pushes a frame and this
/// client raises <see cref="ChangeNotified"/> so an immediate sync can be triggered.
///
/// Reconnects with exponential backoff if the connection drops.
/// </summary>
public sealed class SyncRealtimeClient : IDisposable
{
    private static readonly TimeSpan ReconnectMin = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ReconnectMax = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan NotConfiguredRetry = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(40);

    private readonly SettingsService _settings;
    private readonly LogService _log;
    private CancellationTokenSource? _cts;

    /// <summary>Raised (on a background thread) when the remote side reports a change. The caller should
    /// dispatch to the UI thread and trigger a sync.</summary>
    public event Action? ChangeNotified;

    public SyncRealtimeClient(SettingsService settings, LogService log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>Starts the background loop. Idempotent — stops any existing loop first.</summary>
    public void Start()
    {
        // Cancelling the old loop first means at most one loop owns the connection at a time.
        Stop();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _ = Task.Run(() => RunAsync(token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var backoff = ReconnectMin;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var baseUrl = await _settings.GetAsync(SettingsKeys.SyncBaseUrl, null, ct);
                var token = TokenProtector.Unprotect(await _settings.GetAsync(SettingsKeys.SyncToken, null, ct));
                var calendarId = await _settings.GetAsync(SettingsKeys.SyncCalendarId, null, ct);

                if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(calendarId))
                {
                    await Task.Delay(NotConfiguredRetry, ct);   // Not configured yet; recheck periodically.
                    continue;
                }

                var uri = new Uri(baseUrl.TrimEnd('/').Replace("https://", "wss://").Replace("http://", "ws://")
                    + "/calendars/" + Uri.EscapeDataString(calendarId) + "/ws");

                using var ws = new System.Net.WebSockets.ClientWebSocket();
                ws.Options.SetRequestHeader("Authorization", $"Bearer {token}");
                // Built-in keepalive is turned off because PingLoopAsync sends text pings every 40
                // seconds and the server answers with "pong" frames.
                ws.Options.KeepAliveInterval = TimeSpan.Zero; // We send our own pings.

                using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The connect attempt gets its own 15 second limit, linked to ct so Stop still
                    // cancels it; a timeout lands in the general catch and counts as a failed
                    // attempt.
                    connectCts.CancelAfter(TimeSpan.FromSeconds(15));
                    await ws.ConnectAsync(uri, connectCts.Token);
                }

                _log.Info("Realtime sync connected.");
                // Backoff resets only after a successful connect, so a session that drops is
                // retried after 3 seconds.
                backoff = ReconnectMin;
                await ReceiveLoopAsync(ws, ct);
                _log.Info("Realtime sync disconnected. Reconnecting.");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.Warn("Realtime sync connection failed: " + ex.Message);
            }

            try { await Task.Delay(backoff, ct); } catch (OperationCanceledException) { break; }
            // The delay doubles after each failure and is capped at 60 seconds: 3, 6, 12, 24, 48,
            // 60, 60.
            backoff = TimeSpan.FromSeconds(Math.Min(backoff.TotalSeconds * 2, ReconnectMax.TotalSeconds));
        }
    }

    private async Task ReceiveLoopAsync(System.Net.WebSockets.ClientWebSocket ws, CancellationToken ct)
    {
        using var pingCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Keepalive: a websocket idle for too long gets dropped by NATs and load balancers.
        var pingTask = PingLoopAsync(ws, pingCts.Token);

        var buffer = new byte[4096];
        try
        {
            while (ws.State == System.Net.WebSockets.WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
                    break;

                // A message larger than the buffer arrives as several reads, and each read that is
                // not exactly "pong" raises ChangeNotified on its own.
                var text = Encoding.UTF8.GetString(buffer, 0, result.Count);
                if (text == "pong")
                    continue;

                // Anything else is (treated as) a change notification.
                ChangeNotified?.Invoke();
            }
        }
        finally
        {
            // The ping loop is stopped and awaited before the socket is disposed, so no send runs
            // against a disposed socket.
            pingCts.Cancel();
            try { await pingTask; } catch { /* already cancelled */ }
        }
    }

    private static async Task PingLoopAsync(System.Net.WebSockets.ClientWebSocket ws, CancellationToken ct)
    {
        var ping = Encoding.UTF8.GetBytes("ping");
        while (!ct.IsCancellationRequested && ws.State == System.Net.WebSockets.WebSocketState.Open)
        {
            await Task.Delay(PingInterval, ct);
            await ws.SendAsync(new ArraySegment<byte>(ping), System.Net.WebSockets.WebSocketMessageType.Text, true, ct);
        }
    }

    public void Dispose() => Stop();
}
