using System.Xml.Linq;
using LorroFen.Tray.Models;
using LorroFen.Tray.Services;
using LorroFen.Tray.ViewModels;

namespace LorroFen.Tests.Tray;

public class RevitServerListTests
{
    [Fact]
    public void VersionList_SavesEnabledHostsInOrderAndAllDetails_AndLoadsBack()
    {
        // The manager writes under its fixed Revit Server folder; on this machine that path is relative,
        // so the test runs it in a temporary current folder.
        var tmp = Directory.CreateTempSubdirectory("lorrofen-rsn").FullName;
        var oldDir = Environment.CurrentDirectory;
        Environment.CurrentDirectory = tmp;
        try
        {
            var manager = new RevitServerManager();
            var version = new VersionViewModel("2024", manager);
            Assert.Empty(version.Servers);

            var a = new ServerConfig { Host = "rs-a", Label = "Проект А", VpnName = "NetBird", IsEnabled = true };
            var b = new ServerConfig { Host = "rs-b", Label = "Проект Б", VpnName = "(нет)", IsEnabled = true };
            var off = new ServerConfig { Host = "rs-0", Label = "Архив", IsEnabled = false };
            version.Servers.Add(a);
            version.Servers.Add(off);
            version.Servers.Add(b);
            version.MoveUpCommand.Execute(b);
            version.MoveUpCommand.Execute(b);
            version.SaveCommand.Execute(null);

            var dir = Path.Combine(tmp, @"C:\ProgramData\Autodesk\Revit Server 2024\Config");
            Assert.Equal(["rs-b", "rs-a"], File.ReadAllLines(Path.Combine(dir, "rsn.ini")));
            var xml = XDocument.Load(Path.Combine(dir, "rsn.xml")).Root!.Elements("Server").ToList();
            Assert.Equal(["rs-b", "rs-a", "rs-0"], xml.Select(x => x.Attribute("Host")!.Value));
            Assert.Equal("", xml[0].Attribute("VpnName")!.Value);

            // XDocument.Load reads its argument as a URI, which here turns the folder's "/" into "\"
            // (one file name in the current folder); a link by that name leads it to the saved file.
            File.CreateSymbolicLink(Path.Combine(tmp, @"C:\ProgramData\Autodesk\Revit Server 2024\Config\rsn.xml"),
                Path.Combine(dir, "rsn.xml"));
            var loaded = new VersionViewModel("2024", manager).Servers;
            Assert.Equal(["rs-b", "rs-a", "rs-0"], loaded.Select(s => s.Host));
            Assert.Equal([true, true, false], loaded.Select(s => s.IsEnabled));
            Assert.Equal(["Проект Б", "Проект А", "Архив"], loaded.Select(s => s.Label));
            Assert.Equal(["", "NetBird", ""], loaded.Select(s => s.VpnName));
        }
        finally
        {
            Environment.CurrentDirectory = oldDir;
            Directory.Delete(tmp, true);
        }
    }
}
