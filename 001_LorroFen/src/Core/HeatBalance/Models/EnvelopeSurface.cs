namespace LorroFen.Core.HeatBalance.Models
{
    /// <summary>
    /// Одно ограждение помещения, готовое к расчёту: вид, смежность, ориентация, площадь и R.
    /// </summary>
    public class EnvelopeSurface
    {
        /// <summary>Id элемента модели (стены, окна, перекрытия…).</summary>
        public long ElementId { get; set; }

        public string TypeName { get; set; } = string.Empty;
        public string ElementName { get; set; } = string.Empty;

        public EnvelopeKind Kind { get; set; }
        public Adjacency Adjacency { get; set; }
        public CardinalDirection Direction { get; set; }

        public double AreaM2 { get; set; }

        /// <summary>Коэффициент n положения наружной поверхности по отношению к наружному воздуху.</summary>
        public double TemperatureFactorN { get; set; } = 1.0;

        /// <summary>R, м²·°C/Вт; задано в UI или разрешено из модели.</summary>
        public double? ResistanceM2KW { get; set; }

        public ResistanceSource ResistanceSource { get; set; }
        public string ResistanceNote { get; set; }

        /// <summary>Площадь остекления окна/витража, м²; null — по доле остекления.</summary>
        public double? GlazingAreaM2 { get; set; }

        /// <summary>Отметки низа и верха ограждения, м; нужны для деления подвальной стены по уровню земли.</summary>
        public double? BottomElevationM { get; set; }
        public double? TopElevationM { get; set; }
    }
}
