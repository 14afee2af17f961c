/*
 * Backs the event edit dialog. LoadFrom copies an event into bindable fields, splitting each
 * date-time into a date and an HH:mm string and each newline list into editable rows.
 * LoadTagsAsync and LoadCategoriesAsync fill the selection lists from the services. The first
 * category load ticks the event's categories only if LoadFrom ran before it. Validate checks the
 * title and time range, and ToModel then builds a new CalendarEvent from the fields. Category
 * order is kept through each row's SelectionIndex, which a PropertyChanged handler on the row
 * updates.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using CalendarApp.Models;
using CalendarApp.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CalendarApp.ViewModels;

/// <summary>
/// 予定編集ダイアログの ViewModel。LoadFrom で予定を読み込み、タグとカテゴリは
/// LoadTagsAsync / LoadCategoriesAsync で一覧を作り、ToModel で保存用の予定を組み立てる。
/// </summary>
public partial class EventEditViewModel : ObservableObject
{
    private readonly TagService _tagService;
    private readonly CategoryService _categoryService;

    /// <summary>読み込んだ予定のカテゴリ（配置順）。カテゴリ一覧を初めて作るときのチェックに使う。</summary>
    private List<int> _loadedCategoryIds = new();
    /// <summary>
    /// Stays false until the first LoadCategoriesAsync. After that, reloads keep the user's current
    /// ticks instead of the event's own categories.
    /// </summary>
    private bool _categoriesLoaded;
    /// <summary>
    /// The owner is not edited in the dialog. It is kept from LoadFrom and copied back by ToModel.
    /// </summary>
    private string? _ownerUserId;
    private string? _ownerName;

    /// <summary>
    /// Copied from the loaded event and returned by ToModel, so the built model refers to the same
    /// row; it is 0 if LoadFrom was never called.
    /// </summary>
    public int Id { get; private set; }

    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private DateTime _startDate;
    /// <summary>
    /// Times are held as text and parsed only in TryGetRange, so any typed value is accepted until
    /// Validate runs.
    /// </summary>
    [ObservableProperty] private string _startTime = "09:00";
    [ObservableProperty] private DateTime _endDate;
    [ObservableProperty] private string _endTime = "10:00";
    [ObservableProperty] private bool _isAllDay;
    [ObservableProperty] private string _location = string.Empty;
    [ObservableProperty] private string _url = string.Empty;
    [ObservableProperty] private bool _urlAutoOpen;
    [ObservableProperty] private string _memo = string.Empty;
    [ObservableProperty] private bool _isPrivate;
    [ObservableProperty] private bool _isHidden;
    [ObservableProperty] private bool _isReadOnly;

    [ObservableProperty] private RecurrenceType _recurrence;
    [ObservableProperty] private int _recurrenceInterval = 1;
    [ObservableProperty] private int _recurrenceCount;
    [ObservableProperty] private DateTime? _recurrenceEndDate;
    [ObservableProperty] private bool _recurrenceMonthEnd;

    /// <summary>カスタムのリマインダー（分前）の入力欄。</summary>
    [ObservableProperty] private string _customAmount = string.Empty;

    /// <summary>削除ボタンで閉じたとき true（保存ではなく削除する）。</summary>
    public bool DeleteRequested { get; set; }

    public IReadOnlyList<string> TimeOptions => TimeSlots.HalfHour;
    public IReadOnlyList<ReminderOption> ReminderOptions => ReminderPresets.LeadTimes;

    public List<RecurrenceOption> RecurrenceOptions { get; } = new()
    {
        new("なし", RecurrenceType.None),
        new("毎日", RecurrenceType.Daily),
        new("平日（月～金）", RecurrenceType.Weekday),
        new("毎週", RecurrenceType.Weekly),
        new("隔週", RecurrenceType.BiWeekly),
        new("毎月（日付）", RecurrenceType.Monthly),
        new("毎月（第N週の曜日）", RecurrenceType.MonthlyByWeekday),
        new("毎年", RecurrenceType.Yearly),
    };

    public ObservableCollection<TextItemViewModel> ExtraLocations { get; } = new();
    public ObservableCollection<TextItemViewModel> ExtraUrls { get; } = new();
    public ObservableCollection<CategorySelectionViewModel> Categories { get; } = new();
    public ObservableCollection<TagTreeNodeViewModel> TagRoots { get; } = new();
    public ObservableCollection<ReminderChipViewModel> Reminders { get; } = new();
    public ObservableCollection<WeekdayToggleViewModel> Weekdays { get; } = new();

    public EventEditViewModel(TagService tagService, CategoryService categoryService)
    {
        _tagService = tagService;
        _categoryService = categoryService;
        // Day is (DayOfWeek)d, so index 0 is Sunday, the same numbering as the RecurrenceWeekdays
        // CSV. The label comes from MainViewModel.DowJp by the same index.
        for (var d = 0; d < 7; d++)
            Weekdays.Add(new WeekdayToggleViewModel { Day = (DayOfWeek)d, Label = MainViewModel.DowJp[d] });
    }

    public void LoadFrom(CalendarEvent ev)
    {
        Id = ev.Id;
        _ownerUserId = ev.OwnerUserId;
        _ownerName = ev.OwnerName;
        Title = ev.Title;
        StartDate = ev.StartTime.Date;
        // Formatted as HH:mm with the invariant culture, which TryGetRange parses back unchanged.
        StartTime = ev.StartTime.ToString("HH:mm", CultureInfo.InvariantCulture);
        EndDate = ev.EndTime.Date;
        EndTime = ev.EndTime.ToString("HH:mm", CultureInfo.InvariantCulture);
        IsAllDay = ev.IsAllDay;
        Location = ev.Location ?? string.Empty;
        Url = ev.Url ?? string.Empty;
        UrlAutoOpen = ev.UrlAutoOpen;
        Memo = ev.Memo ?? string.Empty;
        IsPrivate = ev.IsPrivate;
        IsHidden = ev.IsHidden;
        FillLines(ExtraLocations, ev.ExtraLocations);
        FillLines(ExtraUrls, ev.ExtraUrls);

        Recurrence = ev.RecurrenceType;
        // A stored interval below 1 is shown as 1.
        RecurrenceInterval = Math.Max(1, ev.RecurrenceInterval);
        RecurrenceCount = ev.RecurrenceCount;
        RecurrenceEndDate = ev.RecurrenceEndDate;
        RecurrenceMonthEnd = ev.RecurrenceMonthEnd;
        // The weekday toggles are set from the CSV whatever the recurrence type is; ToModel keeps
        // them only for Weekly.
        var days = RecurrenceHelper.ParseWeekdays(ev.RecurrenceWeekdays);
        foreach (var toggle in Weekdays)
            toggle.IsChecked = days.Contains(toggle.Day);

        Reminders.Clear();
        // Going through AddChip merges repeated minute values and sorts them. For example, stored
        // reminders 60, 10 and 60 become chips 10 and 60.
        foreach (var minutes in ev.Reminders.Select(r => r.MinutesBefore))
            AddChip(minutes);

        // Read only by the first LoadCategoriesAsync.
        _loadedCategoryIds = ev.EventCategories.OrderBy(x => x.Position).Select(x => x.CategoryId).ToList();
    }

    /// <summary>タグのツリーを作り、指定の ID にチェックを入れる。</summary>
    public async Task LoadTagsAsync(IEnumerable<int> ticked)
    {
        var selected = ticked.ToHashSet();
        var tags = await _tagService.GetAllAsync();
        TagRoots.Clear();
        foreach (var root in TagTreeBuilder.Build(tags, null, selected))
            TagRoots.Add(root);
    }

    /// <summary>タグ管理画面のあとに一覧を作り直す（チェックは保つ）。</summary>
    public Task ReloadTagsAsync() => LoadTagsAsync(SelectedTagIds);

    /// <summary>カテゴリ一覧を作る。チェックと選んだ順序は保つ（初回は読み込んだ予定のもの）。</summary>
    public async Task LoadCategoriesAsync()
    {
        // On the first call this is the event's categories in Position order; on later calls it is
        // the ticks and order currently shown. For example, an event with categories 5 then 2
        // gives row 5 SelectionIndex 0 and row 2 index 1, and every other row gets -1 and stays
        // unticked.
        var picked = _categoriesLoaded ? SelectedCategoryIds.ToList() : _loadedCategoryIds;
        // Handlers are detached before the rows are dropped, so the old rows no longer renumber
        // the new list.
        foreach (var row in Categories)
            row.PropertyChanged -= Category_PropertyChanged;
        Categories.Clear();
        foreach (var category in await _categoryService.GetAllAsync())
        {
            // A picked id that GetAllAsync no longer returns gets no row and drops out of the
            // selection.
            var index = picked.IndexOf(category.Id);
            var row = new CategorySelectionViewModel(category) { IsSelected = index >= 0, SelectionIndex = index };
            row.PropertyChanged += Category_PropertyChanged;
            Categories.Add(row);
        }
        _categoriesLoaded = true;
    }

    /// <summary>新しくチェックしたカテゴリを選択順の最後に置く。</summary>
    private void Category_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a row becoming ticked is handled. Unticking leaves its SelectionIndex as it was,
        // which SelectedCategoryIds ignores because it filters out unticked rows first.
        if (e.PropertyName != nameof(CategorySelectionViewModel.IsSelected)
            || sender is not CategorySelectionViewModel { IsSelected: true } row) return;
        // The new index is one past the largest index in the list. With rows at 0 and 1 the new
        // row gets 2, and if every row is -1 it gets 0. A row ticked again after being unticked
        // moves to the end.
        row.SelectionIndex = Categories.Max(c => c.SelectionIndex) + 1;
    }

    /// <summary>
    /// Flattens the tree, so ticked tags at any depth are returned.
    /// </summary>
    public IReadOnlyCollection<int> SelectedTagIds =>
        TagTreeBuilder.Flatten(TagRoots).Where(t => t.IsSelected).Select(t => t.Id).ToList();

    /// <summary>チェックしたカテゴリを選んだ順に返す。</summary>
    public IReadOnlyList<int> SelectedCategoryIds =>
        Categories.Where(c => c.IsSelected).OrderBy(c => c.SelectionIndex).Select(c => c.Id).ToList();

    [RelayCommand]
    private void AddReminder(ReminderOption? option)
    {
        if (option != null) AddChip(option.Minutes);
    }

    [RelayCommand]
    private void AddCustomReminder()
    {
        // Non-numeric or negative input is ignored and stays in the box; 0 is accepted.
        if (int.TryParse(CustomAmount, out var minutes) && minutes >= 0)
        {
            AddChip(minutes);
            CustomAmount = string.Empty;
        }
    }

    [RelayCommand]
    private void RemoveReminder(ReminderChipViewModel? chip)
    {
        if (chip != null) Reminders.Remove(chip);
    }

    [RelayCommand]
    private void AddExtraLocation() => ExtraLocations.Add(new TextItemViewModel());

    [RelayCommand]
    private void RemoveExtraLocation(TextItemViewModel? item)
    {
        if (item != null) ExtraLocations.Remove(item);
    }

    [RelayCommand]
    private void AddExtraUrl() => ExtraUrls.Add(new TextItemViewModel());

    [RelayCommand]
    private void RemoveExtraUrl(TextItemViewModel? item)
    {
        if (item != null) ExtraUrls.Remove(item);
    }

    /// <summary>同じ分数は 1 つにまとめ、短い順に並べる。</summary>
    private void AddChip(int minutes)
    {
        // A minute value that is already present is not added again.
        if (Reminders.Any(r => r.Minutes == minutes)) return;
        var chip = new ReminderChipViewModel(minutes, ReminderLabel(minutes), true);
        // The chips stay sorted, so the insert position is the number of chips with fewer minutes.
        // With 5, 30 and 1440 and a new 60, the index is 2, giving 5, 30, 60, 1440.
        var index = Reminders.TakeWhile(r => r.Minutes < minutes).Count();
        Reminders.Insert(index, chip);
    }

    private static string ReminderLabel(int minutes)
    {
        // A preset's own label wins. Otherwise the label uses whole days, then whole hours, then
        // minutes: 2880 gives 2日前, 120 gives 2時間前, 90 gives 90分前, and 0 gives 0日前 unless a preset
        // has 0.
        var preset = ReminderPresets.LeadTimes.FirstOrDefault(p => p.Minutes == minutes);
        if (preset != null) return preset.Label;
        if (minutes % 1440 == 0) return $"{minutes / 1440}日前";
        if (minutes % 60 == 0) return $"{minutes / 60}時間前";
        return $"{minutes}分前";
    }

    public bool Validate(out string error)
    {
        // The checks run in this order and only the first failure is reported; an end equal to the
        // start passes.
        if (string.IsNullOrWhiteSpace(Title))
        {
            error = "タイトルを入力してください。";
            return false;
        }
        if (!TryGetRange(out var start, out var end))
        {
            error = "時刻は HH:mm の形式で入力してください。";
            return false;
        }
        if (end < start)
        {
            error = "終了日時は開始日時より後にしてください。";
            return false;
        }
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// 終日予定は初日 00:00 から最終日 23:59:59 まで。時刻指定の予定は日付と時刻を合わせる。
    /// </summary>
    private bool TryGetRange(out DateTime start, out DateTime end)
    {
        if (IsAllDay)
        {
            start = StartDate.Date;
            // The end is the last second of EndDate, so a two-day event from day D runs from D
            // 00:00 to D+1 23:59:59.
            end = EndDate.Date.AddDays(1).AddSeconds(-1);
            return true;
        }
        // The non-short-circuit & runs both parses, so both s and e are assigned before they are
        // used below. A failed parse leaves its value at zero.
        var ok = TimeSpan.TryParse(StartTime, CultureInfo.InvariantCulture, out var s)
                 & TimeSpan.TryParse(EndTime, CultureInfo.InvariantCulture, out var e);
        start = StartDate.Date + s;
        end = EndDate.Date + e;
        // The range check rejects forms that TimeSpan accepts but a clock time cannot take, such
        // as "-01:00" or the day form "1.02:00".
        return ok && s >= TimeSpan.Zero && e >= TimeSpan.Zero && s < TimeSpan.FromDays(1) && e < TimeSpan.FromDays(1);
    }

    public CalendarEvent ToModel()
    {
        // The result of TryGetRange is ignored here, so ToModel expects Validate to have passed.
        // Otherwise unparsable times come out as midnight of the chosen dates.
        TryGetRange(out var start, out var end);
        var repeats = Recurrence != RecurrenceType.None;
        var categoryIds = SelectedCategoryIds;
        // Builds a new event with a new SyncId. Text is trimmed and blank fields become null, and
        // ColorTag is the colour of the first selected category. When Recurrence is None, the
        // interval is 1, the count 0 and the end date null. Weekdays are kept only for Weekly with
        // at least one day ticked, and the month-end flag only for Monthly.
        return new CalendarEvent
        {
            Id = Id,
            SyncId = Guid.NewGuid(),
            OwnerUserId = _ownerUserId,
            OwnerName = _ownerName,
            Title = Title.Trim(),
            StartTime = start,
            EndTime = end,
            IsAllDay = IsAllDay,
            Location = NullIfBlank(Location),
            ExtraLocations = JoinLines(ExtraLocations),
            Url = NullIfBlank(Url),
            UrlAutoOpen = UrlAutoOpen,
            ExtraUrls = JoinLines(ExtraUrls),
            Memo = NullIfBlank(Memo),
            ColorTag = categoryIds.Count > 0 ? Categories.First(c => c.Id == categoryIds[0]).ColorHex : null,
            IsPrivate = IsPrivate,
            IsHidden = IsHidden,
            RecurrenceType = Recurrence,
            RecurrenceInterval = repeats ? Math.Max(1, RecurrenceInterval) : 1,
            RecurrenceCount = repeats ? Math.Max(0, RecurrenceCount) : 0,
            RecurrenceEndDate = repeats ? RecurrenceEndDate?.Date : null,
            RecurrenceWeekdays = Recurrence == RecurrenceType.Weekly && Weekdays.Any(w => w.IsChecked)
                ? RecurrenceHelper.FormatWeekdays(Weekdays.Where(w => w.IsChecked).Select(w => w.Day))
                : null,
            RecurrenceMonthEnd = Recurrence == RecurrenceType.Monthly && RecurrenceMonthEnd,
            Reminders = Reminders.Select(r => new Reminder { MinutesBefore = r.Minutes }).ToList(),
        };
    }

    private static void FillLines(ObservableCollection<TextItemViewModel> target, string? text)
    {
        target.Clear();
        // Splitting on \n with TrimEntries also removes a trailing \r, so \r\n text loads the same
        // way, and blank lines are dropped.
        foreach (var line in (text ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            target.Add(new TextItemViewModel { Value = line });
    }

    /// <summary>空でない値を改行区切りで 1 つの文字列にする（無ければ null）。</summary>
    private static string? JoinLines(IEnumerable<TextItemViewModel> items)
    {
        // Empty rows left in the dialog are dropped; if none remain, the field is stored as null.
        var lines = items.Select(i => i.Value.Trim()).Where(v => v.Length > 0).ToList();
        return lines.Count > 0 ? string.Join("\n", lines) : null;
    }

    private static string? NullIfBlank(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
