// Stand-in for the Revit API (RevitAPI.dll): model paths, external file references and the loading of
// Revit links from files. The stand-in host reads models from disk: a link loads from a path whose file
// exists and fails from a missing one. A loaded link's document is a model named after the file (the
// stand-in cannot read a model's contents). Server (RSN://) and cloud paths cannot be opened here, as on
// a host with no connection to a Revit Server or the cloud.
using System.IO;

namespace Autodesk.Revit.DB;

public enum PathType
{
    Absolute,
    Relative,
    Server,
    Cloud,
}

public enum AttachmentType
{
    Overlay,
    Attachment,
}

public enum LinkedFileStatus
{
    Invalid,
    Loaded,
    Unloaded,
    Imported,
    NotFound,
    MaybeReloadable,
    InClosedWorkset,
    LocallyUnloaded,
}

public enum LinkLoadResultType
{
    LinkLoaded,
    LinkAlreadyExists,
    LinkReloaded,
    ProblemsAfterReload,
    CantOpenFile,
}

public enum ImportPlacement
{
    Origin,
    Centered,
    Shared,
    Site,
}

public enum WorksetConfigurationOption
{
    OpenAllWorksets,
    CloseAllUserWorksets,
    OpenLastViewed,
}

public partial class WorksetConfiguration
{
    public WorksetConfiguration(WorksetConfigurationOption option) => Option = option;

    internal WorksetConfigurationOption Option { get; }
}

public partial class ModelPath
{
    private const string ServerPrefix = "RSN://";
    private static readonly string[] CloudPrefixes = { "BIM 360://", "Autodesk Docs://", "Cloud://" };

    internal ModelPath(string userVisiblePath) => UserVisiblePath = userVisiblePath;

    internal string UserVisiblePath { get; }

    public bool CloudPath => CloudPrefixes.Any(p => UserVisiblePath.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    public bool ServerPath => UserVisiblePath.StartsWith(ServerPrefix, StringComparison.OrdinalIgnoreCase);

    public bool Empty => UserVisiblePath.Length == 0;

    /// <summary>The file on this machine's disk that the path names; null for server and cloud paths.</summary>
    internal string LocalFile => CloudPath || ServerPath ? null : UserVisiblePath;
}

public static partial class ModelPathUtils
{
    public static ModelPath ConvertUserVisiblePathToModelPath(string userVisiblePath)
    {
        if (string.IsNullOrWhiteSpace(userVisiblePath)) throw new Exceptions.ArgumentException("The path is empty.");
        return new ModelPath(userVisiblePath.Trim());
    }

    public static string ConvertModelPathToUserVisiblePath(ModelPath path)
    {
        if (path == null) throw new Exceptions.ArgumentException("The path is null.");
        return path.UserVisiblePath;
    }
}

public partial class ExternalFileReference
{
    private readonly ModelPath _path;

    internal ExternalFileReference(ModelPath path, PathType pathType)
    {
        _path = path;
        PathType = pathType;
    }

    public PathType PathType { get; }

    public ModelPath GetPath() => _path;
}

public partial class RevitLinkOptions
{
    public RevitLinkOptions(bool relative) => IsRelative = relative;

    public bool IsRelative { get; }
}

public partial class LinkLoadResult
{
    internal LinkLoadResult(LinkLoadResultType loadResult, ElementId elementId)
    {
        LoadResult = loadResult;
        ElementId = elementId;
    }

    public LinkLoadResultType LoadResult { get; }

    public ElementId ElementId { get; }
}

/// <summary>Called back on unloading a link whose shared coordinates changed; the stand-in keeps none.</summary>
public interface ISaveSharedCoordinatesCallback
{
}

public partial class RevitLinkType
{
    private ModelPath _path;
    private PathType _pathType = PathType.Absolute;
    private LinkedFileStatus _status = LinkedFileStatus.Loaded;

    public bool IsNestedLink { get; internal set; }

    public AttachmentType AttachmentType
    {
        get => _attachment;
        set => Change(_attachment, value, v => _attachment = v);
    }

    private AttachmentType _attachment = AttachmentType.Overlay;

    /// <summary>The model the link shows while loaded; null when unloaded or never read.</summary>
    internal Document LinkDocument { get; private set; }

    /// <summary>The reference to the link's file; null for a link made without a path.</summary>
    public ExternalFileReference GetExternalFileReference() => _path == null ? null : new ExternalFileReference(_path, _pathType);

    public LinkedFileStatus GetLinkedFileStatus()
    {
        if (Document.IsWorkshared && Document.GetWorksetTable().GetWorkset(WorksetId) is { IsOpen: false })
            return LinkedFileStatus.InClosedWorkset;
        return _status;
    }

    /// <summary>Loads the link from another file. The host runs its own transaction for this, so none may be open.</summary>
    public LinkLoadResult LoadFrom(ModelPath path, WorksetConfiguration config)
    {
        if (path == null) throw new Exceptions.ArgumentException("The path is null.");
        if (Document.IsModifiable) throw new Exceptions.InvalidOperationException("The link cannot be loaded while a transaction is open.");
        if (GetLinkedFileStatus() == LinkedFileStatus.InClosedWorkset)
            throw new Exceptions.InvalidOperationException("The link type is in a closed workset.");
        var linked = Open(path);
        if (linked == null) return new LinkLoadResult(LinkLoadResultType.CantOpenFile, Id);
        _path = path;
        if (path.ServerPath) _pathType = PathType.Server;
        else if (_pathType == PathType.Server) _pathType = PathType.Absolute;
        Take(linked);
        return new LinkLoadResult(LinkLoadResultType.LinkLoaded, Id);
    }

    public void Unload(ISaveSharedCoordinatesCallback callback)
    {
        if (Document.IsModifiable) throw new Exceptions.InvalidOperationException("The link cannot be unloaded while a transaction is open.");
        _status = LinkedFileStatus.Unloaded;
        LinkDocument = null;
        foreach (var instance in Instances()) instance.SetLinkDocument(null);
    }

    /// <summary>Makes a link type of the model at the path, as "Link Revit" does before placing it.</summary>
    public static LinkLoadResult Create(Document document, ModelPath path, RevitLinkOptions options)
    {
        if (path == null) throw new Exceptions.ArgumentException("The path is null.");
        document.EnsureModifiable();
        var linked = Open(path);
        if (linked == null) return new LinkLoadResult(LinkLoadResultType.CantOpenFile, ElementId.InvalidElementId);
        var type = document.AddElement(new RevitLinkType(), BuiltInCategory.OST_RvtLinks);
        type.Name = Path.GetFileName(path.UserVisiblePath.Replace('\\', '/'));
        type._path = path;
        type._pathType = path.ServerPath ? PathType.Server : options.IsRelative ? PathType.Relative : PathType.Absolute;
        type.Take(linked);
        return new LinkLoadResult(LinkLoadResultType.LinkLoaded, type.Id);
    }

    /// <summary>Reads the model at the path; null when there is no such file on this machine.</summary>
    private static Document Open(ModelPath path)
    {
        var file = path.LocalFile;
        if (file == null || !File.Exists(file)) return null;
        return new Document { Title = Path.GetFileNameWithoutExtension(file), PathName = Path.GetFullPath(file) };
    }

    private void Take(Document linked)
    {
        _status = LinkedFileStatus.Loaded;
        LinkDocument = linked;
        foreach (var instance in Instances()) instance.SetLinkDocument(linked);
    }

    private IEnumerable<RevitLinkInstance> Instances() =>
        Document.Elements.OfType<RevitLinkInstance>().Where(i => i.GetTypeId() == Id);
}

public partial class RevitLinkInstance
{
    /// <summary>Places an instance of the link type, lined up with the host the way the placement says.</summary>
    public static RevitLinkInstance Create(Document document, ElementId revitLinkTypeId, ImportPlacement placement)
    {
        var instance = Create(document, revitLinkTypeId);
        var type = (RevitLinkType)document.GetElement(revitLinkTypeId);
        var linked = type.LinkDocument;
        if (linked == null) throw new Exceptions.InvalidOperationException("The link type is not loaded.");
        instance._linked = linked;
        instance._transform = placement switch
        {
            // Both models' shared coordinates are lined up: host internal ← shared ← link internal.
            ImportPlacement.Shared or ImportPlacement.Site => document.ActiveProjectLocation.ToShared().Inverse * linked.ActiveProjectLocation.ToShared(),
            ImportPlacement.Centered => Transform.CreateTranslation(Center(document) - Center(linked)),
            _ => Transform.Identity,
        };
        var site = placement is ImportPlacement.Shared or ImportPlacement.Site ? linked.ActiveProjectLocation.Name : "<Not Shared>";
        instance.Name = $"{instance.Name} : position {site}";
        return instance;
    }

    internal void SetLinkDocument(Document linked) => _linked = linked;

    /// <summary>The middle of the boxes of a model's elements; the origin for a model with none.</summary>
    private static XYZ Center(Document document)
    {
        var boxes = document.Elements.Select(e => e.get_BoundingBox(null)).Where(b => b != null).ToList();
        if (boxes.Count == 0) return XYZ.Zero;
        var min = new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z));
        var max = new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z));
        return (min + max) / 2;
    }
}
