/*
 * Tracks extra "by measured lengths" specification items tied to pipes, by tagging placeholder
 * elements with an extensible-storage entity that holds the host pipe's UniqueId. Create places a
 * dummy through the placer service, tags it and copies grouping and mark parameters from the pipe.
 * Update rewrites description, quantity and unit, then copies the pipe's parameters again. FindAll
 * gathers every tagged element, grouped by host id, and rebuilds each SpecLine from the parameters
 * named in the settings. Only Create builds the schema, so IsExtra and FindAll find nothing while
 * no schema is loaded.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using LorroFen.Core.Specification;
using LorroFen.Models.GALVODOR;

namespace LorroFen.Services.GALVODOR.Specification3
{
    /// <summary>
    /// Дополнительные позиции «По мерным длинам», порождённые трубами.
    /// </summary>
    public static class PieceExtras
    {
        /// <summary>
        /// The fixed GUID is how tagged elements are found again; with a different value, Lookup
        /// and the filter would no longer see existing tags.
        /// </summary>
        private static readonly Guid SchemaGuid =
            new Guid("c4f1e2a7-8b3d-4e6f-9a12-5d7e3b0c9f41");
        /// <summary>
        /// The only field in the schema; its value becomes the key in FindAll's dictionary.
        /// </summary>
        private const string HostField = "HostUniqueId";
        public const string CategoryIdentifier = "Мерные длины (LorroFen)";

        /// <summary>Заполняются из трубы, а не вводятся в строке.</summary>
        private static readonly string[] CopiedFromHost =
        {
            "ADSK_Группирование", "ADSK_Позиция", "ADSK_Марка",
            "ADSK_Код изделия", "ADSK_Завод-изготовитель"
        };

        /// <summary>
        /// Returns null while no schema with this GUID is loaded, and readers treat that as "no
        /// extras exist".
        /// </summary>
        private static Schema? Lookup() => Schema.Lookup(SchemaGuid);

        private static Schema GetOrCreate()
        {
            var s = Lookup();
            if (s != null) return s;

            var b = new SchemaBuilder(SchemaGuid);
            b.SetSchemaName("LorroFenPieceExtra");
            b.SetDocumentation("LorroFen: дополнительная позиция «По мерным длинам» для трубы");
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.AddSimpleField(HostField, typeof(string));
            return b.Finish();
        }

        public static bool IsExtra(Element element)
        {
            var schema = Lookup();
            if (schema == null) return false;
            // Any exception from GetEntity or IsValid counts as "not an extra" instead of
            // propagating.
            try { return element.GetEntity(schema).IsValid(); }
            catch (Exception) { return false; }
        }

        /// <summary>Уникальный код трубы → её доборы.</summary>
        public static Dictionary<string, List<ExtraElement>> FindAll(
            Document doc, NonModeledSettingsModel nm)
        {
            // Ordinal comparison, so UniqueIds must match exactly, character for character.
            var result = new Dictionary<string, List<ExtraElement>>(StringComparer.Ordinal);
            var schema = Lookup();
            if (schema == null) return result;

            // The storage filter keeps only elements that carry this schema; the loop still checks
            // that each entity is valid.
            foreach (Element e in new FilteredElementCollector(doc)
                                    .WhereElementIsNotElementType()
                                    .WherePasses(new ExtensibleStorageFilter(SchemaGuid)))
            {
                var entity = e.GetEntity(schema);
                if (!entity.IsValid()) continue;
                // A missing host value becomes the empty-string key, so all such extras share one
                // group.
                var host = entity.Get<string>(HostField) ?? string.Empty;

                // An empty parameter name in the settings yields "" for text and null for
                // quantity.
                var line = new SpecLine(Text(e, nm.DescriptionParameter),
                                         Number(e, nm.QuantityParameter),
                                         Text(e, nm.UnitParameter));
                // The list is created on the first extra seen for a host; two extras of the same
                // pipe give one key with two entries.
                if (!result.TryGetValue(host, out var list))
                    result[host] = list = new List<ExtraElement>();
                list.Add(new ExtraElement(e.Id, line));
            }
            return result;
        }

        /// <summary>Создание элемента-пустышки с наследованием группы и марки.</summary>
        public static ElementId Create(Document doc, INonModeledElementsService placer,
            ElementId symbolId, NonModeledSettingsModel nm, Element host,
            SpecLine line, string? systemName)
        {
            var model = new ManualItemModel
            {
                Description = line.Name,
                Quantity = line.Quantity ?? 0,
                Unit = line.Unit,
                SystemName = systemName ?? string.Empty,
                CategoryIdentifier = CategoryIdentifier
            };

            var id = placer.PlaceDummyInstance(doc, symbolId, nm, model);
            // On failed placement the invalid id is returned untagged, so callers must check it.
            if (id == ElementId.InvalidElementId) return id;

            var extra = doc.GetElement(id);
            // The schema is built on first use here.
            var entity = new Entity(GetOrCreate());
            entity.Set(HostField, host.UniqueId);
            extra.SetEntity(entity);

            CopyFromHost(host, extra);
            return id;
        }

        public static void Update(Document doc, ElementId id, NonModeledSettingsModel nm,
            Element host, SpecLine line)
        {
            var extra = doc.GetElement(id);
            if (extra == null) return;

            DummyPlacement.Pin(extra, nm);
            SetText(extra, nm.DescriptionParameter, line.Name);
            // As in Create, a null quantity is written as 0.
            SetNumber(extra, nm.QuantityParameter, line.Quantity ?? 0);
            SetText(extra, nm.UnitParameter, line.Unit);
            CopyFromHost(host, extra);
        }

        private static void CopyFromHost(Element host, Element extra)
        {
            foreach (var name in CopiedFromHost)
            {
                // The instance parameter wins; the pipe's type is searched only when the instance
                // lacks the name.
                var p = host.LookupParameter(name)
                        ?? host.Document.GetElement(host.GetTypeId())?.LookupParameter(name);
                // Only string-storage values are copied, and a null string is written as empty.
                if (p != null && p.StorageType == StorageType.String)
                    SetText(extra, name, p.AsString() ?? string.Empty);
            }
        }

        private static string Text(Element e, string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            var p = e.LookupParameter(name);
            // AsString comes first; if it gives null, the formatted display value is used, and ""
            // when neither exists.
            return p?.AsString() ?? p?.AsValueString() ?? string.Empty;
        }

        private static double? Number(Element e, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var p = e.LookupParameter(name);
            if (p == null || !p.HasValue) return null;
            // Integer values are widened to double; any other storage type counts as no quantity.
            return p.StorageType switch
            {
                StorageType.Double  => p.AsDouble(),
                StorageType.Integer => p.AsInteger(),
                _ => null
            };
        }

        private static void SetText(Element e, string name, string value)
        {
            if (string.IsNullOrEmpty(name)) return;
            var p = e.LookupParameter(name);
            // Missing, read-only or non-string parameters are skipped silently.
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) return;
            p.Set(value);
        }

        private static void SetNumber(Element e, string name, double value)
        {
            if (string.IsNullOrEmpty(name)) return;
            var p = e.LookupParameter(name);
            if (p == null || p.IsReadOnly) return;
            // Integer parameters receive the rounded value; Math.Round rounds halves to even, so
            // 2.5 gives 2 and 3.5 gives 4.
            if (p.StorageType == StorageType.Double) p.Set(value);
            else if (p.StorageType == StorageType.Integer) p.Set((int)Math.Round(value));
        }
    }
}
