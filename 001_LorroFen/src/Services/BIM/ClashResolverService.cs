/*
 * Reads clash fix commands from a JSON export and applies each one to the open model in its own
 * transaction. LoadCommands maps the export records to ClashCommand objects and marks which
 * elements still exist. ExecuteCommand then moves, deletes or bypasses the element and writes a
 * status text back to the command, and ShowIn3D selects and frames both elements. Offsets and
 * clash points arrive in millimetres and are divided by MmPerFoot to reach Revit's internal feet.
 * Shift is shared by moves and bypasses, and Bypass rebuilds a straight run as five connected
 * segments, using Copy for the new ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using LorroFen.Models.BIM.ClashResolver;

namespace LorroFen.Services.BIM
{
    /// <summary>
    /// Команды исправления коллизий из выгрузки Navisworks (JSON: commands — элемент, действие, направление,
    /// сдвиг в мм, точка коллизии в мм) и их выполнение в модели: сдвиг, удаление, обход.
    /// </summary>
    public class ClashResolverService : IClashResolverService
    {
        /// <summary>
        /// Revit's internal length unit is the foot, so 500 mm / 304.8 ≈ 1.64 ft.
        /// </summary>
        const double MmPerFoot = 304.8;

        /// <summary>
        /// Action and direction are read from their names through JsonStringEnumConverter.
        /// </summary>
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter() }
        };

        sealed class ExportFile
        {
            public List<ExportCommand> Commands { get; set; } = new();
        }

        sealed class ExportCommand
        {
            public string Clash { get; set; } = "";
            public string Test { get; set; } = "";
            public long ElementId { get; set; }
            public long OtherId { get; set; }
            public ClashAction Action { get; set; }
            public BypassDirection Direction { get; set; }
            public double Offset { get; set; }
            public ExportPoint Point { get; set; } = new();
        }

        sealed class ExportPoint
        {
            public double X { get; set; }
            public double Y { get; set; }
            public double Z { get; set; }
        }

        /// <summary>Команды файла и сколько из них нашли свой элемент в открытой модели.</summary>
        public (List<ClashCommand> commands, int instanceTestCount) LoadCommands(string filePath, Document doc)
        {
            // A file that parses to null and a null commands list both end as no commands. Read
            // and parse errors propagate to the caller.
            var file = JsonSerializer.Deserialize<ExportFile>(File.ReadAllText(filePath), Json) ?? new ExportFile();
            var commands = (file.Commands ?? new List<ExportCommand>()).Where(c => c != null).Select(c => new ClashCommand
            {
                ClashName = c.Clash ?? "",
                TestName = c.Test ?? "",
                ElementId = c.ElementId,
                OtherElementId = c.OtherId,
                Action = c.Action,
                Direction = c.Direction,
                OffsetMm = c.Offset,
                X = c.Point?.X ?? 0,
                Y = c.Point?.Y ?? 0,
                Z = c.Point?.Z ?? 0,
                Found = doc.GetElement(new ElementId(c.ElementId)) != null
            }).ToList();
            foreach (ClashCommand c in commands.Where(c => !c.Found)) c.Status = "элемент не найден в модели";
            // The count is of commands whose element exists in the open model.
            return (commands, commands.Count(c => c.Found));
        }

        public bool ExecuteCommand(ClashCommand command, Document doc)
        {
            Element element = doc.GetElement(new ElementId(command.ElementId));
            // The element is looked up again, because the model may have changed since loading.
            if (element == null)
            {
                command.Status = "элемент не найден в модели";
                return false;
            }
            using var tx = new Transaction(doc, "Исправление коллизии " + command.ClashName);
            tx.Start();
            try
            {
                // An action outside the three cases changes nothing, yet the transaction still
                // commits and the command is marked done.
                switch (command.Action)
                {
                    case ClashAction.MOVE:
                        ElementTransformUtils.MoveElement(doc, element.Id, Shift(element, command.Direction, command.OffsetMm));
                        command.Status = "сдвинут";
                        break;
                    case ClashAction.DELETE:
                        doc.Delete(element.Id);
                        command.Status = "удалён";
                        break;
                    case ClashAction.BYPASS:
                        if (!Bypass(doc, element, command))
                        {
                            // Bypass returns false before touching the model, so this rollback
                            // only closes the empty transaction; Bypass has already set the
                            // status.
                            tx.RollBack();
                            return false;
                        }
                        command.Status = "обход построен";
                        break;
                }
                tx.Commit();
                command.IsDone = true;
                return true;
            }
            catch (Exception ex)
            {
                command.Status = "ошибка: " + ex.Message;
                // The transaction is not committed here, and disposing the started transaction
                // when the method exits rolls it back.
                return false;
            }
        }

        public void ShowIn3D(ClashCommand command, UIDocument uiDoc)
        {
            Document doc = uiDoc.Document;
            var ids = new[] { command.ElementId, command.OtherElementId }
                .Select(id => new ElementId(id)).Where(id => doc.GetElement(id) != null).ToList();
            // Nothing happens when neither element exists any more.
            if (ids.Count == 0) return;
            // Коллизию смотрят в 3D: активным делается первый 3D-вид модели, если текущий не 3D.
            if (uiDoc.ActiveView is not View3D)
            {
                // Takes the first non-template 3D view found; when there is none, the current view
                // stays.
                View3D view = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v => !v.IsTemplate);
                if (view != null) uiDoc.ActiveView = view;
            }
            uiDoc.Selection.SetElementIds(ids);
            uiDoc.ShowElements(ids);
        }

        /// <summary>Вектор сдвига: вверх/вниз по Z, влево/вправо — поперёк трассы в плане (у прочих — по X).</summary>
        static XYZ Shift(Element element, BypassDirection direction, double offsetMm)
        {
            // Example: a 300 mm offset gives d ≈ 0.984 ft. side stays -X for elements without a
            // curve location.
            double d = offsetMm / MmPerFoot;
            XYZ side = XYZ.BasisX.Negate();
            if (element.Location is LocationCurve lc)
            {
                XYZ along = lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0);
                // Z × the horizontal run direction turns it 90° counter-clockwise in plan, to the
                // run's left: a run along +X gives +Y. A vertical run gives a zero vector and
                // keeps the -X fallback.
                XYZ left = XYZ.BasisZ.CrossProduct(new XYZ(along.X, along.Y, 0));
                if (left.GetLength() > 1e-9) side = left.Normalize();
            }
            // RIGHT, and any other value, shifts opposite to the left vector.
            return direction switch
            {
                BypassDirection.UP => XYZ.BasisZ * d,
                BypassDirection.DOWN => XYZ.BasisZ * -d,
                BypassDirection.LEFT => side * d,
                _ => side * -d
            };
        }

        /// <summary>
        /// Обход трубы или воздуховода: участок вокруг точки коллизии уходит на сдвиг — трасса режется
        /// на пять участков (до обхода, подъём, обход, спуск, после), соседние соединяются.
        /// </summary>
        static bool Bypass(Document doc, Element element, ClashCommand command)
        {
            if (element is not (Pipe or Duct) || element.Location is not LocationCurve lc || lc.Curve is not Line line)
            {
                command.Status = "обход строится только для прямых труб и воздуховодов";
                return false;
            }
            var curve = (MEPCurve)element;
            XYZ start = line.GetEndPoint(0), end = line.GetEndPoint(1);
            XYZ dir = (end - start).Normalize();
            double length = line.Length;
            var clash = new XYZ(command.X, command.Y, command.Z) / MmPerFoot;
            // At least 100 mm on each side of the clash point, so the bypass spans at least 200 mm
            // along the run.
            double half = Math.Max(command.OffsetMm, 100) / MmPerFoot;
            // at is the clash point projected onto the run, in feet from its start. Example: on a
            // 3000 mm run with the clash at 1000 mm and a 300 mm offset, a falls about 700 mm and
            // b about 1300 mm from the start.
            double at = (clash - start).DotProduct(dir);
            // Both cut points must lie strictly inside the run, or the end segments would have
            // zero or negative length.
            if (at - half <= 0 || at + half >= length)
            {
                command.Status = "точка коллизии слишком близко к концу участка";
                return false;
            }
            XYZ a = start + dir * (at - half), b = start + dir * (at + half);
            XYZ shift = Shift(element, command.Direction, command.OffsetMm);
            // Connector 1 is treated as the far-end connector. Its links are recorded and detached
            // so they can be moved to the last new segment.
            Connector endConnector = curve.ConnectorManager.Lookup(1);
            List<Connector> beyond = endConnector.AllRefs.Cast<Connector>().ToList();
            foreach (Connector other in beyond) endConnector.DisconnectFrom(other);

            // The original element keeps the first piece, from start to a, so its id and its own
            // parameters stay on that segment.
            lc.Curve = Line.CreateBound(start, a);
            var parts = new List<MEPCurve> { curve };
            // Four copies follow: the rise a→a+shift, the shifted run, the drop back to b, and the
            // rest of the run from b to end.
            foreach ((XYZ p, XYZ q) in new[] { (a, a + shift), (a + shift, b + shift), (b + shift, b), (b, end) })
                parts.Add(Copy(doc, curve, p, q));
            // Each segment's connector 1 is joined straight to the next segment's connector 0; no
            // fittings are placed at the bends.
            for (int i = 0; i + 1 < parts.Count; i++)
                parts[i].ConnectorManager.Lookup(1).ConnectTo(parts[i + 1].ConnectorManager.Lookup(0));
            foreach (Connector other in beyond) parts[^1].ConnectorManager.Lookup(1).ConnectTo(other);
            return true;
        }

        static MEPCurve Copy(Document doc, MEPCurve source, XYZ p, XYZ q)
        {
            // The copy is created with the type of the source's system, or with an invalid id when
            // the source has no system.
            ElementId system = source.MEPSystem?.GetTypeId() ?? ElementId.InvalidElementId;
            MEPCurve copy = source is Pipe
                ? Pipe.Create(doc, system, source.GetTypeId(), source.LevelId, p, q)
                : Duct.Create(doc, system, source.GetTypeId(), source.LevelId, p, q);
            // Размер копии — как у исходного участка.
            foreach (BuiltInParameter size in new[] { BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM,
                         BuiltInParameter.RBS_CURVE_WIDTH_PARAM, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM })
            {
                Parameter from = source.get_Parameter(size), to = copy.get_Parameter(size);
                // A size is copied only when it has a value on the source and is writable on the
                // copy, so round and rectangular runs each take just the sizes that apply to them.
                if (from != null && from.HasValue && to != null && !to.IsReadOnly) to.Set(from.AsDouble());
            }
            return copy;
        }
    }
}
