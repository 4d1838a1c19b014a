/*
 * One ground-floor zone with its name, area, resistance R and loss Q.
 */
namespace LorroFen.Core.HeatLoss
{
    public class FloorZone
    {
        public string Name { get; set; } = string.Empty;

        public double Area { get; set; }

        public double R { get; set; }

        public double Q { get; set; }
    }
}
