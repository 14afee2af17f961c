using System.Security.Cryptography;
using System.Text;
using CalendarApp.Data;
using CalendarApp.Models;
using Microsoft.EntityFrameworkCore;

namespace CalendarApp.Services;

// Category master management. Provides both bulk CRUD (for the manager UI) and
// lightweight queries used by the dropdown; also seeds defaults on DB generation.
public class CategoryService
{
    private readonly IDbContextFactory<AppDbContext> _factory;
    private readonly IClock _clock;

    // Default category color
    public const string DefaultColorHex = "#2D7DD2";

    // Default list loaded on initial DB generation: (display name, color designation)
    private static readonly (string Name, string Color)[] Defaults =
    {
        ("青", "#2D7DD2"), ("緑", "#27AE60"), ("赤", "#E74C3C"), ("橙", "#E67E22"),
        ("紫", "#9B59B6"), ("灰", "#7F8C8D"), ("水色", "#00BCD4"), ("桃", "#E91E63"),
        ("黄", "#F1C40F"), ("茶", "#8D6E63"), ("紺", "#34495E"), ("黄緑", "#8BC34A"),
    };

    public CategoryService(IDbContextFactory<AppDbContext> factory, IClock? clock = null)
    {
        _factory = factory;
        _clock = clock ?? new SystemClock();
    }

    // If the category table is empty, register the defaults.
    // Default entries get deterministic SyncIds (MD5 derived from color) so that
    // seeding separately on each device does not produce duplicate entries after syncing.
    // If categories already exist, the first category of each default color is given the
    // deterministic SyncId, unless some category already carries it.
    public async Task EnsureSeededAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Every row is loaded, soft-deleted ones included, so the seeding decision and the SyncId
        // lookup both see deleted categories too.
        var all = await db.Categories.ToListAsync(ct);
        // Seeding happens only on a completely empty table; once any row exists, even a deleted
        // one, defaults are never re-added.
        if (all.Count == 0)
        {
            int order = 0;
            foreach (var (name, color) in Defaults)
            {
                db.Categories.Add(new Category
                {
                    SyncId = DeterministicSyncId(color),
                    Name = name, ColorHex = color, SortOrder = order++,
                    UpdatedAt = _clock.Now, IsDirty = true,
                });
            }
            await db.SaveChangesAsync(ct);
            return;
        }

        bool changed = false;
        // Migration path for databases seeded before deterministic ids existed: only the first row
        // per default colour is retagged, so duplicates of that colour keep their own SyncIds.
        foreach (var (_, color) in Defaults)
        {
            var deterministicId = DeterministicSyncId(color);
            // Colour comparison ignores case, matching the upper-casing inside
            // DeterministicSyncId, so "#2d7dd2" and "#2D7DD2" map to the same id.
            var first = all.FirstOrDefault(c => string.Equals(c.ColorHex, color, StringComparison.OrdinalIgnoreCase));
            // Skipped when any row already holds the id, so a second row never receives it and
            // running this again changes nothing.
            if (first != null && first.SyncId != deterministicId && !all.Any(c => c.SyncId == deterministicId))
            {
                first.SyncId = deterministicId;
                first.IsDirty = true;
                // An existing timestamp is kept; only a row without one gets the current time.
                first.UpdatedAt ??= _clock.Now;
                changed = true;
            }
        }

        if (changed) await db.SaveChangesAsync(ct);
    }

    // デフォルト色の決定論的 SyncId = md5("calcat:{colorHex.ToUpperInvariant()}") を Guid 化。
    // seeding した端末によらず同じ Guid が入る。
    private static Guid DeterministicSyncId(string colorHex)
        => new Guid(MD5.HashData(Encoding.UTF8.GetBytes("calcat:" + colorHex.ToUpperInvariant())));

    public async Task<List<Category>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Deleted rows are hidden; Id breaks ties between equal SortOrder values so the order
        // stays stable.
        return await db.Categories.Where(c => !c.IsDeleted).OrderBy(c => c.SortOrder).ThenBy(c => c.Id).AsNoTracking().ToListAsync(ct);
    }

    public async Task<Category> CreateAsync(string name, string colorHex, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Max includes deleted rows, so a new category never reuses a deleted one's slot; on an
        // empty table the first gets SortOrder 0.
        int max = await db.Categories.AnyAsync(ct) ? await db.Categories.MaxAsync(c => c.SortOrder, ct) : -1;
        var entity = new Category { Name = name.Trim(), ColorHex = colorHex, SortOrder = max + 1, UpdatedAt = _clock.Now, IsDirty = true };
        db.Categories.Add(entity);
        await db.SaveChangesAsync(ct);
        return entity;
    }

    public async Task RenameAsync(int id, string name, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var entity = await db.Categories.FindAsync(new object?[] { id }, ct);
        if (entity == null) return;
        entity.Name = name.Trim();
        entity.UpdatedAt = _clock.Now;
        entity.IsDirty = true;
        await db.SaveChangesAsync(ct);
    }

    // Color changes: optionally reassigns existing events (which reference this color) in bulk to the new color.
    public async Task RecolorAsync(int id, string newColorHex, bool reassignEvents, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var entity = await db.Categories.FindAsync(new object?[] { id }, ct);
        if (entity == null) return;
        string old = entity.ColorHex;
        entity.ColorHex = newColorHex;
        entity.UpdatedAt = _clock.Now;
        entity.IsDirty = true;

        // Events are rewritten only when the colour really changes, ignoring letter case.
        if (reassignEvents && !string.Equals(old, newColorHex, StringComparison.OrdinalIgnoreCase))
        {
            // Matches ColorTag by exact, case-sensitive text, so events stored with a differently
            // cased hex keep their old colour.
            var events = await db.Events.Where(e => e.ColorTag == old).ToListAsync(ct);
            foreach (var ev in events) ev.ColorTag = newColorHex;
        }
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var entity = await db.Categories.FindAsync(new object?[] { id }, ct);
        // Deleting twice does nothing, leaving IsDirty and UpdatedAt untouched on the second call.
        if (entity == null || entity.IsDeleted) return;
        entity.IsDeleted = true;
        entity.IsDirty = true;
        entity.UpdatedAt = _clock.Now;
        await db.SaveChangesAsync(ct);
    }
}
