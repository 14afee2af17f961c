/*
 * A key/value row whose value is an optional string.
 */
namespace CalendarApp.Models;

/// <summary>設定値 1 件（キーと文字列値）。テーブル Settings。</summary>
public class Setting
{
    public string Key { get; set; } = string.Empty;
    public string? Value { get; set; }
}
