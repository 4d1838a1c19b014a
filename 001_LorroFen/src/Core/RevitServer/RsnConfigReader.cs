/*
 * Builds the configured Revit Server list for a Revit version by reading one host per line from
 * rsn.ini in that version's config folder and attaching labels from rsn.xml, matched by host
 * regardless of case. A missing folder, a missing or unreadable ini file, or a malformed label
 * file never throws. Each of these cases yields an empty list or entries without labels.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LorroFen.Core.RevitServer;

/// <summary>
/// Reads the configured Revit Server list from
/// <c>C:\ProgramData\Autodesk\Revit Server &lt;year&gt;\Config\rsn.ini</c>
/// (one host spec per non-empty line), with optional friendly labels in
/// <c>rsn.xml</c>:
/// <code>&lt;Servers&gt;&lt;Server Host="server1" Label="Office Server" /&gt;&lt;/Servers&gt;</code>
/// </summary>
public static class RsnConfigReader
{
    private const string ProgramDataAutodesk = @"C:\ProgramData\Autodesk";

    /// <summary>Config folder for the given Revit version, e.g. "2025".</summary>
    public static string GetConfigFolder(string revitVersion) =>
        Path.Combine(ProgramDataAutodesk, $"Revit Server {revitVersion}", "Config");

    public static IReadOnlyList<RevitServerEntry> ReadServers(string revitVersion) =>
        ReadServersFrom(GetConfigFolder(revitVersion));

    public static IReadOnlyList<RevitServerEntry> ReadServersFrom(string configFolder)
    {
        var result = new List<RevitServerEntry>();
        // A blank or nonexistent folder returns the empty list.
        if (string.IsNullOrWhiteSpace(configFolder) || !Directory.Exists(configFolder)) return result;

        var labels = ReadLabels(Path.Combine(configFolder, "rsn.xml"));
        var iniPath = Path.Combine(configFolder, "rsn.ini");
        if (!File.Exists(iniPath)) return result;

        // Duplicates are compared ignoring case, and the first spelling wins: "Server1" followed
        // by "SERVER1" gives one entry with host "Server1".
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in ReadLinesSafe(iniPath))
        {
            var host = raw.Trim();
            // The line is trimmed first, so an indented comment line is still skipped.
            if (host.Length == 0 || host.StartsWith(";", StringComparison.Ordinal) ||
                host.StartsWith("#", StringComparison.Ordinal))
                continue;
            if (!seen.Add(host)) continue;
            // The label lookup also ignores case, and a host with no label gets an empty one, so
            // Display shows just the host.
            result.Add(new RevitServerEntry(host, labels.TryGetValue(host, out var l) ? l : string.Empty));
        }
        return result;
    }

    private static Dictionary<string, string> ReadLabels(string xmlFile)
    {
        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(xmlFile)) return labels;
        try
        {
            var doc = System.Xml.Linq.XDocument.Load(xmlFile);
            foreach (var el in doc.Root?.Elements("Server") ?? System.Linq.Enumerable.Empty<System.Xml.Linq.XElement>())
            {
                var host = el.Attribute("Host")?.Value;
                if (string.IsNullOrWhiteSpace(host)) continue;
                // A later Server element for the same host overwrites an earlier label, and a
                // missing Label attribute stores an empty string.
                labels[host] = el.Attribute("Label")?.Value ?? string.Empty;
            }
        }
        catch (Exception) { /* malformed label file: labels are cosmetic, ignore */ }
        return labels;
    }

    private static string[] ReadLinesSafe(string file)
    {
        // Any read failure counts as an empty file, so no servers are returned.
        try { return File.ReadAllLines(file); }
        catch (Exception) { return Array.Empty<string>(); }
    }
}
