using System.Collections.Generic;
using LorroFen.Core.Specification;

namespace LorroFen.Services.GALVODOR.Specification3;

/// <summary>Per-type rollup: element count and sample snapshots.</summary>
public sealed class TypeOverview
{
    /// <summary>
    /// Defaults to empty rather than null so the interface can bind without null checks.
    /// </summary>
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Count covers all elements of the type, while Samples holds only example snapshots, so it can
    /// be larger than Samples.Count.
    /// </summary>
    public int Count { get; set; }
    /// <summary>
    /// Get-only list, so callers fill it in place instead of replacing it.
    /// </summary>
    public List<ElementSnapshot> Samples { get; } = new();
}

/// <summary>A parameter available for a category, with its type/instance and numeric flags and unit.</summary>
public sealed class SpecParameterInfo
{
    public SpecParameterInfo(string name, bool isType, bool isNumeric, string unit)
    {
        // All values are fixed at construction and the object cannot change afterwards.
        Name = name; IsType = isType; IsNumeric = isNumeric; Unit = unit;
    }

    public string Name { get; }
    public bool IsType { get; }
    public bool IsNumeric { get; }
    /// <summary>Unit symbol of the parameter.</summary>
    public string Unit { get; }
}

/// <summary>Per-category overview: count plus a per-type breakdown, plus the category's parameters.</summary>
public sealed class CategoryOverview
{
    public SpecCategory Category { get; set; }
    /// <summary>
    /// Total for the category, which the per-type counts break down further.
    /// </summary>
    public int Count { get; set; }
    public List<TypeOverview> Types { get; } = new();
    public List<SpecParameterInfo> Parameters { get; } = new();
}

/// <summary>Scan result: one overview per category plus the selection's count.</summary>
public sealed class SpecOverview
{
    /// <summary>
    /// Count of the user's selection, kept apart from the per-category totals.
    /// </summary>
    public int SelectionCount { get; set; }
    public List<CategoryOverview> Categories { get; } = new();
}
