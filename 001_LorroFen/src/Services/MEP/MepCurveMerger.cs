using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace LorroFen.Services.MEP
{
    /// <summary>
    /// Pipe/duct auto-merge: when two straight MEP curves of the same family/type are connected end-to-end at
    /// the dragged element's endpoint, the dragged curve is merged into the other (dragged curve deleted, the
    /// other curve's location extended to span both).
    /// </summary>
    public static class MepCurveMerger
    {
        /// <summary>
        /// Shared tolerance for size comparisons; Revit internal lengths are feet, so 0.5 mm is 0.5
        /// / 304.8 ft.
        /// </summary>
        private const double Tolerance = 0.0016404199475065617; // 0.5 mm in ft

        /// <summary>True if the moving curve is a straight MEP curve that can be merged into the target at these connections.</summary>
        public static bool CanMerge(Element target, Element moving, Connector targetConnector, Connector movingConnector)
        {
            // Both elements must be MEP curves; families or fittings never merge.
            if (!(target is MEPCurve targetCurve) || !(moving is MEPCurve movingCurve)) return false;
            // Only straight runs can merge, because the merged result is rebuilt as a single bound
            // line.
            if (!IsStraightCurve(targetCurve) || !IsStraightCurve(movingCurve)) return false;
            // Same category and same type, then matching connector sizes.
            if (targetCurve.Category?.Id != movingCurve.Category?.Id) return false;
            // Matching type keeps the merged run's type-driven properties identical to both
            // halves.
            if (targetCurve.GetTypeId() != movingCurve.GetTypeId()) return false;
            return SameSize(targetConnector, movingConnector);
        }

        /// <summary>
        /// Only pipes, ducts, cable trays and conduits with a Line location count; flex or arc
        /// curves return false.
        /// </summary>
        private static bool IsStraightCurve(MEPCurve curve)
        {
            bool isMepCurveType = curve is Autodesk.Revit.DB.Plumbing.Pipe
                               || curve is Autodesk.Revit.DB.Mechanical.Duct
                               || curve is Autodesk.Revit.DB.Electrical.CableTray
                               || curve is Autodesk.Revit.DB.Electrical.Conduit;
            if (isMepCurveType && curve.Location is LocationCurve lc)
                return lc.Curve is Line;
            return false;
        }

        private static bool SameSize(Connector a, Connector b)
        {
            // Profiles of different shapes never match, even if their dimensions happen to.
            if (a.Shape != b.Shape) return false;
            if (a.Shape == ConnectorProfileType.Round) return Math.Abs(a.Radius - b.Radius) < Tolerance;
            // Rectangular and oval sizes match either directly or with width and height swapped,
            // so a 12x8 connector matches an 8x12 one.
            if (a.Shape == ConnectorProfileType.Rectangular || a.Shape == ConnectorProfileType.Oval)
                return Math.Abs(a.Width - b.Width) < Tolerance && Math.Abs(a.Height - b.Height) < Tolerance
                    || Math.Abs(a.Width - b.Height) < Tolerance && Math.Abs(a.Height - b.Width) < Tolerance;
            return false;
        }

        /// <summary>
        /// Merge the moving curve into the target: extend the target's location line to the farthest non-shared
        /// end, delete the moving curve, and reconnect whatever other elements were attached to the moving curve's
        /// far end back onto the target's matching connector.
        /// </summary>
        public static void Merge(Document doc, MEPCurve target, MEPCurve moving, XYZ joint)
        {
            // The casts assume CanMerge already held; a non-line location would throw here.
            var targetCurve = (LocationCurve)target.Location;
            var movingCurve = (LocationCurve)moving.Location;
            var targetLine = (Line)targetCurve.Curve;
            var movingLine = (Line)movingCurve.Curve;

            // The moving curve's end farthest from the joint survives — the other shared endpoint is consumed.
            var survivor = movingLine.GetEndPoint(0).DistanceTo(joint) > movingLine.GetEndPoint(1).DistanceTo(joint)
                ? movingLine.GetEndPoint(0) : movingLine.GetEndPoint(1);

            // Record anything else plugged into the moving curve's far end before deleting it.
            var reconnectets = new System.Collections.Generic.List<ElementId>();
            // The connector nearest the surviving end is the far end of the moving curve, whose
            // neighbours must be carried over.
            var movingFarConnector = MepHelper.NearestConnector(MepHelper.ConnectorArray(moving), survivor);
            if (movingFarConnector != null && movingFarConnector.IsConnected)
            {
                foreach (Connector r in movingFarConnector.AllRefs)
                {
                    // Logical connections and self references are skipped, so only physical
                    // neighbours are re-attached.
                    if (r.Owner.Id != moving.Id && r.ConnectorType != ConnectorType.Logical)
                        reconnectets.Add(r.Owner.Id);
                }
            }

            // Deleting first frees the neighbours' connectors, which lets them show up as unused
            // during reconnection.
            doc.Delete(moving.Id);

            // Extend the target line to reach the merged endpoint.
            var p0 = targetLine.GetEndPoint(0);
            var p1 = targetLine.GetEndPoint(1);
            // The target end nearest the joint is the shared one, so it is replaced by the
            // survivor while the other end stays put.
            targetCurve.Curve = p0.DistanceTo(joint) < p1.DistanceTo(joint)
                ? (Curve)Line.CreateBound(survivor, p1)
                : Line.CreateBound(p0, survivor);

            // Regenerate so the target's connectors sit at the new geometry before they are
            // searched.
            doc.Regenerate();

            // Re-attach the recorded neighbors at the target's free end.
            var targetFreeConnector = MepHelper.NearestConnector(MepHelper.ConnectorArrayUnused(target), survivor);
            // With no free target connector there is nothing to reconnect to, and the neighbours
            // stay detached.
            if (targetFreeConnector == null) return;
            foreach (ElementId eid in reconnectets.Distinct())
            {
                var other = doc.GetElement(eid);
                var otherConnector = MepHelper.NearestConnector(MepHelper.ConnectorArrayUnused(other), survivor);
                // A neighbour is reconnected only if its connector lies within 5 mm (0.0164 ft) of
                // the survivor; once the target connector is used, later neighbours are skipped.
                if (otherConnector != null && otherConnector.Origin.DistanceTo(survivor) < 0.016404199475065617 && !targetFreeConnector.IsConnected)
                    targetFreeConnector.ConnectTo(otherConnector);
            }
        }
    }
}
