using System.Globalization;
using LorroFen.Core.HeatBalance.Diagnostics;
using LorroFen.Core.HeatBalance.Models;

namespace LorroFen.Core.HeatBalance.Resistance
{
    /// <summary>
    /// Разрешает R типа ограждения по порядку источников: явный параметр → расчёт по слоям →
    /// общий параметр LorroFen_R → справочник пользователя → значение по умолчанию.
    /// Первый источник с положительным значением выигрывает.
    /// </summary>
    public class ResistanceResolver
    {
        public const string DiagnosticCategory = "Сопротивление R";

        private readonly ResistanceResolverOptions _options;
        private readonly ITypeResistanceCatalog _catalog;

        public ResistanceResolver(ResistanceResolverOptions options, ITypeResistanceCatalog catalog)
        {
            // Null options fall back to a default instance, so _options is never null. _catalog
            // may stay null and is checked before use.
            _options = options ?? new ResistanceResolverOptions();
            _catalog = catalog;
        }

        public ResistanceResult Resolve(IElementThermalData data, EnvelopeKind kind, DiagnosticsLog log, long elementId)
        {
            // The pattern `is > 0` rejects null, zero, negatives and NaN, so any of these falls
            // through to the next source.
            if (data.ExplicitResistanceM2KW is > 0)
                return new ResistanceResult(data.ExplicitResistanceM2KW.Value, ResistanceSource.ExplicitParameter,
                    "параметр типа");

            double? layered = FromLayers(data, log, elementId);
            if (layered is > 0)
                return new ResistanceResult(layered.Value, ResistanceSource.LayerCalculation,
                    string.Format(CultureInfo.InvariantCulture, "по слоям ({0} сл.)", data.Layers.Count));

            if (data.SharedParameterResistanceM2KW is > 0)
                return new ResistanceResult(data.SharedParameterResistanceM2KW.Value, ResistanceSource.SharedParameter,
                    HeatBalanceParameterNames.ResistanceParameter);

            // The catalog is consulted only with a non-empty type name, and a non-positive catalog
            // value is ignored.
            if (_catalog != null && !string.IsNullOrEmpty(data.TypeName)
                && _catalog.TryGetResistance(data.TypeName, out double fromCatalog) && fromCatalog > 0)
                return new ResistanceResult(fromCatalog, ResistanceSource.UserCatalog, "справочник R");

            // If no default exists for the kind, TryGetValue leaves fallback at 0. This is the
            // only branch that can return a non-positive value, with Source DefaultValue.
            _options.DefaultResistances.TryGetValue(kind, out double fallback);
            return new ResistanceResult(fallback, ResistanceSource.DefaultValue, "по умолчанию для вида " + kind);
        }

        /// <summary>
        /// R = 1/αв + Σ δ/λ + 1/αн. Слой без теплопроводности делает расчёт по слоям невозможным
        /// (иначе R занижается) — тогда берётся следующий источник.
        /// </summary>
        private double? FromLayers(IElementThermalData data, DiagnosticsLog log, long elementId)
        {
            if (data.Layers == null || data.Layers.Count == 0) return null;

            double sum = 0.0;
            foreach (MaterialLayer layer in data.Layers)
            {
                // Layers with zero or negative thickness are skipped before the conductivity
                // check, so a missing conductivity on such a layer does not block the layer
                // calculation.
                if (layer.ThicknessM <= 0.0) continue;
                if (!(layer.ConductivityWmK is > 0))
                {
                    // log may be null. Returning on the first layer without conductivity means at
                    // most one warning per call.
                    log?.Warning(DiagnosticCategory,
                        $"Тип \"{data.TypeName}\": у материала \"{layer.MaterialName}\" нет теплопроводности — R по слоям не рассчитано",
                        null, elementId);
                    return null;
                }
                sum += layer.ThicknessM / layer.ConductivityWmK.Value;
            }

            // Example: one layer of 0.2 m at λ = 0.04 adds 5.0 to the sum, plus both surface
            // resistances. If every layer was skipped, the sum stays 0 and null sends Resolve to
            // the next source.
            return sum > 0.0 ? _options.InnerSurfaceResistanceM2KW + sum + _options.OuterSurfaceResistanceM2KW : null;
        }
    }
}
