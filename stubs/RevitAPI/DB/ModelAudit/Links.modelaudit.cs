// Stand-in for the Revit API (RevitAPI.dll): where a linked model's file is and whether it was found
// (the link type's external file reference).
namespace Autodesk.Revit.DB
{
    public enum LinkedFileStatus
    {
        Invalid,
        NotFound,
        Unloaded,
        Loaded,
        InClosedWorkset,
        LocallyUnloaded,
        Imported,
    }

    public enum ExternalFileReferenceType
    {
        CADLink,
        DWFMarkup,
        DecalReference,
        KeynoteTable,
        RevitLink,
        AssemblyCodeTable,
    }

    public partial class ExternalFileReference
    {
        private readonly string _path;
        private readonly LinkedFileStatus _status;

        internal ExternalFileReference(string path, LinkedFileStatus status)
        {
            _path = path;
            _status = status;
        }

        public ExternalFileReferenceType ExternalFileReferenceType => ExternalFileReferenceType.RevitLink;

        public ModelPath GetAbsolutePath() => ModelPathUtils.ConvertUserVisiblePathToModelPath(_path);

        public ModelPath GetPath() => GetAbsolutePath();

        public LinkedFileStatus GetLinkedFileStatus() => _status;
    }

    public partial class RevitLinkType
    {
        /// <summary>The file the link was loaded from; a link whose file is gone is NotFound.</summary>
        internal string FilePath { get; set; } = string.Empty;

        internal bool Missing { get; set; }

        public ExternalFileReference GetExternalFileReference() =>
            new(FilePath, Missing ? LinkedFileStatus.NotFound : LinkedFileStatus.Loaded);
    }
}
