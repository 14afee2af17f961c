namespace CalendarApp.Services;

/// <summary>
/// 自アプリのサーバ・配布先の接続先。
/// </summary>
public static class AppEndpoints
{
    /// <summary>同期サーバ（本番）。</summary>
    public const string SyncBaseUrl = "https://sync.example";

    /// <summary>旧同期サーバ。</summary>
    public const string LegacySyncBaseUrl = "https://legacy-sync.example";

    /// <summary>配布サイト。</summary>
    public const string ReleaseBaseUrl = "https://updates.example";

    /// <summary>公開サイト。</summary>
    public const string WebsiteUrl = "https://site.example";
}
