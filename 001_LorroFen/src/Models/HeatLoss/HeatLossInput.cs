namespace LorroFen.Models.HeatLoss
{
    /// <summary>Параметры расчёта теплопотерь (старый модуль).</summary>
    public class HeatLossInput
    {
        /// <summary>Расчётная температура наружного воздуха, °C.</summary>
        public double TExt { get; set; } = -26.0;

        public double WindSpeed { get; set; }
        public double WindSpeedThreshold { get; set; } = 5.0;

        /// <summary>Отметка земли, м, и температура грунта, °C.</summary>
        public double GroundLevelElevationM { get; set; }
        public double TGroundC { get; set; } = 5.0;

        /// <summary>ψ узлов мостиков холода, Вт/(м·°C).</summary>
        public double PsiWallFloor { get; set; } = 0.4;
        public double PsiCorner { get; set; } = 0.1;
        public double PsiParapet { get; set; } = 0.4;

        public bool EnableOrientationBeta { get; set; } = true;
        public bool EnableCornerAddition { get; set; } = true;
        public bool EnableWindAddition { get; set; }
        public bool EnableHeightAddition { get; set; }
        public bool EnableBasementSplit { get; set; }
        public bool EnableGroundFloor { get; set; }
        public bool EnableThermalBridges { get; set; }
    }
}
