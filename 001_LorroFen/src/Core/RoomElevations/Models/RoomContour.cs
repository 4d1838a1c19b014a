using System.Collections.Generic;

namespace LorroFen.Core.RoomElevations.Models
{
    /// <summary>
    /// Контур помещения: грани внешнего полигона и знак его площади.
    /// Недоступные грани помечаются причиной пропуска.
    /// </summary>
    public sealed class RoomContour
    {
        /// <summary>Грани внешнего контура в порядке обхода.</summary>
        public List<Segment2> Segments { get; } = new List<Segment2>();

        /// <summary>Знак площади внешнего контура: >=0 — против часовой.</summary>
        public double SignedArea { get; set; }

        /// <summary>Сколько граней внешнего контура реально будут созданы.</summary>
        public int CreatableCount
        {
            // Counted on each read by walking all segments, so it stays in step with later Skip
            // changes.
            get
            {
                var n = 0;
                foreach (var segment in Segments)
                {
                    // Counts only segments still marked None, the ones numbering will also cover.
                    if (segment.Skip == SkipReason.None)
                    {
                        n++;
                    }
                }

                return n;
            }
        }
    }
}
