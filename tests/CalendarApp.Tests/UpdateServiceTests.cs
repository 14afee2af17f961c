/*
 * Tests UpdateService against a stub HTTP handler that serves the manifest for /v1/latest.json and
 * installer bytes for any other path, logging into a temporary directory deleted on dispose. Tests
 * check that a newer manifest yields its version, notes and a URL under ReleaseBaseUrl, that
 * downloading saves the bytes under the manifest's file name, and that stale, incomplete or
 * malformed manifests give null.
 */
using System.Net;
using CalendarApp.Services;

namespace CalendarApp.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    private readonly string _logDir = Directory.CreateTempSubdirectory("calendarapp-log-").FullName;

    public void Dispose() => Directory.Delete(_logDir, recursive: true);

    /// <summary>
    /// Routing is by path only, so any other request gets the installer bytes, or an empty body
    /// when none are given.
    /// </summary>
    private (UpdateService Service, StubHttpHandler Handler) Create(string manifest, byte[]? installer = null)
    {
        var handler = new StubHttpHandler(req => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = req.RequestUri!.AbsolutePath == "/v1/latest.json"
                ? new StringContent(manifest)
                : new ByteArrayContent(installer ?? []),
        });
        return (new UpdateService(new HttpClient(handler), new LogService(_logDir)), handler);
    }

    [Fact]
    public async Task NewerManifestIsReportedAndItsInstallerDownloaded()
    {
        // The GUID makes the name unique, so the file deleted in the finally block belongs to this
        // run.
        var file = $"CalendarApp-{Guid.NewGuid():N}.exe";
        var (updates, handler) = Create($$"""{"version":"99.1.2","file":"releases/{{file}}","notes":"fixes"}""", [1, 2, 3]);

        var info = await updates.CheckAsync();

        Assert.NotNull(info);
        Assert.Equal((new Version(99, 1, 2), "fixes"), (info.Version, info.Notes));
        Assert.Equal($"{UpdateService.ReleaseBaseUrl}/releases/{file}", info.DownloadUrl);
        var path = await updates.DownloadAsync(info);
        try
        {
            Assert.Equal(file, Path.GetFileName(path));
            Assert.Equal([1, 2, 3], await File.ReadAllBytesAsync(path));
            // The last request must be the installer URL, showing the download used DownloadUrl.
            Assert.Equal(info.DownloadUrl, handler.Requests[^1].ToString());
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Theory]
    [InlineData("""{"version":"CURRENT","file":"a.exe"}""")] // not newer
    [InlineData("""{"version":"99.0.0"}""")]                 // no installer named
    [InlineData("{ broken")]                                 // unreadable manifest
    public async Task CheckReportsNothingWithoutAUsableNewerRelease(string manifest)
    {
        // Substituting the running version checks that an equal version is not reported as newer.
        var (updates, _) = Create(manifest.Replace("CURRENT", UpdateService.CurrentVersion.ToString()));

        Assert.Null(await updates.CheckAsync());
    }

    [Fact]
    public async Task DownloadRejectsAManifestFileWithoutAName()
    {
        var (updates, handler) = Create("{}");
        // A File ending in a slash has no name to save under, so it must be rejected before any
        // request is sent.
        var info = new UpdateInfo { File = "releases/", DownloadUrl = UpdateService.ReleaseBaseUrl + "/releases/" };

        await Assert.ThrowsAsync<InvalidOperationException>(() => updates.DownloadAsync(info));
        Assert.Empty(handler.Requests);
    }
}
