/*
 * Holds one summary row: system, name, unit, a quantity and element Ids. ElementIds starts empty
 * and is get-only, so callers add to it rather than replace it.
 */
using System.Collections.Generic;

namespace LorroFen.Core.Specification
{
    /// <summary>
    /// Строка сводной ведомости.
    /// </summary>
    public sealed class SummaryRow
    {
        public string System { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public double Quantity { get; set; }
        public List<long> ElementIds { get; } = new List<long>();
    }
}
