using System.Collections.Generic;
using LorroFen.Core.HeatBalance.Models;

namespace LorroFen.Core.HeatBalance.Resistance
{
    /// <summary>
    /// Настройки разрешения R: сопротивления теплообмену поверхностей для расчёта по слоям
    /// и значения по умолчанию по виду ограждения, когда в модели ничего нет.
    /// </summary>
    public class ResistanceResolverOptions
    {
        /// <summary>1/αв и 1/αн, м²·°C/Вт (αв = 8.7, αн = 23 Вт/(м²·°C)).</summary>
        public double InnerSurfaceResistanceM2KW { get; set; } = 1.0 / 8.7;
        public double OuterSurfaceResistanceM2KW { get; set; } = 1.0 / 23.0;

        public IDictionary<EnvelopeKind, double> DefaultResistances { get; set; } = new Dictionary<EnvelopeKind, double>
        {
            [EnvelopeKind.Wall] = 3.0,
            [EnvelopeKind.Window] = 0.6,
            [EnvelopeKind.Door] = 0.8,
            [EnvelopeKind.CurtainWall] = 0.6,
            [EnvelopeKind.Floor] = 3.5,
            [EnvelopeKind.Ceiling] = 3.5,
            [EnvelopeKind.Roof] = 4.5,
            [EnvelopeKind.GroundFloor] = 0.2,
            [EnvelopeKind.GroundWall] = 2.0,
        };
    }
}
