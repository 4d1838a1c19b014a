// Stand-in for the Revit API (RevitAPI.dll): categories. A built-in category's id is its enum value.
using System.Collections;

namespace Autodesk.Revit.DB;

public enum CategoryType
{
    Invalid,
    Model,
    Annotation,
    Internal,
    AnalyticalModel,
}

public partial class Category
{
    internal Category(BuiltInCategory builtInCategory, string name, CategoryType categoryType)
    {
        Id = new ElementId((long)builtInCategory);
        BuiltInCategory = builtInCategory;
        Name = name;
        CategoryType = categoryType;
    }

    public ElementId Id { get; }

    public BuiltInCategory BuiltInCategory { get; }

    public string Name { get; }

    public CategoryType CategoryType { get; }

    public bool AllowsBoundParameters => CategoryType == CategoryType.Model;

    public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.Settings.Categories.get_Item(categoryId);

    public static Category GetCategory(Document document, ElementId categoryId) =>
        document.Settings.Categories.Cast<Category>().FirstOrDefault(c => c.Id == categoryId);
}

/// <summary>The categories of a document: one per built-in category.</summary>
public class Categories : IEnumerable<Category>
{
    private readonly Dictionary<BuiltInCategory, Category> _items = new();

    internal Categories()
    {
        foreach (var bic in Enum.GetValues<BuiltInCategory>().Where(b => b != BuiltInCategory.INVALID))
        {
            // The name is the enum name without its OST_ prefix, unlike Revit, which gives the
            // displayed, localized name, such as Spaces for OST_MEPSpaces.
            var name = bic.ToString().Substring(4);
            // The type is guessed from the name in this stub, while Revit keeps each category's
            // own type.
            var type = name is "Grids" or "Levels" or "Sections" or "TitleBlocks" or "Lines" or "CLines" or "InvisibleLines" || name.EndsWith("Tags")
                ? CategoryType.Annotation : CategoryType.Model;
            _items[bic] = new Category(bic, name, type);
        }
    }

    public int Size => _items.Count;

    public Category get_Item(BuiltInCategory categoryId) => _items.TryGetValue(categoryId, out var c) ? c : null;

    public IEnumerator<Category> GetEnumerator() => _items.Values.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Settings
{
    internal Settings() { }

    public Categories Categories { get; } = new();
}
