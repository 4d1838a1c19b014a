using System;

namespace LorroFen.ViewModels.BIM.Worksets
{
    /// <summary>User-correctable Worksets error shown by the page instead of a technical dialog.</summary>
    public sealed class WorksetsUserException : Exception
    {
        /// <summary>
        /// The message is shown to the user as written, so it should be plain and say what to
        /// correct.
        /// </summary>
        public WorksetsUserException(string message) : base(message)
        {
        }
    }
}
