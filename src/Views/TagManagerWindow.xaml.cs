/*
 * Code-behind for the tag tree manager window, turning menu and button clicks into prompts and
 * confirmations and handing the actual changes to the TagManagerViewModel found in DataContext.
 * Each handler returns without action when no such view model is attached or a dialog yields
 * nothing. Tree selection is copied into the view model, and a command targets the row carried by
 * the sender when there is one, otherwise that selection.
 */
using CalendarApp.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace CalendarApp.Views
{
    public partial class TagManagerWindow : Window
    {
        public TagManagerWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Evaluated on every access, so a DataContext replaced after construction is picked up;
        /// null when it holds any other type.
        /// </summary>
        private TagManagerViewModel? Vm => DataContext as TagManagerViewModel;

        /// <summary>メニュー/ボタンが右クリック行を指す場合はそれ、無ければ選択行を対象にする。</summary>
        private TagTreeNodeViewModel? GetTarget(object sender)
        {
            // When the sender's DataContext is a tree node, that node wins even if another row is
            // selected.
            if (sender is FrameworkElement fe && fe.DataContext is TagTreeNodeViewModel clicked)
                return clicked;
            return Vm?.Selected;
        }

        private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (Vm != null)
                Vm.Selected = e.NewValue as TagTreeNodeViewModel;
        }

        private async void NewRoot_Click(object sender, RoutedEventArgs e)
        {
            if (Vm == null) return;
            string? name = InputDialog.Prompt(this, "新規タグ", "タグ名を入力してください。");
            // Only a null result stops here; any other string is passed to the view model
            // unchecked.
            if (name is null) return;
            await Vm.CreateRootAsync(name);
        }

        private async void NewChild_Click(object sender, RoutedEventArgs e)
        {
            if (Vm == null) return;
            var target = GetTarget(sender);
            // Unlike rename and delete, which return silently, a missing parent shows an
            // information message first.
            if (target == null)
            {
                MessageBox.Show(this, "親にするタグを選択してください。", "タグ管理",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string? name = InputDialog.Prompt(this, "この下に新規作成", $"「{target.Name}」の下に作成するタグ名:");
            if (name is null) return;
            await Vm.CreateChildAsync(target, name);
        }

        private async void Rename_Click(object sender, RoutedEventArgs e)
        {
            if (Vm == null) return;
            var target = GetTarget(sender);
            if (target == null) return;
            // The current name is passed as an extra argument to the prompt.
            string? name = InputDialog.Prompt(this, "名前変更", "新しいタグ名:", target.Name);
            if (name is null) return;
            await Vm.RenameAsync(target, name);
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (Vm == null) return;
            var target = GetTarget(sender);
            if (target == null) return;

            var confirm = MessageBox.Show(this,
                $"「{target.Name}」と、その配下のタグをすべて削除します。よろしいですか？",
                "確認", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Only an explicit Yes proceeds; the view model deletes the node and its descendants
            // only after this check.
            if (confirm != MessageBoxResult.Yes) return;

            await Vm.DeleteAsync(target);
        }

        /// <summary>
        /// Closes the window without touching the view model.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
