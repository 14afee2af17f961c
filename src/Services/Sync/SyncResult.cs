/*
 * Holds one sync run's outcome: success flag, pulled and pushed counts, an optional error, and
 * conflicts.
 */
using System.Collections.Generic;

namespace CalendarApp.Services.Sync;

public sealed class SyncResult
{
    public bool Success { get; set; }
    public int Pulled { get; set; }
    public int Pushed { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Get-only and created empty, so callers add conflicts to this list instead of replacing it.
    /// </summary>
    public List<SyncConflict> Conflicts { get; } = new();
}
