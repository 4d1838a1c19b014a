using System;
using System.Collections.Generic;

namespace LorroFen.Core.RevitServer;

/// <summary>A configured Revit Server (from rsn.ini/rsn.xml).</summary>
public sealed class RevitServerEntry
{
    public RevitServerEntry(string host, string label = "")
    {
        Host = host;
        // Null becomes empty so Display and comparisons never see a null label.
        Label = label ?? string.Empty;
    }
    public string Host { get; }
    public string Label { get; }
    /// <summary>Label plus host for ComboBox display.</summary>
    public string Display => string.IsNullOrWhiteSpace(Label) ? Host : $"{Label} ({Host})";
    public override string ToString() => Display;
}

/// <summary>A folder on the server.</summary>
public sealed class RsFolderInfo
{
    public RsFolderInfo(string name, string path) { Name = name; Path = path; }
    public string Name { get; }
    /// <summary>Path relative to the server root, forward slashes, no leading slash.</summary>
    public string Path { get; }
    public override string ToString() => Name;
}

/// <summary>A model on the server.</summary>
public sealed class RsModelInfo
{
    public RsModelInfo(string name, string path, long size = 0, DateTime lastModified = default)
    {
        Name = name; Path = path; Size = size; LastModified = lastModified;
    }
    public string Name { get; }
    public string Path { get; }
    public long Size { get; }
    public DateTime LastModified { get; }
    public override string ToString() => Name;
}

/// <summary>Contents of one server folder.</summary>
public sealed class RsFolderContents
{
    public RsFolderContents(string path, IReadOnlyList<RsFolderInfo> folders, IReadOnlyList<RsModelInfo> models)
    {
        Path = path; Folders = folders; Models = models;
    }
    public string Path { get; }
    public IReadOnlyList<RsFolderInfo> Folders { get; }
    public IReadOnlyList<RsModelInfo> Models { get; }
    /// <summary>
    /// One shared instance; its empty arrays cannot be added to, so sharing it is harmless.
    /// </summary>
    public static readonly RsFolderContents Empty =
        new RsFolderContents(string.Empty, Array.Empty<RsFolderInfo>(), Array.Empty<RsModelInfo>());
}
