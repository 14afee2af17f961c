/*
 * Uses TagService over a temp database to check tags end to end. Names are trimmed, and tags nest
 * under parents. Usage counts come from event links. Deleting a tag marks it and its whole subtree
 * as deleted and dirty while keeping the rows. Creating a name that already exists under the same
 * parent returns that tag, and undeletes it if needed.
 */
using CalendarApp.Models;
using CalendarApp.Services;
using Microsoft.EntityFrameworkCore;

namespace CalendarApp.Tests;

public sealed class TagServiceTests : IDisposable
{
    private readonly TempDb _db = new();
    private readonly TagService _tags;

    public TagServiceTests() => _tags = new TagService(_db.Factory, _db.Clock);

    public void Dispose() => _db.Dispose();

    private async Task<string> Names() =>
        string.Join(",", (await _tags.GetAllAsync()).Select(t => t.Name).Order(StringComparer.Ordinal));

    [Fact]
    public async Task TagsAreCreatedUnderParentsRenamedCountedAndDeletedWithTheirSubtree()
    {
        var work = await _tags.CreateAsync(" 仕事 ");
        var meeting = await _tags.CreateAsync("会議", work.Id);
        var weekly = await _tags.CreateAsync("定例", meeting.Id);
        var home = await _tags.CreateAsync("家");
        await _tags.RenameAsync(meeting.Id, " 打合せ ");
        // Renaming to whitespace only leaves the old name "家" in place.
        await _tags.RenameAsync(home.Id, "  ");

        var events = new EventService(_db.Factory, _db.Clock);
        await events.SaveAsync(Ev(), [meeting.Id, home.Id]);
        await events.SaveAsync(Ev(), [home.Id]);
        // The third event is deleted, so its link to home is not counted, and home's count is 2.
        await events.DeleteAsync((await events.SaveAsync(Ev(), [home.Id])).Id);

        Assert.Equal("仕事,定例,家,打合せ", await Names());
        var counts = await _tags.GetUsageCountsAsync();
        // Only direct links count: work and its grandchild weekly show 0, although meeting, their
        // middle tag, has 1.
        Assert.Equal((0, 1, 0, 2), (counts[work.Id], counts[meeting.Id], counts[weekly.Id], counts[home.Id]));

        await _tags.DeleteAsync(work.Id);

        Assert.Equal("家", await Names());
        await using var db = await _db.Factory.CreateDbContextAsync();
        var subtree = await db.Tags.Where(t => t.Id != home.Id).ToListAsync();
        Assert.All(subtree, t => Assert.True(t.IsDeleted && t.IsDirty));
        // Deleting tags removes no events.
        Assert.Equal(3, await db.Events.CountAsync());
        // Deleted tags drop out of the usage counts altogether.
        Assert.False((await _tags.GetUsageCountsAsync()).ContainsKey(meeting.Id));
    }

    [Fact]
    public async Task CreatingAnExistingNameReusesTheTagAndRestoresItIfDeleted()
    {
        var trip = await _tags.CreateAsync("旅行");
        Assert.Equal(trip.Id, (await _tags.CreateAsync("旅行")).Id);
        await _tags.DeleteAsync(trip.Id);
        // Clears IsDirty, so the assertion below shows that restoring the tag sets it again.
        _db.Exec("UPDATE Tags SET IsDirty = 0");

        var restored = await _tags.CreateAsync("旅行");

        Assert.Equal(trip.Id, restored.Id);
        Assert.True(restored.IsDirty);
        Assert.Equal("旅行", await Names());
        // The same name under another parent is a different tag.
        Assert.NotEqual(trip.Id, (await _tags.CreateAsync("旅行", trip.Id)).Id);
    }
}
