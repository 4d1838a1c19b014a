/*
 * Strips trailing zeros from decimal numbers in tag text, and drops the separator too when no
 * digits remain after it: "2.500" becomes "2.5" and "3,00" becomes "3".
 */
using System;
using System.Text.RegularExpressions;

namespace LorroFen.Core.AutoTag;

public static class TagTextNormalizer
{
    private static readonly Regex TrailingZeros = new Regex(@"(\d)([.,])(\d*?)0+(?!\d)", RegexOptions.Compiled);

    public static string TrimZeros(string text)
    {
        return TrailingZeros.Replace(text, m =>
        {
            if (m.Groups[3].Length == 0)
                return m.Groups[1].Value;
            return m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value;
        });
    }
}
