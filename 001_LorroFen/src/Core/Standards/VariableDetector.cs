using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LorroFen.Core.Standards;

/// <summary>Pulls values out of a project's file name.</summary>
public static class VariableDetector
{
    /// <summary>A value for every file-name variable that matched.  A variable that did not match contributes nothing.</summary>
    public static Dictionary<string, string> FromFileName(string? fileName, IEnumerable<StandardVariable> variables)
    {
        // Keys are compared by ordinal, so keys differing only in case are separate variables; a
        // later variable with the same key overwrites an earlier one.
        var found = new Dictionary<string, string>(System.StringComparer.Ordinal);
        // The rule is matched against the name without its extension.
        var name = Path.GetFileNameWithoutExtension(fileName ?? "");

        foreach (var variable in variables.Where(v => !string.IsNullOrWhiteSpace(v.FromFileName)))
        {
            try
            {
                // The match is searched for anywhere in the name, unanchored. The first match
                // decides, and an empty match counts as no match.
                var match = Regex.Match(name, variable.FromFileName!, RegexOptions.CultureInvariant);
                // A rule without a group takes the whole match.
                var value = match.Success ? (match.Groups["v"].Success ? match.Groups["v"].Value : match.Value) : "";
                if (value.Length > 0)
                    found[variable.Key] = value;
            }
            catch (System.ArgumentException)
            {
                // A broken pattern is a problem of the standards file, not of the project — leave the variable unset.
            }
        }

        return found;
    }
}
