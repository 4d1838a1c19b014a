/*
 * Holds the problems found while loading a standard, along with the loaded result and a set of
 * check ids blocked by ordinal match.
 */
using System;
using System.Collections.Generic;

namespace LorroFen.Core.Standards
{
    public sealed class StandardIssue
    {
        public IssueLevel Level { get; set; }
        public string Path { get; set; } = "";
        public int Line { get; set; }
        public string Message { get; set; } = "";
        public string CheckId { get; set; } = "";

        /// <summary>
        /// The line prefix is added only for positive line numbers, and the path suffix only when a
        /// path is set.
        /// </summary>
        public override string ToString()
            => (Line > 0 ? $"стр. {Line}: " : "") + Message + (Path.Length > 0 ? $" ({Path})" : "");
    }

    public sealed class StandardLoadResult
    {
        public StandardFile? Standard { get; set; }
        public List<StandardIssue> Issues { get; } = new();
        /// <summary>
        /// True once any issue is at Error level, whatever its check.
        /// </summary>
        public bool HasErrors => Issues.Exists(i => i.Level == IssueLevel.Error);

        public HashSet<string> BlockedChecks { get; } =
            new HashSet<string>(StringComparer.Ordinal);
    }
}
