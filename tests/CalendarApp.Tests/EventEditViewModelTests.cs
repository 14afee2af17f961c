/*
 * Drives the event editor view model the way the main view model opens it: load an event, then its
 * tags, then the category list. Each test then edits the view model and checks ToModel, the
 * selected ids and Validate. The tests cover category pick order, the weekday and reminder merge,
 * all-day bounds, ordering of start and end, empty titles and malformed times.
 */
using CalendarApp.Models;
using CalendarApp.Services;
using CalendarApp.ViewModels;

namespace CalendarApp.Tests;

public sealed class EventEditViewModelTests : IDisposable
{
    private readonly TempDb _db = new();
    private readonly TagService _tags;
    private readonly CategoryService _cats;

    public EventEditViewModelTests()
    {
        _tags = new TagService(_db.Factory, _db.Clock);
        _cats = new CategoryService(_db.Factory, _db.Clock);
    }

    public void Dispose() => _db.Dispose();

    // Mirrors MainViewModel.CreateEditorAsync.
    private async Task<EventEditViewModel> OpenEditor(CalendarEvent ev, IEnumerable<int> tagIds)
    {
        var vm = new EventEditViewModel(_tags, _cats);
        vm.LoadFrom(ev);
        await vm.LoadTagsAsync(tagIds);
        await vm.LoadCategoriesAsync();
        return vm;
    }

    [Fact]
    public async Task EditorBuildsTheModelToSaveAndValidatesInput()
    {
        await _cats.EnsureSeededAsync();
        var all = await _cats.GetAllAsync();
        var (blue, red) = (all[0], all[2]);
        var tag = await _tags.CreateAsync("仕事");
        var source = new CalendarEvent
        {
            Id = 7, Title = " 週次 ", StartTime = D("2025-06-02 10:00"), EndTime = D("2025-06-02 11:00"),
            RecurrenceType = RecurrenceType.Weekly, RecurrenceWeekdays = "1,3",
            Reminders = [new Reminder { MinutesBefore = 30 }, new Reminder { MinutesBefore = 5 }],
            EventCategories = [new() { CategoryId = blue.Id, Position = 1 }, new() { CategoryId = red.Id, Position = 0 }],
        };

        var vm = await OpenEditor(source, [tag.Id]);
        vm.Weekdays.Single(w => w.Day == DayOfWeek.Friday).IsChecked = true;
        // The 10-minute preset joins 30 and 5, and the model lists the reminders in ascending
        // order: 5, 10, 30.
        vm.AddReminderCommand.Execute(ReminderPresets.LeadTimes.Single(p => p.Minutes == 10));
        var model = vm.ToModel();

        // The id is carried over and the title is trimmed of its surrounding spaces.
        Assert.Equal((7, "週次"), (model.Id, model.Title));
        // ToModel gives the model a sync id that differs from the source's.
        Assert.NotEqual(source.SyncId, model.SyncId);
        Assert.Equal((D("2025-06-02 10:00"), D("2025-06-02 11:00")), (model.StartTime, model.EndTime));
        Assert.Equal(red.ColorHex, model.ColorTag);
        Assert.Equal([red.Id, blue.Id], vm.SelectedCategoryIds);
        Assert.Equal([tag.Id], vm.SelectedTagIds);
        Assert.Equal("1,3,5", model.RecurrenceWeekdays);
        Assert.Equal([5, 10, 30], model.Reminders.Select(r => r.MinutesBefore));
        Assert.True(vm.Validate(out _));

        vm.IsAllDay = true;
        vm.EndDate = D("2025-06-04");
        // For an all-day event, the start is moved to midnight of the start date and the end to
        // 23:59:59 of EndDate.
        Assert.Equal((D("2025-06-02"), D("2025-06-04 23:59:59")), (vm.ToModel().StartTime, vm.ToModel().EndTime));

        vm.IsAllDay = false;
        vm.EndDate = D("2025-06-02");
        vm.EndTime = "09:30";
        // On the same day, an end at 09:30 falls before the 10:00 start, so validation fails with
        // the end-time message.
        Assert.False(vm.Validate(out var endError));
        Assert.Equal("終了日時は開始日時より後にしてください。", endError);
        vm.Title = "  ";
        Assert.False(vm.Validate(out var titleError));
        Assert.Equal("タイトルを入力してください。", titleError);
    }

    [Fact]
    public async Task PickOrderSurvivesReloadingTheCategoryList()
    {
        await _cats.EnsureSeededAsync();
        var vm = await OpenEditor(Ev(""), []);
        // Index 5 is picked before index 1, so the expected order follows the clicks, not the list
        // position.
        var (first, second) = (vm.Categories[5], vm.Categories[1]);
        first.IsSelected = true;
        second.IsSelected = true;

        // The category manager may add a category before the editor reloads its list.
        await _cats.CreateAsync("新規", "#000000");
        await vm.LoadCategoriesAsync();

        Assert.Equal([first.Id, second.Id], vm.SelectedCategoryIds);
        Assert.Equal(first.ColorHex, vm.ToModel().ColorTag);
    }

    /// <summary>
    /// All three inputs, whether unparseable or out of range, give the same HH:mm message.
    /// </summary>
    [Theory]
    [InlineData("9時")]     // does not parse
    [InlineData("1.02:00")] // parses, but is a day or more
    [InlineData("-01:00")]  // parses, but is before midnight
    public async Task MalformedTimeIsRejected(string time)
    {
        var vm = await OpenEditor(Ev(), []);
        vm.EndTime = time;

        Assert.False(vm.Validate(out var error));
        Assert.Equal("時刻は HH:mm の形式で入力してください。", error);
    }
}
