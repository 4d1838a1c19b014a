/*
 * Defines the editable settings tree. Name rows and a quantity rule form a SpecRule, and each
 * category has a base rule plus optional per-type overrides. SpecSettings holds the categories of
 * one profile together with the shared references and the target parameter names. Normalize
 * repairs a new or loaded object by adding missing profile categories from SpecDefaults, dropping
 * foreign and duplicate ones, running version migrations, restoring null parts and then stamping
 * the current version. Clone copies the rules deeply but shares References.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace LorroFen.Core.Specification
{
    /// <summary>Кусок имени: либо параметр, либо расчётный ключ. Префикс и Суффикс — всегда текст как есть.</summary>
    public sealed class NameRow
    {
        public string Prefix { get; set; } = string.Empty;
        public string Parameter { get; set; } = string.Empty;
        public string Suffix { get; set; } = string.Empty;
        /// <summary>
        /// When true, Parameter holds a computed key, as NameRow.Calc sets, rather than a model
        /// parameter name, and GetReferencedParameters skips the row.
        /// </summary>
        public bool Computed { get; set; }

        public NameRow() { }

        public NameRow(string prefix, string parameter, string suffix = "", bool computed = false)
        {
            Prefix = prefix;
            Parameter = parameter;
            Suffix = suffix;
            Computed = computed;
        }

        public static NameRow Calc(string prefix, string computedName, string suffix = "")
            => new NameRow(prefix, computedName, suffix, true);

        public NameRow Clone() => new NameRow(Prefix, Parameter, Suffix, Computed);
    }

    public sealed class NameRule
    {
        public bool Fill { get; set; } = true;
        public List<NameRow> Rows { get; set; } = new List<NameRow>();

        public NameRule Clone() => new NameRule { Fill = Fill, Rows = Rows.Select(r => r.Clone()).ToList() };
    }

    public sealed class QuantityRule
    {
        public bool Fill { get; set; } = true;
        public double Rounding { get; set; } = 0.01;
        public QuantityMethod Method { get; set; }
        public string Parameter { get; set; } = string.Empty;
        public double Factor { get; set; } = 1d;

        /// <summary>Ручная надбавка под потери, %.</summary>
        public double ReservePercent { get; set; } = 0d;

        public string SortamentId { get; set; } = string.Empty;

        public PieceMode PieceMode { get; set; }

        /// <summary>
        /// A memberwise copy is independent here because every property is a value type or a
        /// string.
        /// </summary>
        public QuantityRule Clone() => (QuantityRule)MemberwiseClone();
    }

    public sealed class SpecRule
    {
        public NameRule Name { get; set; } = new NameRule();
        public QuantityRule Quantity { get; set; } = new QuantityRule();

        /// <summary>Параметры, которыми пользуется правило (имя + параметр количества).</summary>
        public IReadOnlyList<string> GetReferencedParameters()
        {
            // For the default pipe rule this yields only the type comments parameter, since the
            // other rows are computed. Blank names are dropped, and names differing only in case
            // collapse to the first.
            var list = Name.Rows.Where(r => !r.Computed).Select(r => r.Parameter).ToList();
            if (Quantity.Method == QuantityMethod.Parameter) list.Add(Quantity.Parameter);
            return list.Where(n => !string.IsNullOrWhiteSpace(n))
                       .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public SpecRule Clone() => new SpecRule { Name = Name.Clone(), Quantity = Quantity.Clone() };
    }

    public sealed class CategoryRules
    {
        public SpecCategory Category { get; set; }
        public bool Enabled { get; set; } = true;
        public SpecRule Rule { get; set; } = new SpecRule();

        /// <summary>Переопределения для конкретного типоразмера; отсутствие ключа = наследует правило категории.</summary>
        public Dictionary<string, SpecRule> TypeRules { get; set; } =
            new Dictionary<string, SpecRule>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A null or empty key, a missing key or a null entry all resolve to the category rule. The
        /// out value tells the caller which rule applied.
        /// </summary>
        public SpecRule Resolve(string typeKey, out RuleSource source)
        {
            if (!string.IsNullOrEmpty(typeKey) && TypeRules.TryGetValue(typeKey, out var t) && t != null)
            {
                source = RuleSource.Type;
                return t;
            }
            source = RuleSource.Category;
            return Rule;
        }

        /// <summary>
        /// Unlike Resolve, this returns true even when the stored value is null. A null key throws,
        /// as Dictionary.ContainsKey does.
        /// </summary>
        public bool HasOwnRule(string typeKey) => TypeRules.ContainsKey(typeKey);

        /// <summary>
        /// Returns the existing override, or stores a clone of the category rule, so later edits to
        /// either rule stay separate. A null entry is replaced with a clone.
        /// </summary>
        public SpecRule DetachType(string typeKey)
        {
            if (!TypeRules.TryGetValue(typeKey, out var rule) || rule == null)
            {
                rule = Rule.Clone();
                TypeRules[typeKey] = rule;
            }
            return rule;
        }

        /// <summary>
        /// Removing the key makes Resolve fall back to the category rule. Removing a key that is
        /// absent does nothing.
        /// </summary>
        public void InheritType(string typeKey) => TypeRules.Remove(typeKey);

        public CategoryRules Clone()
        {
            return new CategoryRules
            {
                Category = Category,
                Enabled = Enabled,
                Rule = Rule.Clone(),
                TypeRules = TypeRules.ToDictionary(p => p.Key, p => p.Value?.Clone(), StringComparer.OrdinalIgnoreCase)
            };
        }
    }

    /// <summary>Настройки спецификации; Version поднимается при изменении структуры настроек.</summary>
    public sealed class SpecSettings
    {
        /// <summary>
        /// A stored Version below this triggers the matching migrations in Normalize.
        /// </summary>
        public const int CurrentVersion = 5;

        public int Version { get; set; } = CurrentVersion;

        public SpecProfile Profile { get; set; }
        public string TargetNameParameter { get; set; } = "ADSK_Наименование";
        public string TargetQuantityParameter { get; set; } = "ADSK_Количество";
        public List<CategoryRules> Categories { get; set; } = new List<CategoryRules>();
        public SpecReferences References { get; set; } = new SpecReferences();

        public CategoryRules Get(SpecCategory category)
            => Categories.FirstOrDefault(c => c.Category == category);

        public CategoryRules GetOrAdd(SpecCategory category)
        {
            var existing = Get(category);
            if (existing != null) return existing;
            var added = SpecDefaults.For(category);
            Categories.Add(added);
            return added;
        }

        /// <summary>Дополняет недостающие категории профиля типовыми настройками.</summary>
        public SpecSettings Normalize()
        {
            if (Categories == null) Categories = new List<CategoryRules>();
            // GetOrAdd first fills gaps from the defaults. The filter then keeps only profile
            // categories, which also drops PipeFitting, keeps the first of any duplicates and
            // orders them by enum value.
            foreach (var category in SpecCategories.For(Profile)) GetOrAdd(category);
            Categories = Categories
                .Where(c => SpecCategories.For(Profile).Contains(c.Category))
                .GroupBy(c => c.Category).Select(g => g.First())
                .OrderBy(c => c.Category)
                .ToList();
            if (References == null) References = new SpecReferences();
            // Migrations run in version order: a version 3 file gets both, and a version 4 file
            // gets only the keyword migration.
            if (Version < 4) References.MigrateFittingFactorsV4();
            if (Version < 5) References.MigrateSmokeKeywordsV5();
            // A missing or empty sortament list is restored to the defaults.
            if (References.Sortaments == null || References.Sortaments.Count == 0)
                References.Sortaments = PipeSortamentDefaults.Create();
            foreach (var cat in Categories)
            {
                if (cat.Rule == null) cat.Rule = new SpecRule();
                // Copying into a new dictionary guarantees the case-insensitive comparer that
                // Resolve and DetachType rely on. Keys that differ only in case would throw here.
                cat.TypeRules = new Dictionary<string, SpecRule>(cat.TypeRules ?? new Dictionary<string, SpecRule>(),
                    StringComparer.OrdinalIgnoreCase);
            }
            // The version is stamped last, so the migration checks above still see the stored
            // value.
            Version = CurrentVersion;
            return this;
        }

        public SpecSettings Clone()
        {
            // Categories are deep-copied, but References is the same instance, so editing
            // references through the copy also changes the source.
            return new SpecSettings
            {
                Version = Version,
                Profile = Profile,
                TargetNameParameter = TargetNameParameter,
                TargetQuantityParameter = TargetQuantityParameter,
                Categories = Categories.Select(c => c.Clone()).ToList(),
                References = References // справочники общие для категорий — копия ссылочная
            };
        }

        public static SpecSettings CreateDefault(SpecProfile profile = SpecProfile.Mep)
        {
            // Normalize fills all categories of the profile from SpecDefaults.
            return new SpecSettings { Profile = profile }.Normalize();
        }
    }
}
