#region Namespaces
using Autodesk.Revit.DB;
#endregion

namespace LorroFen.Models.GALVODOR.Grouping
{
    /// <summary>
    /// Represents the decision behavior when an element is identified as a Nested element.
    /// </summary>
    public enum NestedBehavior
    {
        /// <summary>
        /// The behaviour applies only to elements found to be nested in another family.
        /// </summary>
        UseOwnCategory,
        InheritFromParent,
        FixedValue
    }

    /// <summary>
    /// Represents the processing status of an element.
    /// </summary>
    public enum ProcessingStatus
    {
        /// <summary>
        /// Statuses from AlreadySet onward report a preview or an unchanged value rather than a
        /// write failure.
        /// </summary>
        Success,
        ParameterNotFound,
        ParameterLocked,
        ElementWithoutCategory,
        ElementOwned,
        Error,
        AlreadySet,      // Valor ya estaba igual - no modificado
        PreviewFilled,   // (preview) Vacío/distinto - se escribiría
        /// <summary>
        /// A preview outcome where nothing would be written because the value is empty.
        /// </summary>
        PreviewEmpty,
        /// <summary>
        /// A preview outcome where the parameter could not be written because it is locked.
        /// </summary>
        PreviewLocked
    }

    /// <summary>
    /// What a run did to one element. For ElementOwned, ErrorMessage holds the owner's name.
    /// </summary>
    public class ElementProcessingResult
    {
        public ElementId ElementId { get; set; }
        public string CategoryName { get; set; }
        public string FamilyName { get; set; }
        public string TypeName { get; set; }
        public string NewValue { get; set; }
        public ProcessingStatus Status { get; set; }
        public string ErrorMessage { get; set; }
    }
}
