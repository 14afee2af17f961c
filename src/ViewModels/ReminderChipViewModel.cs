/*
 * Immutable item for one reminder chip, pairing a lead time in minutes with its label and whether
 * the chip may be removed.
 */
namespace CalendarApp.ViewModels;

/// <summary>
/// リマインダーチップ一覧で表示するアイテム。
/// </summary>
public class ReminderChipViewModel
{
    public int Minutes { get; }

    public string Label { get; }

    public bool CanRemove { get; }

    public ReminderChipViewModel(int minutes, string label, bool canRemove)
    {
        Minutes = minutes;
        Label = label;
        CanRemove = canRemove;
    }
}
