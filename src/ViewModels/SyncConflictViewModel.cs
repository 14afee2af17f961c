/*
 * Shows sync conflicts as local-versus-server pairs and lets the user resolve each one.
 * SyncConflictViewModel keeps one row per sync id, and resolving a conflict removes its row.
 * Keeping the local copy first has SyncService register it again, then reloads the main view and
 * requests a sync. When the last row is removed, AllResolved fires.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CalendarApp.Services;
using CalendarApp.Services.Sync;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CalendarApp.ViewModels;

public sealed class SyncConflictItemViewModel
{
    public SyncConflict Conflict { get; }

    public SyncConflictItemViewModel(SyncConflict conflict) => Conflict = conflict;

    /// <summary>
    /// Falls back to the local title when the server title is blank.
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Conflict.Server.Title)
        ? Conflict.Local.Title : Conflict.Server.Title;

    public string LocalSummary => "この端末: " + Summarize(Conflict.Local);
    public string ServerSummary => "サーバ　: " + Summarize(Conflict.Server)
                                   + (string.IsNullOrWhiteSpace(Conflict.Server.OwnerUsername)
                                        ? "" : "（" + Conflict.Server.OwnerUsername + " さんの変更）");

    private static string Summarize(EventDto d)
    {
        // Any nonzero IsDeleted counts as a deletion, and no times are shown for it.
        if (d.IsDeleted != 0) return "削除";
        var s = ParseWall(d.StartTime);
        var e = ParseWall(d.EndTime);
        // Timed events show the end date only when it differs from the start, e.g. 3/1 09:00–10:00
        // but 3/1 22:00–3/2 01:00.
        string when = d.IsAllDay == 0
            ? $"{s:M/d HH:mm}–{(e.Date == s.Date ? e.ToString("HH:mm") : e.ToString("M/d HH:mm"))}"
            : $"{s:M/d} 終日";
        string loc = string.IsNullOrWhiteSpace(d.Location) ? "" : " @" + d.Location;
        return $"{when} 「{d.Title}」{loc}";
    }

    /// <summary>
    /// Unparseable text becomes DateTime.MinValue instead of throwing.
    /// </summary>
    private static DateTime ParseWall(string s)
        => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
            ? dt : DateTime.MinValue;
}

/// <summary>
/// 同期競合の解決ビュー。
/// 競合したイベントを local/server 比較で表示し、
/// 「この端末の変更を保持 / サーバの変更を採用」を選ばせる。
/// </summary>
public partial class SyncConflictViewModel : ObservableObject
{
    private readonly SyncService _sync;
    private readonly MainViewModel _main;

    public ObservableCollection<SyncConflictItemViewModel> Conflicts { get; } = [];

    public string HeaderText => $"{Conflicts.Count} 件の同期競合（サーバ版を適用済み）";

    /// <summary>全件解決済みになったら呼ばれる（ビューが画面を閉じる）。</summary>
    public event Action? AllResolved;

    public SyncConflictViewModel(SyncService sync, MainViewModel main)
    {
        _sync = sync;
        _main = main;
        // Keeps the header count in step with every add or remove.
        Conflicts.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HeaderText));
    }

    public void AddConflicts(IEnumerable<SyncConflict> conflicts)
    {
        foreach (var c in conflicts)
        {
            // A newer conflict for the same sync id replaces the old row, which moves it to the
            // end of the list.
            var dup = Conflicts.FirstOrDefault(x => x.Conflict.SyncId == c.SyncId);
            if (dup is not null) Conflicts.Remove(dup);
            Conflicts.Add(new SyncConflictItemViewModel(c));
        }
    }

    /// <summary>この端末の変更を保持して登録し直す。</summary>
    [RelayCommand]
    private async Task KeepLocal(SyncConflictItemViewModel? item)
    {
        if (item is null) return;
        await _sync.ResolveConflictKeepLocalAsync(item.Conflict);
        Remove(item);
        await _main.LoadAsync();
        App.RequestSyncSoon();
    }

    /// <summary>サーバの変更を採用（既にローカルへ反映済み）。</summary>
    [RelayCommand]
    private void KeepServer(SyncConflictItemViewModel? item)
    {
        // Only drops the row, since the server version is already in the local data.
        if (item is null) return;
        Remove(item);
    }

    private void Remove(SyncConflictItemViewModel item)
    {
        Conflicts.Remove(item);
        // Fires after any removal that empties the list.
        if (Conflicts.Count == 0) AllResolved?.Invoke();
    }
}
