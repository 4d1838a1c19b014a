using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.Models.Common.ExportSheets;

/// <summary>
/// A row of the sheet tree: a browser folder (group) or a sheet. A group's check state follows its
/// sheets: checked when all are, unchecked when none are, null in between; checking a group checks
/// every sheet under it.
/// </summary>
public sealed class SheetTreeNode : ObservableObject
{
    private bool? _isChecked = false;
    private bool _isRowSelected;
    private bool _isVisible = true;

    private SheetTreeNode(string number, string name, SheetExportItem item)
    {
        Number = number;
        Name = name;
        Item = item;
    }

    public static SheetTreeNode Group(string name) => new(string.Empty, name, null);

    public static SheetTreeNode Sheet(SheetExportItem item) => new(item.Number, item.Name, item);

    public string Number { get; }

    public string Name { get; }

    /// <summary>The sheet of a sheet row; null for a group.</summary>
    public SheetExportItem Item { get; }

    public bool IsSheet => Item != null;

    public SheetTreeNode Parent { get; private set; }

    public ObservableCollection<SheetTreeNode> Children { get; } = new();

    public void Add(SheetTreeNode child)
    {
        child.Parent = this;
        Children.Add(child);
    }

    public bool? IsChecked
    {
        get => _isChecked;
        set
        {
            // A click on an indeterminate group box sends null; it checks the group.
            var state = value ?? true;
            if (IsSheet)
            {
                if (!SetProperty(ref _isChecked, state)) return;
            }
            else
            {
                foreach (var child in Children) child.IsChecked = state;
                SetProperty(ref _isChecked, state, nameof(IsChecked));
            }
            Parent?.Recount();
        }
    }

    public bool IsRowSelected
    {
        get => _isRowSelected;
        set => SetProperty(ref _isRowSelected, value);
    }

    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    /// <summary>The sheets under this row (the row itself when it is a sheet), in tree order.</summary>
    public IEnumerable<SheetTreeNode> Leaves() =>
        IsSheet ? new[] { this } : Children.SelectMany(c => c.Leaves());

    private void Recount()
    {
        var leaves = Leaves().ToList();
        bool? state = leaves.Count > 0 && leaves.All(l => l.IsChecked == true) ? true
            : leaves.Any(l => l.IsChecked == true) ? null : false;
        if (SetProperty(ref _isChecked, state, nameof(IsChecked)))
            Parent?.Recount();
    }
}
