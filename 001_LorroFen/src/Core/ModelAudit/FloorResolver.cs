using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.ModelAudit;

/// <summary>Перепривязка к этажам по отметке низа элемента.</summary>
public sealed class FloorResolver
{
    private readonly List<AuditLevel> _floors;
    private readonly List<AuditLevel> _all;
    private readonly double _toleranceMm;
    private readonly double _underSlabMm;
    private readonly string[] _underSlabPrefixes;

    public FloorResolver(IEnumerable<AuditLevel> levels, ModelAuditSettings settings)
    {
        // Levels are sorted ascending; the ByElevation loop and FloorOfLevel depend on this order.
        _all = levels.OrderBy(l => l.ElevationMm).ToList();
        _floors = _all.Where(l => l.IsFloor).ToList();
        // Negative settings are clamped to zero, so the tolerance never pulls floors upward.
        _toleranceMm = System.Math.Max(0, settings.ToleranceMm);
        _underSlabMm = System.Math.Max(0, settings.UnderSlabMm);
        _underSlabPrefixes = SplitList(settings.UnderSlabSystems);
    }

    public IReadOnlyList<AuditLevel> Floors => _floors;
    public bool HasFloors => _floors.Count > 0;

    /// <summary>
    /// В какой этаж попадает отметка низа. Элемент чуть ниже уровня, в пределах допуска,
    /// относится к этому уровню; ниже всех этажей — к нижнему.
    /// Системы из настроек получают больший допуск вниз.
    /// </summary>
    public AuditLevel? ByElevation(double bottomMm, System.Collections.Generic.IEnumerable<string>? systems = null)
    {
        if (_floors.Count == 0) return null;
        double tolerance = IsUnderSlab(systems) ? System.Math.Max(_toleranceMm, _underSlabMm) : _toleranceMm;
        AuditLevel? result = null;
        foreach (var floor in _floors)
        {
            // Example: floors at 0 and 3000, tolerance 50, bottom at 2960. Since 3000 − 50 ≤ 2960,
            // the element belongs to the 3000 floor.
            if (floor.ElevationMm - tolerance > bottomMm + 1e-6) break;
            result = floor;
        }
        // A bottom below every floor, even beyond the tolerance, still maps to the lowest floor
        // rather than null.
        return result ?? _floors[0];
    }

    /// <summary>В какой этаж попадёт элемент, привязанный к этому уровню, — по его отметке.</summary>
    public AuditLevel? FloorOfLevel(long levelId)
    {
        var level = _all.FirstOrDefault(l => l.Id == levelId);
        if (level == null || _floors.Count == 0) return null;
        if (level.IsFloor) return level;
        // A non-floor level maps to the nearest floor at or below it, or to the lowest floor if it
        // is below them all.
        return _floors.LastOrDefault(f => f.ElevationMm <= level.ElevationMm + 1e-6) ?? _floors[0];
    }

    /// <summary>Уровни, попадающие внутрь вертикального стояка (без уровней, на которых он закончился).</summary>
    public IReadOnlyList<AuditLevel> CrossedFloors(double zMinMm, double zMaxMm, double marginMm = 50)
    {
        if (zMaxMm < zMinMm) (zMinMm, zMaxMm) = (zMaxMm, zMinMm);
        // The bounds are strict and shrunk by the margin. A riser from 0 to 3000 with a floor at
        // 3000 does not count that floor.
        return _floors.Where(f => f.ElevationMm > zMinMm + marginMm && f.ElevationMm < zMaxMm - marginMm).ToList();
    }

    /// <summary>Есть ли среди систем элемента одна из заданных в настройках по префиксу.</summary>
    public bool IsUnderSlab(IEnumerable<string>? systems)
    {
        if (systems == null || _underSlabPrefixes.Length == 0) return false;
        return systems.SelectMany(SplitList).Any(s => _underSlabPrefixes.Any(p => MatchesPrefix(s, p)));
    }

    /// <summary>Имя системы начинается с префикса, и сразу за префиксом не стоит буква.</summary>
    public static bool MatchesPrefix(string system, string prefix)
    {
        if (string.IsNullOrWhiteSpace(system) || string.IsNullOrWhiteSpace(prefix)) return false;
        var s = system.Trim();
        var p = prefix.Trim();
        if (!s.StartsWith(p, System.StringComparison.CurrentCultureIgnoreCase)) return false;
        // With prefix «В», «В1» and «В 2» match, but «ВД1» does not, because a letter follows the
        // prefix.
        return s.Length == p.Length || !char.IsLetter(s[p.Length]);
    }

    /// <summary>
    /// Both comma and semicolon separate entries, and blanks are dropped.
    /// </summary>
    private static string[] SplitList(string? text)
        => (text ?? "").Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                      .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
}
