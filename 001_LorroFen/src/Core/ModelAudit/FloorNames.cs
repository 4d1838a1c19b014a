/*
 * Derives a floor value from a level name by trying fixed rules in order. Elevation figures are
 * cut out first. Then roof, attic and technical-floor words win. Next come numbers tied to the
 * floor or level word or to a letter prefix, then the basement word, then a bare number. Anything
 * else gives an empty string.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace LorroFen.Core.ModelAudit;

/// <summary>Значение параметра «Этаж» из имени уровня: «2 этаж» → «2», «2-й этаж» → «2», «−1 этаж» → «-1».</summary>
public static class FloorNames
{
    // Отметка в имени уровня, например «+3.300», — вырезается перед разбором.
    private static readonly Regex Elevation = new(@"[+\-−±]?\d+[.,]\d{2,3}", RegexOptions.Compiled);
    private static readonly Regex NumberBeforeFloor = new(@"(-?\d+)[\s_\-]*(?:-?й[\s_]*)?этаж", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex NumberAfterFloor = new(@"этаж\w*[\s_]*№?\s*(-?\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex LevelWord = new(@"(?:уровень|level|ур\.)[\s_\-]*(-?\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex LetterAbove = new(@"^\s*[LЭУ](-?\d+)(?![\d.,])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex LetterBelow = new(@"^\s*[BП](\d+)(?![\d.,])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex OnlyNumber = new(@"^[\s_\-]*(-?\d+)[\s_\-]*$", RegexOptions.Compiled);

    public static string Parse(string? levelName)
    {
        if (string.IsNullOrWhiteSpace(levelName)) return "";
        // The Unicode minus becomes an ASCII hyphen so that the -? in the patterns and
        // int.TryParse accept it; «−1 этаж» ends up as "-1".
        var text = levelName!.Replace('−', '-');
        // Cutting out «+3.300» first keeps its digits from being read as a floor number.
        var name = Elevation.Replace(text, " ");
        var lower = name.ToLowerInvariant();

        if (lower.Contains("кровл")) return "Кровля";
        if (lower.Contains("чердак")) return "Чердак";
        if (lower.Contains("техн") || lower.Contains("тех.") || lower.Contains("тех ")
            || lower.Contains("техэтаж"))
            return "Т";

        foreach (var rx in new[] { NumberBeforeFloor, NumberAfterFloor, LevelWord, LetterAbove })
        {
            var m = rx.Match(name);
            // The first matching pattern wins; «2-й этаж» matches NumberBeforeFloor with group
            // "2".
            if (m.Success) return Number(m.Groups[1].Value, false);
        }
        var below = LetterBelow.Match(name);
        // Below-ground prefixes are forced negative: «П2» and «B2» both give "-2".
        if (below.Success) return Number(below.Groups[1].Value, true);
        if (lower.Contains("подвал")) return "-1";

        var only = OnlyNumber.Match(name.Replace("(", " ").Replace(")", " "));
        return only.Success ? Number(only.Groups[1].Value, false) : "";
    }

    private static string Number(string text, bool negative)
    {
        // A number too large for int fails to parse and yields an empty string.
        if (!int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int n)) return "";
        if (negative) n = -System.Math.Abs(n);
        return n.ToString(CultureInfo.InvariantCulture);
    }
}
