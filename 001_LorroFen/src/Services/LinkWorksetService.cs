/*
 * Applies requested workset and pin changes to Revit elements in one transaction. Instance and
 * type changes go through SetWorkset, and pin changes are set directly. Each element is first
 * checked with Busy. Elements owned by another user, or whose workset parameter is missing or
 * read-only, are logged in Skipped, and each applied change increments Updated.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace LorroFen.Services;

public sealed class LinkWorksetUpdateResult
{
    public int Updated { get; set; }
    public List<string> Skipped { get; } = [];
}

public class LinkWorksetService : ILinkWorksetService
{
    public List<RevitLinkInstance> GetLinkInstances(Document doc) =>
        new FilteredElementCollector(doc)
            .OfClass(typeof(RevitLinkInstance))
            .WhereElementIsNotElementType()
            .Cast<RevitLinkInstance>()
            .ToList();

    public List<Workset> GetUserWorksets(Document doc) =>
        new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToWorksets().ToList();

    public LinkWorksetUpdateResult UpdateWorksets(
        Document doc,
        Dictionary<ElementId, WorksetId> instanceChanges,
        Dictionary<ElementId, WorksetId> typeChanges,
        Dictionary<ElementId, bool> pinnedChanges)
    {
        var result = new LinkWorksetUpdateResult();
        using var transaction = new Transaction(doc, "LorroFen: Обновление РН и закрепления связей");
        transaction.Start();

        foreach (var kvp in instanceChanges)
            SetWorkset(doc, kvp.Key, kvp.Value, result);
        foreach (var kvp in typeChanges)
            SetWorkset(doc, kvp.Key, kvp.Value, result);
        foreach (var kvp in pinnedChanges)
        {
            var element = doc.GetElement(kvp.Key);
            // Skips ids that resolve to no element and elements already in the requested pin
            // state, so Updated counts only real changes.
            if (element == null || element.Pinned == kvp.Value || Busy(doc, element, result)) continue;
            element.Pinned = kvp.Value;
            result.Updated++;
        }

        transaction.Commit();
        return result;
    }

    private static void SetWorkset(Document doc, ElementId id, WorksetId workset, LinkWorksetUpdateResult result)
    {
        var element = doc.GetElement(id);
        if (element == null || Busy(doc, element, result)) return;

        var parameter = element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
        if (parameter == null || parameter.IsReadOnly)
        {
            result.Skipped.Add($"{element.Name}: рабочий набор не меняется");
            return;
        }

        parameter.Set(workset.IntegerValue);
        result.Updated++;
    }

    private static bool Busy(Document doc, Element element, LinkWorksetUpdateResult result)
    {
        // A document without worksharing has no checkout conflicts. Otherwise only elements
        // checked out by another user count as busy, and the owner's name goes into the skip
        // message.
        if (!doc.IsWorkshared
            || WorksharingUtils.GetCheckoutStatus(doc, element.Id, out string owner)
            != CheckoutStatus.OwnedByOtherUser)
            return false;

        result.Skipped.Add($"{element.Name}: занят пользователем {owner}");
        return true;
    }
}
