/*
 * Applies calculated element plans to the model in one transaction and reports the counts in a
 * SpecWriteResult. Plans that are skipped, problematic or unchanged are tallied without touching
 * the model; the others are rechecked for deletion and for ownership by another user, then get
 * their name and quantity parameters written. When the extra positions change, existing extras of
 * the element are matched by index: the overlap is updated, surplus ones are deleted and missing
 * ones are created with a family symbol that is resolved at most once per call. Both the
 * existing-extras lookup and the symbol are computed lazily and shared across all plans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using LorroFen.Core.Specification;
using LorroFen.Models.GALVODOR;
using LorroFen.Services.GALVODOR.Nonmodelable;

namespace LorroFen.Services.GALVODOR.Specification3;

/// <summary>
/// Запись рассчитанных наименований и количеств в модель и доп. позиций «По мерным длинам».
/// Вызывается в контексте Revit API; открывает свою транзакцию.
/// </summary>
public static class SpecWriter
{
    public static ElementId MakeId(long id) => new ElementId(id);

    public static SpecWriteResult Write(Document doc, SpecSettings settings, IReadOnlyList<ElementPlan> plans,
        NonModeledSettingsModel nm, INonModeledElementsService placer)
    {
        var result = new SpecWriteResult();
        Dictionary<string, List<ExtraElement>> extras = null;
        ElementId symbolId = null;
        string symbolProblem = null;

        using var tx = new Transaction(doc, "LorroFen: наименование и количество");
        tx.Start();

        foreach (ElementPlan plan in plans)
        {
            switch (plan.Status)
            {
                case PlanStatus.Skipped:
                    continue;
                case PlanStatus.Problem:
                    // Only the first problem text of the plan is reported.
                    result.Skip(plan.Problems.FirstOrDefault() ?? "Проблема расчёта");
                    continue;
                case PlanStatus.Same:
                    result.Unchanged++;
                    continue;
            }

            Element element = doc.GetElement(MakeId(plan.Element.Id));
            if (element == null)
            {
                result.Skip("Элемент удалён из модели");
                continue;
            }

            // Модель могла измениться после расчёта: занятость проверяется ещё раз.
            if (DummyPlacement.OwnedByOther(doc, element.Id, out string owner))
            {
                result.Skip($"Занят: {owner}");
                continue;
            }

            if (plan.NameChanged || plan.QuantityChanged)
            {
                // A parameter failure skips the whole element, so its extras are not touched and
                // it is not counted as written.
                string reason = WriteValues(doc, element, settings, plan);
                if (reason != null)
                {
                    result.Skip(reason);
                    continue;
                }
            }

            if (plan.ExtrasChanged)
            {
                // Built on the first plan that needs it and reused for the rest; lists are keyed
                // by the element's UniqueId.
                extras ??= PieceExtras.FindAll(doc, nm);
                List<ExtraElement> current = extras.TryGetValue(element.UniqueId, out var list)
                    ? list : new List<ExtraElement>();
                // E.g. 3 existing and 1 planned: one is updated and two deleted; 1 existing and 3
                // planned: one is updated and two are created.
                int keep = Math.Min(current.Count, plan.Extras.Count);

                for (int i = 0; i < keep; i++)
                {
                    PieceExtras.Update(doc, current[i].Id, nm, element, plan.Extras[i]);
                    result.ExtrasUpdated++;
                }

                for (int i = keep; i < current.Count; i++)
                {
                    DummyPlacement.Delete(doc, current[i].Id);
                    result.ExtrasDeleted++;
                }

                if (plan.Extras.Count > keep)
                {
                    // A failed lookup leaves symbolProblem set, so later plans do not retry it.
                    if (symbolId == null && symbolProblem == null)
                    {
                        FamilySymbolInfo symbol = NmPlacement.EnsureSymbol(doc, placer, nm, out symbolProblem);
                        symbolId = symbol?.Id;
                    }

                    if (symbolId == null)
                    {
                        // Every missing extra of this element is counted as skipped, e.g. 3
                        // planned and 1 kept gives 2.
                        result.Skip(symbolProblem ?? "Нет семейства для доп. позиций", plan.Extras.Count - keep);
                    }
                    else
                    {
                        for (int i = keep; i < plan.Extras.Count; i++)
                        {
                            ElementId id = PieceExtras.Create(doc, placer, symbolId, nm, element, plan.Extras[i],
                                plan.Element.SystemName);
                            if (id == ElementId.InvalidElementId) result.Skip("Доп. позиция не размещена");
                            else result.ExtrasCreated++;
                        }
                    }
                }
            }

            // Counted even when some new extras failed to place.
            result.Written++;
        }

        tx.Commit();
        return result;
    }

    /// <summary>Пишет имя и количество; возвращает причину отказа или null.</summary>
    private static string WriteValues(Document doc, Element element, SpecSettings settings, ElementPlan plan)
    {
        Parameter name = plan.NameChanged ? element.LookupParameter(settings.TargetNameParameter) : null;
        Parameter quantity = plan.QuantityChanged ? element.LookupParameter(settings.TargetQuantityParameter) : null;

        // Both parameters are checked before anything is set, so a failure leaves the element
        // unchanged.
        if (plan.NameChanged && (name == null || name.IsReadOnly || name.StorageType != StorageType.String))
            return $"Нет параметра «{settings.TargetNameParameter}» или он только для чтения";
        if (plan.QuantityChanged && (quantity == null || quantity.IsReadOnly || quantity.StorageType == StorageType.String))
            return $"Нет параметра «{settings.TargetQuantityParameter}» или он только для чтения";

        name?.Set(plan.NewName);

        // A quantity change with no new value writes nothing.
        if (quantity != null && plan.NewQuantity is double value)
        {
            if (quantity.StorageType == StorageType.Integer)
                quantity.Set((int)Math.Round(value));
            else if (quantity.StorageType == StorageType.Double)
                quantity.Set(ToInternal(doc, quantity, value));
        }

        return null;
    }

    /// <summary>
    /// Обратное чтению количества: число в единицах отображения проекта переводится во внутренние,
    /// чтобы при следующем чтении получилось то же значение.
    /// </summary>
    private static double ToInternal(Document doc, Parameter p, double value)
    {
        ForgeTypeId spec = p.Definition?.GetDataType();
        if (spec == null || !SpecUnits.IsMeasurable(spec))
            return value;
        // E.g. with lengths shown in millimetres, 1500 becomes about 4.921 internal feet; values
        // without units are returned unchanged.
        return UnitUtils.ConvertToInternalUnits(value, doc.GetUnits().GetFormatOptions(spec).GetUnitTypeId());
    }
}
