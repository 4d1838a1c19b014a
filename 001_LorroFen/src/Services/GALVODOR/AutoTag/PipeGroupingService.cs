using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using LorroFen.Core.AutoTag;

namespace LorroFen.Services.GALVODOR.AutoTag
{
    /// <summary>
    /// Участок — цепочка соединённых (напрямую или через фитинг) линейных элементов одного
    /// размера и одной системы. На участок ставится одна марка — на самый длинный элемент не
    /// короче минимума; в режиме ветвей участок делится на шаги spacing и марка ставится в
    /// каждом шаге (BranchPicker). Точечные элементы проходят без отбора.
    /// </summary>
    public sealed class PipeGroupingService : IPipeGroupingService
    {
        /// <summary>Ключ «размер · система» → число участков с этим ключом в последнем вызове.</summary>
        public IReadOnlyDictionary<string, int> LastBoundaries { get; private set; } = new Dictionary<string, int>();

        public HashSet<ElementId> GetElementsToTag(Document doc, IList<Element> elements, double minLengthFeet,
                                                   bool branchMode = false, double spacingFeet = 0.0,
                                                   IList<Element> network = null)
        {
            var result = new HashSet<ElementId>();
            var curves = new Dictionary<ElementId, MEPCurve>();
            foreach (var e in elements)
            {
                if (e is MEPCurve c && c.Location is LocationCurve)
                    curves[c.Id] = c;
                else
                    result.Add(e.Id);
            }

            var keys = curves.Values.ToDictionary(c => c.Id, RunKey);
            // Фитинг связывает участок, только если он в сети (когда сеть задана).
            var fittings = network == null ? null : new HashSet<ElementId>(network.Select(e => e.Id));

            var neighbours = curves.Keys.ToDictionary(id => id, _ => new List<ElementId>());
            foreach (var c in curves.Values)
            {
                foreach (var other in Joined(c, fittings))
                {
                    if (other == c.Id || !curves.ContainsKey(other) || keys[other] != keys[c.Id]) continue;
                    if (!neighbours[c.Id].Contains(other)) neighbours[c.Id].Add(other);
                    if (!neighbours[other].Contains(c.Id)) neighbours[other].Add(c.Id);
                }
            }

            var boundaries = new Dictionary<string, int>();
            var seen = new HashSet<ElementId>();
            // Стабильный порядок обхода: по id.
            foreach (var start in curves.Keys.OrderBy(TagSceneCollector.IdValue))
            {
                if (seen.Contains(start)) continue;
                List<ElementId> run = Walk(StartOf(start, neighbours, seen), neighbours, seen);
                boundaries[keys[start]] = boundaries.TryGetValue(keys[start], out int n) ? n + 1 : 1;

                var lengths = run.Select(id => ((LocationCurve)curves[id].Location).Curve.Length).ToList();
                // Без режима ветвей — один шаг на весь участок: самый длинный не короче минимума.
                foreach (int index in BranchPicker.Pick(lengths, minLengthFeet, branchMode ? spacingFeet : 0))
                    result.Add(run[index]);
            }

            LastBoundaries = boundaries;
            return result;
        }

        /// <summary>Размер и система элемента: «Ø50 · В1», «400x200 · П1».</summary>
        private static string RunKey(MEPCurve c)
        {
            string size = c.Diameter > 0
                ? "Ø" + Mm(c.Diameter)
                : Mm(c.Width) + "x" + Mm(c.Height);
            string system = c.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)?.AsString() ?? string.Empty;
            return size + " · " + system;
        }

        private static string Mm(double feet) => Math.Round(feet * 304.8).ToString(CultureInfo.InvariantCulture);

        /// <summary>Элементы, присоединённые к концам кривой напрямую или через фитинг.</summary>
        private static IEnumerable<ElementId> Joined(MEPCurve c, HashSet<ElementId>? fittings)
        {
            foreach (Connector end in c.ConnectorManager.Connectors)
            {
                foreach (Connector r in end.AllRefs)
                {
                    Element owner = r.Owner;
                    if (owner == null || owner.Id == c.Id) continue;
                    if (owner is MEPCurve)
                    {
                        yield return owner.Id;
                        continue;
                    }
                    if (owner is not FamilyInstance fitting || fitting.MEPModel?.ConnectorManager == null) continue;
                    if (fittings != null && !fittings.Contains(fitting.Id)) continue;
                    foreach (Connector port in fitting.MEPModel.ConnectorManager.Connectors)
                        foreach (Connector next in port.AllRefs)
                            if (next.Owner is MEPCurve && next.Owner.Id != c.Id)
                                yield return next.Owner.Id;
                }
            }
        }

        /// <summary>Начало обхода — конец цепочки (не больше одного соседа), если он есть.</summary>
        private static ElementId StartOf(ElementId any, Dictionary<ElementId, List<ElementId>> neighbours, HashSet<ElementId> seen)
        {
            var component = Walk(any, neighbours, new HashSet<ElementId>(seen));
            return component.FirstOrDefault(id => neighbours[id].Count <= 1) ?? any;
        }

        /// <summary>Обход в глубину: элементы участка по порядку вдоль сети.</summary>
        private static List<ElementId> Walk(ElementId start, Dictionary<ElementId, List<ElementId>> neighbours, HashSet<ElementId> seen)
        {
            var order = new List<ElementId>();
            var stack = new Stack<ElementId>();
            stack.Push(start);
            while (stack.Count > 0)
            {
                var id = stack.Pop();
                if (!seen.Add(id)) continue;
                order.Add(id);
                foreach (var next in neighbours[id].OrderByDescending(TagSceneCollector.IdValue))
                    if (!seen.Contains(next)) stack.Push(next);
            }
            return order;
        }
    }
}
