/*
 * Plain data classes for the parts of a standard: element filters with parameter conditions,
 * required-parameter rows, text replacements, category-to-workset links, unit rules, view rules
 * and number ranges. They hold no logic. Lists start empty and strings start empty or at a fixed
 * default, so readers need no null checks unless a caller assigns null.
 */
using System.Collections.Generic;

namespace LorroFen.Core.Standards
{
    /// <summary>
    /// Условие фильтра.
    /// </summary>
    public sealed class StandardFilter
    {
        public List<string> Categories { get; set; } = new List<string>();
        public string Family { get; set; } = "";
        public string TypeName { get; set; } = "";
        public List<string> ViewTypes { get; set; } = new List<string>();
        /// <summary>
        /// StandardWriter counts excludeTemplates among the keys that are true by default, so only
        /// a false value is written out.
        /// </summary>
        public bool ExcludeTemplates { get; set; } = true;
        public List<ParameterCondition> Conditions { get; set; } = new List<ParameterCondition>();
    }

    public sealed class ParameterCondition
    {
        public string Parameter { get; set; } = "";
        /// <summary>
        /// Op starts as "equals". A condition carries both a single Value and a Values list, and
        /// both start empty.
        /// </summary>
        public string Op { get; set; } = "equals";
        public string Value { get; set; } = "";
        public List<string> Values { get; set; } = new List<string>();
    }

    public sealed class RequiredParameterRow
    {
        public List<string> Categories { get; set; } = new List<string>();
        public string Parameter { get; set; } = "";
        /// <summary>
        /// Place starts as "any" and Severity as "error". The other strings start empty.
        /// </summary>
        public string Place { get; set; } = "any";
        public string Severity { get; set; } = "error";
        public string Format { get; set; } = "";
        public string Fill { get; set; } = "";
        public string Stage { get; set; } = "";
    }

    public sealed class Replacement
    {
        public bool IsRegex { get; set; }
        public string Find { get; set; } = "";
        public string ReplaceWith { get; set; } = "";
    }

    public sealed class CategoryWorkset
    {
        public List<string> Categories { get; set; } = new List<string>();
        public string Workset { get; set; } = "";
    }

    public sealed class UnitRule
    {
        public string Spec { get; set; } = "";
        public string Unit { get; set; } = "";
        public double Accuracy { get; set; }
    }

    public sealed class NavisViewRule
    {
        public string Name { get; set; } = "";
        public List<string> HiddenCategories { get; set; } = new List<string>();
        public bool HideLinks { get; set; }
        public bool HideImports { get; set; }
    }

    public sealed class NumberRange
    {
        public string System { get; set; } = "";
        public int From { get; set; }
        public int To { get; set; }
    }
}
