using CalendarApp.ViewModels;

namespace CalendarApp.Services;

/// <summary>現在時刻の提供元（Today／Now）。</summary>
public interface IClock
{
    /// <summary>
    /// Current local date and time as supplied by the implementation.
    /// </summary>
    DateTime Now { get; }

    /// <summary>今日の日付。</summary>
    DateTime Today { get; }
}

/// <summary>
/// ダイアログ表示依存。ダイアログのオーナーウィンドウは実装側が持つ。
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// 予定の編集ダイアログを開く。
    /// 戻り値＝保存が行われたか。
    /// </summary>
    bool ShowEventEditor(EventEditViewModel vm);

    /// <summary>設定画面を開く。</summary>
    void ShowSettings();

    /// <summary>タグ管理画面を開く。</summary>
    void ShowTagManager();

    /// <summary>カテゴリ管理画面を開く。</summary>
    void ShowCategoryManager();

    /// <summary>検索結果を表示する。</summary>
    void ShowSearchResults(MainViewModel mainViewModel);

    /// <summary>
    /// 繰り返し予定の編集範囲を確認する（この回のみ／シリーズ全体／中止）。
    /// </summary>
    EditScope AskEditScope();

    /// <summary>
    /// 情報メッセージを表示する。
    /// </summary>
    void ShowInfo(string message, string title = "カレンダー通知アプリ");
}

/// <summary>編集スコープ。</summary>
public enum EditScope
{
    ThisOccurrence,
    Series,
    Cancel,
}
