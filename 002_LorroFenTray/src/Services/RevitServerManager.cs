/*
 * Reads and writes the Revit Server host lists kept in a per-version folder under ProgramData.
 * GetAvailableRevitVersions finds which versions have such a folder. LoadServers merges two files
 * from that version's Config folder into one list, and SaveServers writes the same list back. The
 * plain-text rsn.ini holds only the enabled host names, one per line, while rsn.xml holds every
 * known host with its label and VPN name. A host's enabled flag therefore comes from whether it
 * appears in the ini file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using LorroFen.Tray.Models;

namespace LorroFen.Tray.Services;

public class RevitServerManager
{
    /// <summary>
    /// The {0} placeholder takes the version string, so "2024" gives ...\Revit Server 2024\Config.
    /// </summary>
    private const string BasePath = @"C:\ProgramData\Autodesk\Revit Server {0}\Config";

    public List<string> GetAvailableRevitVersions()
    {
        var versions = new List<string>();
        var autodeskPath = @"C:\ProgramData\Autodesk";
        if (Directory.Exists(autodeskPath))
        {
            foreach (var dir in Directory.GetDirectories(autodeskPath, "Revit Server *"))
            {
                var name = Path.GetFileName(dir);
                // Strips the prefix, so the folder "Revit Server 2024" yields "2024"; a folder
                // named only by the prefix leaves an empty string and is skipped.
                var v = name.Replace("Revit Server ", "").Trim();
                if (!string.IsNullOrEmpty(v)) versions.Add(v);
            }
        }
        // Versions are sorted as text in descending order, so "2024" comes before "2023".
        return versions.OrderByDescending(v => v).ToList();
    }

    public List<ServerConfig> LoadServers(string version)
    {
        var configDir = string.Format(BasePath, version);
        var iniPath = Path.Combine(configDir, "rsn.ini");
        var xmlPath = Path.Combine(configDir, "rsn.xml");

        var loadedServers = new List<ServerConfig>();
        // Keyed by host using the default case-sensitive comparer; if a host repeats in the XML,
        // the last element's values win.
        var serverDetails = new Dictionary<string, ServerConfig>();

        if (File.Exists(xmlPath))
        {
            // A failure to load the XML is swallowed, so every ini host then comes back as a bare
            // entry with no label.
            try
            {
                var doc = XDocument.Load(xmlPath);
                foreach (var el in doc.Root?.Elements("Server") ?? System.Array.Empty<XElement>())
                {
                    var host = el.Attribute("Host")?.Value ?? string.Empty;
                    if (string.IsNullOrEmpty(host)) continue;

                    serverDetails[host] = new ServerConfig
                    {
                        Host = host,
                        Label = el.Attribute("Label")?.Value ?? string.Empty,
                        VpnName = el.Attribute("VpnName")?.Value ?? string.Empty,
                        IsEnabled = false
                    };
                }
            }
            catch { }
        }

        if (File.Exists(iniPath))
        {
            var lines = File.ReadAllLines(iniPath);
            foreach (var l in lines)
            {
                var host = l.Trim();
                if (string.IsNullOrEmpty(host)) continue;

                // Ini hosts keep the ini order and are marked enabled. A matched entry is removed
                // so the trailing loop adds only XML hosts that the ini does not list. A host
                // listed twice in the ini finds no entry the second time and is added again as a
                // bare entry.
                if (serverDetails.TryGetValue(host, out var server))
                {
                    server.IsEnabled = true;
                    loadedServers.Add(server);
                    serverDetails.Remove(host); // Process it so we only add disabled ones at the end
                }
                else
                {
                    // Enabled in ini but not in xml
                    loadedServers.Add(new ServerConfig
                    {
                        Host = host,
                        Label = string.Empty,
                        IsEnabled = true
                    });
                }
            }
        }

        // Add remaining disabled servers from XML
        foreach (var leftover in serverDetails.Values.OrderBy(x => x.Host))
        {
            loadedServers.Add(leftover);
        }

        // Example: the XML has A, B and C, and the ini lists C then D. The result is C (enabled,
        // with its XML label), D (enabled, no label), then A and B (disabled).
        return loadedServers;
    }

    public void SaveServers(string version, List<ServerConfig> servers)
    {
        var configDir = string.Format(BasePath, version);
        if (!Directory.Exists(configDir))
        {
            Directory.CreateDirectory(configDir);
        }

        var iniPath = Path.Combine(configDir, "rsn.ini");
        var xmlPath = Path.Combine(configDir, "rsn.xml");

        // The ini follows the order of the given list, and every server, enabled or not, is also
        // written to the XML.
        var enabledHosts = servers.Where(s => s.IsEnabled).Select(s => s.Host).ToList();
        File.WriteAllLines(iniPath, enabledHosts);

        var xml = new XDocument(
            new XElement("RevitServers",
                servers.Select(s => new XElement("Server",
                    new XAttribute("Host", s.Host),
                    new XAttribute("Label", s.Label),
                    new XAttribute("VpnName", (s.VpnName == "(нет)" ? string.Empty : s.VpnName) ?? string.Empty))))
        );
        xml.Save(xmlPath);
    }
}
