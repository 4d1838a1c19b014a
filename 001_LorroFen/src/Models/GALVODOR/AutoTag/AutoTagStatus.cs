#region Namespaces
#endregion

namespace LorroFen.Models.GALVODOR.AutoTag
{
    /// <summary>
    /// Outcome of tagging a single element.
    /// </summary>
    public enum AutoTagStatus
    {
        /// <summary>
        /// Each tagged element reports exactly one of these outcomes, so a run can be summed per
        /// outcome.
        /// </summary>
        Success,
        AlreadyTagged,
        Skipped,
        NoFreeSpace,
        Dropped,
        Error
    }
}
