/*
 * Writes events to a JSON file and reads such a file back as a full replacement. Import runs in a
 * fixed order. First it parses the file, so a malformed file throws before anything changes. Then
 * ExportAsync writes a snapshot of the current events, and only then does one context add, update
 * and soft-delete events, committing them in a single SaveChangesAsync. Both directions go through
 * SyncMapper and EventDto, and BackupItem carries the private and hidden flags that the DTO has no
 * field for.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalendarApp.Data;
using CalendarApp.Models;
using CalendarApp.Services.Sync;
using Microsoft.EntityFrameworkCore;

namespace CalendarApp.Services;

/// <summary>
/// 予定の JSON バックアップ。エクスポートは削除されていない全予定を書き出し、インポートは
/// ファイルの内容で全予定を置き換える（ファイルに無い予定は削除扱いにして同期で伝える）。
/// 置き換えの前に、現在の予定をデータフォルダの backups に書き出す。
/// 予定の形は同期と同じ EventDto で、タグ・カテゴリは pull と同じ規則で解決する。
/// </summary>
public class BackupService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly IDbContextFactory<AppDbContext> _factory;
    private readonly IClock _clock;
    private readonly string _backupDir;

    /// <summary>
    /// The clock and folder can be passed in. Otherwise the system clock is used, with a backups
    /// folder under the user's roaming application data.
    /// </summary>
    public BackupService(IDbContextFactory<AppDbContext> factory, IClock? clock = null, string? backupDirectory = null)
    {
        _factory = factory;
        _clock = clock ?? new SystemClock();
        _backupDir = backupDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalendarApp", "backups");
    }

    /// <summary>ファイル 1 件分。EventDto に無いプライベート・非表示の印を添える。</summary>
    private sealed class BackupItem
    {
        [JsonPropertyName("event")] public EventDto Event { get; set; } = new();
        [JsonPropertyName("is_private")] public bool IsPrivate { get; set; }
        [JsonPropertyName("is_hidden")] public bool IsHidden { get; set; }
    }

    public async Task ExportAsync(string path, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Deleted events are left out, and the filtered Include drops deleted tags from each
        // event, so the exported tag ids name only live tags. AsNoTracking is enough because
        // nothing read here is saved.
        var events = await db.Events
            .Include(e => e.Reminders)
            .Include(e => e.Tags.Where(t => !t.IsDeleted))
            .Include(e => e.EventCategories).ThenInclude(x => x.Category)
            .AsNoTracking()
            .Where(e => !e.IsDeleted)
            .ToListAsync(ct);
        var items = events.Select(e =>
        {
            var dto = SyncMapper.ToDto(e);
            // The owner id and name are set on the DTO from the entity here, so that a re-import
            // restores them.
            dto.OwnerUserId = e.OwnerUserId;
            dto.OwnerUsername = e.OwnerName;
            return new BackupItem { Event = dto, IsPrivate = e.IsPrivate, IsHidden = e.IsHidden };
        }).ToList();
        // File.Create replaces any file already at the path.
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, items, JsonOptions, ct);
    }

    /// <summary>ファイルの予定で全予定を置き換え、取り込んだ件数を返す。</summary>
    public async Task<int> ImportAsync(string path, CancellationToken ct = default)
    {
        List<BackupItem> items;
        // A file holding only JSON null becomes an empty list, and the deletion pass below then
        // marks every live event deleted.
        await using (var stream = File.OpenRead(path))
            items = await JsonSerializer.DeserializeAsync<List<BackupItem>>(stream, JsonOptions, ct) ?? new();

        Directory.CreateDirectory(_backupDir);
        // The snapshot name has second precision from the clock. Two imports within one second
        // therefore write the same file, and the later one replaces the earlier.
        await ExportAsync(Path.Combine(_backupDir, $"before-import-{_clock.Now:yyyyMMdd-HHmmss}.json"), ct);

        await using var db = await _factory.CreateDbContextAsync(ct);
        var now = _clock.Now;
        // Deleted tags are in this lookup too, keyed by SyncId.
        var tagBySync = await db.Tags.ToDictionaryAsync(t => t.SyncId, ct);
        var categoryByColor = new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
        // Categories are visited from the highest SortOrder down, and each one overwrites the
        // entry for its colour. When two live categories share a colour (compared
        // case-insensitively), the one with the lowest SortOrder, then the lowest Id, wins. For
        // example, SortOrder 3 and SortOrder 1 both with "#ff0000" leave the SortOrder 1 category.
        foreach (var c in await db.Categories.Where(c => !c.IsDeleted).OrderByDescending(c => c.SortOrder).ThenByDescending(c => c.Id).ToListAsync(ct))
            categoryByColor[c.ColorHex] = c;
        // Deleted events are loaded as well, so an item whose SyncId matches a deleted row updates
        // that row instead of adding a second one.
        var existing = await db.Events
            .Include(e => e.Reminders)
            .Include(e => e.Tags)
            .Include(e => e.EventCategories)
            .ToDictionaryAsync(e => e.SyncId, ct);

        var imported = new HashSet<Guid>();
        foreach (var item in items)
        {
            var dto = item.Event;
            // Guid.Parse throws on a malformed sync id. That aborts the import before
            // SaveChangesAsync, so no change is stored, though the snapshot has already been
            // written.
            if (!existing.TryGetValue(Guid.Parse(dto.SyncId), out var target))
            {
                target = new CalendarEvent { CreatedAt = now };
                db.Events.Add(target);
            }
            else
            {
                // Removing the stored reminder rows stops reminders that the file no longer lists
                // from surviving the import.
                db.Reminders.RemoveRange(target.Reminders);
            }
            SyncMapper.ApplyToEntity(target, dto);
            target.IsPrivate = item.IsPrivate;
            target.IsHidden = item.IsHidden;
            // The tag list is replaced, not merged.
            target.Tags = SyncService.ResolveTags(dto.TagSyncIds, tagBySync);
            SyncService.ApplyCategoriesFromCsv(target, dto.CategoryColors, categoryByColor);
            // 他の端末へも置き換えが伝わるよう、同期の対象にする。
            target.UpdatedAt = now;
            target.IsDirty = true;
            // Records the SyncId as it stands after ApplyToEntity; the deletion pass below spares
            // every event recorded here.
            imported.Add(target.SyncId);
        }

        // ファイルに無い予定は EventService.DeleteAsync と同じく削除扱いにする。
        foreach (var ev in existing.Values.Where(e => !e.IsDeleted && !imported.Contains(e.SyncId)))
        {
            ev.IsDeleted = true;
            ev.IsDirty = true;
            ev.UpdatedAt = now;
        }

        // All additions, updates and deletions commit in this one call.
        await db.SaveChangesAsync(ct);
        // Counts every item in the file, whether it updated an event or added one.
        return items.Count;
    }
}
