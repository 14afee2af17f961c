/*
 * Forwards each editor button to the CategoryManagerViewModel taken from DataContext, after a
 * prompt or confirmation where needed. Each handler does nothing when there is no such view model
 * or, except for Add, no selected category.
 */
using System.Windows;
using System.Windows.Controls;
using CalendarApp.ViewModels;

namespace CalendarApp.Views
{
    public partial class CategoryManagerWindow : Window
    {
        public CategoryManagerWindow()
        {
            InitializeComponent();
        }

        private CategoryManagerViewModel? Vm => DataContext as CategoryManagerViewModel;

        private async void Add_Click(object sender, RoutedEventArgs e)
        {
            if (Vm == null)
            {
                return;
            }

            // A blank or whitespace-only answer adds nothing.
            string? name = InputDialog.Prompt(this, "分類を追加", "分類名を入力してください。", "");
            if (!string.IsNullOrWhiteSpace(name))
            {
                await Vm.AddAsync(name);
            }
        }

        private async void Rename_Click(object sender, RoutedEventArgs e)
        {
            // The category read here is the one renamed, whatever the selection is after the
            // dialog.
            var c = Vm?.Selected;
            if (c == null)
            {
                return;
            }

            string? next = InputDialog.Prompt(this, "名前変更", "新しい分類名:", c.Name);
            if (!string.IsNullOrWhiteSpace(next))
            {
                await Vm!.RenameAsync(c, next);
            }
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            var c = Vm?.Selected;
            if (c == null)
            {
                return;
            }

            var r = System.Windows.MessageBox.Show(this,
                $"分類「{c.Name}」を削除します。よろしいですか？\n（この色を使っている予定の色はそのまま残ります）",
                "確認", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (r == MessageBoxResult.Yes)
            {
                await Vm!.DeleteAsync(c);
            }
        }

        private async void Color_Click(object sender, RoutedEventArgs e)
        {
            var c = Vm?.Selected;
            // The colour is passed as the clicked button's Tag string.
            if (c == null || sender is not Button btn ||
                btn.Tag is not string color)
            {
                return;
            }

            // The button stays disabled while the call awaits, so repeat clicks cannot start
            // overlapping colour changes; finally re-enables it even if the call throws.
            btn.IsEnabled = false;
            try
            {
                // A false result means another category already uses this colour, so nothing was
                // changed and the user is told.
                if (!await Vm!.SetColorAsync(c, color))
                {
                    System.Windows.MessageBox.Show(this,
                        "その色は既に別の分類で使われています。別の色を選んでください。",
                        "分類の管理", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            finally
            {
                btn.IsEnabled = true;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
