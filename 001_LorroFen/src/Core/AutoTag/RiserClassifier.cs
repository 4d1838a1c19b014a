namespace LorroFen.Core.AutoTag
{
    /// <summary>Распознаёт вертикальные участки и их вид относительно уровней.</summary>
    public static class RiserClassifier
    {
        public const double MaxHorizontalShare = 0.1;

        /// <summary>Участок вертикален, если его проекция в плане не длиннее доли от полной длины.</summary>
        public static bool IsVertical(double length3D, double planLength)
        {
            // With the share at 0.1, a segment 3 long counts as vertical if it runs at most 0.3 in
            // plan.
            return length3D > 1e-9 && planLength <= length3D * MaxHorizontalShare;
        }

        /// <summary>
        /// Доходит до следующего уровня — подъём, уходит ниже уровня на заданную глубину — спуск,
        /// и то и другое — транзит. Отмеченный стояк всегда считается стояком.
        /// </summary>
        public static VerticalKind Classify(
            double zBottom, double zTop, double level, double? nextLevel,
            double upTolerance, double downDepth, bool riserMark)
        {
            if (riserMark)
            {
                return VerticalKind.Riser;
            }

            // Without a next level, a segment can never be classed as going up.
            bool up = nextLevel.HasValue && zTop >= nextLevel.Value - upTolerance;
            bool down = zBottom <= level - downDepth;
            if (up && down)
            {
                return VerticalKind.Transit;
            }

            if (up)
            {
                return VerticalKind.Up;
            }

            return down ? VerticalKind.Down : VerticalKind.None;
        }
    }
}
