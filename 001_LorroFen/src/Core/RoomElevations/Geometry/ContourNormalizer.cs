/*
 * Cleans up an outer contour in three passes that must run in order: merge collinear neighbours,
 * flag faces that are too short, then number what remains. Merging clears the skip reason of the
 * merged face, so flagging before merging would lose ShortSegment marks. Numbering reads only
 * Skip, so faces flagged short get no number. MergeCollinear returns a new list but edits the
 * shared segment objects; the other two passes work on what they are given.
 */
using System;
using System.Collections.Generic;
using LorroFen.Core.RoomElevations.Models;

namespace LorroFen.Core.RoomElevations.Geometry
{
    /// <summary>
    /// Нормализация внешнего контура. ЧИСТЫЙ класс, без Revit.
    /// </summary>
    public static class ContourNormalizer
    {
        /// <summary>
        /// Default tolerance: neighbours whose directions differ by at most half a degree count as
        /// collinear.
        /// </summary>
        private const double AngleToleranceDeg = 0.5;

        /// <summary>
        /// Схлопывает идущие подряд коллинеарные сегменты (кроме дуговых хорд) с допуском
        /// angleToleranceDeg в один: P0 сохраняется, P1 берется у следующего, Skip сбрасывается в None.
        /// Возвращает новый список.
        /// </summary>
        public static List<Segment2> MergeCollinear(List<Segment2> segments, double angleToleranceDeg = AngleToleranceDeg)
        {
            if (segments == null || segments.Count < 2)
            {
                return segments ?? new List<Segment2>();
            }

            // Threshold for the dot product of unit directions; 0.5° gives about 0.99996, so a
            // wider angle yields a smaller dot and is rejected.
            var eps = Math.Cos(angleToleranceDeg * Math.PI / 180.0);
            // Only the list is copied: the Segment2 instances are shared, so the merge below also
            // changes the caller's segments.
            var current = new List<Segment2>(segments);
            bool merged;
            do
            {
                merged = false;
                // The neighbour index wraps, so the last face is also tested against the first;
                // the loop stops once a single face remains.
                for (var i = 0; i < current.Count && current.Count > 1; i++)
                {
                    var a = current[i];
                    var idx = (i + 1) % current.Count;
                    var b = current[idx];
                    if (a.IsArcChord || b.IsArcChord)
                    {
                        continue;
                    }

                    // Only faces whose endpoints actually meet are merged.
                    if (!a.P1.Equals(b.P0))
                    {
                        continue;
                    }

                    var da = a.Direction;
                    var db = b.Direction;
                    if (da.LengthSquared < 1e-18 || db.LengthSquared < 1e-18)
                    {
                        continue;
                    }

                    // Written as a negation so that a NaN dot also counts as not collinear.
                    if (!(da.Dot(db) >= eps))
                    {
                        continue;
                    }

                    a.P1 = b.P1;
                    a.Skip = SkipReason.None;
                    // Removing b shifts later faces down; the outer loop repeats until a whole
                    // pass merges nothing, so runs of three or more collinear faces collapse over
                    // several passes.
                    current.RemoveAt(idx);
                    merged = true;
                    if (idx == 0)
                    {
                        // The first element was removed, so every index moved and the pass
                        // restarts.
                        break;
                    }
                }
            }
            while (merged);

            return current;
        }

        /// <summary>Помечает ShortSegment незапропущенным граням короче порога.</summary>
        public static void FlagShortSegments(List<Segment2> segments, double minLength)
        {
            if (segments == null)
            {
                return;
            }

            foreach (var s in segments)
            {
                // Strictly shorter than the threshold; faces that are already skipped keep their
                // reason.
                if (s.Skip == SkipReason.None && s.Length < minLength)
                {
                    s.Skip = SkipReason.ShortSegment;
                }
            }
        }

        /// <summary>
        /// Нумерует грани по порядку обхода, начиная с first.
        /// Грани со Skip != None номер не получают. Сегменты не мутируются; результат — словарь.
        /// </summary>
        public static void AssignFaceNumbers(List<Segment2> segments, out Dictionary<Segment2, int> numbers, int first = 1)
        {
            // Keys are segment references, because Segment2 does not override equality; for
            // example, skips [None, ShortSegment, None] with first = 1 give the numbers 1 and 2.
            numbers = new Dictionary<Segment2, int>();
            if (segments == null)
            {
                return;
            }

            var current = first;
            foreach (var s in segments)
            {
                if (s.Skip != SkipReason.None)
                {
                    continue;
                }

                numbers[s] = current;
                current++;
            }
        }
    }
}
