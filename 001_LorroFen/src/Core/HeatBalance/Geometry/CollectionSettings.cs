namespace LorroFen.Core.HeatBalance.Geometry
{
    /// <summary>Настройки сбора помещений и ограждений из модели.</summary>
    public class CollectionSettings
    {
        /// <summary>Отметка уровня земли, м: ниже неё пол — по грунту, стены — подвальные.</summary>
        public double GroundElevationM { get; set; }
    }
}
