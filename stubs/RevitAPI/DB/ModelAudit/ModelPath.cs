// Stand-in for the Revit API (RevitAPI.dll): model paths (a file path or a Revit Server path) and
// their user-visible form, and the central model path of a workshared document.
namespace Autodesk.Revit.DB
{
    public abstract partial class ModelPath
    {
        private protected ModelPath(string visiblePath) => VisiblePath = visiblePath ?? string.Empty;

        internal string VisiblePath { get; }

        public bool ServerPath => VisiblePath.StartsWith("RSN://", StringComparison.OrdinalIgnoreCase);

        public bool Empty => VisiblePath.Length == 0;
    }

    public partial class FilePath : ModelPath
    {
        public FilePath(string path) : base(path) { }
    }

    public partial class ServerPath : ModelPath
    {
        internal ServerPath(string path) : base(path) { }
    }

    public static partial class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) =>
            path?.VisiblePath ?? throw new Exceptions.ArgumentException("The path is null.");

        public static ModelPath ConvertUserVisiblePathToModelPath(string path) =>
            path != null && path.StartsWith("RSN://", StringComparison.OrdinalIgnoreCase) ? new ServerPath(path) : new FilePath(path);
    }

    public partial class Document
    {
        /// <summary>The central model's file of a workshared document (empty: none).</summary>
        internal string CentralPath { get; set; } = string.Empty;

        public ModelPath GetWorksharingCentralModelPath()
        {
            if (!IsWorkshared) throw new Exceptions.InvalidOperationException("The document is not workshared.");
            return CentralPath.Length == 0 ? null : ModelPathUtils.ConvertUserVisiblePathToModelPath(CentralPath);
        }
    }
}
