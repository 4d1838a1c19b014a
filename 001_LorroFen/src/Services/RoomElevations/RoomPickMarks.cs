/*
 * Puts a temporary checkmark icon at each room's location in a plan view through Revit's
 * TemporaryGraphicsManager, for picking the start of a room elevation. The room overload drops
 * rooms without a point location and moves linked-room points into host coordinates with the
 * link's total transform. Show first clears the icons already shown in that document, then records
 * the control ids it adds in a static per-document map that Clear and ClearAll use to remove them.
 * The icon is drawn once with WPF into a small BMP in the temp folder, and that file is reused
 * while it exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace LorroFen.Services.RoomElevations
{
    /// <summary>
    /// Временные значки на каждом помещении для выбора начала развёртки.
    /// Рисуются in-canvas-контролом TemporaryGraphicsManager: они не элементы
    /// модели и ничего в ней не меняют.
    /// </summary>
    public static class RoomPickMarks
    {
        /// <summary>
        /// Holds the control ids returned by AddControl, keyed by document. An entry is stored only
        /// when at least one icon was added, so Clear on a document without icons returns at once.
        /// </summary>
        private static readonly Dictionary<Document, List<int>> Shown = new Dictionary<Document, List<int>>();
        /// <summary>
        /// Holds the path of the rendered icon file, cached across calls. It stays null until Image
        /// succeeds.
        /// </summary>
        private static string _image;

        /// <summary>Значки в точках помещений; точка помещения из связи переводится в координаты хоста.</summary>
        public static void Show(Document doc, View view, IEnumerable<(Room room, RevitLinkInstance link)> rooms)
        {
            // For a host room the link is null, so the null-conditional gives null and ?? falls
            // back to the untransformed location point.
            Show(doc, view, rooms.Where(r => r.room.Location is LocationPoint)
                .Select(r => (r.link?.GetTotalTransform().OfPoint(((LocationPoint)r.room.Location).Point)
                              ?? ((LocationPoint)r.room.Location).Point)));
        }

        public static void Show(Document doc, View view, IEnumerable<XYZ> points)
        {
            // Clearing first makes a repeated Show replace the old set instead of stacking icons.
            // Because it runs before the view check, showing on a non-plan view still removes the
            // earlier icons.
            Clear(doc);
            if (!(view is ViewPlan)) return;

            // With no image file no control can be created, so the method returns and nothing is
            // recorded.
            string image = Image();
            if (image == null) return;
            var tgm = TemporaryGraphicsManager.GetTemporaryGraphicsManager(doc);

            var ids = new List<int>();
            foreach (var point in points)
            {
                 try
                 {
                     // Each icon is added on its own, so a point that throws loses only its own
                     // icon.
                     ids.Add(tgm.AddControl(new InCanvasControlData(image, point), view.Id));
                 }
                 catch (Exception) { /* не обязательный значок: остальные важнее */ }
            }
            if (ids.Count > 0) Shown[doc] = ids;
        }

        public static void Clear(Document doc)
        {
            if (!Shown.TryGetValue(doc, out var ids)) return;
            // The entry is dropped before removal is attempted, so ids are not kept even if the
            // manager or a RemoveControl call throws.
            Shown.Remove(doc);
            try
            {
                var tgm = TemporaryGraphicsManager.GetTemporaryGraphicsManager(doc);
                foreach (var id in ids)
                {
                    try { tgm.RemoveControl(id); } catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        /// <summary>Убрать значки у всех документов.</summary>
        public static void ClearAll()
        {
            // The keys are copied to a list because Clear removes entries from Shown during the
            // loop.
            foreach (var doc in new List<Document>(Shown.Keys)) Clear(doc);
        }

        /// <summary>Зелёная метка с белой галкой, BMP.</summary>
        private static string Image()
        {
            // The icon is re-rendered if the temp file has been deleted since the last call.
            if (_image != null && File.Exists(_image)) return _image;
            try
            {
                var visual = new DrawingVisual();
                using (var context = visual.RenderOpen())
                {
                    context.DrawRectangle(
                        new SolidColorBrush(Color.FromRgb(46, 125, 50)), null, new Rect(0, 0, 18, 18));
                    var pen = new Pen(Brushes.White, 2.4)
                    {
                        StartLineCap = PenLineCap.Round,
                        EndLineCap = PenLineCap.Round,
                        LineJoin = PenLineJoin.Round
                    };
                    var geometry = new StreamGeometry();
                    using (var ctx = geometry.Open())
                    {
                        // Draws an open, unfilled stroke through (4.2, 9.4), (7.6, 12.8) and
                        // (13.8, 5.6). WPF y grows downward, so the middle point is the bottom of
                        // the check.
                        ctx.BeginFigure(new Point(4.2, 9.4), false, false);
                        ctx.LineTo(new Point(7.6, 12.8), true, false);
                        ctx.LineTo(new Point(13.8, 5.6), true, false);
                    }
                    context.DrawGeometry(null, pen, geometry);
                }
                // At 96 DPI one drawing unit is one pixel, so the 18-unit square fills the 18×18
                // bitmap exactly.
                var bitmap = new RenderTargetBitmap(18, 18, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(visual);

                string dir = Path.Combine(Path.GetTempPath(), "LorroFen");
                Directory.CreateDirectory(dir);
                // The file name is fixed, so every render overwrites the same file.
                string path = Path.Combine(dir, "room_mark.bmp");
                var encoder = new BmpBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = File.Create(path)) encoder.Save(stream);
                _image = path;
                return path;
            }
            catch (Exception)
            {
                return null; // нет значков — развёртка всё равно работает
            }
        }
    }
}
