/*
 * Holds a catalog of types whose masses are per running metre, along with complexes of insulation
 * rules and the edits that keep the two consistent. A type joins a complex by storing its Id in
 * ComplexId. RuleOf then returns the rule of the enabled complex, or the type's OwnRule when it
 * has no complex. The Clone methods put every nested collection into a new list, building each
 * element through its own Clone. After loading, call Normalize: it fills null collections,
 * rewrites basis tags, assigns missing ids, detaches types from complexes that no longer exist and
 * raises Version.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.Nonmodelable
{
    /// <summary>Одна ступень трубной таблицы приведений: труба DN до посадочного — одна строка на каждую типовую трубу DN/ND.</summary>
    public sealed class NmPipeFixtureStep
    {
        public double DiameterUpToMm { get; set; }
        public double MassBare { get; set; }
        public double MassInsulated { get; set; }

        public NmPipeFixtureStep() { }
        public NmPipeFixtureStep(double diameterUpToMm, double massBare, double massInsulated)
        {
            DiameterUpToMm = diameterUpToMm;
            MassBare = massBare;
            MassInsulated = massInsulated;
        }

        public NmPipeFixtureStep Clone() => new NmPipeFixtureStep(DiameterUpToMm, MassBare, MassInsulated);
    }

    /// <summary>Строка обоснования типа (ключ-значение).</summary>
    public sealed class NmBasis
    {
        /// <summary>
        /// Defaults to Source, the same value that NmBasisTags.Upgrade gives an empty or null tag,
        /// so new rows and blank legacy rows end up with the same tag.
        /// </summary>
        public string Tag { get; set; } = LorroFen.Core.Nonmodelable.NmBasisTags.Source;
        public string Text { get; set; } = string.Empty;

        public NmBasis() { }
        public NmBasis(string tag, string text) { Tag = tag; Text = text; }

        public NmBasis Clone() => new NmBasis(Tag, Text);
    }

    /// <summary>Состав основания расчёта — закрытый справочник.</summary>
    public static class NmBasisTags
    {
        public const string Norm = "Норматив";
        public const string Maker = "Производитель";
        public const string Source = "Справочно";
        public const string Fix = "Поправка LorroFen";

        /// <summary>
        /// Maps the short legacy tags to the current names, for example "ФИКС" becomes Fix. Empty
        /// and null become Source, and any other value comes back unchanged. Current names
        /// therefore pass through untouched, so running this again over an already upgraded catalog
        /// changes nothing.
        /// </summary>
        public static string Upgrade(string tag)
        {
            switch (tag)
            {
                case "СП": return Norm;
                case "ПРОИЗВ": return Maker;
                case "ИСТ": return Source;
                case "ФИКС": return Fix;
                case "": case null: return Source;
                default: return tag;
            }
        }
    }

    /// <summary>Тип типоразмера. Массы всегда на погонный метр (кг/п.м).</summary>
    public sealed class NmType
    {
        /// <summary>Стабильный идентификатор: сопоставление элементов с типом, раскладка по вкладкам,
        /// назначение опорного типа комплекса. Имя и код могут меняться — идентификатор нет.</summary>
        public string Id { get; set; } = NmIds.New();
        public bool Enabled { get; set; } = true;
        public string Name { get; set; } = string.Empty;
        public string Mark { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Maker { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public double? Mass { get; set; }
        public string Note { get; set; } = string.Empty;
        /// <summary>
        /// RuleOf returns null for every method except ByInsulation, so a Manual type never gets an
        /// insulation rule.
        /// </summary>
        public NmMethod Method { get; set; } = NmMethod.Manual;
        /// <summary>Доля резерва — своя для типа, общего резерва нет.</summary>
        public double ReservePercent { get; set; }
        public double Rounding { get; set; } = 0.1;
        public List<NmCondition> Exclusions { get; set; } = new List<NmCondition>();
        public List<NmBasis> Basis { get; set; } = new List<NmBasis>();

        public List<NmPipeFixtureStep> PipeFixtures { get; set; } = new List<NmPipeFixtureStep>();
        public List<NmStep> RoundDuctFixtures { get; set; } = new List<NmStep>();
        public List<NmStep> RectDuctFixtures { get; set; } = new List<NmStep>();

        public List<NmNorm> Norms { get; set; } = new List<NmNorm>();
        public List<NmStep> ThicknessTable { get; set; } = new List<NmStep>();
        public bool ThicknessTableInverse { get; set; }
        public List<NmStep> FireRatingTable { get; set; } = new List<NmStep>();
        public List<double> Packs { get; set; } = new List<double>();
        public double PaintRate { get; set; }

        /// <summary>Принадлежность комплексу. Правило теплоизоляции — у комплекса, не у типоразмера.</summary>
        public string ComplexId { get; set; }

        /// <summary>Собственное правило типа вне комплекса.</summary>
        public NmRule OwnRule { get; set; }

        /// <summary>
        /// The caller supplies the id. ComplexId is copied as is, so the clone stays in the same
        /// complex unless the caller changes it. OwnRule is cloned only when it is present.
        /// </summary>
        public NmType Clone(string id) => new NmType
        {
            Id = id, Enabled = Enabled, Name = Name, Mark = Mark, Code = Code, Maker = Maker, Unit = Unit, Mass = Mass, Note = Note,
            Method = Method, ReservePercent = ReservePercent, Rounding = Rounding,
            Exclusions = Exclusions.Select(c => c.Clone()).ToList(),
            Basis = Basis.Select(b => b.Clone()).ToList(),
            PipeFixtures = PipeFixtures.Select(s => s.Clone()).ToList(),
            RoundDuctFixtures = RoundDuctFixtures.Select(s => s.Clone()).ToList(),
            RectDuctFixtures = RectDuctFixtures.Select(s => s.Clone()).ToList(),
            PaintRate = PaintRate, ComplexId = ComplexId, OwnRule = OwnRule?.Clone(),
            Norms = Norms.Select(n => n.Clone()).ToList(), ThicknessTable = ThicknessTable.Select(s => s.Clone()).ToList(),
            ThicknessTableInverse = ThicknessTableInverse,
            FireRatingTable = FireRatingTable.Select(s => s.Clone()).ToList(), Packs = Packs.ToList()
        };
    }

    /// <summary>Корень каталога — единый файл.</summary>
    public sealed class NmCatalog
    {
        public const int CurrentVersion = 2;

        /// <summary>
        /// Starts at CurrentVersion, so Normalize treats a catalog created in code as current and
        /// adds no defaults to it.
        /// </summary>
        public int Version { get; set; } = 2;
        public List<NmType> Types { get; set; } = new List<NmType>();

        /// <summary>Комплексы правил теплоизоляции — отдельный уровень.</summary>
        public List<NmComplex> Complexes { get; set; } = new List<NmComplex>();

        /// <summary>Префиксы систем СДУ — настройка каталога. Для каталогов без них —
        /// состав по умолчанию.</summary>
        public List<string> SmokeSystemPrefixes { get; set; } = DefaultSmokePrefixes();

        /// <summary>
        /// Returns a new list on every call, so no two catalogs share one mutable list of prefixes.
        /// </summary>
        public static List<string> DefaultSmokePrefixes() => new List<string> { "ДУ", "ПД", "ВД" };

        /// <summary>Имя параметра системы — настройка каталога.</summary>
        public string SystemParameter { get; set; } = string.Empty;

        /// <summary>
        /// Marker value for SystemParameter. When it is set, ResolveSystemParameter returns null
        /// whatever the settings hold.
        /// </summary>
        public const string BuiltInSystemParameter = "@builtin";

        /// <summary>
        /// SystemParameter must not be null here because its Length is read, which Normalize
        /// guarantees. A non-empty catalog value is returned untrimmed. When the catalog value is
        /// empty, the settings value is used after trimming. For example, "" in the catalog and "
        /// Sys " in the settings give "Sys", while blank settings give null.
        /// </summary>
        public string ResolveSystemParameter(string fromSettings)
        {
            if (SystemParameter != BuiltInSystemParameter)
            {
                if (SystemParameter.Length > 0) return SystemParameter;
                return string.IsNullOrWhiteSpace(fromSettings) ? null : fromSettings.Trim();
            }
            return null;
        }

        /// <summary>
        /// A null or empty id returns null without searching. Otherwise the first complex whose Id
        /// matches exactly is returned.
        /// </summary>
        public NmComplex FindComplex(string id) => string.IsNullOrEmpty(id) ? null : Complexes.FirstOrDefault(c => c.Id == id);

        /// <summary>Тип каталога по стабильному идентификатору.</summary>
        public NmType FindType(string id) => string.IsNullOrEmpty(id) ? null : Types.FirstOrDefault(t => t.Id == id);

        /// <summary>Параметры теплоизоляции — из условий комплексов и собственных правил типов.</summary>
        public HashSet<string> InsulationParameters()
        {
            // Takes the rules of all complexes, disabled ones included, plus every own rule. Each
            // Rule and its Conditions must be non-null, which Normalize ensures.
            var rules = Complexes.Select(c => c.Rule).Concat(Types.Where(t => t.OwnRule != null).Select(t => t.OwnRule));
            // Blank names and the type-name parameter are dropped. The set ignores case, so "Foo"
            // and "foo" count once.
            return new HashSet<string>(rules.SelectMany(r => r.Conditions).Select(c => c.Parameter)
                .Where(p => !string.IsNullOrWhiteSpace(p) && p != NmParameters.TypeName), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Параметры, по которым каталог исключает элемент.</summary>
        public HashSet<string> ElementParameters()
        {
            return new HashSet<string>(Types.SelectMany(t => t.Exclusions).Select(c => c.Parameter)
                .Where(p => !string.IsNullOrWhiteSpace(p)), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// complex must not be null. The result is a lazy query over Types, so callers that add
        /// types while iterating must take a copy first.
        /// </summary>
        public IEnumerable<NmType> TypesOf(NmComplex complex) => Types.Where(t => t.ComplexId == complex.Id);

        public NmRule RuleOf(NmType type)
        {
            if (type.Method != NmMethod.ByInsulation) return null;
            if (type.ComplexId != null)
            {
                // A ComplexId that points to no complex gives null, just as a disabled complex
                // does.
                var c = FindComplex(type.ComplexId);
                return c != null && c.Enabled ? c.Rule : null;       // отключённый комплекс — материал не заполняется
            }
            // May be null for a type that never went through Normalize.
            return type.OwnRule;
        }

        /// <summary>Включить тип в комплекс — собственное правило сбрасывается; при выходе из комплекса тип получает копию его правила.</summary>
        public void MoveToComplex(NmType type, string complexId)
        {
            if (complexId != null)
            {
                // Joining a complex discards the own rule, so the complex's rule is the only one
                // RuleOf will see for this type.
                type.ComplexId = complexId;
                type.OwnRule = null;
            }
            else
            {
                var source = FindComplex(type.ComplexId);
                // The complex's rule is cloned, so later edits to the type do not change the
                // complex. If the complex cannot be found, including when the type was not in one,
                // the existing own rule is kept, and failing that a new empty rule is created.
                type.OwnRule = source?.Rule.Clone() ?? type.OwnRule ?? new NmRule();
                type.ComplexId = null;
            }
        }

        /// <summary>Одно действие — копия комплекса вместе с его типами.</summary>
        public NmComplex DuplicateComplex(NmComplex source)
        {
            var copy = source.Clone(NmIds.New());
            copy.Name = source.Name + " — копия";
            // Inserts the copy right after the source. If the source is not in the list, IndexOf
            // returns -1 and the copy goes to index 0.
            Complexes.Insert(Complexes.IndexOf(source) + 1, copy);
            // ToList takes a snapshot, because TypesOf enumerates Types lazily and adding to Types
            // during that loop would throw InvalidOperationException.
            foreach (var t in TypesOf(source).ToList())
            {
                var tc = t.Clone(NmIds.New());
                tc.ComplexId = copy.Id;
                // The copied types get new ids and point at the new complex. Their Code is
                // cleared, and they are appended at the end of Types.
                tc.Code = string.Empty;
                Types.Add(tc);
            }
            return copy;
        }

        public NmType DuplicateType(NmType source)
        {
            var copy = source.Clone(NmIds.New());
            copy.Name = source.Name + " — копия";
            // Code is cleared and the copy keeps the source's ComplexId, so a type that belongs to
            // a complex stays in that complex.
            copy.Code = string.Empty;
            Types.Insert(Types.IndexOf(source) + 1, copy);
            return copy;
        }

        /// <summary>Достраивает записи каталога до сегодняшнего состава полей.</summary>
        public NmCatalog Normalize()
        {
            // Must run before InsulationParameters, ElementParameters or ResolveSystemParameter,
            // which all assume these collections and strings are non-null.
            if (Types == null) Types = new List<NmType>();
            if (Complexes == null) Complexes = new List<NmComplex>();
            if (SmokeSystemPrefixes == null) SmokeSystemPrefixes = DefaultSmokePrefixes();
            // Прежний состав («ДУ»,«ПД» без «ВД») — довести до стандартного
            if (SmokeSystemPrefixes.SequenceEqual(new[] { "ДУ", "ПД" }))
                SmokeSystemPrefixes = DefaultSmokePrefixes();

            if (SystemParameter == null) SystemParameter = string.Empty;
            foreach (var complex in Complexes)
            {
                // Filled for every complex, so InsulationParameters can read c.Rule.Conditions
                // without a null check.
                if (complex.Rule == null) complex.Rule = new NmRule();
                if (complex.Rule.Conditions == null) complex.Rule.Conditions = new List<NmCondition>();
            }
            foreach (var type in Types)
            {
                if (type.Exclusions == null) type.Exclusions = new List<NmCondition>();
                if (type.Basis == null) type.Basis = new List<NmBasis>();
                if (type.PipeFixtures == null) type.PipeFixtures = new List<NmPipeFixtureStep>();
                if (type.RoundDuctFixtures == null) type.RoundDuctFixtures = new List<NmStep>();
                if (type.RectDuctFixtures == null) type.RectDuctFixtures = new List<NmStep>();
                if (type.Norms == null) type.Norms = new List<NmNorm>();
                if (type.ThicknessTable == null) type.ThicknessTable = new List<NmStep>();
                if (type.FireRatingTable == null) type.FireRatingTable = new List<NmStep>();
                if (type.Packs == null) type.Packs = new List<double>();
                // Tags are upgraded in place; rows with current tags stay as they are.
                foreach (var b in type.Basis) b.Tag = NmBasisTags.Upgrade(b.Tag);
                // A missing id would break FindType and every link that relies on the stable
                // identifier, so a new one is generated.
                if (string.IsNullOrEmpty(type.Id)) type.Id = NmIds.New();
                if (type.Method == NmMethod.ByInsulation)
                {
                    // Комплекса, на который ссылается тип, нет в каталоге — тип отделяется и получает собственное правило
                    if (type.ComplexId != null && FindComplex(type.ComplexId) == null)
                    {
                        type.ComplexId = null;
                        if (type.OwnRule == null) type.OwnRule = new NmRule();
                    }
                    // After this, every ByInsulation type outside a complex has its own rule, so
                    // RuleOf returns a non-null rule for it.
                    if (type.ComplexId == null)
                    {
                        if (type.OwnRule == null) type.OwnRule = new NmRule();
                    }
                }
                // A rule read from an older file can have null Conditions, whatever the type's method.
                // InsulationParameters would then fail on SelectMany.
                if (type.OwnRule != null && type.OwnRule.Conditions == null) type.OwnRule.Conditions = new List<NmCondition>();
            }
            // Defaults are added only to catalogs older than version 2. Version is then raised, so
            // a second Normalize does not add them again. The method returns the same instance so
            // calls can be chained.
            if (Version < 2) NmDefaults.AddTechno(this);
            Version = NmCatalog.CurrentVersion;
            return this;
        }
    }

    /// <summary>Имена параметров Revit — фиксированные, не выбирает пользователь.</summary>
    public static class NmParameters
    {
        /// <summary>
        /// InsulationParameters excludes this name, so it is never collected as an insulation
        /// parameter.
        /// </summary>
        public const string TypeName = "Имя типа";

        public static readonly string[] Common = new[]
        {
            "Имя типа", "Изготовитель", "Модель", "Описание",
            "Комментарии к типоразмеру", "ADSK_Марка", "ADSK_Наименование"
        };
    }

    public static class NmIds
    {
        /// <summary>
        /// Keeps the first 12 of the 32 hex digits that the "N" format produces, which is 48 bits
        /// of the GUID.
        /// </summary>
        public static string New() => Guid.NewGuid().ToString("N").Substring(0, 12);
    }
}
