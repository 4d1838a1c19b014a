// Stand-in for the Revit API (RevitAPI.dll): a loaded family's own document and its types. A family
// may keep its family document (its view, texts, lines and types), as the family file holds it;
// EditFamily (Family.nonmod.cs) then opens that document. What an editor commits in it stays there.
namespace Autodesk.Revit.DB;

public partial class Family
{
    /// <summary>The family's own document; made on first edit with one type per loaded symbol.</summary>
    internal Document FamilyDocument { get; set; }

    /// <summary>A family document with a view at 1:1 and one family type per symbol of the family.</summary>
    internal Document MakeFamilyDocument()
    {
        var famDoc = new Document { IsFamilyDocument = true, Title = Name };
        famDoc.SetFamilyManager(new FamilyManager(InstanceParameters.Select(p => new FamilyParameter(p.Name))) { Owner = famDoc });
        using (var t = new Transaction(famDoc, "family"))
        {
            t.Start();
            var level = Level.Create(famDoc, 0);
            var view = ViewPlan.Create(famDoc, ViewFamilyType.Make(famDoc, "Family View", ViewFamily.FloorPlan).Id, level.Id);
            view.Scale = 1;
            foreach (var id in GetFamilySymbolIds()) famDoc.FamilyManager.NewType(Document.GetElement(id).Name);
            t.Commit();
        }
        return FamilyDocument = famDoc;
    }
}

public partial class Document
{
    internal void SetFamilyManager(FamilyManager familyManager) => FamilyManager = familyManager;
}

public partial class FamilyType
{
    internal FamilyType(string name) => Name = name;

    public string Name { get; }
}

public class FamilyTypeSet : IEnumerable<FamilyType>
{
    private readonly List<FamilyType> _items;

    internal FamilyTypeSet(IEnumerable<FamilyType> items) => _items = items.ToList();

    public int Size => _items.Count;

    public IEnumerator<FamilyType> GetEnumerator() => _items.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class FamilyManager
{
    private readonly List<FamilyType> _types = new();
    private FamilyType _current;

    /// <summary>The family document whose types these are; changes need its open transaction.</summary>
    internal Document Owner { get; init; }

    public FamilyTypeSet Types => new(_types);

    /// <summary>The type the family document shows; set only inside a transaction.</summary>
    public FamilyType CurrentType
    {
        get => _current;
        set
        {
            Owner?.EnsureModifiable();
            if (value == null || !_types.Contains(value)) throw new Exceptions.ArgumentException("The type is not of this family.");
            _current = value;
        }
    }

    public FamilyType NewType(string typeName)
    {
        Owner?.EnsureModifiable();
        if (string.IsNullOrEmpty(typeName) || _types.Any(t => t.Name == typeName)) throw new Exceptions.ArgumentException("The type name is empty or taken.");
        var type = new FamilyType(typeName);
        _types.Add(type);
        _current = type;
        return type;
    }
}

public partial class TextElementType : ElementType
{
    internal TextElementType() { }
}

public partial class TextElement
{
    public TextElementType Symbol => Document?.GetElement(GetTypeId()) as TextElementType;

    /// <summary>Text height on paper, feet: its type's size.</summary>
    public double Height => (Symbol as TextNoteType)?.Size ?? 2.5 / 304.8;

    /// <summary>Width of the text on paper, feet, by its length, as the view box measures it.</summary>
    public double Width => Height * 0.7 * Math.Max(1, Text.Length);
}

public partial class IndependentTag
{
    private TagOrientation _orientation;

    public TagOrientation TagOrientation
    {
        get => _orientation;
        set => Change(_orientation, value, v => _orientation = v);
    }
}
