using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace LorroFen.Core.RoomElevations.Revit
{
    /// <summary>
    /// The extracted face data for one room — the Revit-side handoff into
    /// the engine. A plain container: building it is
    /// <see cref="RoomBoundaryExtractor"/>'s job, laying it out is the
    /// engine's.
    /// </summary>
    public sealed class RoomElevationData
    {
        /// <summary>Tokens (name, number, level) for the View Name pattern.</summary>
        public Dictionary<string, string> Tokens { get; }
            = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Boundary faces, in walk order.</summary>
        public List<RoomFace> Faces { get; } = new List<RoomFace>();

        public ElevationKind Kind { get; set; }
        public Room Room { get; set; }

        /// <summary>The wall or filled region the list was taken from (length stamps).</summary>
        public Element Source { get; set; }

        /// <summary>The document containing the room AND its boundary.</summary>
        public Document RoomDoc { get; set; }

        /// <summary>Null for native data; the RevitLinkInstance for linked data.</summary>
        public RevitLinkInstance SourceLink { get; set; }

        /// <summary>
        /// These start empty rather than null so RoomRef can concatenate and trim them; with both
        /// empty RoomRef is an empty string.
        /// </summary>
        public string Number { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string LevelName { get; set; } = string.Empty;
        public double SignedArea { get; set; }

        /// <summary>True when the chain did not close.</summary>
        public bool OpenChain { get; set; }

        /// <summary>
        /// Linked data is recognised only by a non-null SourceLink, so SourceLink must be set for
        /// any room read through a link.
        /// </summary>
        public bool FromLink { get { return SourceLink != null; } }

        /// <summary>Spatial element ref used in names and messages: number + name.</summary>
        public string RoomRef { get { return (Number + " " + Name).Trim(); } }

        /// <summary>Faces surviving the skip filter — what the engine builds.</summary>
        public int CreatableFaceCount
        {
            get
            {
                // This is recomputed on every read, so it follows later changes to Faces or Skip.
                int n = 0;
                // Only faces whose Skip is SkipReason.None are counted, so every skipped face
                // drops out whatever its reason; the result is 0 for an empty Faces list.
                foreach (RoomFace f in Faces) if (f.Skip == Models.SkipReason.None) n++;
                return n;
            }
        }
    }
}
