/*
 * Builds the built-in pipe ranges. Create returns a new list of new objects on each call, so a
 * caller's edits never reach the defaults. S wraps one range and marks it socketed. D describes
 * one diameter with its stock lengths in millimetres. Plastic diameters are keyed by outer
 * diameter with nominal left null, while the cast-iron range uses nominal bore with outer left
 * null.
 */
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.Specification
{
    /// <summary>
    /// Встроенные сортаменты труб по умолчанию.
    /// </summary>
    public static class PipeSortamentDefaults
    {
        /// <summary>
        /// Five ranges. PieceLengthPlanner.Plan drops lengths under 10 mm and sorts and
        /// deduplicates any length list it is given, so the order of lengths here has no effect on
        /// the pieces chosen.
        /// </summary>
        public static List<PipeSortament> Create() => new List<PipeSortament>
        {
            S("pp-sewer", "ПП канализационная", "PP",
                "Внутренняя канализация, раструб с кольцом.",
                D(50, null, 250, 500, 750, 1000, 1500, 2000, 3000),
                D(110, null, 250, 500, 750, 1000, 1500, 2000, 3000)),
            S("pvcu-sewer", "НПВХ", "PVC-U",
                "Внутренняя канализация, в т. ч. малошумная; раструб с кольцом.",
                D(50, null, 500, 1000, 1500, 2000, 3000),
                D(110, null, 500, 1000, 1500, 2000, 3000)),
            S("pvcu-sewer-outer", "НПВХ наружная канализация", "PVC-U",
                "SN2/SN4/SN8 объединены; близкие длины (6000/6060…6150) сведены к одной.",
                D(110, null, 560, 1000, 1500, 2000, 3000, 4000, 6000),
                D(160, null, 580, 1000, 2000, 3000, 4000, 6000),
                D(200, null, 1200, 2000, 3000, 4000, 6000),
                D(250, null, 1200, 2000, 3000, 4000, 6000),
                D(315, null, 1200, 2000, 3000, 6000),
                D(400, null, 1200, 2000, 3000, 6150),
                D(500, null, 3000, 6160)),
            S("pvcu-pressure", "НПВХ напорная", "PVC-U",
                "SDR41…SDR17 объединены; раструбная (3120/6120 — с раструбом).",
                D(90, null, 6100),
                D(110, null, 3120, 6120),
                D(160, null, 3140, 6140),
                D(225, null, 6160),
                D(315, null, 6190),
                D(400, null, 6220),
                D(500, null, 6260)),
            S("cast-iron-socket", "Чугун раструбный", "Cast iron",
                "Подбор по условному проходу.",
                D(null, 50, 2000),
                D(null, 100, 2000),
                D(null, 150, 2000)),
        };

        /// <summary>
        /// Every built-in range gets Socket = true, and params lets each call list any number of
        /// diameters.
        /// </summary>
        static PipeSortament S(string id, string name, string material, string note,
            params SortamentDiameter[] diameters) => new PipeSortament
        {
            Id = id,
            Name = name,
            Material = material,
            Note = note,
            Socket = true,
            Diameters = diameters.ToList(),
        };

        /// <summary>
        /// In the defaults above, each entry sets exactly one of outer and nominal diameter. The
        /// lengths array is copied into a new list.
        /// </summary>
        static SortamentDiameter D(double? outer, double? nominal, params double[] lengths) =>
            new SortamentDiameter
            {
                OuterDiameterMm = outer,
                NominalDiameter = nominal,
                LengthsMm = lengths.ToList(),
            };
    }
}
