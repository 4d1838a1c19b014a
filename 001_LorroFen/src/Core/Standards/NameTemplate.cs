using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LorroFen.Core.Standards
{
    /// <summary>
    /// A word or spreadsheet column classified by <see cref="NameTemplate.Parse"/>. It says what the text
    /// IS, not what it should become, so the same result can feed a name, a parameter or a filter.
    /// </summary>
    public sealed class TemplateToken
    {
        public TemplateToken(TokenKind kind, string key, string arg, string format)
        {
            Kind = kind;
            Key = key;
            Arg = arg;
            Format = format;
        }

        public TokenKind Kind { get; }

        /// <summary>Key the token is matched and reported under.</summary>
        public string Key { get; }

        /// <summary>Level property, variable, parameter or column name. Empty for a number or <c>{*}</c>.</summary>
        public string Arg { get; }

        /// <summary>"000" or "+0.000". Empty when not given.</summary>
        public string Format { get; }
    }

    /// <summary>
    /// Name template: text with inserts like <c>{Номер}</c>, <c>{Номер:000}</c> or
    /// <c>{Уровень.Этаж:000}</c>.
    ///
    /// One template does two things:
    /// <list type="bullet">
    ///   <item><description><see cref="Render"/> builds a name from parts.</description></item>
    ///   <item><description><see cref="Match"/> takes a name apart using the same shape.</description></item>
    /// </list>
    /// </summary>
    public sealed class NameTemplate
    {
        // Level properties a template can read.
        public static readonly string[] LevelProperties =
            { "Этаж", "Имя", "Отметка" };

        private static readonly string[] NumberNames = { "Номер", "Number", "N" };

        // {Вар:Floor} — a variable read by its name.
        private static readonly string[] VariablePrefixes = { "Вар:", "Var:" };

        // {Параметр:Имя проекта} / {Param:Project Name} — a parameter read by its name, kept as written.
        private static readonly string[] ParameterPrefixes = { "Параметр:", "Param:" };

        private readonly Dictionary<string, List<string>> _parts;
        private Regex _matcher;
        private List<string> _groupKeys;
        private readonly List<object> _items = new List<object>(); // string or TemplateToken

        private NameTemplate(string pattern, Dictionary<string, List<string>> parts)
        {
            Pattern = pattern;
            _parts = parts ?? new Dictionary<string, List<string>>();
        }

        public string Pattern { get; }

        /// <summary>The tokens in the pattern, in order. Strings between them are skipped.</summary>
        public IReadOnlyList<TemplateToken> Tokens => _items.OfType<TemplateToken>().ToList();

        public static NameTemplate Parse(string pattern,
            Dictionary<string, List<string>> parts = null)
        {
            var t = new NameTemplate(pattern ?? "", parts);
            var literal = new StringBuilder();

            string p = t.Pattern;
            for (int i = 0; i < p.Length; i++)
            {
                char c = p[i];
                // A doubled brace is a literal brace, so "{{" writes "{" and "}}" writes "}"; this
                // check must come before the insert handling below.
                if (c == '{' && i + 1 < p.Length && p[i + 1] == '{') { literal.Append('{'); i++; continue; }
                if (c == '}' && i + 1 < p.Length && p[i + 1] == '}') { literal.Append('}'); i++; continue; }
                // A single "}" outside an insert is an error; the position in the message is
                // 1-based.
                if (c == '}')
                    throw new FormatException("Лишняя «}» в шаблоне (позиция " + (i + 1) + ").");
                if (c != '{') { literal.Append(c); continue; }

                // Inserts do not nest: the first "}" after "{" closes it, so "{a{b}" gives the
                // insert content "a{b".
                int close = p.IndexOf('}', i + 1);
                if (close < 0)
                    throw new FormatException("Незакрытая «{» в шаблоне (позиция " + (i + 1) + ").");

                // Pending literal text is flushed before each token, so the items alternate in
                // pattern order and adjacent literals are stored as one string.
                if (literal.Length > 0)
                {
                    t._items.Add(literal.ToString());
                    literal.Clear();
                }
                t._items.Add(ParseToken(p.Substring(i + 1, close - i - 1).Trim()));
                // The loop's i++ then resumes just past the closing brace.
                i = close;
            }
            if (literal.Length > 0) t._items.Add(literal.ToString());
            return t;
        }

        private static TemplateToken ParseToken(string content)
        {
            if (content.Length == 0)
                throw new FormatException("Пустая вставка {} в шаблоне.");

            // {*} takes whatever text is left at its place; it has no argument or format.
            if (content == "*") return new TemplateToken(TokenKind.Any, KeyAny, "", "");

            // {Вар:Floor} / {Param:Project Name} — the key carries the prefix.
            foreach (string p in VariablePrefixes)
                if (content.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                {
                    string tokenName = content.Substring(p.Length).Trim();
                    return new TemplateToken(TokenKind.Variable, KeyVariablePrefix + tokenName, tokenName, "");
                }
            foreach (string p in ParameterPrefixes)
                if (content.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                {
                    string paramName = content.Substring(p.Length).Trim();
                    return new TemplateToken(TokenKind.Parameter, KeyParameterPrefix + paramName, paramName, "");
                }

            // Only the first colon splits name from format, so "{Уровень.Отметка:+0.000}" gives
            // the name "Уровень.Отметка" and the format "+0.000".
            int colon = content.IndexOf(':');
            string name = colon < 0 ? content : content.Substring(0, colon).Trim();
            string format = colon < 0 ? "" : content.Substring(colon + 1).Trim();

            if (NumberNames.Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                // A number format may hold only zeros; their count is the minimum width, and an
                // empty format means width 1.
                if (format.Length > 0 && !format.All(ch => ch == '0'))
                    throw new FormatException("Формат номера «" + format
                        + "» — только нули: {Номер:000}.");
                return new TemplateToken(TokenKind.Number, KeyNumber, "", format.Length == 0 ? "0" : format);
            }

            if (name.StartsWith("Уровень.", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("Level.", StringComparison.OrdinalIgnoreCase))
            {
                // English property names are mapped to the Russian ones, so {Level.Floor} and
                // {Уровень.Этаж} share the key "Уровень.Этаж".
                string prop = name.Substring(name.IndexOf('.') + 1);
                string canon = LevelProperties.FirstOrDefault(
                                   x => x.Equals(prop, StringComparison.OrdinalIgnoreCase))
                               ?? (prop.Equals("Floor", StringComparison.OrdinalIgnoreCase) ? "Этаж"
                                  : prop.Equals("Name", StringComparison.OrdinalIgnoreCase) ? "Имя"
                                  : prop.Equals("Elevation", StringComparison.OrdinalIgnoreCase) ? "Отметка"
                                  : (string)null);
                if (canon == null)
                    throw new FormatException("Неизвестная вставка {" + name + "}. Есть: "
                        + string.Join(", ", LevelProperties.Select(x => "{Уровень." + x + "}")) + ".");
                return new TemplateToken(TokenKind.Level, KeyLevelPrefix + canon, canon, format);
            }

            // Everything else is a named part.
            return new TemplateToken(TokenKind.Part, name, name, format);
        }

        // Token keys.
        private const string KeyNumber = "Номер";
        private const string KeyAny = "*";
        private const string KeyLevelPrefix = "Уровень.";
        private const string KeyVariablePrefix = "Вар:";
        private const string KeyParameterPrefix = "Параметр:";

        /// <summary>
        /// The callback returns null for a value it does not know; that token's key goes into
        /// Missing and nothing is written at its place, so the name is partial.
        /// </summary>
        public RenderResult Render(Func<TemplateToken, string> value)
        {
            var sb = new StringBuilder();
            var missing = new List<string>();
            foreach (object item in _items)
            {
                if (item is string s) { sb.Append(s); continue; }
                var token = (TemplateToken)item;
                string v = value(token);
                if (v == null) missing.Add(token.Key);
                else sb.Append(FormatValue(token, v));
            }
            return new RenderResult(sb.ToString(), missing);
        }

        private static string FormatValue(TemplateToken token, string v)
        {
            // A number that does not parse as int is written unchanged. Padding is to at least the
            // format width: 7 with "000" is "007", and 1234 stays "1234".
            if (token.Kind == TokenKind.Number && int.TryParse(v, out int n))
                return n.ToString(new string('0', Math.Max(1, token.Format.Length)),
                    CultureInfo.InvariantCulture);

            // Storey with a bare zero pad keeps its sign: -1 is "-01", never "01".
            // {Уровень.Отметка:+0.000} is a separate mask and is handled below.
            if (token.Kind == TokenKind.Level && token.Arg == "Этаж" && token.Format.Length > 0
                && token.Format.All(ch => ch == '0')
                && int.TryParse(v, NumberStyles.AllowLeadingSign,
                                CultureInfo.InvariantCulture, out int floor))
                return (floor < 0 ? "-" : "") + Math.Abs(floor).ToString(token.Format,
                    CultureInfo.InvariantCulture);

            // The elevation value is read in millimetres with the invariant culture; text that
            // does not parse is written as given.
            if (token.Kind == TokenKind.Level && token.Arg == "Отметка"
                && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double mm))
                return FormatElevation(mm, token.Format);

            return v;
        }

        /// <summary>
        /// Mark format: "+0.000", "0.000", "±0.000" or "+0.00". The value comes in millimetres and is
        /// written in metres. Zero never gets "+" or "-"; with "±" it gets "±".
        /// </summary>
        public static string FormatElevation(double mm, string format)
        {
            string f = string.IsNullOrWhiteSpace(format) ? "+0.000" : format.Trim();
            bool plus = f.StartsWith("+") || f.StartsWith("±");
            bool pm = f.StartsWith("±");
            int dot = f.IndexOf('.');
            // The count of decimals is the number of characters after the dot: "+0.000" gives 3,
            // and a format without a dot gives 0.
            int decimals = dot < 0 ? 0 : f.Length - dot - 1;

            // The value is rounded before the zero test, so -0.4 mm with 3 decimals becomes 0 and
            // is written "0.000" with no sign.
            double metres = Math.Round(mm / 1000.0, decimals, MidpointRounding.AwayFromZero);
            string body = Math.Abs(metres).ToString("F" + decimals, CultureInfo.InvariantCulture);

            // The zero test uses half of the last digit: with 3 decimals anything under 0.0005 m
            // counts as zero.
            if (Math.Abs(metres) < Math.Pow(10, -decimals) / 2.0) return pm ? "±" + body : body;
            return metres < 0 ? "-" + body : (plus ? "+" + body : body);
        }

        /// <summary>
        /// Takes a name apart and returns value by token key, or null when it does not
        /// fit the template.
        /// </summary>
        public Dictionary<string, string> Match(string name,
            Func<TemplateToken, string> known = null)
        {
            // _groupKeys is filled by BuildRegex on this same call, so the loop below reads the
            // keys that belong to this regex.
            Match m = BuildRegex(known).Match(name ?? "");
            if (!m.Success) return null;

            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < _groupKeys.Count; i++)
            {
                Group g = m.Groups["t" + i];
                // When a key appears twice in the template, the first captured value is kept.
                if (g.Success && !result.ContainsKey(_groupKeys[i])) result[_groupKeys[i]] = g.Value;
            }
            return result;
        }

        public bool IsMatch(string name,
            Func<TemplateToken, string> known = null) => Match(name, known) != null;

        private Regex BuildRegex(Func<TemplateToken, string> known)
        {
            // The cached matcher uses the default rules, so it is only reusable without
            // a custom `known` callback.
            if (known == null && _matcher != null) return _matcher;

            var sb = new StringBuilder("^");
            var keys = new List<string>();
            foreach (object item in _items)
            {
                if (item is string s) { sb.Append(Regex.Escape(s)); continue; }
                var t = (TemplateToken)item;

                int g = keys.Count;
                keys.Add(t.Key);

                // A known value is matched as fixed text.
                string k = known != null ? known(t) : null;
                if (k != null)
                {
                    // A known value is formatted the way Render would write it, so a rendered name
                    // matches itself. No group is added for it, but its key still takes a group
                    // index.
                    sb.Append(Regex.Escape(FormatValue(t, k)));
                    continue;
                }

                string pattern;
                switch (t.Kind)
                {
                    case TokenKind.Variable:
                    case TokenKind.Parameter:
                    case TokenKind.Any:
                        // A lazy match lets the literal text after the token decide where the
                        // token ends.
                        pattern = ".+?";
                        break;
                    case TokenKind.Number:
                        // A number must have at least as many digits as the format has zeros, and
                        // it may have more.
                        pattern = @"\d{" + Math.Max(1, t.Format.Length) + @",}";
                        break;
                    case TokenKind.Level when t.Arg == "Отметка":
                        // Accepts a sign (ASCII minus, Unicode minus or ±) and a dot or comma
                        // decimal separator, such as "-3,300".
                        pattern = @"[+\-−±]?\d+(?:[.,]\d+)?";
                        break;
                    case TokenKind.Level:
                        pattern = ".+?";
                        break;
                    default:
                        pattern = PartPattern(t.Key);
                        break;
                }

                sb.Append("(?<t").Append(g).Append('>').Append(pattern).Append(')');
            }
            sb.Append('$');

            var key = new Regex(sb.ToString(), RegexOptions.CultureInvariant);
            if (known == null) { _matcher = key; _groupKeys = keys; }
            else _groupKeys = keys;
            return key;
        }

        private string PartPattern(string key)
        {
            if (!_parts.TryGetValue(key, out List<string> values) || values.Count == 0)
                return ".+?";
            // A single value that starts with "re:" is a raw regex. It is wrapped in a
            // non-capturing group so its alternatives stay inside the token.
            if (values.Count == 1 && values[0].StartsWith("re:", StringComparison.Ordinal))
                return "(?:" + values[0].Substring(3) + ")";
            // Longest first, so "Перемычки ИОС" is not cut down to "Перемычки".
            return "(?:" + string.Join("|", values.OrderByDescending(v => v.Length)
                .Select(Regex.Escape)) + ")";
        }

        /// <summary>
        /// True when the value is allowed for the part: any non-empty value for an unconstrained part,
        /// otherwise one of its values or a match of its "re:" pattern.
        /// </summary>
        public bool IsAllowedPart(string key, string value)
        {
            if (!_parts.TryGetValue(key, out List<string> values) || values.Count == 0)
                return !string.IsNullOrEmpty(value);
            if (values.Count == 1 && values[0].StartsWith("re:", StringComparison.Ordinal))
                return Regex.IsMatch(value, "^(?:" + values[0].Substring(3) + ")$");
            // The value-list check is exact and case-sensitive.
            return values.Contains(value);
        }

        /// <summary>
        /// True when the part has a list of allowed values.
        /// </summary>
        public bool IsConstrainedPart(string key) =>
            _parts.TryGetValue(key, out List<string> values) && values.Count > 0;

        public bool HasNumber => _items.OfType<TemplateToken>().Any(t => t.Kind == TokenKind.Number);
    }

    public sealed class RenderResult
    {
        public RenderResult(string value, List<string> missing)
        { Value = value; Missing = missing; }

        public string Value { get; }
        public List<string> Missing { get; }
        public bool IsComplete => Missing.Count == 0;
    }
}
