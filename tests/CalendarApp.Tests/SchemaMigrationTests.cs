/*
 * Checks that TempDb.Create upgrades older databases to user_version 18 without losing their rows.
 * Each test starts from an empty file, builds an old layout or rolls the version back with raw
 * SQL, and calls Create again. It then reads and saves through EventService to show that the
 * upgraded rows still work.
 */
using CalendarApp.Models;
using CalendarApp.Services;

namespace CalendarApp.Tests;

public sealed class SchemaMigrationTests : IDisposable
{
    /// <summary>
    /// create: false leaves the file without tables, so the first test can lay down the oldest
    /// schema before any migration runs.
    /// </summary>
    private readonly TempDb _db = new(create: false);

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task OldestSchemaIsMigratedToCurrentAndItsRowsStayUsable()
    {
        // These tables lack every column added later, and they hold one event and one reminder
        // with IsNotified = 1, so the migration has to fill in values for rows that already exist.
        _db.Exec("""
            CREATE TABLE Events (Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Title TEXT NOT NULL,
                StartTime TEXT NOT NULL, EndTime TEXT NOT NULL, IsAllDay INTEGER NOT NULL, Location TEXT NULL,
                Memo TEXT NULL, ColorTag TEXT NULL, CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL);
            CREATE TABLE Reminders (Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                EventId INTEGER NOT NULL REFERENCES Events (Id) ON DELETE CASCADE,
                MinutesBefore INTEGER NOT NULL, IsNotified INTEGER NOT NULL);
            CREATE TABLE Settings (Key TEXT NOT NULL PRIMARY KEY, Value TEXT NULL);
            INSERT INTO Events VALUES (1, '旧予定', '2024-01-10 09:00:00', '2024-01-10 10:00:00', 0, '会議室', NULL,
                '#E74C3C', '2024-01-01 00:00:00', '2024-01-01 00:00:00');
            INSERT INTO Reminders VALUES (1, 1, 10, 1);
            """);

        // EnsureCreated leaves an existing schema untouched, so the upgrade to version 18 is done
        // by MigrateSchema.
        _db.Create();

        Assert.Equal(18, _db.Scalar("PRAGMA user_version"));
        var events = new EventService(_db.Factory, _db.Clock);
        var old = Assert.Single(await events.GetEventsInRangeAsync(D("2024-01-10"), D("2024-01-11")));
        Assert.Equal(("旧予定", "会議室", RecurrenceType.None, 1), (old.Title, old.Location, old.RecurrenceType, old.RecurrenceInterval));
        // The old row had no SyncId column, yet after migration it holds a non-empty one.
        Assert.NotEqual(Guid.Empty, old.SyncId);
        Assert.Equal([10], old.Reminders.Select(r => r.MinutesBefore));

        old.Title = "更新済み";
        // The empty tag and category lists send the upgraded row through the current save path;
        // the reminder, inserted as notified, reads back with IsNotified false.
        await events.SaveAsync(old, [], []);

        var saved = (await events.GetByIdAsync(1))!;
        Assert.Equal("更新済み", saved.Title);
        Assert.Equal([(10, false)], saved.Reminders.Select(r => (r.MinutesBefore, r.IsNotified)));
    }

    [Fact]
    public async Task MigrationFromV16LinksCategoryColoursAndUnlinksOtherOwnersEvents()
    {
        // The database is built at the current schema, then lowered to version 16 by SQL, so the
        // second Create reruns only the steps after 16.
        _db.Create();
        var cats = new CategoryService(_db.Factory, _db.Clock);
        var (red, green) = (await cats.CreateAsync("a", "#FF0000"), await cats.CreateAsync("b", "#00FF00"));
        var tag = await new TagService(_db.Factory, _db.Clock).CreateAsync("t");
        var events = new EventService(_db.Factory, _db.Clock);
        var mine = await events.SaveAsync(Ev("mine"), [tag.Id]);
        var theirs = await events.SaveAsync(Ev("theirs"), [tag.Id], [green.Id]);
        // A current database still has the legacy CategoryColors column that v6 added.
        _db.Exec($"""
            INSERT INTO Settings VALUES ('SyncUserId', 'me');
            UPDATE Events SET OwnerUserId = 'me', CategoryColors = '#ff0000, ,#FF0000,#123456,#00FF00' WHERE Id = {mine.Id};
            UPDATE Events SET OwnerUserId = 'other' WHERE Id = {theirs.Id};
            PRAGMA user_version = 16;
            """);

        _db.Create();

        mine = (await events.GetByIdAsync(mine.Id))!;
        theirs = (await events.GetByIdAsync(theirs.Id))!;
        // From '#ff0000, ,#FF0000,#123456,#00FF00': both spellings of red link one category at
        // position 0, the blank and #123456 add nothing, and green takes position 1.
        Assert.Equal([(red.Id, 0), (green.Id, 1)], mine.EventCategories.OrderBy(x => x.Position).Select(x => (x.CategoryId, x.Position)));
        Assert.Single(mine.Tags);
        // The event owned by 'other' (not SyncUserId 'me') loses the green category and the tag it
        // was saved with.
        Assert.Empty(theirs.EventCategories);
        Assert.Empty(theirs.Tags);
        Assert.Equal(18, _db.Scalar("PRAGMA user_version"));
    }
}
