using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LorroFen.Core.Worksets
{
    /// <summary>
    /// Мастер фильтра по параметру: выбор «поле–условие–значение».
    /// Логика поиска живёт здесь — так её можно проверить без Revit.
    /// </summary>
    public static class ParameterFilter
    {
        /// <summary>
        /// Два числа считаем равными, если разница пренебрежимо мала. Защищает от того, что
        /// площадь получается не ровно 12,0, а 12,0000000001 — и фильтр «площадь равна 12»
        /// неожиданно ничего не находит.
        /// </summary>
        private const double Tolerance = 1e-9;

        /// <summary>Подпись условия.</summary>
        public static string Title(ParameterCondition condition)
        {
            // Conditions not listed below are shown by their enum name, so a new condition still
            // gets a label.
            switch (condition)
            {
                case ParameterCondition.Contains: return "содержит";
                case ParameterCondition.NotContains: return "не содержит";
                case ParameterCondition.Equals: return "равно";
                case ParameterCondition.NotEquals: return "не равно";
                case ParameterCondition.StartsWith: return "начинается с";
                case ParameterCondition.Greater: return "больше";
                case ParameterCondition.GreaterOrEqual: return "больше или равно";
                case ParameterCondition.Less: return "меньше";
                case ParameterCondition.LessOrEqual: return "меньше или равно";
                case ParameterCondition.IsEmpty: return "пусто";
                case ParameterCondition.IsNotEmpty: return "не пусто";
                default: return condition.ToString();
            }
        }

        /// <summary>
        /// Проверку «пусто» значение не сопровождает, остальные условия — без него не имеют смысла.
        /// </summary>
        public static bool NeedsValue(ParameterCondition condition)
        {
            return condition != ParameterCondition.IsEmpty && condition != ParameterCondition.IsNotEmpty;
        }

        /// <summary>
        /// Сравнивает значение параметра с тем, что задал пользователь.
        /// <para>
        /// Если и то, и другое — числа, сравниваем по числу: иначе «1000,5» не будет равно
        /// значению «1 000,50», отображаемому с разделителем тысяч. В остальных случаях —
        /// как строку без учёта регистра.
        /// </para>
        /// </summary>
        public static bool Matches(string actual, ParameterCondition condition, string expected)
        {
            // Both sides are trimmed and null counts as empty, so surrounding spaces never affect
            // a result, and IsEmpty is true for null.
            string value = (actual ?? string.Empty).Trim();
            string wanted = (expected ?? string.Empty).Trim();

            switch (condition)
            {
                case ParameterCondition.IsEmpty: return value.Length == 0;
                case ParameterCondition.IsNotEmpty: return value.Length > 0;
                // An empty search value matches everything for Contains and nothing for
                // NotContains.
                case ParameterCondition.Contains: return wanted.Length == 0 || value.IndexOf(wanted, System.StringComparison.CurrentCultureIgnoreCase) >= 0;
                case ParameterCondition.NotContains: return wanted.Length > 0 && value.IndexOf(wanted, System.StringComparison.CurrentCultureIgnoreCase) < 0;
                case ParameterCondition.StartsWith: return value.StartsWith(wanted, System.StringComparison.CurrentCultureIgnoreCase);
                case ParameterCondition.Equals: return AreEqual(value, wanted);
                // NotEquals is the exact negation of Equals, so two empty values are not "not
                // equal".
                case ParameterCondition.NotEquals: return !AreEqual(value, wanted);
                case ParameterCondition.Greater:
                case ParameterCondition.GreaterOrEqual:
                case ParameterCondition.Less:
                case ParameterCondition.LessOrEqual:
                    double a, b;
                    // If either side is not a number, all four ordering conditions are false. A
                    // text value is then neither less than nor greater than or equal to anything.
                    if (!TryParseNumber(value, out a) || !TryParseNumber(wanted, out b))
                    {
                        return false;
                    }
                    switch (condition)
                    {
                        case ParameterCondition.Greater: return a > b;
                        // Only the inclusive comparisons use the tolerance, so 11.9999999999 >= 12
                        // holds. Strict > and < compare exactly.
                        case ParameterCondition.GreaterOrEqual: return a >= b - Tolerance;
                        case ParameterCondition.Less: return a < b;
                        default: return a <= b + Tolerance;
                    }
            }
            return false;
        }

        private static bool AreEqual(string value, string wanted)
        {
            double a, b;
            // Numeric comparison applies only when both sides parse, so "12 м²" equals "12" and "1
            // 000,50" equals "1000,5".
            if (TryParseNumber(value, out a) && TryParseNumber(wanted, out b))
            {
                return System.Math.Abs(a - b) <= Tolerance;
            }
            // The text fallback follows the current culture's case rules.
            return string.Equals(value, wanted, System.StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Разбирает число как его показывает Revit: возможен знак, разделитель тысяч и десятичная точка.
        /// <para>
        /// Числа мы собираем сами: точка или запятая — десятичный разделитель, пробел — разделитель тысяч.
        /// </para>
        /// </summary>
        public static bool TryParseNumber(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            StringBuilder number = new StringBuilder();
            bool hasDigits = false;
            bool hasSeparator = false;

            foreach (char symbol in text.Trim())
            {
                if (char.IsDigit(symbol))
                {
                    number.Append(symbol);
                    hasDigits = true;
                    continue;
                }

                // A sign is kept only as the very first character, so "+-5" is not a number.
                if ((symbol == '-' || symbol == '+') && number.Length == 0)
                {
                    number.Append(symbol);
                    continue;
                }

                // The first comma or point becomes the decimal point. Later ones stop parsing or
                // reject the text.
                if ((symbol == ',' || symbol == '.') && hasDigits && !hasSeparator)
                {
                    number.Append('.');
                    hasSeparator = true;
                    continue;
                }

                // Разделитель тысяч: обычный и неразрывный пробел. Ставить его можно только
                // между цифрами и до дробной части.
                if ((symbol == ' ' || symbol == '\u00A0' || symbol == '\u202F') && hasDigits && !hasSeparator)
                {
                    continue;
                }

                // After at least one digit, any other character ends the number and the rest is
                // ignored: "12,5 м²" gives 12.5. Before any digit, it makes the whole text
                // non-numeric.
                if (hasDigits)
                {
                    break;
                }
                return false;
            }

            if (!hasDigits)
            {
                return false;
            }

            // A trailing separator such as "12," leaves "12.", which is trimmed to 12. The
            // invariant culture matches the '.' written above.
            return double.TryParse(number.ToString().TrimEnd('.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Все условия — в том порядке, в каком они видны пользователю.
        /// </summary>
        public static readonly IReadOnlyList<ParameterCondition> All = new[]
        {
            ParameterCondition.Contains,
            ParameterCondition.NotContains,
            ParameterCondition.Equals,
            ParameterCondition.NotEquals,
            ParameterCondition.StartsWith,
            ParameterCondition.Greater,
            ParameterCondition.GreaterOrEqual,
            ParameterCondition.Less,
            ParameterCondition.LessOrEqual,
            ParameterCondition.IsEmpty,
            ParameterCondition.IsNotEmpty
        };
    }
}
