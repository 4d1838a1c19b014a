using LorroFen.Core.HeatBalance.Models;
using LorroFen.Core.HeatBalance.Reference;

namespace LorroFen.Core.HeatBalance.Calculations
{
    /// <summary>
    /// Расход тепла на нагрев инфильтрационного воздуха: Q = 0.28 · c · L · ρ · (tв − tн), Вт,
    /// где L = n · V, м³/ч.
    /// </summary>
    public static class InfiltrationCalculator
    {
        private const double AirHeatCapacityKJkgK = 1.006;   // c, кДж/(кг·°C), у сухого воздуха.
        private const double KJPerHourToWatts = 0.28; // перевод кДж/ч в Вт.

        public static double Calculate(RoomData room, HeatLossInput input)
        {
            // Нет объёма — нет инфильтрации.
            if (room.VolumeM3 <= 0.0)
            {
                return 0.0;
            }

            // The room's own winter temperature overrides the default.
            var tIn = room.WinterIndoorTemperatureC ?? input.DefaultIndoorTemperatureC;
            var deltaT = tIn - input.OutdoorTemperatureC;
            if (deltaT <= 0.0)
            {
                return 0.0;
            }

            double rate;
            rate = input.AirExchangeRates.TryGetValue(room.Usage, out rate) ? rate : HeatBalanceDefaults.AirExchangeRates()[room.Usage];
            if (rate <= 0.0)
            {
                return 0.0;
            }

            // ρ наружного воздуха при tн: 353 / (273 + tн).
            var densityC = 353.0 / (273.0 + input.OutdoorTemperatureC);
            // Example: n 0.5, V 60 m³, tн −26 gives ρ = 353/247 ≈ 1.429; with ΔT 46 the result is
            // 1.006·0.28·0.5·60·1.429·46 ≈ 555 W.
            return AirHeatCapacityKJkgK * KJPerHourToWatts * rate * room.VolumeM3 * densityC * deltaT;
        }
    }
}
