/*
 * Keeps an observable list of categories loaded from the category service plus a current
 * selection, and sends add, rename, recolor and delete through that service. Each changing method
 * awaits the service call, then reloads the whole list with LoadAsync, then asks the app to sync
 * soon. Because a reload refills the list with the objects the service returns, selection is
 * restored by id rather than by reference.
 */
using CalendarApp.Models;
using CalendarApp.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace CalendarApp.ViewModels
{
    /// <summary>
    /// カテゴリ管理画面のViewModel。追加・削除・名前変更・色変更を行う。
    /// </summary>
    public partial class CategoryManagerViewModel : ObservableObject
    {
        private readonly CategoryService _service;

        public ObservableCollection<Category> Categories { get; } = new();

        [ObservableProperty]
        private Category? _selected;

        /// <summary>
        /// Sixteen colors; AddAsync gives a new category the first one no existing category uses.
        /// </summary>
        public List<string> Palette { get; } = new()
        {
            "#2D7DD2", "#3B8EE0", "#00BCD4", "#1ABC9C", "#27AE60", "#8BC34A", "#F1C40F", "#E67E22",
            "#E74C3C", "#E91E63", "#9B59B6", "#673AB7", "#34495E", "#7F8C8D", "#8D6E63", "#607D8B"
        };

        public CategoryManagerViewModel(CategoryService service)
        {
            _service = service;
        }

        public async Task LoadAsync()
        {
            // The selected id is captured before the list is cleared so the same category can be
            // picked among the reloaded objects; if it is gone, the first category is chosen, or
            // null when the list is empty.
            var selId = Selected?.Id;
            Categories.Clear();
            foreach (var c in await _service.GetAllAsync())
                Categories.Add(c);
            Selected = Categories.FirstOrDefault(c => c.Id == selId) ?? Categories.FirstOrDefault();
        }

        public async Task AddAsync(string name)
        {
            // Colors are compared ignoring case, so a stored "#2d7dd2" counts as using the first
            // palette entry; once all sixteen are taken, the first palette color is reused.
            var used = Categories.Select(c => c.ColorHex).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var color = Palette.FirstOrDefault(p => !used.Contains(p)) ?? Palette[0];
            var created = await _service.CreateAsync(name, color);
            await LoadAsync();
            // Replaces the selection LoadAsync restored with the newly created category, found by
            // its id.
            Selected = Categories.FirstOrDefault(c => c.Id == created.Id);
            App.RequestSyncSoon();
        }

        public async Task RenameAsync(Category cat, string name)
        {
            await _service.RenameAsync(cat.Id, name);
            await LoadAsync();
            App.RequestSyncSoon();
        }

        /// <summary>戻り値: 色が他のカテゴリと重複して拒否した場合 false。</summary>
        public async Task<bool> SetColorAsync(Category cat, string hex)
        {
            // Checked only against the loaded list and excluding the category itself, so
            // re-applying its own color passes; a clash returns false before anything is saved or
            // synced.
            bool conflict = Categories.Any(c => c.Id != cat.Id
                && string.Equals(c.ColorHex, hex, StringComparison.OrdinalIgnoreCase));
            if (conflict) return false;

            await _service.RecolorAsync(cat.Id, hex, reassignEvents: true);
            await LoadAsync();
            App.RequestSyncSoon();
            return true;
        }

        public async Task DeleteAsync(Category cat)
        {
            await _service.DeleteAsync(cat.Id);
            await LoadAsync();
            App.RequestSyncSoon();
        }
    }
}
