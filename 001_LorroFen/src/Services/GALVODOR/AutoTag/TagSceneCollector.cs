using System.Collections.Generic;
using Autodesk.Revit.DB;
using LorroFen.Core.AutoTag;
using LorroFen.Models.GALVODOR.AutoTag;

namespace LorroFen.Services.GALVODOR.AutoTag
{
    /// <summary>Revit-side target metadata.</summary>
    internal sealed class TargetInfo
    {
        /// <summary>
        /// One record per element to tag; Target pairs the Revit element with its TagTarget.
        /// </summary>
        public Element Element;
        /// <summary>
        /// Starts as InvalidElementId, so a target with no tag type assigned stays recognisable.
        /// </summary>
        public ElementId TagTypeId = ElementId.InvalidElementId;
        public string CategoryName = string.Empty;
        public XYZ Anchor3D = XYZ.Zero;
        public bool RotatesWithComponent;
        public bool Blank;
        public TagTarget Target;
    }

    /// <summary>
    /// Output of scene collection: the tag targets plus skipped elements, notes and tags already
    /// present.
    /// </summary>
    internal sealed class CollectedScene
    {
        public TagScene Scene = new TagScene();
        public List<TargetInfo> Targets = new List<TargetInfo>();
        public List<AutoTagResult> Skipped = new List<AutoTagResult>();
        public List<string> Notes = new List<string>();
        public List<IndependentTag> ExistingTags = new List<IndependentTag>();
    }
}
