/*
 * Holds one immutable owner-filter choice: a key, a display label and an optional badge color.
 * HasColor reports whether a color was supplied.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CalendarApp.Models;

namespace CalendarApp.ViewModels;

/// <summary>
/// 単一の所有者フィルターの選択肢。キーは識別子、ラベルは表示名。
/// </summary>
public sealed class OwnerFilterOption
{
    public const string KeyMine = "mine";
    public const string KeyAll = "all";

    /// <summary>
    /// 所有者キー。所有者の識別子、または "mine" / "all"。
    /// </summary>
    public string Key { get; }

    public string Label { get; }

    /// <summary>
    /// 所有者バッジに使う色 (#RRGGBB)。「自分」「すべて」は null。
    /// </summary>
    public string? ColorHex { get; }

    /// <summary>
    /// This is true whenever the constructor received a non-null color, and an empty string still
    /// counts as a color.
    /// </summary>
    public bool HasColor => ColorHex is not null;

    public OwnerFilterOption(string key, string label, string? colorHex = null)
    {
        Key = key;
        Label = label;
        ColorHex = colorHex;
    }
}
