using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LorroFen.Core.Standards
{
    /// <summary>
    /// Parse the name against the template, fill what the host can fill, and report the rest as
    /// Missing so the host asks. This only proposes and never touches the document.
    ///
    /// A name that already conforms is left alone.
    /// </summary>
    public static class NameProposer
    {
        // Marker / mark height, metres: "(+3.300)", "+0.000", "-3.300", "(−0.650)".
        private static readonly Regex Elevation = new Regex(@"\(?[+\-−±]?\d+[.,]\d{2,3}\)?",
            RegexOptions.Compiled);

        /// <summary>
        /// <paramref name="known"/> answers what the host knows about a level, variable or
        /// parameter token; null means it is not known.
        /// </summary>
        public static NameProposal Propose(NameTemplate template, string current,
            Func<TemplateToken, string> known,
            IDictionary<string, string> defaults = null,
            IEnumerable<string> stripFromDescription = null)
        {
            var proposal = new NameProposal();
            // The strict pass passes level, variable and parameter values from the host, so a name
            // that carries the wrong level or parameter text does not count as compliant.
            Dictionary<string, string> strict =
                template.Match(current, t => t.Kind == TokenKind.Level || t.Kind == TokenKind.Variable
                                             || t.Kind == TokenKind.Parameter ? known(t) : null);
            // Matching the shape is not enough: every captured part must also be an allowed value.
            if (strict != null && template.Tokens
                .Where(t => t.Kind == TokenKind.Part)
                .All(t => !strict.TryGetValue(t.Key, out string v) || template.IsAllowedPart(t.Key, v)))
            {
                proposal.IsCompliant = true;
                return proposal;
            }

            // Loose: every token matched without host values.
            Dictionary<string, string> loose = template.Match(current, null) ?? new Dictionary<string, string>();
            List<TemplateToken> freeParts = template.Tokens
                .Where(t => t.Kind == TokenKind.Part && !template.IsConstrainedPart(t.Key)).ToList();

            // When the name matches nothing and the template has exactly one free part, that part is
            // filled from the name with the given vocabulary and elevation marks removed.
            string derivedDescription = null;
            if (loose.Count == 0 && freeParts.Count == 1)
                derivedDescription = DeriveDescription(current, stripFromDescription);

            // An existing number is kept, so a name that already has a number keeps it.
            if (loose.TryGetValue("Номер", out string n) && int.TryParse(n, out int numberValue))
                proposal.CurrentNumber = numberValue;

            // The number is decided later, so do not ask for it here.
            RenderResult rendered = template.Render(t => ValueForKey(t, template, known, loose, freeParts,
                defaults, proposal.CurrentNumber, derivedDescription));
            foreach (string missing in rendered.Missing)
                if (missing != "Номер") proposal.Missing.Add(missing);
            if (proposal.Missing.Count > 0) return proposal;

            proposal.NeedsNumber = template.HasNumber && !proposal.CurrentNumber.HasValue;
            // The closure captures the loose values, so a number chosen later renders the same
            // name with only the number changed.
            proposal.WithNumber = number =>
            {
                return template.Render(t => ValueForKey(t, template, known, loose, freeParts,
                    defaults, number, derivedDescription)).Value;
            };
            proposal.Target = proposal.NeedsNumber ? null : rendered.Value;
            // A rendered name that is the same as the current one is also compliant, so no rename
            // is proposed.
            if (proposal.Target != null && string.Equals(proposal.Target, current, StringComparison.Ordinal))
                proposal.IsCompliant = true;

            return proposal;
        }

        /// <summary>
        /// The name with the given words (longest first, case-insensitive) and elevation marks removed,
        /// spare punctuation collapsed and trimmed.
        /// </summary>
        public static string DeriveDescription(string current, IEnumerable<string> strip)
        {
            string d = current ?? "";
            // Longer words are removed first, so a phrase goes before a shorter word contained in
            // it.
            foreach (string parasite in (strip ?? Enumerable.Empty<string>())
                                       .Where(p => !string.IsNullOrWhiteSpace(p))
                                       .OrderByDescending(p => p.Length))
                d = Regex.Replace(d, Regex.Escape(parasite), " ", RegexOptions.IgnoreCase);
            d = Elevation.Replace(d, " ");                                  // numeric elevation mark
            // Runs of spaces, underscores and hyphens become one space; leftover brackets and dots
            // at the ends are trimmed.
            d = Regex.Replace(d, @"[\s_\-]+", " ").Trim(' ', '_', '-', '.', '(', ')');   // leftover punct → word
            return d;
        }

        private static string ValueForKey(TemplateToken token, NameTemplate template,
            Func<TemplateToken, string> known, Dictionary<string, string> loose,
            List<TemplateToken> freeParts, IDictionary<string, string> defaults, int? forNumber,
            string derivedDescription)
        {
            if (token.Kind == TokenKind.Number)
                return forNumber.HasValue ? forNumber.Value.ToString() : null;

            if (token.Kind == TokenKind.Level || token.Kind == TokenKind.Variable || token.Kind == TokenKind.Parameter)
                return known(token);

            if (token.Kind == TokenKind.Any)   // {*} — keep the matched leftover
                return loose.TryGetValue("*", out string rest) ? rest : "";

            // A kept part must still be allowed, otherwise the derived text or a default is tried.
            if (loose.TryGetValue(token.Key, out string kept) && template.IsAllowedPart(token.Key, kept))
                return kept;

            // freeParts[0] is safe here because a derived description exists only when there is
            // exactly one free part. An empty result falls through to the defaults.
            if (derivedDescription != null && freeParts[0].Key == token.Key && derivedDescription.Length > 0)
                return derivedDescription;

            if (defaults != null && defaults.TryGetValue(token.Key, out string missingOne) && missingOne.Length > 0)
                return missingOne;

            return null;
        }
    }
}
