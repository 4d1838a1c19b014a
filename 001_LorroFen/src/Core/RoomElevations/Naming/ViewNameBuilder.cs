using System;
using System.Collections.Generic;
using System.Text;

namespace LorroFen.Core.RoomElevations.Naming
{
    /// <summary>
    /// Имена видов и листов по шаблону с токенами {Имя}. ЧИСТЫЙ класс, без Revit.
    /// </summary>
    public static class ViewNameBuilder
    {
        /// <summary>Символы, которые Revit не принимает в именах видов и листов.</summary>
        private const string Forbidden = "\\:{}[]|;<>?`~";

        /// <summary>
        /// Имя вида: шаблон → допустимые символы → уникальность среди existing.
        /// Имя в existing не добавляется: это делает вызывающий после удачного переименования.
        /// </summary>
        public static string Build(string template, Dictionary<string, string> tokens, ISet<string> existing)
        {
            return Uniquify(Sanitize(ApplyTemplate(template, tokens)), existing);
        }

        /// <summary>
        /// Подставляет значения токенов {Имя} (без учета регистра, пробелы внутри скобок
        /// отбрасываются); токен без значения дает пустую строку. Незакрытая скобка остается текстом.
        /// </summary>
        public static string ApplyTemplate(string template, Dictionary<string, string> tokens)
        {
            if (string.IsNullOrEmpty(template))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(template.Length);
            var i = 0;
            while (i < template.Length)
            {
                var open = template.IndexOf('{', i);
                var close = open < 0 ? -1 : template.IndexOf('}', open + 1);
                if (close < 0)
                {
                    sb.Append(template, i, template.Length - i);
                    break;
                }

                sb.Append(template, i, open - i);
                var key = template.Substring(open + 1, close - open - 1).Trim();
                if (TryGet(tokens, key, out var value))
                {
                    sb.Append(value);
                }

                i = close + 1;
            }

            return sb.ToString();
        }

        /// <summary>Убирает запрещенные Revit символы и крайние пробелы.</summary>
        public static string Sanitize(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                if (Forbidden.IndexOf(c) < 0 && !char.IsControl(c))
                {
                    sb.Append(c);
                }
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Значение, если оно свободно в taken (сравнение по правилу набора), иначе «значение (2)»,
        /// «значение (3)»... Набор не меняется.
        /// </summary>
        public static string Uniquify(string value, ISet<string> taken)
        {
            if (!taken.Contains(value))
            {
                return value;
            }

            for (var k = 2; ; k++)
            {
                var candidate = $"{value} ({k})";
                if (!taken.Contains(candidate))
                {
                    return candidate;
                }
            }
        }

        private static bool TryGet(Dictionary<string, string> tokens, string key, out string value)
        {
            if (tokens.TryGetValue(key, out value))
            {
                value ??= string.Empty;
                return true;
            }

            // The callers build their dictionaries case-insensitively; one built otherwise is
            // still searched without regard to case.
            foreach (var kv in tokens)
            {
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    value = kv.Value ?? string.Empty;
                    return true;
                }
            }

            value = string.Empty;
            return false;
        }
    }
}
