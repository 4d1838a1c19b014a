using System;
using System.Globalization;

namespace LorroFen.Core.Levels
{
    /// <summary>
    /// Отметки уровней в метрах: вывод с тремя знаками после точки и знаком.
    ///
    /// «ничего не ввёл» и «ввёл нечитаемое» — разные состояния, поэтому парсер сообщает
    /// успешность отдельно. Запятая считается десятичным разделителем: «3,000» — это 3 метра.
    /// Пробелы (в том числе неразрывные) между разрядами отбрасываются.
    /// </summary>
    public static class LevelElevationFormat
    {
        /// <summary>
        /// Also the matching window for elevations: values 0.001 m or more apart count as different
        /// levels.
        /// </summary>
        public const double ToleranceMeters = 0.001;

        private const int Decimals = 3;

        public static string Format(double meters)
        {
            // Rounded before the sign is chosen, so -0.0004 becomes 0 and prints "+0.000" rather
            // than "-0.000".
            var value = Math.Round(meters, Decimals, MidpointRounding.AwayFromZero);
            // Rounding a small negative value gives -0.0, which compares equal to 0; assigning 0
            // clears the sign.
            if (value == 0) value = 0; // -0
            var sign = value < 0 ? "-" : "+";
            var magnitude = Math.Abs(value);
            return sign + magnitude.ToString("F" + Decimals, CultureInfo.InvariantCulture);
        }

        public static bool TryParse(string text, out double meters)
        {
            meters = 0;
            // Empty input reports failure with 0, the same as unreadable input; callers must check
            // the result, not the value.
            if (string.IsNullOrWhiteSpace(text)) return false;

            // Commas become points before parsing, so "1,234" reads as 1.234, not as a thousands
            // group.
            var normalized = text
                .Replace(',', '.')
                .Replace(" ", string.Empty)
                .Replace("\u00A0", string.Empty)
                .Replace("\u202F", string.Empty);

            // Without thousands or exponent styles, "1e3" and "1.000.000" fail; a leading "+" from
            // Format parses back.
            return double.TryParse(normalized,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out meters);
        }

        /// <summary>Отметки сравниваются с допуском меньше миллиметра.</summary>
        public static bool SameElevation(double a, double b) => Math.Abs(a - b) < ToleranceMeters;
    }
}
