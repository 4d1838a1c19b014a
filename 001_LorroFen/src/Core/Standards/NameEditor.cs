using System;
using System.Collections.Generic;
using LorroFen.Core;

namespace LorroFen.Core.Standards
{
    /// <summary>
    /// One rename for the engine to apply.
    /// </summary>
    public sealed class RenameRequest
    {
        public long   Id        { get; set; }
        /// <summary>What the editor proposed for this element.</summary>
        public string Target    { get; set; }
        /// <summary>Builds the name for a given number.</summary>
        public Func<int, string> WithNumber { get; set; }
        /// <summary>
        /// Policy and Scope decide how the engine resolves name clashes between elements.
        /// </summary>
        public ConflictPolicy Policy { get; set; }
        /// <summary>Naming realm key.</summary>
        public string Scope { get; set; } = "";
        public string Current { get; set; } = "";
        /// <summary>First number of the range.</summary>
        public int    FirstNumber { get; set; } = 1;
    }

    /// <summary>One step of a plan.</summary>
    public sealed class RenameStep
    {
        /// <summary>
        /// A temporary step moves an element onto a name that is out of the way, so a swap of names
        /// between elements does not clash halfway through.
        /// </summary>
        public RenameStep(long id, string name, bool temporary) { Id = id; Name = name; Temporary = temporary; }

        public long Id { get; }
        public string Name { get; }   // the name to write now
        /// <summary>The step exists only to get out of the way.</summary>
        public bool Temporary { get; }
    }

    /// <summary>One element's result once the plan has run.</summary>
    public sealed class RenameOutcome
    {
        public long Id { get; set; }
        /// <summary>The name the element has now.</summary>
        public string Current { get; set; } = "";
        /// <summary>The final name; null on <see cref="IsConflict"/>.</summary>
        public string Final { get; set; }
        public string Note { get; set; } = "";

        /// <summary>
        /// A conflict is shown by Final being null; Current then holds the name the element kept.
        /// </summary>
        public bool IsConflict => Final == null;
    }

    /// <summary>
    /// The steps of a rename run and each element's outcome.
    /// </summary>
    public sealed class RenamePlan
    {
        /// <summary>
        /// Steps are applied in list order; a temporary step must come before the final name of the
        /// same element.
        /// </summary>
        public List<RenameStep> Steps { get; } = new List<RenameStep>();
        public List<RenameOutcome> Outcomes { get; } = new List<RenameOutcome>();
    }
}
