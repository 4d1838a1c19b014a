using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace LorroFen.Core.Standards;

/// <summary>
/// A value rule from the standards file, compiled once.  One class so that "what is allowed"
/// and "how to mend it" can never drift apart — the checker and the autofix both ask it.
/// </summary>
public sealed class ValueRule
{
    private readonly Regex? _allowed;
    private readonly List<string> _values;
    private readonly List<(Regex? pattern, string find, string with)> _replacements;

    public ValueRule(
        string? allowed, IEnumerable<string>? values, double? min, double? max,
        bool forbidEmpty, IEnumerable<Replacement>? replacements)
    {
        // A blank pattern means no format rule at all; otherwise the pattern must cover the whole
        // trimmed value, so "12a" fails a rule of "\d+".
        _allowed = string.IsNullOrWhiteSpace(allowed) ? null : new Regex(Anchor(allowed!), RegexOptions.CultureInvariant);
        // Null entries are dropped so that an empty list means "any value", not "nothing allowed".
        _values = (values ?? System.Linq.Enumerable.Empty<string>()).Where(v => v is not null).ToList();
        Min = min;
        Max = max;
        ForbidEmpty = forbidEmpty;
        // A replacement with an empty search text is dropped. Regex replacements ignore case; a
        // null replacement text becomes an empty one.
        _replacements = (replacements ?? System.Linq.Enumerable.Empty<Replacement>())
            .Where(r => !string.IsNullOrEmpty(r.Find))
            .Select(r => (r.IsRegex ? new Regex(r.Find, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase) : null,
                          r.Find, r.ReplaceWith ?? ""))
            .ToList();
    }

    public static ValueRule From(StandardCheck check) =>
        new(check.Allowed, check.Values, check.Min, check.Max, check.ForbidEmpty, check.Replacements);

    public double? Min { get; }
    public double? Max { get; }
    public bool ForbidEmpty { get; }

    /// <summary>
    /// Wraps the pattern so that it must match the whole value, unless it already starts
    /// with its own anchor.
    /// </summary>
    private static string Anchor(string re) =>
        (re.StartsWith("^") ? "" : "^(?:") + re + (re.StartsWith("^") ? "" : ")$");

    /// <summary>Whether the value is allowed; when it is not, why — and, where one exists, the value to put in.</summary>
    public ValueVerdict Check(string? value)
    {
        var reason = Violation(value);
        if (reason is null)
            return new ValueVerdict { IsValid = true };

        // A proposed value is kept only if it passes the rule itself, so a fix can never swap one
        // violation for another.
        var @fixed = Normalize(value);
        if (@fixed is not null && Violation(@fixed) is not null)
            @fixed = null;

        return new ValueVerdict { IsValid = false, Reason = reason, Fixed = @fixed };
    }

    private string? Violation(string? value)
    {
        // Surrounding whitespace never counts, and a value made only of spaces is treated as
        // empty.
        var v = (value ?? "").Trim();
        if (v.Length == 0)
            return ForbidEmpty ? "пусто" : null;

        // The list match is exact and case-sensitive; a case-only difference is caught here and
        // mended by Normalize.
        if (_values.Count > 0 && !_values.Contains(v))
            return "не из списка: " + string.Join(", ", _values.Take(8)) + (_values.Count > 8 ? "…" : "");

        if (_allowed is not null && !_allowed.IsMatch(v))
            return "не по формату";

        if (Min is not null || Max is not null)
        {
            // A range rule also rejects any value that is not a number, even when no list or
            // pattern applies.
            if (!TryNumber(v, out var n))
                return "не число";
            if (Min is { } lo && n < lo)
                return "меньше " + lo.ToString(CultureInfo.CurrentCulture);
            if (Max is { } hi && n > hi)
                return "больше " + hi.ToString(CultureInfo.CurrentCulture);
        }

        return null;
    }

    /// <summary>The normalized value, or null when there is nothing safe to do — the checker offers it, autofix applies it.</summary>
    public string? Normalize(string? value)
    {
        var original = (value ?? "").Trim();
        var v = original;
        foreach (var (pattern, find, with) in _replacements)
        {
            // A plain replacement swaps the whole value only when it equals the search text,
            // ignoring case; a regex one replaces every match. Each step works on the result of
            // the step before it, so their order matters.
            v = pattern is not null ? pattern.Replace(v, with)
                : string.Equals(v, find, System.StringComparison.CurrentCultureIgnoreCase) ? with
                : v;
        }

        // Snap to the canonical spelling when only the case differs.
        var caseOnly = _values.FirstOrDefault(x => string.Equals(x, v, System.StringComparison.CurrentCultureIgnoreCase));
        if (caseOnly is not null)
            v = caseOnly;

        // Returns null when nothing changed, so "no fix" and "fix to the same text" are never
        // confused.
        return string.Equals(v, original, System.StringComparison.Ordinal) ? null : v;
    }

    /// <summary>
    /// Ordinary and non-breaking spaces are removed and a comma is read as the decimal point, so "1
    /// 600,5" parses as 1600.5 whatever the culture.
    /// </summary>
    public static bool TryNumber(string? text, out double value) =>
        double.TryParse(
            (text ?? "").Replace(" ", "").Replace("\u00A0", "").Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
