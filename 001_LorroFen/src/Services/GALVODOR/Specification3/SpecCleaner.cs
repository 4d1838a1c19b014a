using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using LorroFen.Core.Extensions;
using LorroFen.Core.Specification;
using Autodesk.Revit.UI;
using LorroFen.Models.GALVODOR;

namespace LorroFen.Services.GALVODOR.Specification3;

/// <summary>
/// Reports counts and deletes stored labels/quantities — limited to the editable MEP set (see <see cref="Allowed"/>).
/// </summary>
public static class SpecCleaner
{
    /// <summary>MEP categories the spec may edit.</summary>
    public static readonly IReadOnlyList<SpecCategory> Allowed = new[]
    {
         SpecCategory.Pipe, SpecCategory.FlexPipe, SpecCategory.PipeInsulation,
         SpecCategory.Duct, SpecCategory.FlexDuct, SpecCategory.DuctFitting, SpecCategory.DuctInsulation, SpecCategory.DuctLining,
         SpecCategory.CableTray, SpecCategory.Conduit
    };

    /// <summary>Element count per allowed category in the document.</summary>
    public static Dictionary<SpecCategory, int> Count(Document doc)
        => Allowed.ToDictionary(c => c, c => new FilteredElementCollector(doc)
            .OfCategory(SpecRevitCategories.Of(c)).WhereElementIsNotElementType().GetElementCount());

    /// <summary>
    /// Очищает наименование и/или количество у элементов выбранных категорий в области и удаляет
    /// доп. позиции их труб. Параметры берутся из настроек профиля категории. Открывает свою транзакцию.
    /// </summary>
    public static SpecClearResult Clear(UIDocument uidoc, SpecClearRequest request,
        Func<SpecProfile, SpecSettings> settingsFor, NonModeledSettingsModel nm)
    {
        Document doc = uidoc.Document;
        var result = new SpecClearResult();
        var settings = new Dictionary<SpecProfile, SpecSettings>();
        Dictionary<string, List<ExtraElement>> extras = request.DeleteExtras ? PieceExtras.FindAll(doc, nm) : null;

        using var tx = new Transaction(doc, "LorroFen: очистка наименования и количества");
        tx.Start();

        foreach (SpecCategory category in request.Categories.Where(Allowed.Contains))
        {
            SpecProfile profile = SpecCategories.Profile(category);
            if (!settings.TryGetValue(profile, out SpecSettings s))
                settings[profile] = s = settingsFor(profile);

            foreach (Element element in SpecModelReader.Collect(doc, category, request.Scope, uidoc).ToList())
            {
                if (PieceExtras.IsExtra(element)) continue;

                if (DummyPlacement.OwnedByOther(doc, element.Id, out string owner))
                {
                    result.Busy.Skip($"Занят: {owner}");
                    continue;
                }

                if (HasValue(element, s, request))
                {
                    if (request.ClearName) ClearParameter(element.LookupParameter(s.TargetNameParameter));
                    if (request.ClearQuantity) ClearParameter(element.LookupParameter(s.TargetQuantityParameter));
                    result.Cleared++;
                }
                else
                {
                    result.AlreadyEmpty++;
                }

                if (extras != null && extras.TryGetValue(element.UniqueId, out List<ExtraElement> pieces))
                {
                    foreach (ExtraElement extra in pieces)
                    {
                        if (DummyPlacement.OwnedByOther(doc, extra.Id, out string extraOwner))
                        {
                            result.Busy.Skip($"Занят: {extraOwner}");
                            continue;
                        }
                        DummyPlacement.Delete(doc, extra.Id);
                        result.ExtrasDeleted++;
                    }
                    extras.Remove(element.UniqueId);
                }
            }
        }

        tx.Commit();
        return result;
    }

    /// <summary>Whether an element HAS a value in any stored slot the request covers.</summary>
    static bool HasValue(Element element, SpecSettings settings, SpecClearRequest request)
        => request.ClearName && Filled(element.LookupParameter(settings.TargetNameParameter))
           || request.ClearQuantity && Filled(element.LookupParameter(settings.TargetQuantityParameter));

    /// <summary>True when the parameter is settable and actually holds a value.</summary>
    static bool Filled(Parameter p)
    {
        // Missing, read-only and never-set parameters count as empty, so they are never reported
        // as holding a value to clear.
        if (p is null || p.IsReadOnly || !p.HasValue) return false;
        // An empty string counts as empty, while any set number counts as filled, including zero;
        // other storage types are never treated as filled.
        return p.StorageType switch
        {
            StorageType.String  => !string.IsNullOrEmpty(p.AsString()),
            StorageType.Double  => true,
            StorageType.Integer => true,
            _                   => false,
        };
    }

    /// <summary>Clear via the API; fall back to an empty string / zero where clearing fails.</summary>
    static void ClearParameter(Parameter? p)
    {
        // Same guard as the check: read-only or unset parameters are left untouched, so clearing
        // an empty slot does nothing.
        if (p is null || p.IsReadOnly || !p.HasValue) return;
        // If the API clear throws, the value is overwritten by storage type instead, so a cleared
        // slot may hold an empty string or zero rather than no value.
        try { p.ClearValue(); }
        catch
        {
            if (p.StorageType == StorageType.String) p.Set(string.Empty);
            else if (p.StorageType == StorageType.Double) p.Set(0.0);
            else if (p.StorageType == StorageType.Integer) p.Set(0);
        }
    }
}
