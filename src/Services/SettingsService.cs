/*
 * Reads and writes string settings by key through short-lived database contexts, with a
 * per-instance cache that GetAsync fills on first read and SetAsync updates after a successful
 * save. GetBoolAsync and SetBoolAsync add bool conversion on top of the string methods. Once a key
 * is cached, database changes made other than through SetAsync are not seen.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalendarApp.Data;
using Microsoft.EntityFrameworkCore;

namespace CalendarApp.Services;

/// <summary>
/// 設定値サービス。Key は文字列で管理する。高頻度に呼ばれるキーを毎回 DB に
/// 問い合わせないよう、読み込み済みの値は同プロセス内でキャッシュする。
/// 値の書き換えは SetAsync を通し、その際にキャッシュも更新する。
/// </summary>
public class SettingsService
{
    private readonly IDbContextFactory<AppDbContext> _factory;

    // null の値も DB にキーが無いという事実のキャッシュとして入れてよい
    private readonly Dictionary<string, string?> _cache =
        new Dictionary<string, string?>(StringComparer.Ordinal);
    private readonly object _cacheLock = new object();

    public SettingsService(IDbContextFactory<AppDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<string?> GetAsync(string key, string? defaultValue = null,
        CancellationToken ct = default)
    {
        lock (_cacheLock)
        {
            // A cached null records that the key is absent, so the caller's default is returned
            // without a database query.
            if (_cache.TryGetValue(key, out var cached))
                return cached ?? defaultValue;
        }

        await using var db = await _factory.CreateDbContextAsync(ct);
        var s = await db.Settings.FindAsync(new object[] { key }, ct);
        // 待機中に別の GetAsync がキャッシュを入れていればそちらを尊重する
        lock (_cacheLock)
        {
            if (_cache.TryGetValue(key, out var current))
                return current ?? defaultValue;
            // Absent keys are cached as null too, so repeated lookups of a missing key reach the
            // database only once.
            _cache[key] = s?.Value;
        }
        return s?.Value ?? defaultValue;
    }

    public async Task SetAsync(string key, string value, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var s = await db.Settings.FindAsync(new object[] { key }, ct);
        if (s == null)
            db.Settings.Add(new Models.Setting { Key = key, Value = value });
        else
            s.Value = value;
        // The cache is updated only after the save succeeds, so a failed save leaves the cached
        // value unchanged.
        await db.SaveChangesAsync(ct);
        lock (_cacheLock)
            _cache[key] = value;
    }

    public async Task<bool> GetBoolAsync(string key, bool defaultValue = false,
        CancellationToken ct = default)
    {
        var v = await GetAsync(key, null, ct);
        // Only strings bool.TryParse accepts, such as True or false, are read; null or anything
        // else yields the default.
        return bool.TryParse(v, out var b) ? b : defaultValue;
    }

    public Task SetBoolAsync(string key, bool value, CancellationToken ct = default)
        => SetAsync(key, value.ToString(), ct);
}
