/*
 * UpdateManifest maps the JSON fields version, file and notes as received, all nullable.
 * UpdateInfo is the checked result built from a manifest, with non-null defaults.
 */
using System.Text.Json.Serialization;

namespace CalendarApp.Services;

/// <summary>
/// 更新マニフェスト（リリース先の最新バージョン情報）。
/// </summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    // リリース配信先に置かれるインストーラーのファイル名
    [JsonPropertyName("file")]
    public string? File { get; set; }

    // リリース更新履歴（任意）
    [JsonPropertyName("notes")]
    public string? Notes { get; set; }
}

/// <summary>確認済み（最新）バージョン情報。ダウンロードURLはマニフェストの file から解決される。</summary>
public sealed class UpdateInfo
{
    /// <summary>
    /// An UpdateInfo with no values set reports version 0.0.0 and empty strings.
    /// </summary>
    public Version Version { get; init; } = new Version(0, 0, 0);
    public string DownloadUrl { get; init; } = "";
    public string File { get; init; } = "";
    public string Notes { get; init; } = "";
}
