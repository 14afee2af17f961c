/*
 * Writes settings through one SettingsService and reads them through a second one over the same
 * factory, covering strings, booleans and a cached miss that is later overwritten.
 */
using CalendarApp.Services;

namespace CalendarApp.Tests;

public sealed class SettingsServiceTests : IDisposable
{
    private readonly TempDb _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task SettingsAreStoredAndReadBackByANewInstance()
    {
        var settings = new SettingsService(_db.Factory);
        // Reading a missing key first caches its absence; the later write must replace that.
        Assert.Equal("System", await settings.GetAsync(SettingsKeys.Theme, "System"));
        await settings.SetAsync(SettingsKeys.Theme, "Dark");
        // The second write to Theme replaces the first, so four keys give four rows (checked at
        // the end).
        await settings.SetAsync(SettingsKeys.Theme, "Light");
        await settings.SetBoolAsync(SettingsKeys.StartMinimized, true);
        await settings.SetBoolAsync(SettingsKeys.AgendaEnabled, false);
        await settings.SetAsync(SettingsKeys.NotificationSound, "yes");
        Assert.Equal("Light", await settings.GetAsync(SettingsKeys.Theme));

        var fresh = new SettingsService(_db.Factory);

        Assert.Equal("Light", await fresh.GetAsync(SettingsKeys.Theme, "System"));
        Assert.True(await fresh.GetBoolAsync(SettingsKeys.StartMinimized));
        Assert.False(await fresh.GetBoolAsync(SettingsKeys.AgendaEnabled, defaultValue: true));
        // The plain string "yes" is read back by GetBoolAsync, here with a default of true, and
        // gives true.
        Assert.True(await fresh.GetBoolAsync(SettingsKeys.NotificationSound, defaultValue: true));
        Assert.Equal(4, _db.Scalar("SELECT COUNT(*) FROM Settings"));
    }
}
