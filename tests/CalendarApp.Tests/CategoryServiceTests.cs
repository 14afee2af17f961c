/*
 * Checks the category service against its own temp database. The service seeds a fixed set of
 * twelve default colours, and seeding is idempotent and gives identical sync ids in any database.
 * Recolouring moves matching events to the new colour, and deleting removes a category from
 * GetAllAsync. The second test checks that seeding a table that already has rows only adopts the
 * first existing row of each default colour.
 */
using CalendarApp.Models;
using CalendarApp.Services;
using Microsoft.EntityFrameworkCore;

namespace CalendarApp.Tests;

public sealed class CategoryServiceTests : IDisposable
{
    private readonly TempDb _db = new();
    private readonly CategoryService _cats;

    public CategoryServiceTests() => _cats = new CategoryService(_db.Factory, _db.Clock);

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Seeds a second, throwaway database, so sync ids can be compared across databases and the
    /// seeding shown to be deterministic.
    /// </summary>
    private static async Task<List<Category>> SeedFresh()
    {
        using var other = new TempDb();
        var svc = new CategoryService(other.Factory, other.Clock);
        await svc.EnsureSeededAsync();
        return await svc.GetAllAsync();
    }

    [Fact]
    public async Task SeedingIsDeterministicAndRecolorCarriesEventsAndDeleteHides()
    {
        await _cats.EnsureSeededAsync();
        // The second call checks that seeding twice adds no rows: the count stays 12.
        await _cats.EnsureSeededAsync();
        var seeded = await _cats.GetAllAsync();

        Assert.Equal(12, seeded.Count);
        Assert.Equal(("青", "#2D7DD2"), (seeded[0].Name, seeded[0].ColorHex));
        Assert.Equal(12, seeded.Select(c => c.SyncId).Distinct().Count());
        // The sync ids must match a fresh database's in the same order, not just as a set.
        Assert.Equal((await SeedFresh()).Select(c => c.SyncId), seeded.Select(c => c.SyncId));

        var red = seeded.Single(c => c.ColorHex == "#E74C3C");
        var events = new EventService(_db.Factory, _db.Clock);
        var redEvent = Ev();
        redEvent.ColorTag = "#E74C3C";
        redEvent = await events.SaveAsync(redEvent, null, [red.Id]);
        var blueEvent = Ev();
        blueEvent.ColorTag = "#2D7DD2";
        blueEvent = await events.SaveAsync(blueEvent);

        await _cats.RecolorAsync(red.Id, "#C0392B", reassignEvents: true);

        Assert.Equal("#C0392B", (await events.GetByIdAsync(redEvent.Id))!.ColorTag);
        Assert.Equal("#2D7DD2", (await events.GetByIdAsync(blueEvent.Id))!.ColorTag);
        Assert.Equal("#C0392B", (await _cats.GetAllAsync()).Single(c => c.Id == red.Id).ColorHex);

        await _cats.DeleteAsync(red.Id);

        var left = await _cats.GetAllAsync();
        // After the delete, GetAllAsync returns 11 rows and the deleted id is not among them.
        Assert.Equal(11, left.Count);
        Assert.DoesNotContain(left, c => c.Id == red.Id);
    }

    [Fact]
    public async Task SeedingAnExistingTableOnlyRetagsTheFirstRowOfEachDefaultColour()
    {
        var mine = await _cats.CreateAsync("自分の青", "#2d7dd2");
        var copy = await _cats.CreateAsync("もう一つの青", "#2D7DD2");
        var custom = await _cats.CreateAsync("独自", "#123456");
        _db.Exec("UPDATE Categories SET IsDirty = 0");

        await _cats.EnsureSeededAsync();

        var blueId = (await SeedFresh()).Single(c => c.ColorHex == "#2D7DD2").SyncId;
        await using var db = await _db.Factory.CreateDbContextAsync();
        var rows = await db.Categories.ToDictionaryAsync(c => c.Id);
        // Seeding into a non-empty table adds no rows: three created rows, three rows after.
        Assert.Equal(3, rows.Count);
        Assert.Equal(blueId, rows[mine.Id].SyncId);
        Assert.True(rows[mine.Id].IsDirty);
        // The second blue row keeps its own sync id and stays clean, because only the first row of
        // each default colour takes the seeded id.
        Assert.Equal((copy.SyncId, false), (rows[copy.Id].SyncId, rows[copy.Id].IsDirty));
        Assert.Equal(custom.SyncId, rows[custom.Id].SyncId);
    }
}
