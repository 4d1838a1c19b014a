using System;
using System.Globalization;
using System.Text;

namespace LorroFen.Core.Telemetry
{
    /// <summary>
    /// Сборка строки о системе из полей реестра «HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion».
    ///
    /// С Windows 11 Microsoft оставил ключу имя «Windows 10 Pro» — поэтому строка собирается
    /// вручную: по номеру билда подставляется верное семейство и в конце дописывается UBR
    /// («Windows 11 Pro 23H2 (22631.3880)»).
    /// </summary>
    public static class OsNameFormatter
    {
        /// <summary>Первый билд Windows 11.</summary>
        public const int Windows11FirstBuild = 22000;

        /// <param name="productName">ProductName — «Windows 10 Pro» даже на Windows 11.</param>
        /// <param name="displayVersion">DisplayVersion — «23H2»; на старых Windows может отсутствовать.</param>
        /// <param name="currentBuild">CurrentBuild — «22631».</param>
        /// <param name="ubr">UBR — «3880»; без него строка укорачивается, но остаётся верной.</param>
        public static string Format(string productName, string displayVersion, string currentBuild, int? ubr = null)
        {
            // Example: "Windows 10 Pro", "23H2", "22631", 3880 gives "Windows 11 Pro 23H2
            // (22631.3880)".
            var product = (productName ?? string.Empty).Trim();
            var build = (currentBuild ?? string.Empty).Trim();
            int buildNumber;
            // The build is parsed with the invariant culture; a build that isn't a number never
            // triggers the renaming but is still printed in brackets.
            if (int.TryParse(build, NumberStyles.Integer, CultureInfo.InvariantCulture, out buildNumber)
                && buildNumber >= Windows11FirstBuild
                && product.StartsWith("Windows 10", StringComparison.OrdinalIgnoreCase))
            {
                // Only the leading family name is swapped, so the edition text after it is kept
                // unchanged.
                product = "Windows 11" + product.Substring("Windows 10".Length);
            }
            var result = new StringBuilder(product);
            var version = (displayVersion ?? string.Empty).Trim();
            if (version.Length > 0) result.Append(result.Length > 0 ? " " : string.Empty).Append(version);
            if (build.Length > 0)
            {
                // A UBR of zero or less is treated as missing, so the result is "(22631)" rather
                // than "(22631.0)".
                var number = ubr.HasValue && ubr.Value > 0
                    ? string.Format(CultureInfo.InvariantCulture, "{0}.{1}", build, ubr)
                    : build;
                result.Append(result.Length > 0 ? " " : string.Empty).Append('(').Append(number).Append(')');
            }
            var text = result.ToString().Trim();
            // Null rather than an empty string when every field is blank, so callers can tell that
            // nothing is known.
            return text.Length > 0 ? text : null;
        }
    }
}
