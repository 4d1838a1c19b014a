/*
 * Splits a basement wall's area at ground level into above-ground and below-ground parts in
 * proportion to height, with a note for each outcome. Missing or inverted elevations, or a ground
 * level outside the wall, put the whole area on one side. Only a ground level strictly between
 * bottom and top sets IsSplit.
 */
using System;
using System.Globalization;
using LorroFen.Core.HeatBalance.Models;

namespace LorroFen.Core.HeatBalance.Calculations
{
    /// <summary>
    /// Делит площадь стены подвала по уровню земли на надземную и заглублённую части
    /// пропорционально высоте. Без отметок стены вся площадь считается заглублённой.
    /// </summary>
    public static class BasementWallSplitter
    {
        public static BasementWallSplit Split(EnvelopeSurface surface, double groundElevationM)
        {
            // Negative areas are clamped to zero, so neither part can come out negative.
            var area = Math.Max(0.0, surface.AreaM2);
            if (!surface.BottomElevationM.HasValue || !surface.TopElevationM.HasValue
                || surface.TopElevationM.Value <= surface.BottomElevationM.Value)
            {
                return new BasementWallSplit(false, 0.0, area,
                    "Нет отметок низа и верха стены — вся площадь принята заглублённой");
            }

            var bottom = surface.BottomElevationM.Value;
            var top = surface.TopElevationM.Value;
            if (groundElevationM >= top)
                return new BasementWallSplit(false, 0.0, area, "Стена целиком ниже уровня земли");
            if (groundElevationM <= bottom)
                return new BasementWallSplit(false, area, 0.0, "Стена целиком выше уровня земли");

            // Example: a 10 m² wall from −3 m to 0 m with ground at −1 m gives below = 10·2/3 ≈
            // 6.67 m² and above ≈ 3.33 m².
            var below = area * (groundElevationM - bottom) / (top - bottom);
            // Invariant culture keeps a dot as the decimal separator in the note.
            return new BasementWallSplit(true, area - below, below,
                string.Format(CultureInfo.InvariantCulture, "Выше земли {0:0.##} м², ниже {1:0.##} м²", area - below, below));
        }
    }

    public sealed class BasementWallSplit
    {
        public BasementWallSplit(bool isSplit, double aboveGroundAreaM2, double belowGroundAreaM2, string note)
        {
            IsSplit = isSplit;
            AboveGroundAreaM2 = aboveGroundAreaM2;
            BelowGroundAreaM2 = belowGroundAreaM2;
            Note = note;
        }

        public bool IsSplit { get; }
        public double AboveGroundAreaM2 { get; }
        public double BelowGroundAreaM2 { get; }
        public string Note { get; }
    }
}
