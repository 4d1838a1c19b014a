/*
 * Computes a space's design heat loss as envelope losses plus thermal bridges, infiltration and a
 * manual addition. The full Calculate walks each external boundary and its inserts. When the
 * options allow, walls crossing ground level go through BasementWallSplitter and on-ground floors
 * through GroundFloorZoneCalculator; everything else uses area / R0 × ΔT with a β factor from
 * ComputeBeta. Each boundary's and insert's loss is stored on it, and every term is appended to
 * the result as a labelled component. CalculateBoundaryHeatLoss is a standalone helper that
 * Calculate does not call.
 */
using System;
using System.Linq;
using LorroFen.Models.HeatLoss;

namespace LorroFen.Core.HeatLoss
{
    /// <summary>
    /// Расчёт теплопотерь через ограждающие конструкции.
    /// Формула: Q = A * (1/R0) * (Tint - Text) * (1 + β), Вт.
    /// </summary>
    public class HeatLossCalculator
    {
        // ── Поправочные коэффициенты β ──────────────────────────────
        private const double CornerAddition = 0.05;     // Угловое помещение
        private const double WindAddition = 0.05;     // Скорость ветра выше порога
        /// <summary>
        /// Applied per metre of room height above 4 m, so a 6 m room adds 0.04.
        /// </summary>
        private const double HeightAdditionPerMeter = 0.02;  // Потолок выше 4 м

        private readonly BasementWallSplitter _basementSplitter = new BasementWallSplitter();
        private readonly GroundFloorZoneCalculator _groundFloor = new GroundFloorZoneCalculator();
        private readonly ThermalBridgeEstimator _thermalBridges = new ThermalBridgeEstimator();

        /// <summary>
        /// Walls, windows, doors and curtain walls count as vertical; only these get β, and only
        /// these decide whether the room is a corner.
        /// </summary>
        private static bool IsVertical(BoundaryType type) => type == BoundaryType.Wall
            || type == BoundaryType.Window
            || type == BoundaryType.Door
            || type == BoundaryType.CurtainWall;

        // Полная поправка β для ограждения с учётом опций потребителя.
        private double ComputeBeta(BoundaryType type, Orientation orientation, HeatLossInput input, bool isCorner, double roomHeight)
        {
            if (!IsVertical(type)) return 0.0;

            // Example: a north wall in a corner room, with wind above the threshold and a 6 m
            // height, gets 0.1 + 0.05 + 0.05 + 0.04 = 0.24.
            double beta = 0.0;
            // A throwaway BoundaryData carries only the type and orientation, so the table in
            // GetOrientationBeta can be reused.
            if (input.EnableOrientationBeta)
                beta += GetOrientationBeta(new BoundaryData { Type = type, Orientation = orientation });
            if (input.EnableCornerAddition && isCorner) beta += CornerAddition;
            if (input.EnableWindAddition && input.WindSpeed > input.WindSpeedThreshold) beta += WindAddition;
            if (input.EnableHeightAddition && roomHeight > 4.0) beta += HeightAdditionPerMeter * (roomHeight - 4.0);
            return beta;
        }

        /// <summary>
        /// Считает потери через одну ограждающую конструкцию.
        /// </summary>
        public double CalculateBoundaryHeatLoss(
            BoundaryData boundary,
            double tInt,
            double tExt)
        {
            // Applies only the orientation β, without the corner, wind or height additions. It
            // returns 0 for internal boundaries, non-positive area or R0, and ΔT ≤ 0. Example: a
            // 10 m² north wall with R0 2, at 20 °C inside and −20 °C outside, gives 10 × 0.5 × 40
            // × 1.1 = 220 W.
            if (!boundary.IsExternal) return 0;
            if (boundary.Area <= 0 || boundary.R0 <= 0) return 0;

            double deltaT = tInt - tExt;
            if (deltaT <= 0) return 0;

            double beta = GetOrientationBeta(boundary);

            return boundary.Area * (1.0 / boundary.R0) * deltaT * (1.0 + beta);
        }

        /// <summary>
        /// Расчёт потерь на инфильтрацию.
        /// </summary>
        public double CalculateInfiltration(double airVolume, double tInt, double tExt)
        {
            if (airVolume <= 0) return 0;
            double deltaT = tInt - tExt;
            if (deltaT <= 0) return 0;

            const double rhoAir = 1.2;    // кг/м3
            const double cAir = 1.005;  // кДж/(кг*°С)

            // Example: 100 m³ at ΔT 40 gives 0.28 × 100 × 1.2 × 1.005 × 40 ≈ 1351 W.
            return 0.28 * airVolume * rhoAir * cAir * deltaT;
        }

        /// <summary>
        /// Поправочный коэффициент на ориентацию стены (β).
        /// </summary>
        public double GetOrientationBeta(BoundaryData boundary)
        {
            // Floors, roofs and ceilings get no correction. North-facing sides get 0.1, east and
            // west get 0.05, and south-facing or any other orientation gets 0.
            if (boundary.Type == BoundaryType.Floor
                || boundary.Type == BoundaryType.Roof
                || boundary.Type == BoundaryType.Ceiling)
                return 0;

            return boundary.Orientation switch
            {
                Orientation.N or Orientation.NE or Orientation.NW => 0.1,
                Orientation.E or Orientation.W => 0.05,
                Orientation.SE or Orientation.S or Orientation.SW => 0.0,
                _ => 0.0,
            };
        }

        /// <summary>
        /// Перегрузка: задаётся только наружная температура, остальные параметры по умолчанию.
        /// </summary>
        public HeatLossResult Calculate(SpaceData space, double tExt)
            => Calculate(space, new HeatLossInput { TExt = tExt });

        /// <summary>
        /// Теплопотери одного помещения: ограждения, мостики холода, инфильтрация.
        /// </summary>
        public HeatLossResult Calculate(SpaceData space, HeatLossInput input)
        {
            double tExt = input.TExt;
            var result = new HeatLossResult
            {
                SpaceId = space.RevitId,
                SpaceName = space.Name,
                SpaceNumber = space.Number,
                CalculatedAt = DateTime.Now,
            };

            // 0. Наружное пространство — без потерь.
            if (space.IsExternal) return result;

            double tInt = space.TempWinter;
            // witness is not clamped, so when the outdoor air is warmer, boundary and insert terms
            // come out negative; only the final total is floored at zero.
            double witness = tInt - tExt;   // расчётная разность температур

            // ── 1. Служебные факты помещения ────────────────────────────────
            // Периметр наружных стен для зон пола по грунту.
            double basementLength = 0.0;
            // The summed external wall width is the edge length passed to the ground-floor zones.
            // It stays 0 when the option is off, which does no harm because the zone branch needs
            // the same option.
            if (input.EnableGroundFloor)
                basementLength = space.Boundaries
                    .Where(b => b.IsExternal && b.Type == BoundaryType.Wall)
                    .Sum(b => b.Width);

            // Угол (2+ стены разных ориентаций).
            bool isCorner = space.Boundaries.Where(b => b.IsExternal && IsVertical(b.Type))
                .Select(b => b.Orientation).Distinct().Count() >= 2;
            // Room height is Volume / Area, e.g. 150 m³ over 25 m² gives 6 m; a non-positive area
            // gives 0 and so no height addition.
            double roomHeight = space.Area > 0 ? space.Volume / space.Area : 0.0;

            double totalQ = 0.0;

            // ── 2. Ограждения: база R0 + раздельные составляющие ──
            foreach (var b in space.Boundaries)
            {
                // Skipping an internal boundary also skips all its inserts, even external ones.
                if (!b.IsExternal) continue;

                double area = b.Area > 0 ? b.Area : 0.0;
                double q;
                // handled marks branches that have already added their own components, so the
                // generic component below is not added as well.
                bool handled = false;
                // Полная поправка β: ориентация + угол + ветер + высота (единообразно).
                double betaOne = 1.0 + ComputeBeta(b.Type, b.Orientation, input, isCorner, roomHeight);

                // This branch needs a positive R0, real Z values and ground level strictly between
                // the face's bottom and top. A wall that only touches ground level takes the
                // normal path.
                if (input.EnableBasementSplit
                    && b.Type == BoundaryType.Wall
                    && b.R0 > 0 && HasValidZ(b)
                    && b.FaceZMin < input.GroundLevelElevationM
                    && input.GroundLevelElevationM < b.FaceZMax)
                {
                    // Стена пересекает уровень земли: надземная и подземная части с разной наружной T.
                    var split = _basementSplitter.Split(area, b.R0, b.FaceZMin, b.FaceZMax,
                                    input.GroundLevelElevationM, tInt, tExt, input.TGroundC);
                    if (split.DidSplit)
                    {
                        // Both parts get the same β as the whole wall would.
                        double qAbove = split.QAbove * betaOne;
                        double qBelow = split.QBelow * betaOne;
                        q = qAbove + qBelow;
                        result.Components.Add(new HeatLossComponent
                        {
                            Category = "BasementAbove", Label = ("Стена (надз.) " + b.TypeName).Trim(),
                            R = b.R0, Area = split.AreaAbove, Q = qAbove,
                        });
                        result.Components.Add(new HeatLossComponent
                        {
                            Category = "BasementBelow", Label = ("Стена (подз.) " + b.TypeName).Trim(),
                            R = b.R0, Area = split.AreaBelow, Q = qBelow, Note = "[к грунту]",
                        });
                        handled = true;
                    }
                    else
                    {
                        // If the splitter declines, the whole wall uses the normal formula and
                        // gets one generic component.
                        q = (area / b.R0) * witness * betaOne;
                    }
                }
                else if (input.EnableGroundFloor
                    && b.Type == BoundaryType.Floor
                    && IsOnGround(b, input))
                {
                    // Пол по грунту: расчёт по зонам.
                    var zones = _groundFloor.Calculate(area, basementLength, witness);
                    // The zones get the floor area, the wall-width sum and witness; their losses
                    // are summed without β, which ComputeBeta would give floors as 0 anyway.
                    double sumQ = 0.0;
                    foreach (var z in zones)
                    {
                        sumQ += z.Q;
                        result.Components.Add(new HeatLossComponent
                        {
                            Category = "FloorZone", Label = "Пол по грунту: " + z.Name,
                            R = z.R, Area = z.Area, Q = z.Q,
                        });
                    }
                    q = sumQ;
                    handled = true;
                }
                else
                {
                    // Example: a 10 m² wall with R0 2, ΔT 40 and β 0.24 gives 10 / 2 × 40 × 1.24 =
                    // 248 W. A non-positive R0 gives 0, but the component is still listed.
                    q = b.R0 > 0 ? (area / b.R0) * witness * betaOne : 0.0;   // штатный путь: R0 + β (ориентация+угол+ветер+высота)
                }

                if (!handled)
                {
                    result.Components.Add(new HeatLossComponent
                    {
                        Category = b.Type.ToString(), Label = (Loc(b.Type) + " " + b.TypeName).Trim(),
                        R = b.R0, Area = area, Q = q,
                    });
                }

                // Each external insert is priced on its own with its own β and listed separately.
                // An insert with a non-positive R0 counts as 0 but still appears.
                double innerQ = 0.0;
                foreach (var ins in b.Inserts)
                {
                    if (!ins.IsExternal) continue;
                    double betaIns = 1.0 + ComputeBeta(ins.Type, ins.Orientation, input, isCorner, roomHeight);
                    double qi = ins.R0 > 0 ? (ins.Area / ins.R0) * witness * betaIns : 0.0;
                    ins.CalculatedHeatLoss = qi;
                    innerQ += qi;
                    result.Components.Add(new HeatLossComponent
                    {
                        Category = ins.Type.ToString(), Label = (Loc(ins.Type) + " " + ins.TypeName).Trim(),
                        R = ins.R0, Area = ins.Area, Q = qi,
                    });
                }
                // The boundary's stored loss excludes its inserts, while totalQ takes both.
                b.CalculatedHeatLoss = q;
                totalQ += q + innerQ;
            }

            // ── 3. Мостики холода (эскиз) ────────────────────────────
            if (input.EnableThermalBridges)
            {
                // Lengths come from the external walls only: their summed widths, their count and
                // the tallest height. The floor and roof checks look at all boundaries, internal
                // ones included.
                var extWalls = space.Boundaries.Where(b => b.IsExternal && b.Type == BoundaryType.Wall).ToList();
                double externalPerimeter = extWalls.Sum(b => b.Width);
                int externalWallCount = extWalls.Count;
                double repHeight = extWalls.Count > 0 ? extWalls.Max(b => b.Height) : 0.0;
                bool hasFloor = space.Boundaries.Any(b => b.Type == BoundaryType.Floor);
                bool hasRoof = space.Boundaries.Any(b => b.Type == BoundaryType.Roof);

                // The estimator returns no entries when ΔT ≤ 0 and skips any node whose condition,
                // length or Ψ fails. Example: two 3 m walls with a corner Ψ of 0.1 at ΔT 40 give
                // 0.1 × 6 × 40 = 24 W.
                var bridges = _thermalBridges.Estimate(witness, externalPerimeter, externalWallCount,
                    repHeight, hasFloor, hasRoof, input.PsiWallFloor, input.PsiCorner, input.PsiParapet);
                foreach (var bridge in bridges)
                {
                    result.Components.Add(new HeatLossComponent
                    {
                        Category = "ThermalBridge", Label = "Мостик холода: " + bridge.Label,
                        Q = bridge.Q, Note = string.Format("Ψ={0:F2}, L={1:F1}м", bridge.Psi, bridge.LengthM),
                    });
                    totalQ += bridge.Q;
                }
            }

            // ── 4. Инфильтрация ──
            double qInf = 0.0;
            {
                // Infiltration uses AirVolume, which is separate from the Volume used for room
                // height.
                if (!space.SkipInfiltration)
                    qInf = CalculateInfiltration(space.AirVolume, tInt, tExt);
            }
            if (qInf > 0)
                result.Components.Add(new HeatLossComponent { Category = "Infiltration", Label = "Инфильтрация", Q = qInf });

            // ── 5. Итог: ограждения + мостики + инфильтрация + ручная надбавка ──
            result.HeatLossWalls = totalQ;
            result.HeatLossInfiltration = qInf;
            result.HeatLossAdditional = space.AdditionalHeatLoss;
            // The manual addition always enters the total, but it gets a component only when its
            // magnitude exceeds 1e-9.
            if (Math.Abs(space.AdditionalHeatLoss) > 1e-9)
                result.Components.Add(new HeatLossComponent { Category = "Additional", Label = "Доп. теплопотери", Q = space.AdditionalHeatLoss });
            result.TotalHeatLoss = totalQ + qInf + space.AdditionalHeatLoss;
            // Only the total is floored at zero; HeatLossWalls and the other parts keep their
            // signs.
            if (result.TotalHeatLoss < 0) result.TotalHeatLoss = 0.0;
            return result;
        }

        // Незаданная Z ограждения хранится как sentinel ±MaxValue.
        // Отсекаем её до любых сравнений высот.
        private static bool HasValidZ(BoundaryData b) =>
            b.FaceZMin < 8.988465674311579e+307 && b.FaceZMax > -8.988465674311579e+307;

        /// <summary>
        /// A floor counts as on the ground when its bottom is at most 5 cm above ground level; a
        /// floor with unset Z never counts.
        /// </summary>
        private static bool IsOnGround(BoundaryData floor, HeatLossInput input)
            => HasValidZ(floor) && floor.FaceZMin <= input.GroundLevelElevationM + 0.05;

        /// <summary>
        /// Unknown types get an empty prefix, and the Trim at the call sites removes the leftover
        /// space.
        /// </summary>
        private static string Loc(BoundaryType type) => type switch
        {
            BoundaryType.Wall => "Стена",
            BoundaryType.Window => "Окно",
            BoundaryType.Door => "Дверь",
            BoundaryType.Floor => "Пол",
            BoundaryType.Roof => "Крыша",
            BoundaryType.Ceiling => "Потолок",
            BoundaryType.CurtainWall => "Витраж",
            _ => string.Empty
        };
    }
}
