namespace LorroFen.ViewModels.SpaceManager
{
    /// <summary>
    /// Immutable preview row; properties are get-only, so a changed preview needs new rows rather
    /// than edits to existing ones.
    /// </summary>
    public sealed class SpacePreviewRow
    {
        /// <summary>
        /// Arguments are stored as given, with no null checks; warning and skipped flags are
        /// independent and may both be true.
        /// </summary>
        public SpacePreviewRow(string level, string source, string rule, string number, string name, bool isWarning, bool isSkipped)
        {
            Level     = level;
            Source    = source;
            Rule      = rule;
            Number    = number;
            Name      = name;
            IsWarning = isWarning;
            IsSkipped = isSkipped;
        }

        public string Level { get; }

        public string Source { get; }

        public string Rule { get; }

        public string Number { get; }

        public string Name { get; }

        public bool IsWarning { get; }

        public bool IsSkipped { get; }
    }
}
