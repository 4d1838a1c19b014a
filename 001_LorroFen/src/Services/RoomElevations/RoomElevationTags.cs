using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Architecture;

namespace LorroFen.Services.RoomElevations
{
    /// <summary>
    /// Отслеживание элементов, созданных развёрткой помещения. Каждый созданный
    /// элемент помечается в Extensible Storage ключом помещения, поэтому
    /// повторная развёртка находит и удаляет предыдущие, не трогая чужие.
    /// </summary>
    public static class RoomElevationTags
    {
        /// <summary>
        /// Fixed schema id: tags written earlier are found only while this value stays the same, so
        /// changing it orphans every existing tag.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("e4b7a2c9-6d18-4f53-8e0a-3c9d1b5f7a62");
        private const string Field = "Room";

        /// <summary>Ключ помещения: учитывает связь, в которой оно.</summary>
        public static string Key(Room room, RevitLinkInstance link) =>
            link == null ? room.UniqueId : link.UniqueId + "|" + room.UniqueId;

        /// <summary>Ключ колонны. Префикс не даёт совпасть с ключом помещения.</summary>
        public static string ColumnKey(Element column, RevitLinkInstance link) =>
            "column|" + (link == null ? column.UniqueId : link.UniqueId + "|" + column.UniqueId);

        /// <summary>Ключ цепочки стен: перечень их Id, с учётом связи и стороны.</summary>
        public static string WallChainKey(IEnumerable<(Element wall, RevitLinkInstance link)> walls, bool exterior) =>
            "walls|" + (exterior ? "ext" : "int") + "|" +
            string.Join("+", walls.Select(w => (w.link == null ? w.wall.UniqueId : w.link.UniqueId + "|" + w.wall.UniqueId)));

        public static void Tag(Element element, string key)
        {
            // The schema is built on first use; once built in a session, Lookup returns it, so it
            // is never built twice.
            var entity = new Entity(Schema.Lookup(SchemaGuid) ?? CreateSchema());
            entity.Set(Field, key);
            // SetEntity replaces any earlier tag of this schema, so an element carries one room
            // key at most.
            element.SetEntity(entity);
        }

        /// <summary>Элементы проекта, помеченные развёрткой; ключ → элементы.</summary>
        public static Dictionary<string, List<Element>> All(Document doc)
        {
            var result = new Dictionary<string, List<Element>>();
            var schema = Schema.Lookup(SchemaGuid);
            if (schema == null) return result;

            // The filter keeps only elements that already carry this schema's entity, so untagged
            // elements are never visited.
            foreach (var e in new FilteredElementCollector(doc).WherePasses(new ExtensibleStorageFilter(SchemaGuid)))
            {
                var entity = e.GetEntity(schema);
                if (!entity.IsValid()) continue;
                var key = entity.Get<string>(Field);
                // Entities with an empty key are skipped, so they are never grouped under a shared
                // empty key.
                if (string.IsNullOrEmpty(key)) continue;
                // Several elements can share one key; they are collected into one list per key.
                if (!result.TryGetValue(key, out var list))
                    result[key] = list = new List<Element>();
                list.Add(e);
            }
            return result;
        }

        /// <summary>Сколько видов среди помеченных элементов.</summary>
        public static int ViewCount(IEnumerable<Element> tagged) =>
            tagged.Count(e => e is ViewSection);

        /// <summary>Фильтр элементов, которые развёртка могла создать.</summary>
        public static ElementFilter CreatedKinds() => new ElementMulticlassFilter(
            new List<Type>
            {
                typeof(ViewSection), typeof(ViewSheet), typeof(TextNote), typeof(CurveElement)
            });

        /// <summary>
        /// The field name and the string type must stay as they are, or tags written earlier no
        /// longer match.
        /// </summary>
        private static Schema CreateSchema()
        {
            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName("LorroFenRoomElevationTag");
            builder.SetDocumentation("LorroFen: элемент создан развёрткой помещения (ключ помещения)");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(Field, typeof(string));
            return builder.Finish();
        }
    }
}
