/*
 * Wraps one editable string so a list of them can be bound and send change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalendarApp.ViewModels;

/// <summary>文字列コレクション（メモ／スケジュール項目）を ObservableCollection に格納するためのラッパー。</summary>
public partial class TextItemViewModel : ObservableObject
{
    [ObservableProperty]
    private string _value = string.Empty;
}
