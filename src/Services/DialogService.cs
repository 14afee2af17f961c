/*
 * Opens the app's dialogs, child windows and message boxes on behalf of view models. The tag,
 * category and settings view models are resolved from the service container, so their callers
 * never construct views themselves. Each window takes as its owner whichever application window is
 * both active and visible, if one exists. Modal windows report the user's answer through
 * ShowDialog. The search results window is modeless and kept as a single instance that clears
 * itself when closed.
 */
using CalendarApp.ViewModels;
using CalendarApp.Views;
using Microsoft.Extensions.DependencyInjection;

namespace CalendarApp.Services;

// 子ダイアログの生成と表示を受け持つ実装。
// DIコンテナから VM を生成することで、VM から View への直接依存を排除する。
// 表示時は現在アクティブな（可視状態の）ウィンドウをオーナーとして拾い、親に対するモーダルにする。
public class DialogService : IDialogService
{
    private readonly IServiceProvider _serviceProvider;

    // 結果検索窓は単一インスタンスで使い回す。
    // 非モーダル表示にし、二重起動を避けるためここで参照を保持する。
    private SearchResultsWindow? _searchResultsWindow;

    public DialogService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    // 予定編集ダイアログを開き、OK で閉じられたかを返す。
    public bool ShowEventEditor(EventEditViewModel vm)
    {
        var editor = new EventEditWindow { DataContext = vm, Owner = GetActiveOwner() };
        // ShowDialog returns bool?, so a window closed without setting DialogResult yields null
        // and counts as false, the same as a cancel.
        return editor.ShowDialog() == true;
    }

    // MainViewModel を DataContext として結果検索窓を表示する。既に開いていれば前面に出す。
    public void ShowSearchResults(MainViewModel mainViewModel)
    {
        // A second request while the window is open only brings it to the front; the view model
        // passed this time is not applied again.
        if (_searchResultsWindow != null)
        {
            _searchResultsWindow.Activate();
            return;
        }

        _searchResultsWindow = new SearchResultsWindow
        {
            DataContext = mainViewModel,
            Owner = GetActiveOwner(),
        };
        // Clearing the field on close lets the next call create a fresh window, because a closed
        // WPF window cannot be shown again.
        _searchResultsWindow.Closed += (_, _) => _searchResultsWindow = null;
        _searchResultsWindow.Show();
    }

    // タグ管理ウィンドウを表示する。
    // DIコンテナから取得した TagManagerViewModel を view.DataContext にセットし、ViewModel 側の LoadAsync を実行する。
    public void ShowTagManager()
    {
        // GetRequiredService throws if this view model type is not registered in the container.
        var vm = _serviceProvider.GetRequiredService<TagManagerViewModel>();
        vm.LoadAsync();
        var view = new TagManagerWindow
        {
            DataContext = vm,
            Owner = GetActiveOwner()
        };
        view.ShowDialog();
    }

    // カテゴリ（色管理）ウィンドウを表示する。
    // DIコンテナから取得した CategoryManagerViewModel を view.DataContext にセットし、ViewModel 側の LoadAsync を実行する。
    public void ShowCategoryManager()
    {
        var vm = _serviceProvider.GetRequiredService<CategoryManagerViewModel>();
        vm.LoadAsync();
        var view = new CategoryManagerWindow
        {
            DataContext = vm,
            Owner = GetActiveOwner()
        };
        view.ShowDialog();
    }

    // 繰り返し予定編集の範囲を問うダイアログを表示し、ユーザの選択を返す。
    public EditScope AskEditScope()
    {
        var win = new RecurrenceScopeDialog { Owner = GetActiveOwner() };
        win.ShowDialog();
        // Result is read after ShowDialog returns, so it holds whatever the dialog set before it
        // closed.
        return win.Result;
    }

    // 情報ダイアログ（オーナーがあれば親子としてモーダル表示）。
    public void ShowInfo(string message, string title = "カレンダー通知アプリ")
    {
        var owner = GetActiveOwner();
        // MessageBox.Show has separate overloads with and without an owner window, hence the
        // branch on a null owner.
        if (owner != null)
            System.Windows.MessageBox.Show(owner, message, title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        else
            System.Windows.MessageBox.Show(message, title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    // 設定ウィンドウを表示する。
    // DIコンテナから取得した SettingsViewModel を view.DataContext にセットし、ViewModel 側の LoadAsync を実行する。
    public void ShowSettings()
    {
        var vm = _serviceProvider.GetRequiredService<SettingsViewModel>();
        vm.LoadAsync();
        var view = new SettingsWindow
        {
            DataContext = vm,
            Owner = GetActiveOwner()
        };
        view.ShowDialog();
    }

    // 現在アクティブな（＝フォーカスのある可視）ウィンドウをオーナー候補として返す。
    // 該当が無いときは null を返し、ダイアログをオーナーレスで表示させる。
    private static System.Windows.Window? GetActiveOwner()
        => System.Windows.Application.Current.Windows.OfType<System.Windows.Window>()
            .FirstOrDefault(w => w.IsActive && w.IsVisible);
}
