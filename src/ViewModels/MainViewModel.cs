/*
 * Drives the calendar's main screen: it loads display settings and the owner list, then fills
 * either a six-week month grid (day cells plus lane-packed bars for multi-day events) or one or
 * seven schedule columns (all-day strip plus minute-positioned timed blocks). Every load passes
 * fetched events through PassesFilter, which combines the hidden flag, the owner filter, the
 * keyword and the selected shared tags, so most user actions end by calling LoadAsync. The shared
 * flags _suppressReload and _suppressTagSearch stop property-change handlers from saving settings
 * or reloading while the code is changing those properties itself. Editing checks CanModify before
 * saving, and every save or delete ends in a reload and a sync request.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using CalendarApp.Models;
using CalendarApp.Services;
using CalendarApp.Services.Sync;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CalendarApp.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Vertical size of one hour in the timed grid. BuildDayColumn multiplies hours by it for block
    /// tops and heights, so changing it rescales every timed block.
    /// </summary>
    public const double HourHeight = 44d;

    /// <summary>
    /// Weekday names indexed by DayOfWeek, so index 0 is Sunday. RebuildWeekdayHeaders rotates this
    /// order when weeks start on Monday.
    /// </summary>
    internal static readonly string[] DowJp = { "日", "月", "火", "水", "木", "金", "土" };
    /// <summary>
    /// Header colors indexed the same way as DowJp: only Sunday (0) and Saturday (6) differ from
    /// the weekday color.
    /// </summary>
    private static readonly string[] DowColors = { "#FF8A8A", "White", "White", "White", "White", "White", "#8AB4FF" };
    /// <summary>
    /// Owner colors for the "all" filter. Index 0 goes to the current user's own events, and other
    /// owners start at index 1.
    /// </summary>
    private static readonly string[] OwnerPalette =
        { "#2D7DD2", "#E67E22", "#27AE60", "#9B59B6", "#E74C3C", "#00BCD4", "#F1C40F", "#7F8C8D" };

    private readonly EventService _eventService;
    private readonly IDialogService _dialog;
    private readonly HolidayProvider _holidays;
    private readonly TagService _tagService;
    private readonly CategoryService _categoryService;
    private readonly SettingsService _settings;
    private readonly IClock _clock;

    /// <summary>
    /// Set while tag nodes are being deselected in bulk, so FilterTag_PropertyChanged does not
    /// start one filter pass per node.
    /// </summary>
    private bool _suppressTagSearch;
    private bool _weekStartsMonday;
    private bool _monthScrollByWeek;
    /// <summary>
    /// Used for new events. A negative value means no reminder is added, and a stored setting that
    /// does not parse falls back to 10.
    /// </summary>
    private int _defaultReminderMinutes = 10;
    private string? _myUserId;
    private string _myRole = "";
    /// <summary>
    /// Set while code assigns ShowHidden or SelectedOwnerFilter itself, so their change handlers
    /// neither write settings nor start another load.
    /// </summary>
    private bool _suppressReload;
    /// <summary>Counts RunSearchAsync passes, so an older pass that finishes late is dropped.</summary>
    private int _searchPass;

    // ---- 所有者フィルタ ----
    public ObservableCollection<OwnerFilterOption> OwnerFilterOptions { get; } = new();

    [ObservableProperty]
    private OwnerFilterOption? _selectedOwnerFilter;

    /// <summary>
    /// Active owner filter: "mine", "all", or another owner's user id. PassesFilter and
    /// ApplyPerUserColorsIfAll read this value, not SelectedOwnerFilter.
    /// </summary>
    private string _ownerFilterKey = OwnerFilterOption.KeyMine;
    /// <summary>
    /// Color per owner id, rebuilt on every load. The key "" stands for the current user's own
    /// events.
    /// </summary>
    private readonly Dictionary<string, string> _ownerColors = new();

    [ObservableProperty]
    private bool _showHidden;

    [ObservableProperty]
    private DateTime _currentDate;

    [ObservableProperty]
    private string _headerLabel = string.Empty;

    [ObservableProperty]
    private CalendarViewMode _viewMode;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private DateTime? _selectedDate;

    public ObservableCollection<CalendarEvent> SearchResults { get; } = new();
    public ObservableCollection<TagTreeNodeViewModel> FilterTagRoots { get; } = new();
    public ObservableCollection<TagTreeNodeViewModel> FlatFilterTags { get; } = new();

    public ObservableCollection<CalendarDayViewModel> Days { get; } = new();
    public ObservableCollection<WeekRowViewModel> Weeks { get; } = new();
    public ObservableCollection<DayColumnViewModel> ScheduleDays { get; } = new();
    public ObservableCollection<string> HourLabels { get; } = new();
    public ObservableCollection<WeekdayHeaderItem> WeekdayHeaders { get; } = new();

    // ---- 共有タグ絞り込み（所有者フィルタで「自分のみ」選択中のみ利用可） ----
    public bool IsTagFilterAvailable => _ownerFilterKey == OwnerFilterOption.KeyMine;

    /// <summary>
    /// Walks the whole tag tree on every access, so it always reflects the current checkbox state.
    /// </summary>
    private IReadOnlyList<int> SelectedFilterTagIds =>
        TagTreeBuilder.Flatten(FilterTagRoots).Where(t => t.IsSelected).Select(t => t.Id).ToList();

    public bool HasNoFilterTags => FilterTagRoots.Count == 0;

    // ---- キーワード＋共有タグ絞り込み（フィルタ中はカレンダー表示を結果一覧に切り替える） ----

    public bool IsSearching => !string.IsNullOrWhiteSpace(SearchQuery) || SelectedFilterTagIds.Count > 0;

    /// <summary>
    /// Filter input exists but the result list is empty.
    /// </summary>
    public bool HasNoResults => IsSearching && SearchResults.Count == 0;

    public bool IsMonthView => ViewMode == CalendarViewMode.Month;
    public bool IsScheduleView => ViewMode != CalendarViewMode.Month;

    public MainViewModel(EventService eventService, IDialogService dialog, HolidayProvider holidays,
        TagService tagService, CategoryService categoryService, SettingsService settings, IClock? clock = null)
    {
        _eventService = eventService;
        _dialog = dialog;
        _holidays = holidays;
        _tagService = tagService;
        _categoryService = categoryService;
        _settings = settings;
        // The clock is injectable so that "today" can be controlled. Otherwise the system clock is
        // used.
        _clock = clock ?? new SystemClock();
        _currentDate = _clock.Today;
        // Built here with default settings so the view has labels before any settings are loaded.
        RebuildHourLabels();
        RebuildWeekdayHeaders();
    }

    // ---- 表示設定 ----

    private async Task LoadDisplaySettingsAsync()
    {
        // Each setting comes with a default, so missing keys yield Sunday week start, month
        // scrolling, a 24-hour clock and no user id.
        AppTime.Use24Hour = await _settings.GetBoolAsync(SettingsKeys.TimeFormat24h, true);
        _weekStartsMonday = await _settings.GetAsync(SettingsKeys.WeekStart, "Sunday") == "Monday";
        _monthScrollByWeek = await _settings.GetAsync(SettingsKeys.MonthScrollUnit, "Month") == "Week";
        var reminder = await _settings.GetAsync(SettingsKeys.DefaultReminderMinutes, "10");
        _defaultReminderMinutes = int.TryParse(reminder, out var minutes) ? minutes : 10;
        _myUserId = await _settings.GetAsync(SettingsKeys.SyncUserId, "");
        // An empty role means CanModify allows editing only of the user's own events.
        _myRole = await _settings.GetAsync(SettingsKeys.SyncRole, "") ?? "";

        var ownerFilter = await _settings.GetAsync(SettingsKeys.OwnerFilter, "") ?? "";
        // When OwnerFilter is unset, the boolean ShowAllOwners setting decides between "all" and
        // "mine".
        if (string.IsNullOrEmpty(ownerFilter))
        {
            ownerFilter = await _settings.GetBoolAsync(SettingsKeys.ShowAllOwners, false) ? OwnerFilterOption.KeyAll : OwnerFilterOption.KeyMine;
        }
        _ownerFilterKey = ownerFilter;

        // Assigning ShowHidden here would otherwise persist the value again and trigger a load
        // from OnShowHiddenChanged.
        _suppressReload = true;
        ShowHidden = await _settings.GetBoolAsync(SettingsKeys.ShowHidden, false);
        _suppressReload = false;

        // Rebuilt because the hour format and the week start may have changed.
        RebuildHourLabels();
        RebuildWeekdayHeaders();
    }

    /// <summary>
    /// Sets the start-up view from the DefaultView setting, with Month for unknown values. It does
    /// not load events, so the caller still has to call LoadAsync.
    /// </summary>
    public async Task ApplySettingsAsync()
    {
        await LoadDisplaySettingsAsync();
        var view = await _settings.GetAsync(SettingsKeys.DefaultView, "Month");
        ViewMode = view switch
        {
            "Week" => CalendarViewMode.Week,
            "Day" => CalendarViewMode.Day,
            _ => CalendarViewMode.Month,
        };
    }

    /// <summary>
    /// Keeps the current view mode and date and only re-reads the display settings before
    /// reloading.
    /// </summary>
    public async Task ReapplyDisplaySettingsAsync()
    {
        await LoadDisplaySettingsAsync();
        await LoadAsync();
    }

    private void RebuildHourLabels()
    {
        HourLabels.Clear();
        for (var hour = 0; hour < 24; hour++)
        {
            HourLabels.Add(AppTime.HourLabel(hour));
        }
    }

    private void RebuildWeekdayHeaders()
    {
        WeekdayHeaders.Clear();
        var first = _weekStartsMonday ? 1 : 0;
        for (var i = 0; i < 7; i++)
        {
            // With a Monday start, first = 1 and i = 6 gives (1+6)%7 = 0, so Sunday lands in the
            // last column.
            var dow = (first + i) % 7;
            WeekdayHeaders.Add(new WeekdayHeaderItem(DowJp[dow], DowColors[dow]));
        }
    }

    private DateTime WeekStartOf(DateTime date)
    {
        var first = _weekStartsMonday ? 1 : 0;
        // Number of days back to the week's first day. For a Sunday (0) with a Monday start,
        // (0-1+7)%7 = 6 days back. For a Wednesday (3), the offset is 3 with a Sunday start and 2
        // with a Monday start.
        var offset = ((int)date.DayOfWeek - first + 7) % 7;
        return date.Date.AddDays(-offset);
    }

    // ---- タグ絞り込み ----

    public async Task LoadFilterTagsAsync()
    {
        // Captures the checked ids before the tree is rebuilt, so the new nodes come back with the
        // same selection.
        var selected = SelectedFilterTagIds.ToHashSet();

        // Detaches the handler from the old nodes before dropping them, so discarded nodes cannot
        // start filter passes.
        foreach (var node in TagTreeBuilder.Flatten(FilterTagRoots))
        {
            node.PropertyChanged -= FilterTag_PropertyChanged;
        }
        FilterTagRoots.Clear();

        var tags = await _tagService.GetAllAsync();
        var counts = await _tagService.GetUsageCountsAsync();
        foreach (var root in TagTreeBuilder.Build(tags, counts, selected))
        {
            FilterTagRoots.Add(root);
            foreach (var node in TagTreeBuilder.Flatten(new[] { root }))
            {
                node.PropertyChanged += FilterTag_PropertyChanged;
            }
        }

        // A flat copy of the same node objects, so checking a node in either list raises the same
        // handler.
        FlatFilterTags.Clear();
        foreach (var node in TagTreeBuilder.Flatten(FilterTagRoots))
        {
            FlatFilterTags.Add(node);
        }

        // Tells bindings about the empty-tree state, which is not an observable property.
        OnPropertyChanged(nameof(HasNoFilterTags));
    }

    private void FilterTag_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any checkbox change outside a bulk update starts a filter pass in the background,
        // without awaiting it.
        if (e.PropertyName != nameof(TagTreeNodeViewModel.IsSelected) || _suppressTagSearch) return;
        _ = ApplyFilterAsync();
    }

    [RelayCommand]
    private async Task OpenTagManager()
    {
        _dialog.ShowTagManager();
        // Tags may have been added, renamed or deleted in the dialog, so the tree and its usage
        // counts are reloaded.
        await LoadFilterTagsAsync();
    }

    private async Task ApplyFilterAsync()
    {
        // IsSearching is computed, so it has to be announced by hand before the calendar and the
        // result list are refreshed.
        OnPropertyChanged(nameof(IsSearching));
        await LoadAsync();
        await RunSearchAsync();
    }

    // ---- 権限 ----

    private bool IsMine(CalendarEvent ev) =>
        string.IsNullOrEmpty(ev.OwnerUserId) || ev.OwnerUserId == _myUserId;

    /// <summary>
    /// Calendar role "owner" may change anyone's events. Everyone else may change only their own.
    /// </summary>
    private bool CanModify(CalendarEvent ev) => IsMine(ev) || _myRole == "owner";

    public bool CanModifyEvent(CalendarEvent ev) => CanModify(ev);

    private void NotifyReadOnly(CalendarEvent ev)
    {
        // Falls back to a generic member label when the event has no owner name.
        var who = string.IsNullOrWhiteSpace(ev.OwnerName) ? "他のメンバー" : ev.OwnerName + " さん";
        _dialog.ShowInfo(
            "この予定は " + who + "が作成したため変更できません。\n変更できるのは作成者本人とカレンダーの管理者（owner）のみです。",
            "共有された予定");
    }

    /// <summary>
    /// Rules run in order: hidden flag, owner filter, keyword, then tags. The first failing rule
    /// rejects the event.
    /// </summary>
    private bool PassesFilter(CalendarEvent ev)
    {
        if (ev.IsHidden && !ShowHidden) return false;

        switch (_ownerFilterKey)
        {
            case OwnerFilterOption.KeyAll:
                break;
            case OwnerFilterOption.KeyMine:
                if (!IsMine(ev)) return false;
                break;
            default:
                // Any other key is treated as a specific owner's user id.
                if (ev.OwnerUserId != _ownerFilterKey) return false;
                break;
        }

        // The keyword matches Title, Memo or Location as a case-insensitive substring. A query of
        // only spaces applies no keyword rule.
        var query = SearchQuery?.Trim() ?? string.Empty;
        if (query.Length > 0)
        {
            var hit = (ev.Title?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
                      || (ev.Memo?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
                      || (ev.Location?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false);
            if (!hit) return false;
        }

        var tagIds = SelectedFilterTagIds;
        if (tagIds.Count > 0)
        {
            // Shared-tag filtering keeps only the user's own events that carry at least one of the
            // selected tags, so multiple tags act as "any of".
            if (!IsMine(ev) || !ev.Tags.Any(t => tagIds.Contains(t.Id))) return false;
        }

        return true;
    }

    private async Task RunSearchAsync()
    {
        // Passes overlap while the user types; only the latest one fills the list, after its
        // query has returned, so results are neither doubled nor stale.
        var pass = ++_searchPass;
        var tagIds = SelectedFilterTagIds;
        var found = IsSearching ? await _eventService.SearchAsync(SearchQuery, tagIds, 200) : new List<CalendarEvent>();
        if (pass != _searchPass) return;
        SearchResults.Clear();
        if (IsSearching)
        {
            // The service returns at most 200 matches. Of the calendar rules, only the own-events
            // condition for tag searches is applied again here.
            foreach (var ev in found)
            {
                if (tagIds.Count > 0 && !IsMine(ev)) continue;
                SearchResults.Add(ev);
            }
        }
        // Announced even when no search ran, so a stale "no results" state is cleared.
        OnPropertyChanged(nameof(HasNoResults));
    }

    [RelayCommand]
    private async Task ClearSearch()
    {
        // Deselects every tag without starting one filter pass per node. The single pass at the
        // end covers them all.
        _suppressTagSearch = true;
        foreach (var node in TagTreeBuilder.Flatten(FilterTagRoots))
        {
            node.IsSelected = false;
        }
        _suppressTagSearch = false;
        // If the query was not empty, this assignment also starts a filter pass through
        // OnSearchQueryChanged. The explicit call below refreshes even when the query was already
        // empty.
        SearchQuery = string.Empty;
        await ApplyFilterAsync();
    }

    [RelayCommand]
    private void OpenResults()
    {
        _dialog.ShowSearchResults(this);
    }

    [RelayCommand]
    private async Task NavigateToEvent(CalendarEvent? ev)
    {
        if (ev == null) return;
        // CurrentDate must be set before SelectedDate, because OnCurrentDateChanged clears the
        // selection.
        ViewMode = CalendarViewMode.Month;
        CurrentDate = ev.StartTime.Date;
        SelectedDate = ev.StartTime.Date;
        await LoadAsync();
    }

    // ---- 読み込み ----

    public async Task LoadAsync()
    {
        // The owner list is refreshed first, so _ownerColors is current before the events are
        // colored.
        await RebuildOwnerFilterOptionsAsync();
        switch (ViewMode)
        {
            case CalendarViewMode.Month:
                await LoadMonthAsync();
                break;
            case CalendarViewMode.Week:
                await LoadScheduleAsync(true);
                break;
            case CalendarViewMode.Day:
                await LoadScheduleAsync(false);
                break;
        }
    }

    private async Task RebuildOwnerFilterOptionsAsync()
    {
        // Owner names found in events come first. Names from the SharedMembers setting then
        // overwrite them for the same id, and entries without an id are skipped.
        var byId = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (id, name) in await _eventService.GetOwnersAsync())
        {
            byId[id] = name;
        }

        var json = await _settings.GetAsync(SettingsKeys.SharedMembers, "");
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                foreach (var member in JsonSerializer.Deserialize<List<SharedMemberEntry>>(json) ?? new List<SharedMemberEntry>())
                {
                    if (string.IsNullOrEmpty(member.Id)) continue;
                    byId[member.Id] = string.IsNullOrWhiteSpace(member.Name) ? "メンバー" : member.Name;
                }
            }
            catch
            {
                // 壊れた設定値は無視する
            }
        }

        // Everyone except the current user, sorted by name and then by id, so colors stay stable
        // between loads while the member set is unchanged.
        var others = byId
            .Where(kv => kv.Key != _myUserId)
            .Select(kv => (Id: kv.Key, Name: kv.Value))
            .OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(o => o.Id, StringComparer.Ordinal)
            .ToList();

        _ownerColors.Clear();
        _ownerColors[""] = OwnerPalette[0];
        for (var i = 0; i < others.Count; i++)
        {
            // Other owners start at palette index 1. With more than seven others, the index wraps:
            // the eighth gets (7+1)%8 = 0.
            _ownerColors[others[i].Id] = OwnerPalette[(i + 1) % OwnerPalette.Length];
        }

        var keys = new[] { OwnerFilterOption.KeyMine, OwnerFilterOption.KeyAll }.Concat(others.Select(o => o.Id)).ToList();
        // The options are rebuilt only when the key list changes, so the selected option object
        // survives ordinary reloads.
        if (!OwnerFilterOptions.Select(o => o.Key).SequenceEqual(keys))
        {
            _suppressReload = true;
            OwnerFilterOptions.Clear();
            OwnerFilterOptions.Add(new OwnerFilterOption(OwnerFilterOption.KeyMine, "自分のみ", null));
            OwnerFilterOptions.Add(new OwnerFilterOption(OwnerFilterOption.KeyAll, "全員（色分け）", null));
            foreach (var other in others)
            {
                OwnerFilterOptions.Add(new OwnerFilterOption(other.Id, other.Name, _ownerColors[other.Id]));
            }
            _suppressReload = false;
        }

        // The selection is reset when it no longer matches the active key or points to a removed
        // option object. An unknown key falls back to the first option, "mine".
        if (SelectedOwnerFilter?.Key != _ownerFilterKey || !OwnerFilterOptions.Contains(SelectedOwnerFilter))
        {
            _suppressReload = true;
            SelectedOwnerFilter = OwnerFilterOptions.FirstOrDefault(o => o.Key == _ownerFilterKey) ?? OwnerFilterOptions[0];
            _suppressReload = false;
        }
    }

    /// <summary>
    /// Only in the "all" view, each event gets its owner's color and an empty category list, which
    /// changes the event objects that were just loaded.
    /// </summary>
    private void ApplyPerUserColorsIfAll(List<CalendarEvent> events)
    {
        if (_ownerFilterKey != OwnerFilterOption.KeyAll) return;
        foreach (var ev in events)
        {
            // Own events, including those with no owner id, use the "" color entry.
            var key = IsMine(ev) ? "" : ev.OwnerUserId;
            if (_ownerColors.TryGetValue(key, out var color))
            {
                ev.ColorTag = color;
            }
            ev.EventCategories = new List<EventCategory>();
        }
    }

    private async Task LoadMonthAsync()
    {
        HeaderLabel = CurrentDate.ToString("yyyy年 M月");
        // When scrolling by week, the grid starts two weeks before the current date's week.
        // Otherwise it starts at the week that holds the 1st of the month.
        var gridStart = _monthScrollByWeek
            ? WeekStartOf(CurrentDate).AddDays(-14)
            : WeekStartOf(new DateTime(CurrentDate.Year, CurrentDate.Month, 1));
        // Six rows of seven days give 42 cells. gridEnd is exclusive.
        var gridEnd = gridStart.AddDays(42);

        var events = (await _eventService.GetEventsInRangeAsync(gridStart, gridEnd)).Where(PassesFilter).ToList();
        ApplyPerUserColorsIfAll(events);
        // Events whose start and end fall on different dates become bars. All others go into their
        // start day's cell.
        var multiDay = events.Where(IsMultiDay).ToList();
        var singleDay = events.Where(ev => !IsMultiDay(ev)).ToList();

        Days.Clear();
        Weeks.Clear();
        for (var row = 0; row < 6; row++)
        {
            var weekStart = gridStart.AddDays(row * 7);
            var weekEnd = weekStart.AddDays(7);
            var week = new WeekRowViewModel();
            for (var col = 0; col < 7; col++)
            {
                var date = weekStart.AddDays(col);
                // A cell counts as "current month" only when both its month and year match, so
                // days from neighboring months are marked off.
                var day = new CalendarDayViewModel(
                    date,
                    date.Month == CurrentDate.Month && date.Year == CurrentDate.Year,
                    date.Date == _clock.Today,
                    _holidays.GetName(date),
                    SelectedDate.HasValue && date.Date == SelectedDate.Value.Date);
                foreach (var ev in singleDay.Where(ev => ev.StartTime.Date == date.Date))
                {
                    day.Events.Add(ev);
                }
                week.Days.Add(day);
                Days.Add(day);
            }
            BuildSpanBars(week, weekStart, weekEnd, multiDay);
            Weeks.Add(week);
        }
    }

    private static bool IsMultiDay(CalendarEvent ev) => ev.StartTime.Date < ev.EndTime.Date;

    private static void BuildSpanBars(WeekRowViewModel week, DateTime weekStart, DateTime weekEnd, IEnumerable<CalendarEvent> multiDay)
    {
        // Takes the multi-day events that touch this week. Earlier starts are placed first, and
        // longer events first when starts are equal.
        var inWeek = multiDay
            .Where(ev => ev.StartTime.Date < weekEnd && ev.EndTime.Date >= weekStart)
            .OrderBy(ev => ev.StartTime)
            .ThenByDescending(ev => (ev.EndTime - ev.StartTime).TotalDays)
            .ToList();

        // 各レーンの使用済み終端列（排他）
        var laneEnds = new List<int>();
        foreach (var ev in inWeek)
        {
            // Clips the event to the week. startCol is inclusive and endCol is exclusive: an event
            // from Tuesday to Thursday in a Sunday-start week gives startCol 2, endCol 5 and span
            // 3.
            var lastDay = weekEnd.AddDays(-1);
            var from = ev.StartTime.Date < weekStart ? weekStart : ev.StartTime.Date;
            var to = ev.EndTime.Date > lastDay ? lastDay : ev.EndTime.Date;
            var startCol = (int)(from - weekStart).TotalDays;
            var endCol = (int)(to - weekStart).TotalDays + 1;
            var span = endCol - startCol;
            if (span <= 0) continue;

            var lane = 0;
            while (lane < laneEnds.Count && laneEnds[lane] > startCol) lane++;
            if (lane == laneEnds.Count) laneEnds.Add(endCol);
            else laneEnds[lane] = endCol;

            week.SpanBars.Add(new SpanBarViewModel(ev, startCol, span, lane));
        }

        // Each day column reserves height for the deepest lane that crosses it, so cells with no
        // bars do not reserve bar space.
        var lanesPerCol = new int[7];
        foreach (var bar in week.SpanBars)
        {
            for (var col = bar.StartCol; col < bar.StartCol + bar.Span && col < 7; col++)
            {
                if (bar.Lane + 1 > lanesPerCol[col]) lanesPerCol[col] = bar.Lane + 1;
            }
        }
        for (var col = 0; col < week.Days.Count && col < 7; col++)
        {
            week.Days[col].SpanAreaHeight = SpanBarViewModel.TotalHeight(lanesPerCol[col]);
        }
    }

    private async Task LoadScheduleAsync(bool weekMode)
    {
        DateTime rangeStart;
        int dayCount;
        if (weekMode)
        {
            rangeStart = WeekStartOf(CurrentDate);
            dayCount = 7;
            // The header reads as the start date with year, then the end date six days later
            // without a year.
            HeaderLabel = $"{rangeStart:yyyy/M/d} − {rangeStart.AddDays(6):M/d}";
        }
        else
        {
            rangeStart = CurrentDate.Date;
            dayCount = 1;
            // The weekday name is looked up by DayOfWeek, so it does not depend on the week start
            // setting.
            HeaderLabel = $"{rangeStart:yyyy年 M月 d日}（{DowJp[(int)rangeStart.DayOfWeek]}）";
        }

        // The range end is exclusive: one or seven whole days from rangeStart.
        var events = (await _eventService.GetEventsInRangeAsync(rangeStart, rangeStart.AddDays(dayCount)))
            .Where(PassesFilter).ToList();
        ApplyPerUserColorsIfAll(events);

        ScheduleDays.Clear();
        for (var i = 0; i < dayCount; i++)
        {
            ScheduleDays.Add(BuildDayColumn(rangeStart.AddDays(i), events));
        }
    }

    private DayColumnViewModel BuildDayColumn(DateTime date, IReadOnlyList<CalendarEvent> events)
    {
        var dayStart = date;
        var dayEnd = date.AddDays(1);
        var label = $"{date:M/d}（{DowJp[(int)date.DayOfWeek]}）";
        var column = new DayColumnViewModel(date, label, date.Date == _clock.Today, _holidays.GetName(date));

        // Overlap test: an event that ends exactly at midnight does not appear in the next day's
        // column.
        var dayEvents = events
            .Where(ev => ev.StartTime < dayEnd && ev.EndTime > dayStart)
            .OrderBy(ev => ev.StartTime)
            .ToList();

        var timed = new List<CalendarEvent>();
        foreach (var ev in dayEvents)
        {
            // Flagged all-day events and events crossing a date boundary go to the all-day strip.
            // Only same-date events get time blocks.
            if (ev.IsAllDay || ev.StartTime.Date != ev.EndTime.Date)
                column.AllDayEvents.Add(ev);
            else
                timed.Add(ev);
        }

        // 重なっている予定は右へずらして表示する
        var laneEnds = new List<DateTime>();
        foreach (var ev in timed)
        {
            var start = ev.StartTime < dayStart ? dayStart : ev.StartTime;
            var end = ev.EndTime > dayEnd ? dayEnd : ev.EndTime;
            // Each block takes the first lane whose last block has ended by its start, as the
            // month view's bars do, so an overlapping event shifts 14 further right per lane.
            var lane = 0;
            while (lane < laneEnds.Count && laneEnds[lane] > start) lane++;
            if (lane == laneEnds.Count) laneEnds.Add(end);
            else laneEnds[lane] = end;

            // A start at 9:30 gives 570 / 60 × 44 = 418. The minimum height of 22 is half an hour,
            // so a 15-minute event still shows as 22 tall.
            var top = start.TimeOfDay.TotalMinutes / 60d * HourHeight;
            var height = Math.Max(22d, (end - start).TotalMinutes / 60d * HourHeight);
            // The label shows the real times, while top and height use the times clipped to this
            // day.
            var timeLabel = AppTime.Hm(ev.StartTime) + "–" + AppTime.Hm(ev.EndTime);
            column.TimedEvents.Add(new TimedEventViewModel(ev, top, height, lane * 14, timeLabel));
        }

        return column;
    }

    // ---- ナビゲーション ----

    [RelayCommand]
    private async Task Prev()
    {
        Shift(-1);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task Next()
    {
        Shift(1);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task Today()
    {
        CurrentDate = _clock.Today;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task ShowMonth()
    {
        ViewMode = CalendarViewMode.Month;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task ShowWeek()
    {
        ViewMode = CalendarViewMode.Week;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task ShowDay()
    {
        ViewMode = CalendarViewMode.Day;
        await LoadAsync();
    }

    private void Shift(int direction)
    {
        // Month view moves by one month, or by seven days when scrolling by week. Week view moves
        // by seven days and Day view by one day.
        CurrentDate = ViewMode switch
        {
            CalendarViewMode.Month => _monthScrollByWeek ? CurrentDate.AddDays(7 * direction) : CurrentDate.AddMonths(direction),
            CalendarViewMode.Week => CurrentDate.AddDays(7 * direction),
            _ => CurrentDate.AddDays(direction),
        };
    }

    // ---- 編集 ----

    public async Task ApplyDragAsync(CalendarEvent occurrence, DateTime newStart, DateTime newEnd)
    {
        // Drops whose end is not after their start are ignored.
        if (newEnd <= newStart) return;

        var master = await _eventService.GetByIdAsync(occurrence.Id);
        // Only non-recurring events can be moved by dragging. Dropping on the same times does
        // nothing.
        if (master == null || master.RecurrenceType != RecurrenceType.None) return;
        if (master.StartTime == newStart && master.EndTime == newEnd) return;

        if (!CanModify(master))
        {
            NotifyReadOnly(master);
            // Reloads so the dragged block snaps back to its stored position.
            await LoadAsync();
            return;
        }

        master.StartTime = newStart;
        master.EndTime = newEnd;
        // Tags are re-saved as they were. The null category argument is what this call passes for
        // categories.
        await _eventService.SaveAsync(master, master.Tags.Select(t => t.Id).ToList(), null);
        await LoadAsync();
        App.RequestSyncSoon();
    }

    public async Task EditEventExternalAsync(int eventId)
    {
        var master = await _eventService.GetByIdAsync(eventId);
        if (master == null) return;

        var vm = await CreateEditorAsync(master, master.Tags.Select(t => t.Id));
        // Users without edit rights can still open the event, but only as read-only.
        vm.IsReadOnly = !CanModify(master);
        if (!_dialog.ShowEventEditor(vm)) return;
        // Confirming the dialog in read-only mode shows a notice and saves nothing.
        if (vm.IsReadOnly)
        {
            NotifyReadOnly(master);
            return;
        }
        await ApplyEditAsync(vm);
    }

    private async Task<EventEditViewModel> CreateEditorAsync(CalendarEvent ev, IEnumerable<int> tagIds)
    {
        var vm = new EventEditViewModel(_tagService, _categoryService);
        vm.LoadFrom(ev);
        await vm.LoadTagsAsync(tagIds);
        await vm.LoadCategoriesAsync();
        return vm;
    }

    [RelayCommand]
    private async Task NewEvent(DateTime? date)
    {
        var baseDate = date ?? _clock.Today;
        // A date without a time of day (a day cell click) starts at 9:00. A date with a time keeps
        // that time, and the event lasts one hour.
        var start = baseDate.TimeOfDay == TimeSpan.Zero ? baseDate.Date.AddHours(9) : baseDate;
        var ev = new CalendarEvent { StartTime = start, EndTime = start.AddHours(1) };
        if (_defaultReminderMinutes >= 0)
        {
            ev.Reminders.Add(new Reminder { MinutesBefore = _defaultReminderMinutes });
        }

        var vm = await CreateEditorAsync(ev, Array.Empty<int>());
        if (_dialog.ShowEventEditor(vm))
        {
            await ApplyEditAsync(vm);
        }
    }

    [RelayCommand]
    private async Task EditEvent(CalendarEvent? occurrence)
    {
        if (occurrence == null) return;

        // The stored master is used when it exists, so recurrence and tags come from the series,
        // not from the expanded occurrence.
        var master = await _eventService.GetByIdAsync(occurrence.Id) ?? occurrence;
        var canModify = CanModify(master);

        // The scope question is asked only for recurring events the user may change. Everyone else
        // gets the series editor, possibly read-only.
        var scope = EditScope.Series;
        if (canModify && master.RecurrenceType != RecurrenceType.None)
        {
            scope = _dialog.AskEditScope();
            if (scope == EditScope.Cancel) return;
        }

        if (scope == EditScope.Series)
        {
            var vm = await CreateEditorAsync(master, master.Tags.Select(t => t.Id));
            vm.IsReadOnly = !canModify;
            if (!_dialog.ShowEventEditor(vm)) return;
            if (vm.IsReadOnly)
            {
                NotifyReadOnly(master);
                return;
            }
            await ApplyEditAsync(vm);
        }
        else
        {
            await EditSingleOccurrenceAsync(master, occurrence);
        }
    }

    private async Task EditSingleOccurrenceAsync(CalendarEvent master, CalendarEvent occurrence)
    {
        // The editor starts from this occurrence's times but with the series' tags, and with
        // recurrence cleared so the result is a one-off event.
        var vm = await CreateEditorAsync(occurrence, master.Tags.Select(t => t.Id));
        vm.Recurrence = RecurrenceType.None;
        vm.RecurrenceEndDate = null;
        if (!_dialog.ShowEventEditor(vm)) return;

        // 元のシリーズからこの回を除外し、単発の予定として保存する
        await _eventService.AddExceptionDateAsync(master.Id, occurrence.StartTime.Date);
        if (!vm.DeleteRequested)
        {
            var single = vm.ToModel();
            // Id 0 makes the save create a new event instead of overwriting the series.
            single.Id = 0;
            await _eventService.SaveAsync(single, vm.SelectedTagIds, vm.SelectedCategoryIds);
        }
        await AfterEditRefreshAsync();
    }

    [RelayCommand]
    private async Task OpenSettings()
    {
        _dialog.ShowSettings();
        await ReapplyDisplaySettingsAsync();
    }

    private async Task ApplyEditAsync(EventEditViewModel vm)
    {
        if (vm.DeleteRequested)
        {
            await _eventService.DeleteAsync(vm.Id);
        }
        else
        {
            await _eventService.SaveAsync(vm.ToModel(), vm.SelectedTagIds, vm.SelectedCategoryIds);
        }
        await AfterEditRefreshAsync();
    }

    /// <summary>
    /// Tags are reloaded because usage counts change, and search results are refreshed only while a
    /// filter is active.
    /// </summary>
    private async Task AfterEditRefreshAsync()
    {
        await LoadAsync();
        await LoadFilterTagsAsync();
        if (IsSearching)
        {
            await RunSearchAsync();
        }
        App.RequestSyncSoon();
    }

    // ---- プロパティ変更時の処理 ----

    partial void OnSelectedOwnerFilterChanged(OwnerFilterOption? value)
    {
        if (value == null) return;

        _ownerFilterKey = value.Key;
        OnPropertyChanged(nameof(IsTagFilterAvailable));

        // Shared-tag filtering exists only for "mine", so switching to any other owner clears
        // every tag selection without starting a pass per node.
        if (value.Key != OwnerFilterOption.KeyMine)
        {
            _suppressTagSearch = true;
            foreach (var node in TagTreeBuilder.Flatten(FilterTagRoots))
            {
                node.IsSelected = false;
            }
            _suppressTagSearch = false;
        }

        // During a programmatic reselection, only the key and the tag state are updated. Nothing
        // is persisted or reloaded.
        if (_suppressReload) return;
        _ = _settings.SetAsync(SettingsKeys.OwnerFilter, value.Key);
        _ = ApplyFilterAsync();
    }

    partial void OnShowHiddenChanged(bool value)
    {
        if (_suppressReload) return;
        _ = _settings.SetBoolAsync(SettingsKeys.ShowHidden, value);
        _ = LoadAsync();
    }

    partial void OnCurrentDateChanged(DateTime value)
    {
        // Moving the view date always drops the highlighted day.
        SelectedDate = null;
    }

    partial void OnViewModeChanged(CalendarViewMode value)
    {
        // Both view flags depend on ViewMode, so bindings are notified of each change.
        OnPropertyChanged(nameof(IsMonthView));
        OnPropertyChanged(nameof(IsScheduleView));
    }

    partial void OnSearchQueryChanged(string value)
    {
        // Every keystroke starts a full reload and search in the background, without awaiting it.
        _ = ApplyFilterAsync();
    }
}
