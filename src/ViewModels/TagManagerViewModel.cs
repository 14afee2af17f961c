/*
 * Backs a tag manager screen. Each create, rename or delete goes through TagService, then the
 * whole tag tree is rebuilt from fresh tags and usage counts, and a sync is requested. Nodes are
 * replaced on every reload, so node references held from before it, such as Selected, no longer
 * belong to Roots.
 */
using System.Collections.ObjectModel;
using CalendarApp.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalendarApp.ViewModels;

public partial class TagManagerViewModel(TagService tagService) : ObservableObject
{
    public ObservableCollection<TagTreeNodeViewModel> Roots { get; } = [];

    [ObservableProperty]
    private TagTreeNodeViewModel? _selected;

    public async Task LoadAsync()
    {
        var tags  = await tagService.GetAllAsync();
        var counts = await tagService.GetUsageCountsAsync();
        // Both queries finish before Roots is cleared, so the tree isn't left empty while
        // awaiting.
        Roots.Clear();
        foreach (var root in TagTreeBuilder.Build(tags, counts))
            Roots.Add(root);
    }

    public async Task CreateRootAsync(string name)
    {
        await tagService.CreateAsync(name);
        await LoadAsync();
        App.RequestSyncSoon();
    }

    public async Task CreateChildAsync(TagTreeNodeViewModel parent, string name)
    {
        await tagService.CreateAsync(name, parent.Id);
        await LoadAsync();
        App.RequestSyncSoon();
    }

    public async Task RenameAsync(TagTreeNodeViewModel node, string name)
    {
        await tagService.RenameAsync(node.Id, name);
        await LoadAsync();
        App.RequestSyncSoon();
    }

    public async Task DeleteAsync(TagTreeNodeViewModel node)
    {
        await tagService.DeleteAsync(node.Id);
        await LoadAsync();
        App.RequestSyncSoon();
    }
}
