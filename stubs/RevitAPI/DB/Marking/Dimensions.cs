// Stand-in for the Revit API (RevitAPI.dll): linear dimensions and their types. A dimension measures
// between its references along its line: each reference stands at the projection of its geometry on
// the line, the references are ordered along it, and each gap is a segment. Two references give one
// value and no segments, as in the host.
using System.Collections;

namespace Autodesk.Revit.DB;

public enum DimensionStyleType
{
    Linear,
    Angular,
    Radial,
    ArcLength,
    SpotElevation,
    SpotCoordinate,
    Diameter,
    SpotSlope,
    LinearFixed,
    AlignmentStationLabel,
}

public enum ElementTypeGroup
{
    LinearDimensionType,
    AngularDimensionType,
    RadialDimensionType,
    TextNoteType,
    GridType,
}

public partial class DimensionType : ElementType
{
    internal DimensionType() { }

    public DimensionStyleType StyleType { get; internal set; }

    /// <summary>Adds a dimension type to the document, as loading a template would.</summary>
    internal static DimensionType Make(Document document, string name, DimensionStyleType style = DimensionStyleType.Linear)
    {
        var type = document.AddElement(new DimensionType { StyleType = style });
        type.Name = name;
        return type;
    }
}

/// <summary>The text a dimension value or a segment carries besides the value.</summary>
public abstract partial class DimensionText
{
    private string _prefix = string.Empty, _suffix = string.Empty, _above = string.Empty, _below = string.Empty, _override = string.Empty;
    private XYZ _textPosition;

    internal abstract Element Owner { get; }

    public string Prefix { get => _prefix; set => Owner.Change(_prefix, value, v => _prefix = v); }

    public string Suffix { get => _suffix; set => Owner.Change(_suffix, value, v => _suffix = v); }

    public string Above { get => _above; set => Owner.Change(_above, value, v => _above = v); }

    public string Below { get => _below; set => Owner.Change(_below, value, v => _below = v); }

    public string ValueOverride { get => _override; set => Owner.Change(_override, value, v => _override = v); }

    public abstract XYZ Origin { get; }

    /// <summary>The text sits at the middle of its segment until it is moved.</summary>
    public XYZ TextPosition
    {
        get => _textPosition ?? Origin;
        set => Owner.Change(_textPosition, value, v => _textPosition = v);
    }

    public bool IsTextPositionAdjustable() => true;
}

public partial class DimensionSegment : DimensionText
{
    private readonly Dimension _dimension;
    private readonly int _index;

    internal DimensionSegment(Dimension dimension, int index)
    {
        _dimension = dimension;
        _index = index;
    }

    internal override Element Owner => _dimension;

    public double? Value => _dimension.Stations[_index + 1] - _dimension.Stations[_index];

    public override XYZ Origin => _dimension.At((_dimension.Stations[_index] + _dimension.Stations[_index + 1]) / 2);
}

public partial class DimensionSegmentArray : IEnumerable
{
    private readonly List<DimensionSegment> _items;

    internal DimensionSegmentArray(List<DimensionSegment> items) => _items = items;

    public int Size => _items.Count;

    public DimensionSegment this[int index] => _items[index];

    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public partial class Dimension : Element
{
    private readonly Line _line;
    private readonly ReferenceArray _references;
    private readonly ValueText _text;
    private List<DimensionSegment> _segments;

    internal Dimension(Line line, ReferenceArray references)
    {
        _line = line;
        _references = references;
        _text = new ValueText(this);
    }

    /// <summary>The dimension line: through the given line's origin along its direction.</summary>
    public Curve Curve => _line;

    public ReferenceArray References => _references;

    public DimensionType DimensionType => Document?.GetElement(GetTypeId()) as DimensionType;

    public int NumberOfSegments => _references.Size > 2 ? _references.Size - 1 : 0;

    public DimensionSegmentArray Segments =>
        new(_segments ??= Enumerable.Range(0, NumberOfSegments).Select(i => new DimensionSegment(this, i)).ToList());

    /// <summary>The value of a one-segment dimension; null when it has segments.</summary>
    public double? Value => NumberOfSegments == 0 ? Stations[1] - Stations[0] : null;

    public XYZ Origin => At((Stations[0] + Stations[^1]) / 2);

    public string Prefix { get => _text.Prefix; set => _text.Prefix = value; }

    public string Suffix { get => _text.Suffix; set => _text.Suffix = value; }

    public string Above { get => _text.Above; set => _text.Above = value; }

    public string Below { get => _text.Below; set => _text.Below = value; }

    public string ValueOverride { get => _text.ValueOverride; set => _text.ValueOverride = value; }

    public XYZ TextPosition { get => _text.TextPosition; set => _text.TextPosition = value; }

    public bool IsTextPositionAdjustable() => true;

    /// <summary>Where each reference stands along the line, in order.</summary>
    internal List<double> Stations =>
        _references.Cast<Reference>()
            .Select(r => (r.Point ?? throw new Exceptions.InvalidOperationException("A reference of the dimension has no geometry.")) - _line.Origin)
            .Select(d => d.DotProduct(_line.Direction)).OrderBy(s => s).ToList();

    internal XYZ At(double station) => _line.Origin + _line.Direction * station;

    private sealed class ValueText(Dimension owner) : DimensionText
    {
        internal override Element Owner => owner;

        public override XYZ Origin => owner.Origin;
    }
}
