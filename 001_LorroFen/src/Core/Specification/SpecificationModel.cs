using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.Specification;

/// <summary>A number together with its unit, as the host reports it.</summary>
public sealed class NumericValue
{
    public NumericValue(double value, string unit)
    {
        Value = value;
        Unit = unit;
    }

    public double Value { get; }
    public string Unit { get; }
}

/// <summary>
/// What a specification line may be built from, read off one element.
/// </summary>
public sealed class ElementSnapshot
{
    public long Id { get; set; }

    /// <summary>A stable key for the specification TYPE this element belongs to: one line per key,
    /// the instances counted under it.</summary>
    public string TypeKey { get; set; } = string.Empty;

    /// <summary>The human-readable type name.</summary>
    public string TypeName { get; set; } = string.Empty;

    public SpecCategory Category { get; set; }

    /// <summary>
    /// Parameter names are looked up ignoring case.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, string?> Values { get; set; }
        = new(System.StringComparer.OrdinalIgnoreCase);

    public System.Collections.Generic.Dictionary<string, NumericValue> Numbers { get; set; }
        = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Length along the axis, m.</summary>
    public double? LengthM { get; set; }
    /// <summary>Surface area, m².</summary>
    public double? AreaM2 { get; set; }

    public List<SpecLine> CurrentExtras { get; set; } = new();

    // ─────────────────────────  geometry  ─────────────────────────

    /// <summary>Outer pipe diameter, mm.</summary>
    public double? OuterDiameterMm { get; set; }
    /// <summary>Inner pipe diameter, mm.</summary>
    public double? InnerDiameterMm { get; set; }
    /// <summary>Nominal diameter, mm.</summary>
    public double? NominalDiameterMm { get; set; }

    /// <summary>Duct shape, for the metal-thickness table.</summary>
    public DuctShape Shape { get; set; }
    public double? WidthMm { get; set; }
    public double? HeightMm { get; set; }
    public double? DiameterMm { get; set; }
    /// <summary>The biggest main connector, mm — the fallback size for the metal-thickness table.</summary>
    public double? MaxConnectorSizeMm { get; set; }

    /// <summary>The size text as the element reports it, raw, before any cleaning.</summary>
    public string? SizeText { get; set; }

    /// <summary>Angle between connectors, degrees.</summary>
    public double? AngleDegrees { get; set; }

    /// <summary>Bend, tee or cross.</summary>
    public FittingKind FittingKind { get; set; }

    /// <summary>System classification name — decides, with the insulation type, whether a duct counts as special.</summary>
    public string? SystemName { get; set; }
    public string? InsulationType { get; set; }
    public double? InsulationThicknessMm { get; set; }

    /// <summary>True when the host element is a fitting.</summary>
    public bool HostIsFitting { get; set; }
    /// <summary>The fitting kind of the host.</summary>
    public FittingKind HostFittingKind { get; set; }
    public double? HostOuterDiameterMm { get; set; }
    /// <summary>Length along the host's axis, m.</summary>
    public double? HostAxisLengthM { get; set; }

    /// <summary>For insulation and liner: the host's angle and shape.</summary>
    public double? HostAngleDegrees { get; set; }
    public DuctShape HostShape { get; set; }
    /// <summary>The host's perimeter, mm.</summary>
    public double? HostPerimeterMm { get; set; }
    public string? HostName { get; set; }

    /// <summary>The host element's id.</summary>
    public long? HostId { get; set; }

    // ──────────────────── write path — what the element's parameters will accept  ─────────────────────

    /// <summary>Why the name cannot be written: the parameter is missing or read-only on this element. Null = writable.</summary>
    public string? NameUnwritableReason { get; set; }
    /// <summary>Why the quantity cannot be written.</summary>
    public string? QuantityUnwritableReason { get; set; }
    /// <summary>The name the element currently carries.</summary>
    public string? CurrentName { get; set; }
    /// <summary>The quantity the element currently carries.</summary>
    public double? CurrentQuantity { get; set; }

    public bool NameWritable { get; set; } = true;
    public bool QuantityWritable { get; set; } = true;

    public string? BorrowedBy { get; set; }
}

/// <summary>
/// A row of the sortament: a diameter the manufacturer ships, with its standard lengths.
/// </summary>
public sealed class SortamentDiameter
{
    /// <summary>Outer diameter, mm.</summary>
    public double? OuterDiameterMm { get; set; }
    public double? WallMm { get; set; }
    public double? NominalDiameter { get; set; }
    public List<double> LengthsMm { get; set; } = new();
}

public sealed class PipeSortament
{
    /// <summary>The sortament row for an element's sizes — by outer diameter within 0.6 mm, the closest wall first, else by nominal diameter — or null when none is listed.</summary>
    public SortamentDiameter? Find(double? outerDiameterMm, double? wallMm = null, double? nominalDiameter = null)
    {
        // Rows with no positive standard length are never offered as a match.
        var pipes = Diameters.Where(d => d.LengthsMm.Any(l => l > 0)).ToList();

        if (outerDiameterMm is > 0)
        {
            // With no wall given, every row within 0.6 mm of the outer diameter ties and keeps its
            // listed order.
            var byOuter = pipes
                .Where(d => d.OuterDiameterMm is { } o && System.Math.Abs(o - outerDiameterMm.Value) <= 0.6)
                .OrderBy(d => wallMm is not null && d.WallMm is not null
                    ? System.Math.Abs(d.WallMm.Value - wallMm.Value) : 0)
                .FirstOrDefault();
            if (byOuter is not null)
                return byOuter;
        }

        return nominalDiameter is > 0
            ? pipes.FirstOrDefault(d => d.NominalDiameter is { } n && System.Math.Abs(n - nominalDiameter.Value) < 0.5)
            : null;
    }
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Material { get; set; } = string.Empty;
    /// <summary>Freeform — where the figures come from, nothing is claimed about them.</summary>
    public string Note { get; set; } = string.Empty;
    public bool Socket { get; set; } = true;
    public List<SortamentDiameter> Diameters { get; set; } = new();
}

/// <summary>
/// What to buy in order to cover a length: standard pieces, the count of each, and the waste
/// they leave.
/// </summary>
public sealed class PiecePlan
{
    public PiecePlan(IReadOnlyList<PiecePart> parts, double wasteMm)
    {
        Parts = parts;
        WasteMm = wasteMm;
    }

    public IReadOnlyList<PiecePart> Parts { get; }
    /// <summary>Leftover cut off, mm.</summary>
    public double WasteMm { get; }
    /// <summary>
    /// The total count of pieces of every length in the plan.
    /// </summary>
    public int Count => Parts.Sum(p => p.Count);
}

public sealed class PiecePart
{
    public PiecePart(double lengthMm, int count)
    {
        LengthMm = lengthMm;
        Count = count;
    }

    public double LengthMm { get; }
    public int Count { get; }
}
