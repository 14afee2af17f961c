/*
 * A tag row that can hang under another tag through ParentId and links many-to-many with events;
 * BackupService looks tags up by SyncId.
 */
namespace CalendarApp.Models;

/// <summary>タグ（親子の階層を持つ）。テーブル Tags。</summary>
public class Tag
{
    public int Id { get; set; }
    public Guid SyncId { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public int? ParentId { get; set; }
    public Tag? Parent { get; set; }
    public List<Tag> Children { get; set; } = new();
    public List<CalendarEvent> Events { get; set; } = new();
    public bool IsDeleted { get; set; }
    public bool IsDirty { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
