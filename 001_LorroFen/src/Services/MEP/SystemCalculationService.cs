/*
 * Lists every piping and duct system type together with how many systems use it, a Russian label
 * for its classification, its current calculation level, and the levels it may take. Apply then
 * writes the chosen levels back, all in one transaction. Levels move between SystemCalcLevel and
 * Revit's SystemCalculationLevel by casting through int, so the two enums must share their numeric
 * values. Performance is offered only for air classifications and closed hydronic supply and
 * return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using LorroFen.Models.GALVODOR.Grouping;
using LorroFen.Models.MEP;

namespace LorroFen.Services.MEP
{
    /// <summary>
    /// Режим «Расчёты» у типов трубопроводных и воздуховодных систем: чтение и запись
    /// <see cref="MEPSystemType.CalculationLevel"/>.
    /// </summary>
    public class SystemCalculationService : ISystemCalculationService
    {
        /// <summary>
        /// The order here is the order in which AvailableLevels lists the choices.
        /// </summary>
        private static readonly SystemCalcLevel[] AllLevels =
            { SystemCalcLevel.None, SystemCalcLevel.Flow, SystemCalcLevel.Performance, SystemCalcLevel.All };

        /// <summary>
        /// «Производительность» — расчёт по заданным расходам и потерям у оборудования: он есть у
        /// воздуховодных систем и у замкнутых гидросистем (подача/обратка).
        /// </summary>
        private static readonly HashSet<MEPSystemClassification> WithPerformance = new HashSet<MEPSystemClassification>
        {
            MEPSystemClassification.SupplyAir, MEPSystemClassification.ReturnAir, MEPSystemClassification.ExhaustAir,
            MEPSystemClassification.OtherAir, MEPSystemClassification.SupplyHydronic, MEPSystemClassification.ReturnHydronic
        };

        public List<SystemCalcTypeInfo> Collect(Document doc)
        {
            // A system type is used as many times as there are systems of that type in the model.
            var counts = new FilteredElementCollector(doc).OfClass(typeof(PipingSystem)).ToElements()
                .Concat(new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystem)).ToElements())
                .GroupBy(s => s.GetTypeId().Value)
                .ToDictionary(g => g.Key, g => g.Count());

            var result = new List<SystemCalcTypeInfo>();
            foreach (var type in new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).Cast<MEPSystemType>())
                result.Add(Info(type, SystemKind.Pipe, counts));
            foreach (var type in new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystemType)).Cast<MEPSystemType>())
                result.Add(Info(type, SystemKind.Duct, counts));
            // Sorted first by kind, in enum order, then by name, ignoring case.
            return result.OrderBy(i => i.Kind).ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        private static SystemCalcTypeInfo Info(MEPSystemType type, SystemKind kind, Dictionary<long, int> counts)
        {
            var classification = type.SystemClassification;
            return new SystemCalcTypeInfo
            {
                ElementIdValue = type.Id.Value,
                Name = type.Name,
                Kind = kind,
                InstanceCount = counts.TryGetValue(type.Id.Value, out var n) ? n : 0,
                Classification = ClassificationText(classification),
                Level = (SystemCalcLevel)(int)type.CalculationLevel,
                AvailableLevels = AllLevels
                    .Where(l => l != SystemCalcLevel.Performance || WithPerformance.Contains(classification))
                    .ToList()
            };
        }

        public List<ElementProcessingResult> Apply(Document doc, IReadOnlyList<SystemCalcChange> changes)
        {
            // One result per change, in the order of the changes: the window matches them by index.
            var results = new List<ElementProcessingResult>();
            using (var tx = new Transaction(doc, "LorroFen: Вкл/выкл расчёты"))
            {
                tx.Start();
                foreach (var change in changes)
                {
                    // The change carries only the id value, so the id is rebuilt from it here.
                    var id = new ElementId(change.ElementIdValue);
                    var res = new ElementProcessingResult { ElementId = id, NewValue = change.Level.ToString() };
                    results.Add(res);
                    try
                    {
                        // A missing id, or an element that is not a system type, becomes an Error.
                        // Its category and type name are left as the result was created.
                        if (doc.GetElement(id) is not MEPSystemType type)
                        {
                            res.Status = ProcessingStatus.Error;
                            res.ErrorMessage = "тип системы не найден";
                            continue;
                        }
                        res.CategoryName = type.Category?.Name ?? "";
                        res.TypeName = type.Name;
                        if (doc.IsWorkshared
                            && WorksharingUtils.GetCheckoutStatus(doc, id, out string owner) == CheckoutStatus.OwnedByOtherUser)
                        {
                            res.Status = ProcessingStatus.ElementOwned;
                            res.ErrorMessage = owner;
                            continue;
                        }
                        // This is the reverse int cast. A level that is already set gives
                        // AlreadySet, and nothing is written.
                        var level = (SystemCalculationLevel)(int)change.Level;
                        if (type.CalculationLevel == level)
                        {
                            res.Status = ProcessingStatus.AlreadySet;
                            continue;
                        }
                        type.CalculationLevel = level;
                        res.Status = ProcessingStatus.Success;
                    }
                    catch (Exception ex)
                    {
                        res.Status = ProcessingStatus.Error;
                        res.ErrorMessage = ex.Message;
                    }
                }
                // Committed even when some changes failed, because failures are recorded per
                // change and not thrown.
                tx.Commit();
            }
            return results;
        }

        /// <summary>
        /// Classifications not listed here show their enum name.
        /// </summary>
        private static string ClassificationText(MEPSystemClassification classification) => classification switch
        {
            MEPSystemClassification.SupplyAir => "Приточный воздух",
            MEPSystemClassification.ReturnAir => "Рециркуляционный воздух",
            MEPSystemClassification.ExhaustAir => "Отработанный воздух",
            MEPSystemClassification.OtherAir => "Прочий воздух",
            MEPSystemClassification.SupplyHydronic => "Подача гидросистемы",
            MEPSystemClassification.ReturnHydronic => "Обратка гидросистемы",
            MEPSystemClassification.DomesticHotWater => "Горячая вода",
            MEPSystemClassification.DomesticColdWater => "Холодная вода",
            MEPSystemClassification.Sanitary => "Канализация",
            MEPSystemClassification.Vent => "Вентиляция канализации",
            MEPSystemClassification.FireProtectWet => "Пожаротушение",
            MEPSystemClassification.OtherPipe => "Прочее",
            _ => classification.ToString()
        };
    }
}
