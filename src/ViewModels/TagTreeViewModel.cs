/*
 * Turns a flat tag list into a tree of selectable, expandable nodes. Build links each tag to its
 * parent by id, then walks each root to sum usage counts over subtrees and to set depths. Flatten
 * then walks the result depth-first for list display.
 */
using System.Collections.ObjectModel;
using CalendarApp.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalendarApp.ViewModels;

public partial class TagTreeNodeViewModel(int id, string name, int? parentId) : ObservableObject
{
    public int Id { get; } = id;
    public string Name { get; } = name;
    public int? ParentId { get; } = parentId;
    public int Depth { get; set; }
    public int SubtreeUsage { get; set; }
    /// <summary>
    /// A tag counts as unused only when it and all its descendants have zero uses.
    /// </summary>
    public bool IsUnused => SubtreeUsage == 0;

    public ObservableCollection<TagTreeNodeViewModel> Children { get; } = [];

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isExpanded = true;
}

public static class TagTreeBuilder
{
    /// <summary>
    /// フラットなタグリストからツリーを構築し、
    /// 各ノードの SubtreeUsage（自身＋全子孫の使用数の累計）を計算する。
    /// </summary>
    public static List<TagTreeNodeViewModel> Build(
        IEnumerable<Tag> allTags,
        IReadOnlyDictionary<int, int>? usageCounts = null,
        ISet<int>? selectedIds = null)
    {
        // Duplicate tag ids make ToDictionary throw.
        var nodeMap = allTags.ToDictionary(
            t => t.Id,
            t => new TagTreeNodeViewModel(t.Id, t.Name, t.ParentId) { IsSelected = selectedIds?.Contains(t.Id) == true });

        var roots = new List<TagTreeNodeViewModel>();
        foreach (var tag in allTags)
        {
            var node = nodeMap[tag.Id];
            // Tags whose parent id isn't in the list become roots instead of being dropped.
            if (tag.ParentId.HasValue && nodeMap.TryGetValue(tag.ParentId.Value, out var parent))
                parent.Children.Add(node);
            else
                roots.Add(node);
        }

        // 使用数を集計し Depth を設定
        foreach (var root in roots)
        {
            ComputeUsage(root, usageCounts);
            SetDepth(root, 0);
        }

        return roots;
    }

    private static void SetDepth(TagTreeNodeViewModel node, int depth)
    {
        node.Depth = depth;
        foreach (var child in node.Children)
            SetDepth(child, depth + 1);
    }

    private static int ComputeUsage(TagTreeNodeViewModel node, IReadOnlyDictionary<int, int>? counts)
    {
        // Tags missing from counts, or a null counts map, count as zero.
        var self = counts != null && counts.TryGetValue(node.Id, out var c) ? c : 0;
        var children = 0;
        foreach (var child in node.Children)
            children += ComputeUsage(child, counts);
        // E.g. a parent used 2 times, with children used 3 and 0 times, gets 5.
        node.SubtreeUsage = self + children;
        return node.SubtreeUsage;
    }

    /// <summary>ツリーを深さ優先でフラット化する。</summary>
    public static IEnumerable<TagTreeNodeViewModel> Flatten(IEnumerable<TagTreeNodeViewModel> roots)
    {
        foreach (var node in roots)
        {
            yield return node;
            // Parents come before their children, and siblings keep their list order.
            foreach (var child in Flatten(node.Children))
                yield return child;
        }
    }
}
