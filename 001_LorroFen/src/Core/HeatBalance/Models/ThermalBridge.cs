namespace LorroFen.Core.HeatBalance.Models
{
    /// <summary>
    /// Линейный мостик холода: тип (ключ <see cref="Reference.ThermalBridgeKeys"/>), длина и ψ.
    /// ψ ≤ 0 — берётся из справочника по ключу типа.
    /// </summary>
    public class ThermalBridge
    {
        public string TypeKey { get; set; } = string.Empty;
        public double LengthM { get; set; }
        public double PsiWmK { get; set; }
    }
}
