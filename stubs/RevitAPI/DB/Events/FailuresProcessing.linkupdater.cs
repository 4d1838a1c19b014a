// Stand-in for the Revit API (RevitAPI.dll): the failures-processing event the host raises when a
// transaction ends with failures still posted (after the transaction's own preprocessor), and the
// resolution a failure may offer (e.g. deleting the elements that depend on a reloaded link).
namespace Autodesk.Revit.DB.Events
{
    public partial class FailuresProcessingEventArgs : EventArgs
    {
        private readonly FailuresAccessor _accessor;

        internal FailuresProcessingEventArgs(FailuresAccessor accessor) => _accessor = accessor;

        public FailuresAccessor GetFailuresAccessor() => _accessor;

        public void SetProcessingResult(FailureProcessingResult result) => ProcessingResult = result;

        public FailureProcessingResult GetProcessingResult() => ProcessingResult;

        internal FailureProcessingResult ProcessingResult { get; private set; } = FailureProcessingResult.Continue;
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public event EventHandler<DB.Events.FailuresProcessingEventArgs> FailuresProcessing;

        /// <summary>Offers the failures a committing transaction still holds to the subscribed handlers.</summary>
        internal void RaiseFailuresProcessing(DB.Document document)
        {
            if (document.PostedFailures.Count == 0) return;
            FailuresProcessing?.Invoke(this, new DB.Events.FailuresProcessingEventArgs(new DB.FailuresAccessor(document.PostedFailures)));
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class FailureMessageAccessor
    {
        /// <summary>What resolving the failure does; null when it offers no resolution.</summary>
        internal Action Resolution { get; init; }

        public bool HasResolutions() => Resolution != null;
    }

    public partial class FailuresAccessor
    {
        /// <summary>Applies the failure's resolution and takes it off the list.</summary>
        public void ResolveFailure(FailureMessageAccessor failure)
        {
            if (!failure.HasResolutions()) throw new Exceptions.ArgumentException("The failure has no resolution.");
            failure.Resolution();
            _messages.Remove(failure);
        }
    }
}
