/*
 * Copies a category's id, name, color and sort order once at construction, so later edits to that
 * Category object do not show here; only the checked state raises change notifications.
 */
using CalendarApp.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalendarApp.ViewModels
{
    /// <summary>
    /// 予定ダイアログの「カテゴリ」チェックボックス1行。
    /// </summary>
    public partial class CategorySelectionViewModel : ObservableObject
    {
        public int Id { get; }
        public string Name { get; }
        public string ColorHex { get; }
        public int SortOrder { get; }

        [ObservableProperty]
        private bool _isSelected;

        /// <summary>元の割当順(複数カテゴリ予定の選択順を保つためのもの)。</summary>
        public int SelectionIndex { get; set; }

        public CategorySelectionViewModel(Category c)
        {
            Id = c.Id;
            Name = c.Name;
            ColorHex = c.ColorHex;
            SortOrder = c.SortOrder;
        }
    }
}
