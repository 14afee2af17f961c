namespace CalendarApp.ViewModels;

/// <summary>
/// 週・日ビューの時間グリッドの寸法。ブロックは MainViewModel.HourHeight で配置されるので、
/// ドラッグ時のピクセル→分の換算にも同じ値を使う。
/// </summary>
public static class DayViewLayout
{
    public const double HourHeight = MainViewModel.HourHeight;
    public const int TotalHours = 24;
}
