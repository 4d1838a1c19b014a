namespace LorroFen.Core.SpaceManager
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    // What one Space value was built from: the resulting text, and the
    // tokens the template asked for but the room did not have.
    public sealed class TemplateResult
    {
        public TemplateResult(string value, IReadOnlyList<string> missingTokens)
        {
            this.Value = value;
            this.MissingTokens = missingTokens;
        }

        public string Value { get; }
        public IReadOnlyList<string> MissingTokens { get; }

        public bool IsEmpty
        {
            // Value is trimmed text, so a template that yields only spaces is empty.
            get { return this.Value.Length == 0; }
        }

        public bool HasMissing
        {
            get { return this.MissingTokens.Count > 0; }
        }

        public override string ToString()
        {
            return this.Value;
        }
    }

    // Builds a Space value from room parameter values. A token "{A|B}" takes
    // the first listed parameter that has a value.
    public static class ValueTemplate
    {
        // {Правило} in a number, a name or a parameter value takes the name of
        // the rule. It is filled in by the rule, not read from the room.
        public const string RuleNameToken = "Правило";

        // One curly-brace token for a single parameter.
        public static string ForParameter(string parameterName)
        {
            return "{" + parameterName + "}";
        }

        // Replaces every token with the value found by the lookup, collecting the
        // tokens for which none of the alternatives had a value.
        public static TemplateResult Render(string template, Func<string, string> lookup)
        {
            if (lookup == null)
            {
                throw new ArgumentNullException(nameof(lookup));
            }

            List<string> missing = new List<string>();
            if (string.IsNullOrEmpty(template))
            {
                return new TemplateResult(string.Empty, missing);
            }

            string text = template;
            StringBuilder sb = new StringBuilder(text.Length);
            int i = 0;

            while (i < text.Length)
            {
                char c = text[i];

                if (c == '{')
                {
                    // "{{" is a literal brace.
                    if (i + 1 < text.Length && text[i + 1] == '{')
                    {
                        sb.Append('{');
                        i += 2;
                        continue;
                    }

                    // The first '}' closes the token, so a body cannot contain '}'. "{}" calls no
                    // lookup and is reported as a missing token with an empty name.
                    int close = text.IndexOf('}', i + 1);
                    if (close < 0)
                    {
                        // A dangling brace ends the scan; the rest is kept as text.
                        sb.Append(text, i, text.Length - i);
                        break;
                    }

                    string body = text.Substring(i + 1, close - i - 1);
                    string value = Resolve(body, lookup);

                    if (value == null)
                    {
                        // The trimmed body is recorded, e.g. "A|B" when neither A nor B has a
                        // value. Nothing is added to the text, so the separators around it stay,
                        // e.g. "5." when the second part is missing.
                        missing.Add(body.Trim());
                    }
                    else
                    {
                        sb.Append(value);
                    }

                    i = close + 1;
                    continue;
                }

                if (c == '}')
                {
                    if (i + 1 < text.Length && text[i + 1] == '}')
                    {
                        sb.Append('}');
                        i += 2;
                        continue;
                    }

                    // A stray closing brace is passed through untouched so nothing
                    // the user typed silently disappears.
                    sb.Append('}');
                    i++;
                    continue;
                }

                sb.Append(c);
                i++;
            }

            // Surrounding spaces are trimmed only after all tokens are replaced, so spaces inside
            // a value stay.
            return new TemplateResult(sb.ToString().Trim(), missing);
        }

        // Names in the order the template takes them, each once.
        public static IReadOnlyList<string> GetReferencedNames(string template)
        {
            List<string> names = new List<string>();
            if (string.IsNullOrEmpty(template))
            {
                return names;
            }

            // Render is reused only for parsing; the lookup returns null so every alternative in a
            // token is visited. Example: "{A|B}.{a}" gives [A, B].
            Render(template, name =>
            {
                if (!names.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    names.Add(name);
                }
                return null;
            });
            return names;
        }

        static string Resolve(string body, Func<string, string> lookup)
        {
            // Empty parts such as in "A||B" are skipped. A blank value counts as missing, so the
            // next alternative is tried.
            foreach (string part in body.Split('|'))
            {
                string name = part.Trim();
                if (name.Length == 0)
                {
                    continue;
                }

                string value = lookup(name);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return null;
        }
    }
}
