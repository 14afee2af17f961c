/*
 * Checks the holiday names returned for Japanese dates across fixed days, Monday-based days,
 * equinoxes, substitute holidays and a day sandwiched between two holidays, with null for ordinary
 * days and a check that IsHoliday ignores the time of day.
 */
using CalendarApp.Services;

namespace CalendarApp.Tests;

public sealed class HolidayProviderTests
{
    [Fact]
    public void HolidaysFollowFixedMovingEquinoxSubstituteAndSandwichRules()
    {
        var holidays = new HolidayProvider();
        var expected = new Dictionary<string, string?>
        {
            ["2025-01-01"] = "元日",
            ["2025-11-03"] = "文化の日",
            ["2025-01-13"] = "成人の日",      // 2nd Monday
            ["2025-07-21"] = "海の日",        // 3rd Monday
            ["2025-10-13"] = "スポーツの日",  // 2nd Monday
            ["2025-03-20"] = "春分の日",
            ["2025-09-23"] = "秋分の日",
            ["2025-02-24"] = "振替休日",      // 天皇誕生日 on Sunday
            ["2025-05-06"] = "振替休日",      // みどりの日 on Sunday, 5/5 is also a holiday
            ["2026-09-22"] = "国民の休日",    // between 敬老の日 and 秋分の日
            ["2025-01-14"] = null,
            ["2025-05-07"] = null,
        };

        foreach (var (date, name) in expected)
            Assert.True(name == holidays.GetName(D(date)), $"{date}: expected {name}, got {holidays.GetName(D(date))}");
        // A 15:30 time on a holiday still counts, so only the date part is used.
        Assert.True(holidays.IsHoliday(D("2025-05-06 15:30")));
    }
}
