/*
 * Stores a user-chosen elevation start point for a room as "X;Y" text in Extensible Storage. A
 * room of the host document keeps it in its own entity. Starts for rooms from links go into one
 * JSON dictionary on the host's ProjectInformation, keyed by link UniqueId plus room UniqueId.
 * Read returns null when nothing is stored or the text does not parse, and Write with null removes
 * the start. Schemas are created on first write, and Write needs an open transaction like any
 * SetEntity call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Architecture;
using LorroFen.Core.RoomElevations.Models;
using LorroFen.Services.Common;

namespace LorroFen.Services.RoomElevations
{
    /// <summary>
    /// Своё начало развёртки помещения. У помещения этого документа начало
    /// хранится в самом помещении. Данные связи редактировать нельзя, поэтому
    /// начала помещений из связей лежат в информации о проекте хост-документа,
    /// ключом связь+помещение.
    /// </summary>
    public static class RoomStartStore
    {
        /// <summary>
        /// There are two schemas: one attached to each host room, and one on project information
        /// that holds every link start.
        /// </summary>
        private static readonly Guid RoomSchemaGuid = new Guid("5c1e8f4a-2b7d-4e96-b3a0-9d4f6e2c8a17");
        private static readonly Guid LinkSchemaGuid = new Guid("8a3d2f61-7c4e-4b19-a5e2-1f6b9c0d4e83");
        private const string RoomField = "Start";
        private const string LinkField = "Starts";

        /// <summary>Своё начало развёртки; null, если не задано.</summary>
        public static Vec2? Read(Document hostDoc, Room room, RevitLinkInstance link)
        {
            if (link == null)
            {
                var schema = Schema.Lookup(RoomSchemaGuid);
                if (schema == null) return null;
                var entity = room.GetEntity(schema);
                // An invalid entity means this room was never given a start.
                return entity.IsValid() ? Parse(entity.Get<string>(RoomField)) : null;
            }
            var starts = LinkStarts(hostDoc);
            return starts.TryGetValue(LinkKey(link, room), out var text) ? Parse(text) : null;
        }

        public static void Write(Document hostDoc, Room room, RevitLinkInstance link, Vec2? start)
        {
            if (link == null)
            {
                // When start is null and no schema exists yet, the schema is still created; the
                // room then has no valid entity, so nothing is deleted.
                var schema = Schema.Lookup(RoomSchemaGuid) ?? CreateRoomSchema();
                if (start == null)
                {
                    if (room.GetEntity(schema).IsValid()) room.DeleteEntity(schema);
                    return;
                }
                var entity = new Entity(schema);
                entity.Set(RoomField, Format(start.Value));
                room.SetEntity(entity);
                return;
            }
            ProjectInfoStorage.EnsureEditable(hostDoc, "начало развёртки помещения из связи");
            // This is a read-modify-write: the whole dictionary is loaded, one key is changed, and
            // the full set is serialized back, so starts of other linked rooms are kept. For
            // example, {"L|A":"1;2"} plus a write of (3, 4) for L|B stores both keys.
            var dict = LinkStarts(hostDoc);
            string key = LinkKey(link, room);
            if (start == null) dict.Remove(key);
            else dict[key] = Format(start.Value);

            var info = hostDoc.ProjectInformation;
            var e = new Entity(Schema.Lookup(LinkSchemaGuid) ?? CreateLinkSchema());
            // After the last key is removed, "{}" is still written, and LinkStarts reads it back
            // as an empty dictionary.
            e.Set(LinkField, JsonSerializer.Serialize(dict));
            info.SetEntity(e);
        }

        private static Dictionary<string, string> LinkStarts(Document hostDoc)
        {
            string text = ProjectInfoStorage.Read(hostDoc, LinkSchemaGuid, LinkField);
            // Blank text and unparseable JSON both give an empty dictionary. The next Write
            // therefore replaces a corrupted field with only the new entry.
            if (string.IsNullOrWhiteSpace(text)) return new Dictionary<string, string>();
            try
            {
                return JsonSerializer.Deserialize<Dictionary<string, string>>(text) ?? new Dictionary<string, string>();
            }
            catch (Exception) { return new Dictionary<string, string>(); }
        }

        private static string LinkKey(RevitLinkInstance link, Room room) =>
            link.UniqueId + "|" + room.UniqueId;

        /// <summary>
        /// The "R" format and invariant culture keep the exact double with a dot separator, so
        /// (12.5, -3) becomes "12.5;-3" and reads back unchanged.
        /// </summary>
        private static string Format(Vec2 p) =>
            p.X.ToString("R", CultureInfo.InvariantCulture) + ";" + p.Y.ToString("R", CultureInfo.InvariantCulture);

        private static Vec2? Parse(string text)
        {
            // Null text is treated as empty, which splits into one part. That case, any other part
            // count but two, and a non-number all return null.
            var parts = (text ?? "").Split(';');
            if (parts.Length != 2 ||
                !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ||
                !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                return null;
            return new Vec2(x, y);
        }

        private static Schema CreateRoomSchema()
        {
            var builder = new SchemaBuilder(RoomSchemaGuid);
            builder.SetSchemaName("LorroFenRoomElevationStart");
            builder.SetDocumentation("LorroFen: своё начало развёртки помещения (X;Y, футы)");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(RoomField, typeof(string));
            return builder.Finish();
        }

        private static Schema CreateLinkSchema()
        {
            var builder = new SchemaBuilder(LinkSchemaGuid);
            builder.SetSchemaName("LorroFenRoomElevationLinkStarts");
            builder.SetDocumentation("LorroFen: начала развёрток помещений из связей (JSON)");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(LinkField, typeof(string));
            return builder.Finish();
        }
    }
}
