/*
 * Manages the tag catalogue in AppDbContext: listing live tags, counting live events per tag,
 * creating or reviving tags under an optional parent, renaming, and soft-deleting a tag together
 * with its whole subtree. Each public method opens its own short-lived context from the factory,
 * so no tracked entities are shared between calls, and each change is saved before the method
 * returns. Writes do not remove rows; they set flags, mark IsDirty and stamp UpdatedAt from the
 * injected clock.
 */
using CalendarApp.Data;
using CalendarApp.Models;
using Microsoft.EntityFrameworkCore;

namespace CalendarApp.Services;

/// <summary>
/// タグ管理サービス。
/// タグカタログの取得・作成・改名・削除（子タグを暗黙削除）と、
/// 各タグの利用件数の計算を非同期に行う。
/// </summary>
public class TagService
{
    // DB コンテキストファクトリから操作ごとにコンテキストを生成して使用する。
    private readonly IDbContextFactory<AppDbContext> _factory;
    /// <summary>
    /// Supplies every UpdatedAt timestamp, so passing a fixed clock makes those values predictable.
    /// </summary>
    private readonly IClock _clock;

    // IClock を省略した場合は SystemClock を使う。
    public TagService(IDbContextFactory<AppDbContext> factory, IClock? clock = null)
    {
        _factory = factory;
        _clock = clock ?? new SystemClock();
    }

    /// <summary>論理削除されていないタグを取得する（名前昇順）。</summary>
    public async Task<List<Tag>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Tags
            .AsNoTracking()
            .Where(t => !t.IsDeleted)
            .OrderBy(t => t.Name)
            .ToListAsync(ct);
    }

    /// <summary>
    /// 論理削除されていないタグについて、論理削除されていないイベントのみを数えた
    /// 利用件数（TagId → Count）を返す。
    /// </summary>
    public async Task<Dictionary<int, int>> GetUsageCountsAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var rows = await db.Tags
            .AsNoTracking()
            .Where(t => !t.IsDeleted)
            .Select(t => new
            {
                t.Id,
                Count = t.Events.Count(e => !e.IsDeleted),
            })
            .ToListAsync(ct);
        // A tag with no live events still gets an entry with count 0, while soft-deleted tags get
        // no key at all.
        return rows.ToDictionary(x => x.Id, x => x.Count);
    }

    /// <summary>
    /// タグを親子いずれの位置でも新規作成する。
    /// <paramref name="parentId"/> が null なら親タグ、あれば指定した親タグの子タグ。
    /// 同名・同親のタグがあればそれを返す（論理削除済みなら復元して返す）。
    /// </summary>
    public async Task<Tag> CreateAsync(string name, int? parentId = null, CancellationToken ct = default)
    {
        name = name.Trim();
        await using var db = await _factory.CreateDbContextAsync(ct);

        // 同名・同一親で既存検索（削除済みも含めて検索）。
        var existing = await db.Tags.FirstOrDefaultAsync(
            t => t.Name == name && t.ParentId == parentId, ct);

        if (existing is not null)
        {
            // A soft-deleted match is revived in place under its old Id, so creating "Work" again
            // after deleting it brings back the old row rather than adding a second one; a live
            // match is returned as it is, with no save.
            if (existing.IsDeleted)
            {
                existing.IsDeleted = false;
                existing.UpdatedAt = _clock.Now;
                existing.IsDirty = true;
                await db.SaveChangesAsync(ct);
            }

            return existing;
        }

        var tag = new Tag
        {
            Name = name,
            ParentId = parentId,
            UpdatedAt = _clock.Now,
            IsDirty = true
        };
        db.Tags.Add(tag);
        await db.SaveChangesAsync(ct);
        return tag;
    }

    /// <summary>
    /// 同名の親タグがあればそれを返し、無ければ新規作成して返す（無い場合は IsDirty = true）。
    /// </summary>
    public Task<Tag> GetOrCreateAsync(string name, CancellationToken ct = default)
        => CreateAsync(name, null, ct);

    /// <summary>前後の空白を除いた名称で改名し、IsDirty と UpdatedAt を更新する。</summary>
    public async Task RenameAsync(int id, string name, CancellationToken ct = default)
    {
        name = name.Trim();
        // A name that is empty after trimming leaves the tag unchanged, with no save and no error.
        if (name.Length == 0)
        {
            return;
        }

        await using var db = await _factory.CreateDbContextAsync(ct);
        var tag = await db.Tags.FindAsync(new object[] { id }, ct);
        // An unknown id is ignored without an error.
        if (tag is not null)
        {
            tag.Name = name;
            tag.UpdatedAt = _clock.Now;
            tag.IsDirty = true;
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// タグと全子孫を論理削除する（子タグは暗黙削除。孫以下も再帰的）。
    /// そのタグに紐づく CalendarEvent は削除しない。
    /// </summary>
    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // All tags, deleted ones included, are loaded once so Collect can walk the parent links in
        // memory instead of querying each level.
        var all = await db.Tags.ToListAsync(ct);
        var toDelete = new List<Tag>();
        Collect(id, all, toDelete);

        // When the id does not exist or its whole subtree is already deleted, nothing is saved.
        if (toDelete.Count > 0)
        {
            var now = _clock.Now;
            foreach (var tag in toDelete)
            {
                tag.IsDeleted = true;
                tag.IsDirty = true;
                tag.UpdatedAt = now;
            }

            await db.SaveChangesAsync(ct);
        }
    }

    // tagId 自身およびその全子孫の Tag を toDelete に追加する再帰ヘルパー（孫以下も再帰的）。
    private static void Collect(int tagId, List<Tag> all, List<Tag> toDelete)
    {
        var current = all.FirstOrDefault(t => t.Id == tagId);
        if (current is null)
        {
            return;
        }

        // An already-deleted tag is skipped, but its children are still visited, so for tag 1 with
        // deleted child 2 and live grandchild 3 the result is [1, 3].
        if (!current.IsDeleted)
        {
            toDelete.Add(current);
        }

        foreach (var child in all.Where(t => t.ParentId == tagId))
        {
            Collect(child.Id, all, toDelete);
        }
    }
}
