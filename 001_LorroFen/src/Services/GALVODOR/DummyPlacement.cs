/*
 * Places placeholder elements in a Revit document according to user settings. It picks a target
 * workset, moves elements onto it, pins them, deletes them, and checks whether another user owns
 * one. ResolveWorkset chooses the workset, and CheckWorkset reports that choice together with the
 * active workset name. Apply takes the chosen WorksetId and always ends by calling Pin. Apply, Pin
 * and Delete modify the model, so they must run inside an open Revit transaction.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using LorroFen.Models.GALVODOR;

namespace LorroFen.Services.GALVODOR
{
    public static class DummyPlacement
    {
        public static DummyWorksetState CheckWorkset(Document doc, NonModeledSettingsModel settings)
        {
            DummyWorksetState state = new DummyWorksetState();
            state.Workshared = doc.IsWorkshared;
            // For a non-workshared document the state carries only Workshared=false, and its Id
            // and names stay at their defaults.
            if (!doc.IsWorkshared)
            {
                return state;
            }

            state.Id = ResolveWorkset(doc, settings);
            // When nothing matched, Name still holds the trimmed configured name, so the missing
            // workset can be named.
            state.Name = state.Id != null
                ? doc.GetWorksetTable().GetWorkset(state.Id).Name
                : (settings.WorksetName ?? string.Empty).Trim();
            // Any failure while reading the active workset leaves ActiveName empty rather than
            // failing the whole check.
            try
            {
                state.ActiveName = doc.GetWorksetTable().GetWorkset(doc.GetWorksetTable().GetActiveWorksetId()).Name;
            }
            catch
            {
                state.ActiveName = string.Empty;
            }

            return state;
        }

        public static WorksetId ResolveWorkset(Document doc, NonModeledSettingsModel settings)
        {
            if (!doc.IsWorkshared)
            {
                return null;
            }

            List<Workset> worksets = new FilteredWorksetCollector(doc)
                .OfKind(WorksetKind.UserWorkset)
                .ToList();

            string name = (settings.WorksetName ?? string.Empty).Trim();
            // A non-blank name wins outright, so an unmatched name returns null without trying
            // WorksetId; " Dummies " matches "dummies".
            if (name.Length > 0)
            {
                return worksets.FirstOrDefault(w => string.Equals(w.Name.Trim(), name, System.StringComparison.OrdinalIgnoreCase))
                    ?.Id;
            }

            // Zero or a negative value means no id was configured.
            if (settings.WorksetId <= 0)
            {
                return null;
            }

            return worksets.FirstOrDefault(w => w.Id.IntegerValue == settings.WorksetId)?.Id;
        }

        public static void Apply(Document doc, Element element, NonModeledSettingsModel settings, WorksetId workset)
        {
            if (workset != null && doc.IsWorkshared)
            {
                Parameter paramWorkset = element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                // ELEM_PARTITION_PARAM stores the workset id as an integer, and it is written only
                // when it is writable and differs from the target.
                if (paramWorkset != null && !paramWorkset.IsReadOnly && paramWorkset.AsInteger() != workset.IntegerValue)
                {
                    paramWorkset.Set(workset.IntegerValue);
                }
            }

            Pin(element, settings);
        }

        public static void Pin(Element element, NonModeledSettingsModel settings)
        {
            if (settings.PinElements && !element.Pinned)
            {
                element.Pinned = true;
            }
        }

        public static void Delete(Document doc, ElementId id)
        {
            // An id with no element skips unpinning and goes straight to doc.Delete.
            Element existing = doc.GetElement(id);
            if (existing != null && existing.Pinned)
            {
                existing.Pinned = false;
            }
            doc.Delete(id);
        }

        public static bool OwnedByOther(Document doc, ElementId id, out string owner)
        {
            owner = string.Empty;
            // The && short-circuit leaves owner empty for non-workshared documents, and only
            // OwnedByOtherUser yields true.
            return doc.IsWorkshared && WorksharingUtils.GetCheckoutStatus(doc, id, out owner) == CheckoutStatus.OwnedByOtherUser;
        }
    }
}
