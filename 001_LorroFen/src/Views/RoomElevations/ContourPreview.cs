using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using LorroFen.Core.RoomElevations.Models;

namespace LorroFen.Views.RoomElevations
{
    /// <summary>
    /// Простое превью контура: грани в осях плана (Right/Up), проемы, двери, номера граней и стартовый угол.
    /// Перерисовывается при смене Contour или Revision.
    /// </summary>
    public sealed class ContourPreview : FrameworkElement
    {
        public static readonly DependencyProperty ContourProperty = DependencyProperty.Register(
            nameof(Contour), typeof(RoomContourPreview), typeof(ContourPreview),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty RevisionProperty = DependencyProperty.Register(
            nameof(Revision), typeof(int), typeof(ContourPreview),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

        public RoomContourPreview Contour
        {
            get => (RoomContourPreview)GetValue(ContourProperty);
            set => SetValue(ContourProperty, value);
        }

        public int Revision
        {
            get => (int)GetValue(RevisionProperty);
            set => SetValue(RevisionProperty, value);
        }

        protected override void OnRender(DrawingContext dc)
        {
            var contour = Contour;
            // An empty contour would make Min throw below, so nothing is drawn.
            if (contour == null || contour.Segments.Count == 0 || ActualWidth < 4 || ActualHeight < 4)
            {
                return;
            }

            // Plan coordinates are read along the plan's right and up axes, with up drawn upward.
            var right = contour.Right.LengthSquared < 1e-12 ? new Vec2(1, 0) : contour.Right.Normalized();
            // A near-zero axis falls back to the plan's own X or Y, so Normalized never divides by
            // zero.
            var up = contour.Up.LengthSquared < 1e-12 ? new Vec2(0, 1) : contour.Up.Normalized();
            // Islands count toward the bounds so that an inner loop lying outside the outer ring
            // is not cut off.
            var all = contour.Segments.Concat(contour.Islands.SelectMany(l => l)).ToList();
            var xs = all.SelectMany(s => new[] { s.P0.Dot(right), s.P1.Dot(right) }).ToList();
            var ys = all.SelectMany(s => new[] { s.P0.Dot(up), s.P1.Dot(up) }).ToList();
            double minX = xs.Min(), maxX = xs.Max(), minY = ys.Min(), maxY = ys.Max();
            const double margin = 12;
            // One scale fits both axes and keeps proportions. At 224×124 px with a 10×2 extent,
            // min(200/10, 100/2) = 20 px per unit. The 1e-6 floor keeps a flat contour from
            // dividing by zero.
            var scale = Math.Min((ActualWidth - 2 * margin) / Math.Max(maxX - minX, 1e-6),
                (ActualHeight - 2 * margin) / Math.Max(maxY - minY, 1e-6));

            // Screen Y grows downward, so minY lands on the bottom margin and larger up values
            // rise.
            Point Map(Vec2 p) => new Point(
                margin + (p.Dot(right) - minX) * scale,
                ActualHeight - margin - (p.Dot(up) - minY) * scale);

            var wall = new Pen(Brushes.Black, 1.5);
            var skipped = new Pen(Brushes.LightGray, 1);
            // Numbers run on through the outer ring and then each island. Only wall edges of room
            // previews take a number.
            var number = 1;
            foreach (var ring in new[] { contour.Segments }.Concat(contour.Islands))
            {
                foreach (var s in ring)
                {
                    dc.DrawLine(s.Skip == SkipReason.None ? wall : skipped, Map(s.P0), Map(s.P1));
                    if (s.Skip == SkipReason.None && contour.Kind == PreviewKind.Room)
                    {
                        var text = new FormattedText((number++).ToString(CultureInfo.InvariantCulture),
                            CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 9,
                            Brushes.SteelBlue, 1.0);
                        var mid = Map(s.Midpoint);
                        dc.DrawText(text, new Point(mid.X - text.Width / 2, mid.Y - text.Height / 2));
                    }
                }
            }

            foreach (var door in contour.Doors)
            {
                dc.DrawEllipse(Brushes.Orange, null, Map(door.Point), 3, 3);
            }

            if (contour.Kind == PreviewKind.Room || contour.Closed)
            {
                // The start marker is the first point of the outer ring; the guard above ensures
                // it exists.
                dc.DrawEllipse(Brushes.ForestGreen, null, Map(contour.Segments[0].P0), 4, 4);
            }
        }
    }
}
