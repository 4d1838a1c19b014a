using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LorroFen.Core.Specification;

/// <summary>What the name builder produced, and what could not be filled in.</summary>
public sealed class NameResult
{
    public NameResult(string value, IReadOnlyList<string> skipped)
    {
        Value = value;
        Skipped = skipped;
    }

    public string Value { get; }

    /// <summary>
    /// Parameters the elements did not have.  Without this the element silently loses its
    /// dimensions from the name, receives a consistent-looking wrong name, and nobody is
    /// warned that a specific size was dropped.
    /// </summary>
    public IReadOnlyList<string> Skipped { get; }
}

/// <summary>
/// Builds a name from the name builder's parts.  The same algorithm drives the manual editor,
/// the command pipeline and ID_LIST_SPC, so the three never disagree about what a name is.
/// </summary>
public static class NameBuilder
{
    public static NameResult Build(
        IEnumerable<NameRow> rows,
        System.Func<NameRow, string?> lookup)
    {
        var skipped = new List<string>();
        var sb = new StringBuilder();

        foreach (var row in rows)
        {
            // Rows with no parameter add nothing, not even their prefix or suffix.
            if (string.IsNullOrWhiteSpace(row.Parameter))
                continue;

            var value = lookup(row);
            if (string.IsNullOrWhiteSpace(value))
            {
                // A repeated parameter yields one warning, not one per row.
                if (!skipped.Contains(row.Parameter))
                    skipped.Add(row.Parameter);
                continue;
            }

            // Prefix and suffix are added only when the value exists, so a missing value leaves no
            // orphan unit or separator behind.
            sb.Append(row.Prefix).Append(value!.Trim()).Append(row.Suffix);
        }

        return new NameResult(CollapseSpaces(sb.ToString()), skipped);
    }

    /// <summary>
    /// One element's value for one name row.  Kept in a single place so the manual editor, the
    /// command pipeline and ID_LIST_SPC cannot disagree about what a parameter reference
    /// resolves to.
    /// </summary>
    public static string? Lookup(NameRow row, ElementSnapshot e, SpecReferences refs,
        System.Collections.Generic.IReadOnlyDictionary<string, string?>? extra = null)
    {
        // A value in the extra dictionary overrides both the computed and the stored value, even
        // when that value is null.
        if (extra is not null && extra.TryGetValue(row.Parameter, out var preview))
            return preview;
        if (row.Computed)
            return ComputedValues.Get(row.Parameter, e, refs);
        return e.Values.TryGetValue(row.Parameter, out var v) ? v : null;
    }

    /// <summary>
    /// Drops the spaces an empty parameter leaves behind, in one pass: runs of spaces become
    /// one, and leading and trailing spaces go.
    /// </summary>
    private static string CollapseSpaces(string text)
    {
        var sb = new StringBuilder(text.Length);
        var pendingSpace = false;

        foreach (var c in text)
        {
            if (c == ' ')
            {
                // A space is written only after text has started and only once per run, so leading
                // spaces vanish and runs of spaces collapse; at most one trailing space can
                // remain, and TrimEnd removes it.
                if (sb.Length > 0 && !pendingSpace)
                    sb.Append(c);
                pendingSpace = true;
            }
            else
            {
                pendingSpace = false;
                sb.Append(c);
            }
        }

        return sb.ToString().TrimEnd();
    }
}
