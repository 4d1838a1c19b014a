// Stand-in for the Revit API (RevitAPI.dll): text notes, text note types, detail curves, line styles
// (graphics styles) and the default types of a document. Text notes and detail curves belong to the
// view they are drawn in.
namespace Autodesk.Revit.DB;

public enum HorizontalTextAlignment
{
    Left,
    Center,
    Right,
}

public enum GraphicsStyleType
{
    Projection,
    Cut,
}

public partial class TextNoteType : TextElementType
{
    internal TextNoteType() { }

    /// <summary>Text height on paper, feet.</summary>
    internal double Size { get; set; } = 2.5 / 304.8;
}

public partial class TextElement : Element
{
    private XYZ _coord = XYZ.Zero;
    private HorizontalTextAlignment _alignment;

    internal TextElement() { }

    public string Text { get; internal set; } = string.Empty;

    public XYZ Coord
    {
        get => _coord;
        set => Change(_coord, value, v => _coord = v);
    }

    public HorizontalTextAlignment HorizontalAlignment
    {
        get => _alignment;
        set => Change(_alignment, value, v => _alignment = v);
    }

    /// <summary>The text's extent in its view: height by its type, width by its length, around Coord.</summary>
    public override BoundingBoxXYZ get_BoundingBox(View view)
    {
        var owner = Document.GetElement(OwnerViewId) as View;
        var size = (Document.GetElement(GetTypeId()) as TextNoteType)?.Size ?? 2.5 / 304.8;
        var scale = owner is ViewSheet ? 1 : Math.Max(1, owner?.Scale ?? 1);
        var h = size * scale;
        var w = h * 0.7 * Math.Max(1, Text.Length);
        var left = HorizontalAlignment switch
        {
            HorizontalTextAlignment.Center => Coord.X - w / 2,
            HorizontalTextAlignment.Right => Coord.X - w,
            _ => Coord.X,
        };
        return new BoundingBoxXYZ { Min = new XYZ(left, Coord.Y - h, Coord.Z), Max = new XYZ(left + w, Coord.Y, Coord.Z) };
    }

    internal override bool DependsOn(Element element) => element.Id == OwnerViewId;
}

public partial class TextNote : TextElement
{
    internal TextNote() { }

    public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
    {
        if (document.GetElement(viewId) is not View) throw new Exceptions.ArgumentException("The view is not in the document.");
        if (document.GetElement(typeId) is not TextNoteType) throw new Exceptions.ArgumentException("The type is not a text note type.");
        if (string.IsNullOrEmpty(text)) throw new Exceptions.ArgumentException("The text is empty.");
        var note = new TextNote { OwnerViewId = viewId, Text = text };
        note.SetTypeId(typeId);
        document.AddElement(note);
        note.Coord = position;
        return note;
    }
}

public partial class GraphicsStyle : Element
{
    internal GraphicsStyle() { }

    public Category GraphicsStyleCategory { get; internal set; }

    public GraphicsStyleType GraphicsStyleType { get; internal set; }

    /// <summary>A line style for a test model: a subcategory of Lines with its projection style.</summary>
    internal static GraphicsStyle Make(Document document, string name)
    {
        var lines = document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
        var style = new GraphicsStyle { GraphicsStyleCategory = new Category(BuiltInCategory.INVALID, name, CategoryType.Annotation) { Parent = lines } };
        document.AddElement(style);
        style.Name = name;
        return style;
    }
}

public partial class CurveElement : Element
{
    private Element _lineStyle;

    internal CurveElement() { }

    public Curve GeometryCurve { get; internal set; }

    /// <summary>Only a line style (a graphics style of the Lines category) is accepted.</summary>
    public Element LineStyle
    {
        get => _lineStyle;
        set
        {
            if (value is not GraphicsStyle { GraphicsStyleCategory.Parent.BuiltInCategory: BuiltInCategory.OST_Lines })
                throw new Exceptions.ArgumentException("The element is not a line style.");
            Change(_lineStyle, value, v => _lineStyle = v);
        }
    }

    internal override bool DependsOn(Element element) => element.Id == OwnerViewId;
}

public partial class DetailCurve : CurveElement
{
    internal DetailCurve() { }
}

public partial class Category
{
    public Category Parent { get; internal set; }
}
