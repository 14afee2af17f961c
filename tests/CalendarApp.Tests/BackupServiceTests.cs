/*
 * Checks that a JSON backup restores the event table exactly as it was exported. The first test
 * seeds categories, a tag and an event with a reminder, then exports. It then edits and deletes
 * that event, adds another, and imports. It checks that the event, its links and its reminders
 * come back, that the later event ends up soft-deleted, and that a before-import copy is written.
 * The second test checks that a malformed file throws and changes nothing.
 */
using System.Text.Json;
using CalendarApp.Models;
using CalendarApp.Services;
using Microsoft.EntityFrameworkCore;

namespace CalendarApp.Tests;

public sealed class BackupServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own TempDb, which Dispose
    /// releases.
    /// </summary>
    private readonly TempDb _db = new();
    private readonly EventService _events;
    private readonly BackupService _backup;
    private readonly string _backupDir;

    public BackupServiceTests()
    {
        _events = new EventService(_db.Factory, _db.Clock);
        _backupDir = Path.Combine(_db.Dir, "backups");
        _backup = new BackupService(_db.Factory, _db.Clock, _backupDir);
    }

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task ImportReplacesAllEventsWithTheFileAndKeepsABeforeImportCopy()
    {
        var cats = new CategoryService(_db.Factory, _db.Clock);
        await cats.EnsureSeededAsync();
        var all = await cats.GetAllAsync();
        var tag = await new TagService(_db.Factory, _db.Clock).CreateAsync("仕事");
        var review = Ev("Review");
        review.Reminders = [new Reminder { MinutesBefore = 15 }];
        review = await _events.SaveAsync(review, [tag.Id], [all[1].Id, all[0].Id]);
        var file = Path.Combine(_db.Dir, "backup.json");
        await _backup.ExportAsync(file);

        review.Title = "Changed";
        review.Reminders = [];
        await _events.SaveAsync(review, [], []);
        await _events.DeleteAsync(review.Id);
        var added = await _events.SaveAsync(Ev("Added later"));
        _db.Exec("UPDATE Events SET IsDirty = 0");

        // The exported file holds a single event, so the import reports 1.
        Assert.Equal(1, await _backup.ImportAsync(file));

        var back = (await _events.GetByIdAsync(review.Id))!;
        Assert.Equal("Review", back.Title);
        Assert.True(back.IsDirty);
        Assert.Equal([tag.Id], back.Tags.Select(t => t.Id));
        Assert.Equal([all[1].Id, all[0].Id], back.EventCategories.OrderBy(x => x.Position).Select(x => x.CategoryId));
        Assert.Equal([15], back.Reminders.Select(r => r.MinutesBefore));
        Assert.Null(await _events.GetByIdAsync(added.Id));
        Assert.Equal(1, _db.Scalar($"SELECT COUNT(*) FROM Events WHERE Id = {added.Id} AND IsDeleted = 1 AND IsDirty = 1"));
        // The copy holds the table as it stood just before the import: "Review" was already
        // deleted, so only "Added later" is in it.
        var before = Assert.Single(Directory.GetFiles(_backupDir, "before-import-*.json"));
        var saved = JsonDocument.Parse(await File.ReadAllTextAsync(before)).RootElement;
        Assert.Equal("Added later", Assert.Single(saved.EnumerateArray()).GetProperty("event").GetProperty("title").GetString());
    }

    [Fact]
    public async Task ImportOfAnInvalidFileLeavesTheDatabaseUnchanged()
    {
        var kept = await _events.SaveAsync(Ev("Kept"));
        var file = Path.Combine(_db.Dir, "broken.json");
        await File.WriteAllTextAsync(file, "{ not a backup");

        await Assert.ThrowsAnyAsync<JsonException>(() => _backup.ImportAsync(file));

        Assert.NotNull(await _events.GetByIdAsync(kept.Id));
        // The parse fails before any before-import copy is written, so the backups directory is
        // never created.
        Assert.False(Directory.Exists(_backupDir));
    }
}
