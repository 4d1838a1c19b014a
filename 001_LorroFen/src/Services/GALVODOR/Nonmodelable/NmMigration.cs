using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorroFen.Core.Nonmodelable;
using LorroFen.Models.GALVODOR.Nonmodelable;

namespace LorroFen.Services.GALVODOR.Nonmodelable
{
    /// <summary>
    /// Перенос прежнего NonmodelableConfig в каталог: окраска, крепления труб и воздуховодов,
    /// изоляция «равная» и «по описанию» — в позиции со своим правилом; общие исключения —
    /// в исключения каждой позиции.
    /// </summary>
    public static class NmMigration
    {
        public sealed class Outcome
        {
            public NmCatalog Catalog { get; set; } = new NmCatalog();
            /// <summary>Что перенести не удалось; null — перенесено всё.</summary>
            public string? Note { get; set; }
        }

        /// <summary>
        /// Property names match without case, and enum values are read from their names, the form
        /// the earlier config used.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>Null — текст не в прежнем формате.</summary>
        public static Outcome? FromLegacyJson(string json)
        {
            NonmodelableConfig? config;
            try
            {
                // The shape is checked before typed deserialization. The root must be an object
                // with a "Types" array, plus one legacy marker: SystemNameParameter, Exceptions,
                // or IsEnabled on any type. Without a marker the text is treated as not legacy, so
                // a current catalog is never migrated twice.
                using (var document = JsonDocument.Parse(json))
                {
                    var root = document.RootElement;
                    if (root.ValueKind != JsonValueKind.Object || !Has(root, "Types", out var types) || types.ValueKind != JsonValueKind.Array)
                        return null;
                    bool legacy = Has(root, "SystemNameParameter", out _) || Has(root, "Exceptions", out _)
                        || types.EnumerateArray().Any(t => t.ValueKind == JsonValueKind.Object && Has(t, "IsEnabled", out _));
                    if (!legacy) return null;
                }
                // A JsonException from parsing or from this deserialization means the same thing
                // as a failed shape check: the result is null, not a partial catalog.
                config = JsonSerializer.Deserialize<NonmodelableConfig>(json, Json);
            }
            catch (JsonException)
            {
                return null;
            }
            if (config == null) return null;

            var lost = new List<string>();
            var exclusions = new List<NmCondition>();
            // Rules with no parameter name are dropped without a note. Rules whose comparison has
            // no NmOp are listed in the outcome note instead.
            foreach (var rule in config.Exceptions ?? new List<NonmodelableExceptionRule>())
            {
                if (string.IsNullOrWhiteSpace(rule.Parameter)) continue;
                NmOp? op = rule.Comparison switch
                {
                    ExceptionComparisonKind.Equals => NmOp.Equals,
                    ExceptionComparisonKind.Contains => NmOp.Contains,
                    ExceptionComparisonKind.NotContains => NmOp.NotContains,
                    ExceptionComparisonKind.BeginsWith => NmOp.StartsWith,
                    _ => null
                };
                if (op == null) lost.Add($"исключение «{rule.Parameter} {rule.Comparison} {rule.Value}»");
                else exclusions.Add(new NmCondition(rule.Parameter, op.Value, rule.Value ?? string.Empty));
            }

            var catalog = new NmCatalog { Version = NmCatalog.CurrentVersion, SystemParameter = config.SystemNameParameter ?? string.Empty };
            foreach (var old in config.Types ?? new List<NonmodelableType>())
            {
                // Each type gets its own clones of the shared exclusions, so editing one type's
                // list leaves the others unchanged.
                var type = new NmType
                {
                    Enabled = old.IsEnabled, Name = old.Name ?? string.Empty, Mark = old.Mark ?? string.Empty,
                    Code = old.Code ?? string.Empty, Maker = old.Manufacturer ?? string.Empty, Unit = old.Unit ?? string.Empty,
                    Mass = old.Mass, Note = old.Note ?? string.Empty,
                    Exclusions = exclusions.Select(c => c.Clone()).ToList()
                };
                switch (old.Method)
                {
                    case CalculationMethodKind.PaintForPipes:
                        type.Method = NmMethod.Paint;
                        // A missing paint coefficient becomes 0.1.
                        type.PaintRate = old.PaintCoefficient ?? 0.1;
                        break;
                    case CalculationMethodKind.FixturesForPipes:
                        type.Method = NmMethod.PipeFixtures;
                        // Steps are sorted by their upper bound in ascending order, whatever order
                        // the old file held them in.
                        type.PipeFixtures = (old.PipeFixtures ?? new List<PipeFixtureRule>()).OrderBy(r => r.DiameterUpTo)
                            .Select(r => new NmPipeFixtureStep(r.DiameterUpTo, r.MassUninsulated, r.MassInsulated)).ToList();
                        break;
                    case CalculationMethodKind.FixturesForDucts:
                        type.Method = NmMethod.DuctFixtures;
                        type.RoundDuctFixtures = Steps(old.CircularDuctFixtures);
                        type.RectDuctFixtures = Steps(old.RectangularDuctFixtures);
                        break;
                    case CalculationMethodKind.EqualInsulation:
                        type.Method = NmMethod.ByInsulation;
                        // Each condition is added only when its old value is set. With neither
                        // family nor type given, the rule has no conditions. The norm takes 1 unit
                        // per unit of insulation quantity.
                        type.OwnRule = new NmRule { Where = NmWhere.All, Match = NmMatch.All };
                        if (!string.IsNullOrWhiteSpace(old.EqualInsulationFamily))
                            type.OwnRule.Conditions.Add(new NmCondition("Имя семейства", NmOp.Equals, old.EqualInsulationFamily));
                        if (!string.IsNullOrWhiteSpace(old.EqualInsulationType))
                            type.OwnRule.Conditions.Add(new NmCondition(NmParameters.TypeName, NmOp.Equals, old.EqualInsulationType));
                        type.Norms.Add(new NmNorm(NmWhere.All, NmBase.InsulationQuantity, 1));
                        break;
                    case CalculationMethodKind.DuctInsulationByDescription:
                        type.Method = NmMethod.ByInsulation;
                        // Here both the rule and the norm are limited to ducts.
                        type.OwnRule = new NmRule { Where = NmWhere.Ducts, Match = NmMatch.All };
                        if (!string.IsNullOrWhiteSpace(old.DuctInsulationDescription))
                            type.OwnRule.Conditions.Add(new NmCondition("Описание", NmOp.Contains, old.DuctInsulationDescription));
                        type.Norms.Add(new NmNorm(NmWhere.Ducts, NmBase.InsulationQuantity, 1));
                        break;
                    // Any other method becomes Manual, but keeps the descriptive fields copied
                    // above.
                    default:
                        type.Method = NmMethod.Manual;
                        break;
                }
                catalog.Types.Add(type);
            }

            return new Outcome
            {
                Catalog = catalog,
                Note = lost.Count == 0 ? null : "Из прежних настроек не перенесено (нет такого сравнения): " + string.Join("; ", lost) + "."
            };
        }

        private static List<NmStep> Steps(List<DuctFixtureRule>? rules) =>
            (rules ?? new List<DuctFixtureRule>()).OrderBy(r => r.SizeUpTo).Select(r => new NmStep(r.SizeUpTo, r.MassPerMeter)).ToList();

        /// <summary>
        /// Matches the first property whose name equals ignoring case, like the deserializer.
        /// EnumerateObject throws on non-objects, so callers check ValueKind first.
        /// </summary>
        private static bool Has(JsonElement element, string name, out JsonElement value)
        {
            foreach (var p in element.EnumerateObject())
                if (string.Equals(p.Name, name, System.StringComparison.OrdinalIgnoreCase)) { value = p.Value; return true; }
            value = default;
            return false;
        }
    }
}
