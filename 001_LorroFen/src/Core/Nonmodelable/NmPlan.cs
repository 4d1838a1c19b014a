using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroFen.Core.Nonmodelable
{
    /// <summary>Размещённый элемент расчёта без Revit: то, с чем сравнивается новый расчёт.</summary>
    public sealed class NmPlaced
    {
        public long ElementId { get; set; }
        public NmSource Source { get; set; }
        public string TypeId { get; set; } = string.Empty;
        public string System { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public double Quantity { get; set; }
        public string Note { get; set; } = string.Empty;
    }

    /// <summary>Одно изменение плана на пару (позиция каталога, система).</summary>
    public sealed class NmPlanRow
    {
        public NmChange Change { get; set; }
        public string TypeId { get; set; } = string.Empty;
        public string System { get; set; } = string.Empty;
        public NmPlaced? Placed { get; set; }
        public NmResult? Result { get; set; }
        public string Note { get; set; } = string.Empty;
    }

    /// <summary>
    /// План: расчёт против размещённых элементов «Авторасчёта». Ручные элементы в план не входят.
    /// </summary>
    public static class NmPlanner
    {
        private const double Tolerance = 1e-6;

        /// <param name="systems">Системы, вошедшие в расчёт; элементы других систем не трогаются. Null — все.</param>
        public static List<NmPlanRow> Plan(NmCalculation calculation, IEnumerable<NmPlaced> placed,
            NmCatalog catalog, ICollection<string>? systems = null)
        {
            var rows = new List<NmPlanRow>();
            // Only Auto elements within the selected systems enter the pool, so manual elements
            // and other systems never become Delete rows.
            var pool = placed.Where(p => p.Source == NmSource.Auto)
                .Where(p => systems == null || systems.Contains(p.System ?? string.Empty))
                .ToList();

            foreach (var result in calculation.Results)
            {
                // Pairs are matched by exact TypeId and System. The first placed element wins and
                // is removed from the pool, so extra duplicates of the pair stay and become Delete
                // rows.
                var match = pool.FirstOrDefault(p => p.TypeId == result.TypeId && p.System == result.System);
                var row = new NmPlanRow
                {
                    TypeId = result.TypeId,
                    System = result.System,
                    Result = result,
                    Placed = match,
                    Note = result.PackNote ?? string.Empty
                };
                if (match == null)
                {
                    row.Change = NmChange.New;
                }
                else
                {
                    pool.Remove(match);
                    // The name comes from the current catalog, falling back to the placed name
                    // when the type or catalog is missing, so a missing type alone never marks the
                    // row Changed.
                    string name = catalog?.FindType(result.TypeId)?.Name ?? match.Name;
                    // Same only when the quantity is within 1e-6 and the note and name are equal
                    // text. A null placed note or name compares as empty.
                    row.Change = Math.Abs(match.Quantity - result.Quantity) < Tolerance
                                 && (match.Note ?? string.Empty) == row.Note
                                 && (match.Name ?? string.Empty) == name
                        ? NmChange.Same : NmChange.Changed;
                }
                rows.Add(row);
            }

            // Всё, что осталось без строки расчёта, удаляется (и повторы одной пары).
            foreach (var p in pool)
                rows.Add(new NmPlanRow { Change = NmChange.Delete, TypeId = p.TypeId, System = p.System, Placed = p, Note = p.Note });
            // Result rows come in calculation order, followed by Delete rows in the order the
            // placed elements were given.
            return rows;
        }
    }
}
