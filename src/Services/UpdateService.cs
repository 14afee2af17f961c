/*
 * Looks for a newer release in a JSON manifest on the release server, then downloads and starts
 * the installer it names. CheckAsync compares the manifest version with the running assembly using
 * major, minor and build only, and returns an UpdateInfo or null. DownloadAsync saves the named
 * file to a temp folder and returns the path that LaunchInstaller starts. Check failures are
 * logged and become null, while download failures reach the caller.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;


namespace CalendarApp.Services;


/// <summary>
/// バージョン管理・自動更新サービス。
///
/// 更新は配信サーバーにある公開の更新マニフェスト(latest.json)と、
/// 最新インストーラーで行います。
///
/// バージョンは Major.Minor.Build の3桁で扱います。
/// </summary>
public class UpdateService
{
    /// <summary>更新先（配信サーバーの静的フォルダ）。</summary>
    public const string ReleaseBaseUrl = "https://calendar-updates.example";

    private const string ManifestPath = "v1/latest.json";
    private readonly HttpClient _http;
    private readonly LogService _log;
    // 重複実行（多重クリック等）でのダウンロード競合を防ぐ原子的フラグ。
    private int _downloading;

    public UpdateService(HttpClient http, LogService log)
    {
        _http = http;
        _log = log;
    }

    /// <summary>現在のアプリバージョン（Assembly バージョンから取得。Build が -1 相当のものは 0 扱い）。</summary>
    public static Version CurrentVersion
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v is null
                ? new Version(0, 0, 0)
                : new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }
    }

    /// <summary>提供バージョンが現在バージョンより新しいか（Major.Minor.Build の3桁で比較）。</summary>
    public static bool IsNewer(string latestVersion, Version current)
    {
        if (!Version.TryParse(latestVersion, out var latest))
            return false;
        var l = new Version(latest.Major, latest.Minor, Math.Max(0, latest.Build));
        var c = new Version(current.Major, current.Minor, Math.Max(0, current.Build));
        return l > c;
    }

    /// <summary>
    /// バージョン更新の確認ダイアログ本文。
    /// </summary>
    public static string BuildUpdatePrompt(UpdateInfo info)
    {
        return
            $"新しいバージョン v{info.Version} が利用可能です（現在 v{CurrentVersion}）。\n\n" +
            $"今すぐ更新しますか？（自動でダウンロード・更新し、アプリを再起動します）";
    }

    /// <summary>更新マニフェスト(latest.json)を取得し、新しいバージョンがあれば UpdateInfo を返す。</summary>
    public async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            var url = $"{ReleaseBaseUrl}/{ManifestPath}";
            // 確認はキャッシュバスターを付けて CDN/中間キャッシュを迂回する。
            url += $"?t={DateTime.UtcNow.Ticks}";
            var json = await _http.GetStringAsync(url, ct);
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json);
            // A manifest with no version or no file name counts as no update.
            if (manifest?.Version is null || string.IsNullOrEmpty(manifest.File))
                return null;
            if (!IsNewer(manifest.Version, CurrentVersion))
                return null;
            // IsNewer has already parsed this string successfully, so parsed is set here.
            Version.TryParse(manifest.Version, out var parsed);
            return new UpdateInfo
            {
                Version = new Version(parsed!.Major, parsed.Minor, Math.Max(0, parsed.Build)),
                File = manifest.File,
                DownloadUrl = $"{ReleaseBaseUrl}/{manifest.File}",
                Notes = manifest.Notes ?? ""
            };
        }
        catch (Exception ex)
        {
            _log.Error("Update check failed.", ex);
            return null;
        }
    }

    /// <summary>
    /// インストーラーをテンポラリへダウンロードし、ローカルパスを返す。
    /// 進捗表示は行わない。
    /// </summary>
    public async Task<string> DownloadAsync(UpdateInfo info, CancellationToken ct = default)
    {
        // 二重ダウンロードを原子的に防止。
        if (Interlocked.Exchange(ref _downloading, 1) == 1)
            throw new InvalidOperationException("更新のダウンロードが既に進行中です。");
        // The flag is set before the try, so a call rejected as a duplicate never reaches the
        // finally and cannot clear the flag of the download that is running.
        try
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "CalendarAppUpdate");
            Directory.CreateDirectory(tempDir);
            var dest = ResolveDownloadPath(tempDir, info.File);

            // ResponseHeadersRead returns as soon as the headers arrive, so the body streams into
            // the file instead of being buffered in memory.
            using var resp = await _http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            // FileMode.Create overwrites a same-named file from an earlier download. The stream is
            // disposed before the returned task completes, so the file is closed by the time the
            // caller gets the path.
            await using var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None);
            await resp.Content.CopyToAsync(fs, ct);
            return dest;
        }
        finally
        {
            Interlocked.Exchange(ref _downloading, 0);
        }
    }

    // マニフェストの file からファイル名部分だけを取り出し、保存先フォルダ直下のパスを返す。
    private static string ResolveDownloadPath(string dir, string file)
    {
        // Separators are normalised first, so a file value like "builds/setup.exe" yields just
        // "setup.exe".
        var name = Path.GetFileName(file.Replace('/', Path.DirectorySeparatorChar));
        var baseDir = Path.GetFullPath(dir);
        var full = string.IsNullOrEmpty(name) ? "" : Path.GetFullPath(Path.Combine(baseDir, name));
        // An empty name, as from a value ending in a separator, or a path that does not resolve
        // directly inside the temp folder, throws.
        if (full.Length == 0 ||
            !string.Equals(Path.GetDirectoryName(full), baseDir.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("更新ファイル名が不正です。");
        return full;
    }

    /// <summary>ダウンロードしたインストーラーをサイレント実行する。</summary>
    public void LaunchInstaller(string path)
    {
        // The installer is started without waiting for it, and the returned Process is not kept.
        Process.Start(new ProcessStartInfo(path)
        {
            UseShellExecute = true,
            // サイレント更新: ユーザーとの対話不要
            Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART"
        });
    }
}
