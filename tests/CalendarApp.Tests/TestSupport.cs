/*
 * Gives every test file shared helpers, made global with global usings for Xunit and TestDates. D
 * parses dates in the invariant culture, and Ev builds a one-hour event. FixedClock gives a time
 * that tests can set. TempDb puts a SQLite file in its own temp directory, with the same EF Core
 * context factory setup and create-then-migrate steps the app uses. StubHttpHandler answers HTTP
 * requests from a delegate and records their URIs.
 */
global using Xunit;
global using static CalendarApp.Tests.TestDates;
using System.Globalization;
using CalendarApp.Data;
using CalendarApp.Models;
using CalendarApp.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CalendarApp.Tests;

public static class TestDates
{
    /// <summary>
    /// The invariant culture makes strings like "2025-06-02 09:00" parse the same way under any
    /// machine locale.
    /// </summary>
    public static DateTime D(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>A one-hour event on Monday 2025-06-02 at 10:00.</summary>
    public static CalendarEvent Ev(string title = "x") =>
        new() { Title = title, StartTime = D("2025-06-02 10:00"), EndTime = D("2025-06-02 11:00") };
}

public sealed class FixedClock(DateTime now) : IClock
{
    public DateTime Now { get; set; } = now;
    /// <summary>
    /// Today is the date part of Now, so it follows every change to Now.
    /// </summary>
    public DateTime Today => Now.Date;
}

/// <summary>A temp-file SQLite database wired and created the way App does it.</summary>
public sealed class TempDb : IDisposable
{
    private readonly ServiceProvider _services;

    /// <summary>
    /// Each instance gets a new, uniquely named directory, so tests never share a database file.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("calendarapp-tests-").FullName;
    /// <summary>
    /// Foreign Keys=True turns on SQLite foreign-key enforcement for each connection, which
    /// cascades such as Reminders → Events depend on.
    /// </summary>
    public string ConnectionString => "Data Source=" + Path.Combine(Dir, "calendar.db") + ";Foreign Keys=True";
    public IDbContextFactory<AppDbContext> Factory { get; }
    /// <summary>
    /// Starts at 08:00 on 2025-06-01, the day before Ev's date.
    /// </summary>
    public FixedClock Clock { get; } = new(D("2025-06-01 08:00"));

    public TempDb(bool create = true)
    {
        var services = new ServiceCollection();
        services.AddDbContextFactory<AppDbContext>(o => o.UseSqlite(ConnectionString), ServiceLifetime.Singleton);
        _services = services.BuildServiceProvider();
        Factory = _services.GetRequiredService<IDbContextFactory<AppDbContext>>();
        // With create: false the file stays without tables, so a test can build an old schema
        // first.
        if (create) Create();
    }

    /// <summary>
    /// EnsureCreated builds a missing schema and then MigrateSchema upgrades it; calling it again
    /// on an existing file performs only the migration.
    /// </summary>
    public void Create()
    {
        using var db = Factory.CreateDbContext();
        db.Database.EnsureCreated();
        db.MigrateSchema();
    }

    public void Exec(string sql)
    {
        using var c = new SqliteConnection(ConnectionString);
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs raw SQL on its own connection, outside EF, and converts the single result to long.
    /// </summary>
    public long Scalar(string sql)
    {
        using var c = new SqliteConnection(ConnectionString);
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    public void Dispose()
    {
        _services.Dispose();
        // Clears pooled connections so none still holds the database file when the directory is
        // deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Dir, recursive: true);
    }
}

/// <summary>Answers HTTP requests in-process so no test reaches the real update host.</summary>
public sealed class StubHttpHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<Uri> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Records each request's URI before building the reply from the delegate.
        Requests.Add(request.RequestUri!);
        return Task.FromResult(respond(request));
    }
}
