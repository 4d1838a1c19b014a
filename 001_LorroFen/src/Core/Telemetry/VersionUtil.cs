using System;

namespace LorroFen.Core.Telemetry
{
    /// <summary>
    /// Сравнение версий LorroFen — без Revit.
    ///
    /// Суффиксы вроде «+a1b2c3d.dirty» или «-rc.2» допустимы: при сравнении учитываются только major.minor.patch.
    /// </summary>
    public static class VersionUtil
    {
        /// <summary>«1.13.0+a1b2c3d.dirty» → «1.13.0»; нераспознанное → «0.0.0».</summary>
        public static string ShortVersion(string text)
        {
            var version = Parse(text);
            // Version.Build is the patch number here; Parse never leaves it at -1.
            return version != null ? version.Major + "." + version.Minor + "." + version.Build : "0.0.0";
        }

        /// <summary>«1.13.0+a1b2c3d.dirty» → «1.13.0»; пусто → null.</summary>
        public static string WithoutBuildMetadata(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var value = text.Trim();
            var plus = value.IndexOf('+');
            // A "+" at position 0 is not treated as a separator, so "+abc" is returned unchanged.
            return plus > 0 ? value.Substring(0, plus) : value;
        }

        /// <summary>Разбор с терпимостью: «v1.13.0», «1.13», «1.13.0+hash», «1.13.0-rc.2».</summary>
        public static Version Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var value = text.Trim();
            if (value.StartsWith("v", StringComparison.OrdinalIgnoreCase)) value = value.Substring(1);
            // Only the first '+', '-' or space matters: "1.13.0-rc.2+x" → "1.13.0".
            var cut = value.IndexOfAny(new[] { '+', '-', ' ' });
            if (cut > 0) value = value.Substring(0, cut);
            // Version.TryParse rejects a bare major number, so "2" becomes "2.0".
            if (!value.Contains(".")) value += ".0";
            Version parsed;
            if (!Version.TryParse(value, out parsed)) return null;
            // Rebuilt with three parts so "1.13" and "1.13.0" compare equal; any fourth part is
            // dropped.
            return new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build));
        }

        /// <summary>&lt;0 если a младше b, 0 если равны, &gt;0 если a старше. Нераспознанная версия младше распознанной.</summary>
        public static int Compare(string a, string b)
        {
            var left = Parse(a);
            var right = Parse(b);
            // Both unparsed gives 0; only the left parsed gives 1; only the right parsed gives -1.
            if (left == null || right == null) return (left != null ? 1 : 0) - (right != null ? 1 : 0);
            return left.CompareTo(right);
        }

        /// <summary>latest строго старше installed. Нераспознанная любая сторона — false.</summary>
        public static bool IsNewer(string latest, string installed)
        {
            var l = Parse(latest);
            var i = Parse(installed);
            return l != null && i != null && l > i;
        }
    }
}
