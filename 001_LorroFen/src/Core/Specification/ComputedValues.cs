using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LorroFen.Core.Specification;

/// <summary>
/// Specification parameters that are not copied from one element: they are derived — from the
/// size text, from the connectors, from measured lengths.  One place, so that the value is
/// the same wherever it is used.
/// </summary>
public static class ComputedValues
{
    public const string WallThickness = "Толщина стенки";
    public const string Nominal = "Ду";
    public const string NormalizedSize = "Размер (норм.)";
    public const string StandardAngle = "Угол (станд.)";
    public const string MetalThickness = "Толщина металла";
    public const string Airtightness = "Класс герметичности";
    public const string SurfaceArea = "Площадь поверхности";
    public const string InsulationThickness = "Толщина изоляции, мм";
    public const string HostDiameter = "Диаметр трубы";
    public const string HostName = "Хост: наименование";
    public const string PieceLength = "Длина изделия";

    /// <summary>
    /// What a spec line of this category may carry.  One table, so that a sheet that makes no
    /// sense — fittings that have no wall, cable tray that has no liner — is impossible to
    /// produce, rather than unlikely.
    /// </summary>
    private static readonly Dictionary<SpecCategory, string[]> ByCategory = new()
    {
        [SpecCategory.Pipe] = new[] { WallThickness, Nominal, NormalizedSize, PieceLength },
        [SpecCategory.PipeFitting] = new[] { NormalizedSize, StandardAngle, Nominal },
        [SpecCategory.FlexPipe] = new[] { NormalizedSize },
        [SpecCategory.PipeInsulation] = new[] { InsulationThickness, HostDiameter, HostName },
        [SpecCategory.Duct] = new[] { NormalizedSize, MetalThickness, Airtightness, SurfaceArea },
        [SpecCategory.DuctFitting] = new[] { NormalizedSize, StandardAngle, MetalThickness, Airtightness, SurfaceArea },
        [SpecCategory.FlexDuct] = new[] { NormalizedSize },
        [SpecCategory.DuctInsulation] = new[] { InsulationThickness, HostName, SurfaceArea },
        [SpecCategory.DuctLining] = new[] { InsulationThickness, SurfaceArea },
        [SpecCategory.CableTray] = new[] { NormalizedSize },
        [SpecCategory.CableTrayFitting] = new[] { NormalizedSize, StandardAngle },
        [SpecCategory.Conduit] = new[] { NormalizedSize },
        [SpecCategory.ConduitFitting] = new[] { NormalizedSize, StandardAngle },
    };

    public static IReadOnlyList<string> For(SpecCategory category) =>
        ByCategory.TryGetValue(category, out var names) ? names : Array.Empty<string>();

    public static bool IsDuctCategory(SpecCategory c) =>
        c is SpecCategory.Duct or SpecCategory.DuctFitting or SpecCategory.FlexDuct;

    /// <summary>
    /// The computed value, or <c>null</c> when it cannot be produced — an empty cell reads
    /// better than a wrong number.
    /// </summary>
    public static string? Get(string name, ElementSnapshot e, SpecReferences refs)
    {
        switch (name)
        {
            case WallThickness:
                // Wall thickness is half the diameter difference: an outer diameter of 57 and an
                // inner of 50 give 3.5.
                return e.OuterDiameterMm is > 0 && e.InnerDiameterMm is > 0 && e.OuterDiameterMm > e.InnerDiameterMm
                    ? refs.FormatNumber((e.OuterDiameterMm!.Value - e.InnerDiameterMm!.Value) / 2, 1) : null;

            case Nominal:
                return e.NominalDiameterMm is > 0 ? refs.FormatNumber(e.NominalDiameterMm!.Value, 1) : null;

            case NormalizedSize:
                return Empty(NormalizeSize(e.SizeText, IsDuctCategory(e.Category)));

            case StandardAngle:
                // Blank when the angle is missing or the references return no standard angle for
                // it.
                return e.AngleDegrees is { } a && refs.StandardAngle(a) is { } std
                    ? refs.FormatNumber(std, 0) + "°" : null;

            case MetalThickness:
                var metal = MetalThicknessMm(e, refs);
                return metal > 0 ? refs.FormatNumber(metal, 2) : null;

            case Airtightness:
                return Empty(refs.AirtightnessText);

            case SurfaceArea:
                return e.AreaM2 is > 0 ? refs.FormatNumber(e.AreaM2!.Value, 2) : null;

            case InsulationThickness:
                return e.InsulationThicknessMm is > 0 ? refs.FormatNumber(e.InsulationThicknessMm!.Value, 1) : null;

            case HostDiameter:
                return e.HostOuterDiameterMm is > 0 ? refs.FormatNumber(e.HostOuterDiameterMm!.Value, 1) : null;

            case HostName:
                return Empty(e.HostName);

            default:
                return null;
        }
    }

    /// <summary>
    /// Metal thickness needs to know whether the duct is rectangular or round — that decides
    /// which size the table is read by — so that part of the rule lives here.
    /// </summary>
    public static double MetalThicknessMm(ElementSnapshot e, SpecReferences refs)
    {
        var shape = e.Shape;
        // Round ducts use the diameter; any other shape uses the larger of width and height. When
        // that comes out zero, the largest connector is used; an unknown shape is then read from
        // the rectangular table.
        var size = shape == DuctShape.Round ? e.DiameterMm ?? e.MaxConnectorSizeMm ?? 0
                                            : Math.Max(e.WidthMm ?? 0, e.HeightMm ?? 0);
        if (size <= 0)
            size = e.MaxConnectorSizeMm ?? 0;
        if (shape == DuctShape.Unknown)
            shape = DuctShape.Rectangular;

        return refs.DuctThickness(shape, size, refs.IsSpecialDuct(e.SystemName, e.InsulationType));
    }

    // ──────────────────────────  size text  ──────────────────────────

    private static readonly Regex Units = new(@"\s*(мм|mm)\.?", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex NominalMark = new(@"^(Ду|DN|Dу)\s*", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex Times = new(@"\s*[xхXХ×*]\s*", RegexOptions.Compiled);

    /// <summary>
    /// The list of sizes, in one vocabulary.  Repeated sizes are listed once, or a fitting
    /// would list its run twice.  The round mark is added only where asked for and only to
    /// a size that was marked round and has no second dimension.
    /// </summary>
    public static string NormalizeSize(string? size, bool markRound)
    {
        if (string.IsNullOrWhiteSpace(size))
            return string.Empty;

        var items = new List<string>();
        // Sections are split on '-', so "Ø100-Ø100-80" gives "⌀100–80" when the round mark is on;
        // the en dash in the output keeps the joined text apart from its input.
        foreach (var raw in size.Split('-'))
        {
            var item = raw.Trim();
            if (item.Length == 0)
                continue;

            // Roundness is noted before the marks are stripped, since it cannot be told from the
            // remaining text.
            var round = item.IndexOfAny(new[] { 'ø', 'Ø', '⌀' }) >= 0;
            item = item.Replace("ø", "").Replace("Ø", "").Replace("⌀", "");
            item = Units.Replace(item, "");
            item = NominalMark.Replace(item.Trim(), "");
            // Every "x", Cyrillic "х", "*" or "×" with its spaces becomes one "×": "200 x 100 mm"
            // becomes "200×100".
            item = Times.Replace(item.Trim(), "×").Trim();
            if (item.Length == 0)
                continue;

            if (round && markRound && item.IndexOf('×') < 0)
                item = "⌀" + item;

            if (!items.Contains(item))
                items.Add(item);
        }

        return string.Join("–", items);
    }

    private static string? Empty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
