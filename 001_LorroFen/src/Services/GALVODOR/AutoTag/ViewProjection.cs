using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using LorroFen.Core.AutoTag;

namespace LorroFen.Services.GALVODOR.AutoTag
{
    /// <summary>
    /// Mapping zwischen Modell- und Planansicht-Koordinaten. Alle Achsen werden vom
    /// View abgeleitet. Modellwerte sind feet (Revit-intern), Papierwerte Millimeter.
    /// </summary>
    internal sealed class ViewProjection
    {
        private readonly XYZ _origin;
        private readonly XYZ _right;     // view.RightDirection
        private readonly XYZ _up;        // view.UpDirection
        private readonly XYZ _dir;       // view.ViewDirection (Richtung Betrachter)
        private readonly double _k;      // Maßstabsfaktor: Modellfuß -> Papier-mm

        /// <summary>Maßstab > 0 (Plan 1:100 -> 100).</summary>
        public double Scale { get; }

        public ViewProjection(View view)
        {
            _origin = view.Origin;
            _right = view.RightDirection;
            _up = view.UpDirection;
            _dir = view.ViewDirection;
            // A non-positive view scale is treated as 1:100 so that _k stays finite and positive.
            Scale = view.Scale > 0 ? view.Scale : 100;
            // 304.8 is millimetres per foot, so at 1:100 one model foot becomes 3.048 mm on paper.
            _k = 304.8 / Scale;
        }

        /// <summary>Modellpunkt -> Papier (mm), orthografisch per Projektion auf View-Ebene.</summary>
        public Vec2 ToPaper(XYZ p)
        {
            // The depth along _dir is dropped, so points differing only in depth map to the same
            // paper point.
            XYZ d = p - _origin;
            return new Vec2(d.DotProduct(_right) * _k, d.DotProduct(_up) * _k);
        }

        /// <summary>
        /// Papier -> Modell. Die Tiefe ist bei orthografischer Projektion mehrdeutig;
        /// der Zielpunkt wird an der Tiefe von <paramref name="depthReference"/> verankert.
        /// </summary>
        public XYZ ToModel(Vec2 p, XYZ depthReference)
        {
            // Only the component of depthReference along the view direction is used; its in-plane
            // position has no effect on the result.
            double depth = (depthReference - _origin).DotProduct(_dir);
            return _origin
                + _right * (p.X / _k)
                + _up * (p.Y / _k)
                + _dir * depth;
        }

        /// <summary>
        /// Scales a length only and ignores the origin, so it suits sizes and offsets but not
        /// positions.
        /// </summary>
        public double FeetToPaper(double feet) => feet * _k;

        /// <summary>Richtungsvektor auf die Papierebene projiziert (z.B. Wandnormale).</summary>
        public Vec2 DirectionToPaper(XYZ v)
            => new Vec2(v.DotProduct(_right), v.DotProduct(_up));

        /// <summary>
        /// Achse IN der View-Ebene, senkrecht zu <paramref name="axis"/>. Ist axis parallel
        /// zur Blickrichtung, entartet das Kreuzprodukt: Fallback auf die View-rechts-Achse.
        /// </summary>
        public XYZ PerpendicularInView(XYZ axis)
        {
            XYZ p = _dir.CrossProduct(axis);
            // A cross product shorter than 1e-9 means axis is parallel to the view direction, so
            // it gives no usable in-plane axis.
            return p.GetLength() < 1e-9 ? _right : p.Normalize();
        }

        /// <summary>
        /// Die 8 Ecken einer BoundingBoxXYZ auf dem Papier, über deren Transform (ersatzweise
        /// Identität) und optional eine zusätzliche Transformation.
        /// </summary>
        public List<Vec2> BoxCorners(BoundingBoxXYZ bb, Transform extra = null)
        {
            var result = new List<Vec2>(8);
            // The corners are taken in the box's local frame, so its transform has to be applied
            // before projecting.
            Transform t = bb.Transform ?? Transform.Identity;
            foreach (double x in new[] { bb.Min.X, bb.Max.X })
                foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                    foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                    {
                        XYZ c = t.OfPoint(new XYZ(x, y, z));
                        // The extra transform is applied after the box transform, for example to
                        // carry a linked model's coordinates into the host.
                        if (extra != null) c = extra.OfPoint(c);
                        result.Add(ToPaper(c));
                    }
            return result;
        }

        public Box2 BoxOnPaper(BoundingBoxXYZ bb, Transform extra = null)
            => Box2.FromPoints(BoxCorners(bb, extra).ToArray());

        /// <summary>
        /// Liang-Barsky: welcher Teil des Segments a->b liegt im Rahmen? (t0, t1) in
        /// [0,1] oder null bei völligem Außenliegen.
        /// </summary>
        public static (double, double)? Clip(Vec2 a, Vec2 b, Box2 box)
        {
            double t0 = 0, t1 = 1;
            var d = b - a;
            double[] p = { -d.X, d.X, -d.Y, d.Y };
            double[] q = { a.X - box.MinX, box.MaxX - a.X, a.Y - box.MinY, box.MaxY - a.Y };
            for (int i = 0; i < 4; i++)
            {
                // A segment parallel to this edge is rejected if it lies outside the edge and left
                // unclipped if it lies inside.
                if (Math.Abs(p[i]) < 1e-12) { if (q[i] < 0) return null; continue; }
                double r = q[i] / p[i];
                // A negative p means the segment enters across this edge, so the entry parameter
                // t0 can only grow; a positive p means it leaves, so t1 can only shrink.
                if (p[i] < 0) { if (r > t1) return null; if (r > t0) t0 = r; }
                else { if (r < t0) return null; if (r < t1) t1 = r; }
            }
            // For a=(0,0), b=(10,0) and a box with MinX=2, MaxX=5 and the Y range enclosing 0, the
            // result is (0.2, 0.5).
            return (t0, t1);
        }
    }
}
