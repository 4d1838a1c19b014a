/*
 * Static connector, level, system-type and geometry helpers with no shared state. ConnectorArray
 * and ConnectorArrayUnused read connectors from family instances, MEP curves and fabrication
 * parts, drop connectors whose domain is undefined, and return null rather than an empty array.
 * NearestConnector, FarthestConnector and ClosestConnectorPair take or build those arrays, so
 * every caller has to test for null. AlignElementToConnector uses ProjectPointOnLine to move an
 * element onto a connector axis and then rotates it. The remaining methods look up levels and
 * system types, size the bloom extension and delete systems.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace LorroFen.Services.MEP
{
    /// <summary>
    /// Connector/level/system utilities for the MEP tools.
    /// </summary>
    public static class MepHelper
    {
        /// <summary>All connectors with a defined domain on an element. Null if none.</summary>
        public static Connector[] ConnectorArray(Element element)
        {
            // A null element, such as doc.GetElement on an id that no longer resolves, passes
            // straight through as null.
            if (element == null) return null;

            ConnectorSet set = null;
            // A family instance without an MEP model gives a null set through the null-conditional
            // chain and so returns null below.
            if (element is FamilyInstance fi) set = fi.MEPModel?.ConnectorManager?.Connectors;
            else if (element is MEPCurve mc) set = mc.ConnectorManager.Connectors;
            else if (element is FabricationPart part) set = part.ConnectorManager.Connectors;
            if (set == null) return null;

            // Connectors with an undefined domain are left out, and if none remain the method
            // returns null, so callers only test for null and never for length zero.
            var arr = set.Cast<Connector>().Where(c => c.Domain != Domain.DomainUndefined).ToArray();
            return arr.Length > 0 ? arr : null;
        }

        /// <summary>Unused connectors with a defined domain on an element. Null if none.</summary>
        public static Connector[] ConnectorArrayUnused(Element element)
        {
            if (element == null) return null;

            ConnectorSet set = null;
            // Same as ConnectorArray, but the source set is UnusedConnectors, so only connectors
            // not yet joined to anything are considered.
            if (element is FamilyInstance fi) set = fi.MEPModel?.ConnectorManager?.UnusedConnectors;
            else if (element is MEPCurve mc) set = mc.ConnectorManager.UnusedConnectors;
            else if (element is FabricationPart part) set = part.ConnectorManager.UnusedConnectors;
            if (set == null) return null;

            var arr = set.Cast<Connector>().Where(c => c.Domain != Domain.DomainUndefined).ToArray();
            return arr.Length > 0 ? arr : null;
        }

        public static Connector NearestConnector(Connector[] connectors, XYZ point)
        {
            if (connectors == null || connectors.Length == 0) return null;
            // A single connector is returned without measuring it, however far it is from the
            // point.
            if (connectors.Length == 1) return connectors[0];
            // OrderBy is a stable sort, so when two connectors are equally near, the one earlier
            // in the array wins.
            return connectors.OrderBy(c => c.Origin.DistanceTo(point)).First();
        }

        public static Connector FarthestConnector(Connector[] connectors, XYZ point)
        {
            if (connectors == null || connectors.Length == 0) return null;
            return connectors.OrderByDescending(c => c.Origin.DistanceTo(point)).First();
        }

        /// <summary>Closest unused connector pair of two elements. [0] from element1, [1] from element2. Null if either has none.</summary>
        public static Connector[] ClosestConnectorPair(Element element1, Element element2, bool align)
        {
            var list1 = ConnectorArrayUnused(element1);
            var list2 = ConnectorArrayUnused(element2);
            if (list1 == null || list2 == null) return null;

            Connector best1 = null, best2 = null;
            double bestDist = double.MaxValue;

            // Every pair is tested, and the pair with the smallest origin distance is kept.
            foreach (var c1 in list1)
            foreach (var c2 in list2)
            {
                // Connectors from different domains, such as a piping and an HVAC connector, are
                // never paired.
                if (c1.Domain != c2.Domain) continue;

                // Without alignment, only connectors that already face each other qualify.
                if (!align && c1.CoordinateSystem.BasisZ.DotProduct(c2.CoordinateSystem.BasisZ) > -0.9) continue;

                double d = c1.Origin.DistanceTo(c2.Origin);
                // The comparison is strict, so on equal distances the first pair found is kept.
                if (d < bestDist)
                {
                    bestDist = d;
                    best1 = c1;
                    best2 = c2;
                }
            }

            return (best1 == null || best2 == null) ? null : new[] { best1, best2 };
        }

        /// <summary>Level of the active view if any; otherwise the nearest level at or below a Z coordinate, falling back to any level.</summary>
        public static ElementId GetNearestLevelId(Document doc, double z)
        {
            try
            {
                // The active view's level wins regardless of z. A view with no level throws here,
                // the exception is swallowed, and the search below runs.
                return doc.ActiveView.GenLevel.Id;
            }
            catch { /* active view may not host a level */ }

            Level best = null;
            double bestDiff = double.MaxValue;
            foreach (Level level in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
            {
                // This picks the closest level at or below z. For example, with z = 12 and levels
                // at 0, 10 and 15, the differences are 12, 2 and -3, so the level at 10 is chosen.
                // If z is below every level, the first collected level is used, and with no levels
                // at all the result is null.
                double diff = z - level.Elevation;
                if (diff >= 0 && diff < bestDiff)
                {
                    bestDiff = diff;
                    best = level;
                }
            }

            if (best == null)
                best = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();

            return best?.Id;
        }

        public static MechanicalSystemType GetMechanicalSystemType(Document doc, Connector connector)
        {
            // Non-HVAC connectors return null.
            if (connector.Domain != Domain.DomainHvac) return null;

            try
            {
                // The type of the system the connector already belongs to is preferred. Any
                // exception while reading it falls back to the classification match below.
                if (connector.MEPSystem is MechanicalSystem sys)
                {
                    var typeId = sys.GetTypeId();
                    return doc.GetElement(typeId) as MechanicalSystemType;
                }
            }
            catch { }

            var types = new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystemType)).Cast<MechanicalSystemType>().ToList();
            if (types.Count == 0) return null;

            switch (connector.DuctSystemType)
            {
                case DuctSystemType.SupplyAir:
                    // Supply, return and exhaust air each look for a type with the matching
                    // classification. Any other duct system type, or a missing match, falls back
                    // to the first type collected.
                    return types.FirstOrDefault(t => t.SystemClassification == MEPSystemClassification.SupplyAir) ?? types.First();
                case DuctSystemType.ReturnAir:
                    return types.FirstOrDefault(t => t.SystemClassification == MEPSystemClassification.ReturnAir) ?? types.First();
                case DuctSystemType.ExhaustAir:
                    return types.FirstOrDefault(t => t.SystemClassification == MEPSystemClassification.ExhaustAir) ?? types.First();
            }

            return types.First();
        }

        public static PipingSystemType GetPipingSystemType(Document doc, Connector connector)
        {
            if (connector.Domain != Domain.DomainPiping) return null;

            try
            {
                if (connector.MEPSystem is PipingSystem sys)
                {
                    var typeId = sys.GetTypeId();
                    return doc.GetElement(typeId) as PipingSystemType;
                }
            }
            catch { }

            var types = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>().ToList();
            if (types.Count == 0) return null;

            // Casting the first arm to a nullable type lets the discard arm yield null. Pipe
            // system types not listed here then go straight to the first type.
            var classification = connector.PipeSystemType switch
            {
                PipeSystemType.SupplyHydronic => (MEPSystemClassification?)MEPSystemClassification.SupplyHydronic,
                PipeSystemType.ReturnHydronic => MEPSystemClassification.ReturnHydronic,
                PipeSystemType.DomesticHotWater => MEPSystemClassification.DomesticHotWater,
                PipeSystemType.DomesticColdWater => MEPSystemClassification.DomesticColdWater,
                PipeSystemType.Sanitary => MEPSystemClassification.Sanitary,
                _ => null
            };

            if (classification != null)
            {
                var match = types.FirstOrDefault(t => t.SystemClassification == classification);
                if (match != null) return match;
            }

            return types.First();
        }

        /// <summary>How far (in feet) the temporary bloom cylinder should extend past the connector, by domain.</summary>
        public static double GetBloomExtensionLength(Connector connector)
        {
            if (connector.Domain == Domain.DomainHvac)
                return connector.Shape != ConnectorProfileType.Round ? 4 * connector.Width : 4 * connector.Radius;
            if (connector.Domain == Domain.DomainPiping)
                return 7 * connector.Radius;
            return 3;
        }

        public static void DeleteSystems(Document doc, System.Collections.Generic.IEnumerable<ElementId> elementIds)
        {
            var systems = new System.Collections.Generic.List<ElementId>();
            foreach (var id in elementIds)
            {
                // Ids with no connectors are skipped. Each connector that belongs to a system adds
                // that system's id, so one system can appear more than once in the list.
                var arr = ConnectorArray(doc.GetElement(id));
                if (arr == null) continue;
                foreach (var conn in arr)
                    if (conn?.MEPSystem != null) systems.Add(conn.MEPSystem.Id);
            }

            if (systems.Count > 0)
                doc.Delete(systems);
        }

        /// <summary>Orthogonal projection of pX onto the line through p0 and p1.</summary>
        public static XYZ ProjectPointOnLine(XYZ p0, XYZ p1, XYZ pX)
        {
            var lineDir = p1 - p0;
            // Here dot is the fraction along p0→p1, and p0 and p1 must differ. For example, p0 =
            // (0,0,0), p1 = (2,0,0) and pX = (1,3,0) give (2)/4 = 0.5, which projects to (1,0,0).
            var dot = (pX - p0).DotProduct(lineDir) / lineDir.DotProduct(lineDir);
            return p0 + dot * lineDir;
        }

        /// <summary>Orthogonal projection of a point onto a plane (normal + a point on the plane).</summary>
        public static XYZ ProjectPointOnPlane(XYZ normal, XYZ planePoint, XYZ point)
        {
            // The normal must be unit length, otherwise the offset removed is scaled by its
            // length.
            var dist = normal.DotProduct(point - planePoint);
            return point - dist * normal;
        }

        public static XYZ Midpoint(XYZ a, XYZ b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2);

        /// <summary>
        /// Move and rotate movingElement so its chosen connector meets the stationary connector:
        /// position is moved onto the stationary connector's axis, and unless the two connectors already face
        /// opposing directions, the element is rotated so that they do.
        /// </summary>
        public static void AlignElementToConnector(Document doc, Element movingElement, Connector stationaryConnector, Connector movingConnector)
        {
            var staPoint = stationaryConnector.Origin;
            var staDir = stationaryConnector.CoordinateSystem.BasisZ;

            var movPoint = movingConnector.Origin;

            // Snap the moving connector onto the stationary connector's axis (project onto the line through staPoint in staDir).
            var p1Translated = ProjectPointOnLine(staPoint, staPoint + staDir, movPoint);
            // The move is skipped when the connector already lies on the stationary axis.
            var translationVector = p1Translated - movPoint;
            if (!translationVector.IsZeroLength())
                ElementTransformUtils.MoveElement(doc, movingElement.Id, translationVector);

            // Rotate so the two connectors face each other.
            var basisZStationary = stationaryConnector.CoordinateSystem.BasisZ;
            var basisZMoving = movingConnector.CoordinateSystem.BasisZ;
            // Rounding to 10 decimal places absorbs floating-point noise, so exactly opposite (-1)
            // and exactly parallel (1) directions are detected.
            var dot = Math.Round(basisZStationary.DotProduct(basisZMoving), 10);

            if (dot == -1.0) return; // opposite, already aligned

            // For parallel directions the cross product is zero, so the stationary connector's
            // BasisY, which is perpendicular to its Z axis, serves as the axis for a half-turn.
            var rotationAxis = Math.Round(dot, 10) == 1.0
                ? stationaryConnector.CoordinateSystem.BasisY
                : basisZStationary.CrossProduct(basisZMoving).Normalize();

            // The axis passes through the already-moved connector origin, so the rotation keeps
            // that connector on the stationary axis.
            var axis = Line.CreateBound(p1Translated, p1Translated + 1000000 * rotationAxis);
            // Rotating about Zs×Zm by π minus the angle between them carries the moving Z out to
            // the full π, which makes it opposite. For example, perpendicular connectors rotate by
            // π/2, and parallel ones by π.
            var angle = Math.PI - basisZStationary.AngleTo(basisZMoving);
            ElementTransformUtils.RotateElement(doc, movingElement.Id, axis, angle);
        }
    }
}
