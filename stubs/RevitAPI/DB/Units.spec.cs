// Stand-in for the Revit API (RevitAPI.dll): the project's display units (Document.GetUnits), their
// format options and symbol labels, and which specs carry units at all. The project shows lengths in
// millimetres, areas in square metres, volumes in cubic metres and angles in degrees.
namespace Autodesk.Revit.DB;

public partial class Definition
{
    /// <summary>The spec of the parameter's values; empty for text and plain numbers.</summary>
    internal ForgeTypeId DataType { get; set; }

    public ForgeTypeId GetDataType() => DataType ?? new ForgeTypeId();
}

public partial class Document
{
    private Units _units;

    public Units GetUnits() => _units ??= new Units();
}

public partial class Units
{
    private readonly Dictionary<ForgeTypeId, FormatOptions> _options = new()
    {
        [SpecTypeId.Length] = new FormatOptions(UnitTypeId.Millimeters, "mm"),
        [SpecTypeId.Area] = new FormatOptions(UnitTypeId.SquareMeters, "m²"),
        [SpecTypeId.Volume] = new FormatOptions(UnitTypeId.CubicMeters, "m³"),
        [SpecTypeId.Angle] = new FormatOptions(UnitTypeId.Degrees, "°"),
        [SpecTypeId.Mass] = new FormatOptions(UnitTypeId.Kilograms, "kg"),
    };

    public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
        _options.TryGetValue(specTypeId, out var o)
            ? o
            : throw new Exceptions.ArgumentException($"The spec '{specTypeId}' has no format options here.");
}

public partial class FormatOptions
{
    private readonly ForgeTypeId _unit;
    private readonly ForgeTypeId _symbol;

    public FormatOptions(ForgeTypeId unitTypeId, string symbol)
    {
        _unit = unitTypeId;
        _symbol = new ForgeTypeId("autodesk.unit.symbol:" + symbol);
    }

    public ForgeTypeId GetUnitTypeId() => _unit;

    public ForgeTypeId GetSymbolTypeId() => _symbol;
}

public static partial class LabelUtils
{
    /// <summary>The symbol as the user sees it: the text after the id's prefix.</summary>
    public static string GetLabelForSymbol(ForgeTypeId symbolTypeId) => symbolTypeId.TypeId.Split(':').Last();
}

public static partial class UnitUtils
{
    /// <summary>True for specs whose values carry units (lengths, areas, ...); false for text, yes/no, plain numbers.</summary>
    public static bool IsMeasurableSpec(ForgeTypeId specTypeId) =>
        specTypeId != null && specTypeId.TypeId.StartsWith("autodesk.spec.aec:") && specTypeId != SpecTypeId.Boolean.YesNo;
}

/// <summary>What a family's part type says it is (the fitting kinds the host knows).</summary>
public enum PartType
{
    Undefined = 0,
    Normal = 1,
    DuctMounted = 2,
    JunctionBox = 3,
    AttachesTo = 4,
    BreaksInto = 5,
    Elbow = 6,
    Tee = 7,
    Transition = 8,
    Cross = 9,
    Cap = 10,
    TapPerpendicular = 11,
    TapAdjustable = 12,
    Offset = 13,
    Union = 14,
}
