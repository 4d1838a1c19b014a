using System.Collections.Generic;
using System.Threading.Tasks;
using LorroFen.Core.HeatBalance.Calculations;
using LorroFen.Core.HeatBalance.Diagnostics;
using LorroFen.Core.HeatBalance.Geometry;
using LorroFen.Core.HeatBalance.Models;
using LorroFen.Core.HeatBalance.Resistance;
using Autodesk.Revit.DB;

namespace LorroFen.Core.HeatBalance;

/// <summary>
/// Оркестратор расчёта теплового баланса: сбор помещений, параллельный расчёт
/// теплопотерь/теплопритоков, агрегация здания.
/// Потокобезопасность: Revit-доступ выполняется последовательно ДО параллельной
/// фазы (готовые модели помещений затем считаются в Parallel.For).
/// </summary>
public class BuildingHeatBalanceService
{
    public HeatBalanceRunResult Run(Document doc,
        IEnumerable<SpatialElement> rooms,
        HeatBalanceRunOptions options)
    {
        var runResult = new HeatBalanceRunResult();
        var log = runResult.Diagnostics;
        // Высота грунта для основания пола: со вкладки «Помещения и ограждения»
        options.CollectionSettings.GroundElevationM = options.HeatLossInput.GroundElevationM;

        // 1. Сбор помещений (Revit-доступ, последовательно)
        var collector = new RevitRoomCollector(doc, options.CollectionSettings, log);
        RoomCollectionResult collected = collector.Collect(rooms);

        // 2. Разрешение сопротивлений ограждений (Revit-доступ, последовательно)
        var resolver = new ResistanceResolver(options.ResistanceOptions, options.ResistanceCatalog);
        var resistanceCache = new ResistanceCache();
        foreach (RoomData room in collected.Rooms)
        {
            string roomRef = string.IsNullOrEmpty(room.Number)
                ? room.Name : room.Number + " " + room.Name;
            foreach (EnvelopeSurface surface in room.Surfaces)
            {
                ResolveResistance(surface, collected, resolver, resistanceCache, log, roomRef);
            }
        }

        // 2.4 Синтез линейных теплопотерь (ТЗ 4.2.9): два штатных типа —
        // углы здания (наружные углы × высота комнаты) и примыкания к перекрытию (периметр стен).
        // Только при включённом признаке и только если в модели нет явных линейных элементов (без двойного счёта).
        if (options.HeatLossInput.ApplyThermalBridges)
        {
            foreach (RoomData room in collected.Rooms)
                SynthesizeThermalBridges(room);
        }

        // 3. Параллельный расчёт по помещениям (чистая математика)
        var lossResults = new RoomHeatLossResult[collected.Rooms.Count];
        var gainResults = options.CalculateHeatGain
            ? new RoomHeatGainResult[collected.Rooms.Count] : null;

        // Each index writes only its own slot in the result arrays, so no locking is needed there;
        // the shared log must accept calls from several threads at once.
        Parallel.For(0, collected.Rooms.Count, i =>
        {
            RoomData room = collected.Rooms[i];
            string roomRef = string.IsNullOrEmpty(room.Number)
                ? room.Name : room.Number + " " + room.Name;
            try
            {
                lossResults[i] = RoomHeatLossCalculator.Calculate(room, options.HeatLossInput, log);
            }
            catch (System.Exception ex)
            {
                log.Error("Теплопотери", "Расчёт теплопотерь помещения не выполнен: " + ex.Message,
                    roomRef, room.ElementId);
                // A failed room still gets a result marked Failed, so no slot is left null when
                // the array is aggregated.
                lossResults[i] = new RoomHeatLossResult { Room = room, Failed = true };
            }
            // Gains are tried even when the loss calculation failed for the same room, because the
            // two calculations are independent.
            if (gainResults != null)
            {
                try
                {
                    gainResults[i] = HeatGainCalculator.Calculate(
                        room, options.HeatGainInput, log);
                }
                catch (System.Exception ex)
                {
                    log.Error("Теплопритоки", "Расчёт теплопритоков помещения не выполнен: " + ex.Message,
                        roomRef, room.ElementId);
                    gainResults[i] = new RoomHeatGainResult { Room = room, Failed = true };
                }
            }
        });

        // 4. Агрегация здания
        runResult.HeatLoss = BuildingMetricsCalculator.AggregateHeatLoss(lossResults, options.HeatLossInput);
        if (gainResults != null)
            runResult.HeatGain = BuildingMetricsCalculator.AggregateHeatGain(gainResults);

        return runResult;
    }

    /// <summary>Тонкая обёртка над ResistanceResolver с кешированием по типу.</summary>
    private static void ResolveResistance(EnvelopeSurface surface,
        RoomCollectionResult collected,
        ResistanceResolver resolver,
        ResistanceCache cache,
        DiagnosticsLog log,
        string roomRef)
    {
        // A positive value set in the UI always wins over the model. Null, zero or negative values
        // fall through and are resolved.
        if (surface.ResistanceM2KW is > 0) return; // вручную задано в UI

        // Elements without collected thermal data still resolve, through an object whose values
        // are all null, so the resolver decides the fallback for them.
        IElementThermalData data = collected.ThermalData.TryGetValue(
            surface.ElementId, out IElementThermalData d) ? d
            : new EmptyThermalData(surface.TypeName);

        // Ключ кеша: ключ типа элемента + вид ограждения;
        // если ключа типа нет — имя типа + вид ограждения.
        string cacheKey = collected.TypeCacheKeys.TryGetValue(
            surface.ElementId, out string eType)
            ? $"{eType}|{surface.Kind}"
            : $"{surface.TypeName}|{surface.Kind}";

        // The result is shared by every surface with the same key. The element id and log passed
        // in are those of the first surface that resolves it.
        ResistanceResult result = cache.GetOrResolve(cacheKey,
            () => resolver.Resolve(data, surface.Kind, log, surface.ElementId));

        surface.ResistanceM2KW = result.ValueM2KW;
        surface.ResistanceSource = result.Source;
        surface.ResistanceNote = result.Note;
        // This is logged for every surface that gets the default, including surfaces served from
        // the cache.
        if (result.Source == ResistanceSource.DefaultValue)
            log.Info("Сопротивление R",
                $"Ограждение \"{surface.ElementName}\": R по умолчанию {result.ValueM2KW:0.##} (не из модели)",
                roomRef, surface.ElementId);
    }

    /// <summary>
    /// ТЗ 4.2.9: штатные линейные теплопотери по помещению — углы здания (наружные углы × высота) и
    /// примыкания к перекрытию (периметр наружных стен).
    /// </summary>
    private static void SynthesizeThermalBridges(RoomData room)
    {
        // Any existing bridge, even one added earlier, blocks both standard types for this room.
        if (room.ThermalBridges.Count > 0) return; // явные элементы модели — штатные не добавляем (без двойного счёта)
        if (room.ExternalCornerCount > 0 && room.HeightM > 0)
            room.ThermalBridges.Add(new ThermalBridge { TypeKey = "Угол здания", LengthM = room.ExternalCornerCount * room.HeightM });
        // This is independent of the corner check, so a room with no corners can still get the
        // floor-joint bridge.
        if (room.ExteriorPerimeterM > 0)
            room.ThermalBridges.Add(new ThermalBridge { TypeKey = "Примыкание стены к перекрытию", LengthM = room.ExteriorPerimeterM });
    }

    private class EmptyThermalData : IElementThermalData
    {
        public EmptyThermalData(string typeName) { TypeName = typeName; }
        public string TypeName { get; }
        public double? ExplicitResistanceM2KW => null;
        public IReadOnlyList<MaterialLayer> Layers => null;
        public double? SharedParameterResistanceM2KW => null;
    }
}
