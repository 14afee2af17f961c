/*
 * A colour category row with its own SyncId and sync flags; BackupService finds live categories by
 * ColorHex.
 */
namespace CalendarApp.Models;

/// <summary>カテゴリ（色分類）。テーブル Categories。</summary>
public class Category
{
    public int Id { get; set; }
    public Guid SyncId { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string ColorHex { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsDeleted { get; set; }
    public bool IsDirty { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
