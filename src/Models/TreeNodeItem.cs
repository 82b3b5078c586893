using System.Collections.ObjectModel;

namespace FolderRegistryScanner.Models;

/// <summary>
/// A node of the tree view: a folder or key on the way to a change, or the change itself as a leaf.
/// </summary>
public class TreeNodeItem
{
    public string Name       { get; set; } = string.Empty;
    public string FullPath   { get; set; } = string.Empty;
    public string ChangeType { get; set; } = string.Empty;
    public string OldValue   { get; set; } = string.Empty;
    public string NewValue   { get; set; } = string.Empty;
    public string Timestamp  { get; set; } = string.Empty;
    public bool   IsLeaf     { get; set; }
    public ObservableCollection<TreeNodeItem> Children { get; } = new();
}
