/*
 * Tags placeholder Revit elements with an extensible-storage mark that holds a catalog type id and
 * a source (Auto or Manual), then uses that mark to rebuild the list of elements that belong to
 * the calculation. ApplyPlan and ApplyManual turn plan rows and manual rows into placements,
 * updates and deletions through INonModeledElementsService and DummyPlacement. Each element they
 * place or update gets marked again, and each change is counted in the shared NmApplyReport. An
 * element owned by another user is skipped and reported. An exception in one row is recorded and
 * the loop moves on to the next row. EnsureSymbol gathers the checks that must pass before any
 * placement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using LorroFen.Core.Nonmodelable;
using LorroFen.Models.GALVODOR;

namespace LorroFen.Services.GALVODOR.Nonmodelable
{
    /// <summary>
    /// Размещение элементов «Расчёта немоделируемых»: разметка элементов и применение плана.
    /// </summary>
    public static class NmPlacement
    {
        /// <summary>
        /// Идентификатор разметки элементов автоматическими строками расчёта.
        /// </summary>
        public const string AutoIdentifier = "Авторасчёт";

        /// <summary>
        /// Идентификатор разметки элементов, которые добавлены вручную и не связаны с каталогами.
        /// </summary>
        public const string ManualIdentifier = "Вручную";

        /// <summary>
        /// Схема глобальной заметки о соответствии элемента позиции каталога.
        /// </summary>
        private static readonly Guid SchemaGuid = new("2f8a6c41-9d3e-4b7a-a1c5-6e0b8d4f2c93");

        /// <summary>
        /// Поле типа найденной в каталоге позиции.
        /// </summary>
        private const string TypeField = "TypeId";

        /// <summary>
        /// Поле происхождения позиции: подобрана по каталогам или добавлена вручную.
        /// </summary>
        private const string SourceField = "Source";

        /// <summary>
        /// Only looks the schema up and never creates it, so reading marks does not register the
        /// schema in a session that has not written any.
        /// </summary>
        private static Schema? Lookup()
        {
            return Schema.Lookup(SchemaGuid);
        }

        /// <summary>
        /// Returns the already registered schema when there is one, so the builder runs only the
        /// first time. The field names and string types must match the Get&lt;string&gt; calls in
        /// ReadMark.
        /// </summary>
        private static Schema GetOrCreate()
        {
            Schema? existing = Lookup();
            if (existing is not null)
            {
                return existing;
            }

            SchemaBuilder builder = new(SchemaGuid);
            builder.SetSchemaName("LorroFenNonmodelableItem");
            builder.SetDocumentation("LorroFen: элемент «Расчёта немоделируемых» — позиция каталога и источник");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            // Both fields are strings. The source is stored as the enum name from ToString, which
            // is why ReadMark compares it with "Manual".
            builder.AddSimpleField(TypeField, typeof(string));
            builder.AddSimpleField(SourceField, typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Возвращает отметку элемента: позицию каталога и её происхождение.
        /// </summary>
        private static (string TypeId, NmSource Source)? ReadMark(Element element)
        {
            // With no schema in memory, no element can carry the mark, so the element is treated
            // as unmarked.
            Schema? schema = Lookup();
            if (schema is null)
            {
                return null;
            }

            try
            {
                // An element with no data for this schema returns an invalid entity rather than
                // null.
                Entity entity = element.GetEntity(schema);
                if (!entity.IsValid())
                {
                    return null;
                }

                // Every value other than "Manual" reads as Auto, an empty or missing value
                // included. For example, "Auto" gives Auto and "" gives Auto.
                NmSource source = entity.Get<string>(SourceField) == "Manual" ? NmSource.Manual : NmSource.Auto;
                return (entity.Get<string>(TypeField) ?? string.Empty, source);
            }
            catch (Exception)
            {
                // Any read failure counts as "no mark", so ReadPlaced falls back to the category
                // identifier.
                return null;
            }
        }

        /// <summary>
        /// Делает элемент членом расчёта.
        /// </summary>
        private static void WriteMark(Element element, string typeId, NmSource source)
        {
            // A fresh entity is built on each call, and SetEntity replaces whatever this element
            // held for the schema. A null typeId is stored as an empty string. SetEntity changes
            // the document, which Revit allows only inside an open transaction.
            Entity entity = new(GetOrCreate());
            entity.Set(TypeField, typeId ?? string.Empty);
            entity.Set(SourceField, source.ToString());
            element.SetEntity(entity);
        }

        /// <summary>
        /// Возвращает элементы расчёта, то есть заглушки с разметкой «Авторасчёт» и ручные элементы.
        /// </summary>
        /// <param name="elements">Сервис немоделируемых элементов.</param>
        public static List<NmPlacedElement> ReadPlaced(
            Document doc, INonModeledElementsService elements, ElementId? symbolId, NonModeledSettingsModel settings)
        {
            // A stored mark takes priority. Without one, the item's CategoryIdentifier decides. A
            // placeholder that has neither a mark nor one of the two identifiers is left out of
            // the result.
            List<NmPlacedElement> result = [];
            foreach (ManualItemModel item in elements.GetExistingDummyInstances(doc, symbolId, settings, null))
            {
                // Items whose element id no longer resolves in the document are skipped.
                Element? element = doc.GetElement(item.RevitElementId);
                if (element is null)
                {
                    continue;
                }

                (string TypeId, NmSource Source)? mark = ReadMark(element);
                if (mark.HasValue)
                {
                    result.Add(new NmPlacedElement(element.Id, mark.Value.Source, mark.Value.TypeId, item));
                    continue;
                }

                // An unmarked element found this way gets an empty TypeId, because the catalog
                // position cannot be recovered from the identifier alone.
                if (item.CategoryIdentifier == AutoIdentifier)
                {
                    result.Add(new NmPlacedElement(element.Id, NmSource.Auto, string.Empty, item));
                }
                else if (item.CategoryIdentifier == ManualIdentifier)
                {
                    result.Add(new NmPlacedElement(element.Id, NmSource.Manual, string.Empty, item));
                }
            }

            return result;
        }

        /// <summary>
        /// Применяет план: добавляет, обновляет и удаляет элементы. Элементы, занятые другими
        /// пользователями, не изменяются.
        /// </summary>
        public static void ApplyPlan(Document doc, INonModeledElementsService elements, ElementId? symbolId,
            NonModeledSettingsModel settings, NmCatalog catalog, IEnumerable<NmPlanRow> rows,
            IReadOnlyDictionary<long, NmPlacedElement> placed, NmApplyReport report)
        {
            // Changed and Delete rows act only when row.Placed is set and its id is a key in
            // placed. Otherwise they do nothing and add nothing to the report.
            foreach (NmPlanRow row in rows)
            {
                try
                {
                    switch (row.Change)
                    {
                        case NmChange.New:
                            // FindType may return null. ItemFor then fills the text fields with
                            // empty strings and the mass with zero.
                            ManualItemModel added = ItemFor(catalog.FindType(row.TypeId), row);
                            // The mark is written only when the returned id resolves to an
                            // element. The Placed count follows the placement call itself.
                            ElementId addedId = elements.PlaceDummyInstance(doc, symbolId, settings, added);
                            Element? addedElement = doc.GetElement(addedId);
                            if (addedElement is not null)
                            {
                                WriteMark(addedElement, row.TypeId, NmSource.Auto);
                            }
                            report.Placed++;
                            break;
                        case NmChange.Changed:
                            // Because && short-circuits, Busy runs only for an element found in
                            // placed, so its problem message is added only in that case.
                            if (row.Placed is not null && placed.TryGetValue(row.Placed.ElementId, out NmPlacedElement? existing)
                                && !Busy(doc, existing.Id, row, report))
                            {
                                ManualItemModel updated = ItemFor(catalog.FindType(row.TypeId), row);
                                // ItemFor sets neither id nor position. Copying them from the
                                // existing element makes the update rewrite that element where it
                                // stands.
                                updated.RevitElementId = existing.Id;
                                updated.Position = existing.Item.Position;
                                elements.UpdateDummyInstance(doc, settings, updated);
                                Element? updatedElement = doc.GetElement(existing.Id);
                                if (updatedElement is not null)
                                {
                                    // The element is marked again as Auto with the row's current
                                    // type id, so an element that was recognised only by its
                                    // identifier now carries a full mark.
                                    WriteMark(updatedElement, row.TypeId, NmSource.Auto);
                                }
                                report.Updated++;
                            }
                            break;
                        case NmChange.Delete:
                            if (row.Placed is not null && placed.TryGetValue(row.Placed.ElementId, out NmPlacedElement? deleted)
                                && !Busy(doc, deleted.Id, row, report))
                            {
                                DummyPlacement.Delete(doc, deleted.Id);
                                report.Deleted++;
                            }
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception exception)
                {
                    // The problem is prefixed with the row's system name so that it can be traced
                    // back to its plan row.
                    report.Problems.Add($"{row.System}: {exception.Message}");
                }
            }
        }

        /// <summary>
        /// Применяет ручные строки: удаляет элементы, которых больше нет в списке, обновляет строки
        /// со связанным элементом и добавляет непустые строки без элемента. Разметка «Вручную» ставится всегда.
        /// </summary>
        public static void ApplyManual(Document doc, INonModeledElementsService elements, ElementId? symbolId,
            NonModeledSettingsModel settings, IEnumerable<NmManualRow> rows, IEnumerable<ElementId> deleted,
            NmApplyReport report)
        {
            // Deletions run before the rows are processed. Ids that no longer resolve are skipped
            // and not counted.
            foreach (ElementId gone in deleted)
            {
                if (doc.GetElement(gone) is null)
                {
                    continue;
                }

                // An element held by another user stays in place, and the owner's name goes into
                // the problem text.
                if (DummyPlacement.OwnedByOther(doc, gone, out string owner))
                {
                    report.Problems.Add($"Ручная строка не удалена: элемент занят пользователем {owner}.");
                }
                else
                {
                    DummyPlacement.Delete(doc, gone);
                    report.Deleted++;
                }
            }

            foreach (NmManualRow row in rows)
            {
                try
                {
                    // Each row gets the manual identifier before it is updated or placed, so
                    // ReadPlaced can still recognise the element even without a readable mark.
                    row.Item.CategoryIdentifier = ManualIdentifier;
                    // If IsPlaced is true but the element is gone, control falls through and the
                    // row is placed again, provided it is not empty.
                    if (row.Item.IsPlaced)
                    {
                        Element? existing = doc.GetElement(row.Item.RevitElementId);
                        if (existing is not null)
                        {
                            if (DummyPlacement.OwnedByOther(doc, existing.Id, out string holder))
                            {
                                report.Problems.Add($"{row.Item.Description}: не обновлено — элемент занят пользователем {holder}.");
                                continue;
                            }
                            elements.UpdateDummyInstance(doc, settings, row.Item);
                            WriteMark(existing, row.TypeId, NmSource.Manual);
                            report.Updated++;
                            continue;
                        }
                    }

                    // Empty rows with no live element are not placed.
                    if (row.Item.IsEmpty)
                    {
                        continue;
                    }

                    ElementId placedId = elements.PlaceDummyInstance(doc, symbolId, settings, row.Item);
                    // The new id is written back into the row's item, which links the caller's row
                    // to the element.
                    row.Item.RevitElementId = placedId;
                    Element? placedElement = doc.GetElement(placedId);
                    if (placedElement is not null)
                    {
                        WriteMark(placedElement, row.TypeId, NmSource.Manual);
                    }
                    report.Placed++;
                }
                catch (Exception exception)
                {
                    report.Problems.Add($"{row.Item.Description}: {exception.Message}");
                }
            }
        }

        /// <summary>
        /// Возвращает выбранный в настройках типоразмер семейства немоделируемых или null, если он не задан.
        /// </summary>
        public static FamilySymbolInfo? ResolveSymbol(Document doc, INonModeledElementsService elements, NonModeledSettingsModel settings)
        {
            // When no symbol name is set, the service is not called at all.
            return (!string.IsNullOrEmpty(settings.SelectedFamilySymbol)) ? elements.ResolveFamilySymbol(doc, settings) : null;
        }

        /// <summary>
        /// Возвращает семейство для размещения или причину, почему его нет.
        /// </summary>
        public static FamilySymbolInfo? EnsureSymbol(Document doc, INonModeledElementsService elements, NonModeledSettingsModel settings, out string? problem)
        {
            // The checks run in order: symbol, then required settings, then workset. The first one
            // that fails sets problem and returns null. For example, if two settings A and B are
            // missing, the text ends with "не заполнено: A, B.".
            problem = null;
            FamilySymbolInfo? symbol = ResolveSymbol(doc, elements, settings);
            if (symbol is null)
            {
                problem = "Семейство для немоделируемых элементов не загружено в этот проект. "
                    + "Загрузите семейство LorroFen или выберите своё в команде «Настройка».";
                return null;
            }

            IReadOnlyList<string> missing = elements.GetMissingRequiredSettings(settings);
            if (missing.Count > 0)
            {
                problem = $"В команде «Настройка» не заполнено: {string.Join(", ", missing)}.";
                return null;
            }

            DummyWorksetState workset = DummyPlacement.CheckWorkset(doc, settings);
            if (workset.Missing)
            {
                problem = workset.Problem;
                return null;
            }
            return symbol;
        }

        /// <summary>
        /// Закрепляет размещённые элементы, если в настройках задано закрепление.
        /// Элементы, занятые другими пользователями, не трогаются.
        /// </summary>
        public static void PinPlaced(Document doc, IEnumerable<NmPlacedElement> placed, NonModeledSettingsModel settings)
        {
            // When pinning is turned off, nothing is touched.
            if (!settings.PinElements)
            {
                return;
            }

            foreach (NmPlacedElement record in placed)
            {
                Element? element = doc.GetElement(record.Id);
                // Elements that are already pinned, or owned by another user, are skipped without
                // a report entry, unlike the rows handled through Busy.
                if (element is not null && !element.Pinned && !DummyPlacement.OwnedByOther(doc, record.Id, out _))
                {
                    DummyPlacement.Pin(element, settings);
                }
            }
        }

        /// <summary>
        /// Помечает строку ошибкой, если элемент сейчас занят другим пользователем.
        /// </summary>
        private static bool Busy(Document doc, ElementId id, NmPlanRow row, NmApplyReport report)
        {
            // Returns true only after adding the problem. A null placed name appears as an empty
            // spot in the message.
            if (!DummyPlacement.OwnedByOther(doc, id, out string owner))
            {
                return false;
            }

            report.Problems.Add($"{row.System}: {row.Placed?.Name} — элемент занят пользователем {owner}, не изменён.");
            return true;
        }

        /// <summary>
        /// Возвращает путь к первому файлу семейства из папки Resources\Families рядом со сборкой
        /// или пустую строку, если его нет.
        /// </summary>
        public static string BundledFamilyPath()
        {
            // If the assembly directory is null, Path.Combine returns the relative path
            // Resources\Families, which is resolved against the current directory.
            string root = Path.Combine(
                Path.GetDirectoryName(typeof(NmPlacement).Assembly.Location) ?? string.Empty, "Resources", "Families");
            if (!Directory.Exists(root))
            {
                return string.Empty;
            }

            // "First" means the first .rfa file the enumeration returns. The order is set by the
            // file system, not by sorting.
            return Directory.EnumerateFiles(root, "*.rfa").FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Переводит позицию плана в позицию расчёта немоделируемых, чтобы элемент выстраивался теми же
        /// формулами, что и строки, добавленные вручную.
        /// </summary>
        public static ManualItemModel ItemFor(NmType? type, NmPlanRow row)
        {
            // Description falls back from the type name, to the placed element's name, to an empty
            // string. Quantity is zero when the row has no result. The Auto identifier lets
            // ReadPlaced recognise the element even if its mark is missing.
            return new ManualItemModel
            {
                SystemName = row.System,
                Description = type?.Name ?? row.Placed?.Name ?? string.Empty,
                Mark = type?.Mark ?? string.Empty,
                Article = type?.Code ?? string.Empty,
                Manufacturer = type?.Maker ?? string.Empty,
                Unit = type?.Unit ?? string.Empty,
                Quantity = row.Result?.Quantity ?? 0,
                Mass = type?.Mass ?? 0,
                Note = row.Note,
                CategoryIdentifier = AutoIdentifier
            };
        }
    }
}
