using CommunityToolkit.Mvvm.ComponentModel;

namespace CalendarApp.ViewModels;

/// <summary>文字列コレクション（メモ／スケジュール項目）を ObservableCollection に格納するためのラッパー（要件 §3.7, §3.8）。</summary>
public partial class TextItemViewModel : ObservableObject
{
    [ObservableProperty]
    private string _value = string.Empty;
}
