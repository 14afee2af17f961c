/*
 * Enum of three calendar layouts; Month is zero, the enum's default value.
 */
namespace CalendarApp.ViewModels;

public enum CalendarViewMode
{
    Month,
    Week,
    Day
}
