/*
 * Builds a project with four sheets in two browser folders and tests the export service and the
 * export window view model. The checks cover tree order and check states, file names from
 * templates, planned files and the three existing-file modes, a full export with PDF, DWG and a
 * combined PDF, and profiles and sheet sets that persist. The constructor redirects both settings
 * variables into a folder unique to the instance, and Dispose restores them. Because xUnit makes a
 * new instance for each test, each test gets its own settings.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LorroFen.Models.Common.ExportSheets;
using LorroFen.Services.Common.ExportSheets;
using LorroFen.ViewModels.Common;

namespace LorroFen.Tests.ExportSheets;

/// <summary>
/// Sheet export on a stand-in project: sheets with A3/A1 title blocks, browser folders by the
/// sheet parameter "Раздел", project and title block parameters. The service comes from Host, as the
/// command takes it; settings live in a temporary AppData.
/// </summary>
public sealed class ExportSheetsTests : IDisposable
{
    /// <summary>
    /// The Guid makes the root unique for each test instance.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "lorrofen-export-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initializers run before the constructor body, so these hold the values from before the
    /// redirect.
    /// </summary>
    private readonly string _savedConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _savedAppData = Environment.GetEnvironmentVariable("APPDATA");

    public ExportSheetsTests()
    {
        Directory.CreateDirectory(_root);
        // Both variables point at the same appdata folder under the root.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "appdata"));
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(_root, "appdata"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _savedConfigHome);
        Environment.SetEnvironmentVariable("APPDATA", _savedAppData);
        // The recursive delete removes the settings and the exported files.
        Directory.Delete(_root, true);
    }

    private string Out => Path.Combine(_root, "out");

    /// <summary>
    /// Wraps the changes in one started and committed transaction.
    /// </summary>
    private static void Change(Document doc, Action work)
    {
        using var t = new Transaction(doc, "test");
        t.Start();
        work();
        t.Commit();
    }

    /// <summary>АР: 1 and 2 (A3), 10 (A1, a name with a slash and a zero-width space); КР: К1 (A3, same name as АР 1).</summary>
    private static Document Project()
    {
        var doc = new Document { Title = "Дом" };
        Change(doc, () =>
        {
            doc.ProjectInformation.AddParameter("Шифр проекта", StorageType.String, "П-17");
            var a3 = FamilySymbol.Make(doc, "Штамп", "А3", BuiltInCategory.OST_TitleBlocks);
            // Extents are in feet: 420/304.8 and 297/304.8 give an A3 sheet of 420 × 297 mm, and
            // the A1 block below is 841 × 594 mm.
            a3.Extent = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(420 / 304.8, 297 / 304.8, 0) };
            a3.AddParameter("Формат", StorageType.String, "A3");
            var a1 = FamilySymbol.Make(doc, "Штамп", "А1", BuiltInCategory.OST_TitleBlocks);
            a1.Extent = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(841 / 304.8, 594 / 304.8, 0) };
            a1.AddParameter("Формат", StorageType.String, "A1");
            // The sheets are created out of order, so the tree has to do the sorting.
            foreach (var (section, number, name, type) in new[]
                     {
                         ("КР", "К1", "Общие данные", a3), ("АР", "10", "Разрез 1/1\u200B", a1),
                         ("АР", "2", "План", a3), ("АР", "1", "Общие данные", a3),
                     })
            {
                var sheet = ViewSheet.Create(doc, type.Id);
                sheet.AddParameter("Раздел", StorageType.String, section);
                sheet.SheetNumber = number;
                sheet.Name = name;
            }
            // The browser groups sheets by the sheet parameter "Раздел".
            doc.SheetBrowserFolders.Add("Раздел");
            ExportDWGSettings.Create(doc, "ГОСТ");
        });
        return doc;
    }

    /// <summary>
    /// Flattens the tree leaves into items in tree order. A label is the group plus the number,
    /// such as "АР1", and with no labels every sheet is kept.
    /// </summary>
    private static List<SheetExportItem> Items(IExportSheetsService service, Document doc, params string[] labels) =>
        service.GetSheetTree(doc).SelectMany(n => n.Leaves()).Select(l => l.Item)
            .Where(i => labels.Length == 0 || labels.Contains(i.Groups[0] + i.Number)).ToList();

    [Fact]
    public void Tree_GroupsSheetsByBrowserFolder_InNaturalNumberOrder()
    {
        var tree = TestHost.Get<IExportSheetsService>().GetSheetTree(Project());

        // Natural order puts 10 after 2. The width of 841 for sheet 10 comes from the A1 extent.
        Assert.Equal(new[] { "АР", "КР" }, tree.Select(n => n.Name));
        Assert.Equal(new[] { "1", "2", "10" }, tree[0].Children.Select(n => n.Number));
        Assert.Equal(841, tree[0].Children[2].Item.WidthMm);

        // Checking a group checks its sheets; one sheet unchecked leaves the group undecided.
        tree[0].IsChecked = true;
        Assert.All(tree[0].Leaves(), l => Assert.True(l.IsChecked));
        tree[0].Children[1].IsChecked = false;
        // Null means the group is neither fully checked nor fully unchecked.
        Assert.Null(tree[0].IsChecked);
    }

    [Fact]
    public void FileNames_FromSheetProjectAndTitleBlockTokens_CleanedAndNumbered()
    {
        var service = TestHost.Get<IExportSheetsService>();
        var items = Items(service, Project());

        // <> takes a project parameter, {} a sheet value and [] a title block parameter.
        service.UpdateFileNamePreviews(items, "<Шифр проекта>_{Имя листа}_[Формат]", removeInvisibleUnicode: true);

        // The slash and the zero-width space are removed from "Разрез 1/1". К1 produces the same
        // name as АР 1, so it gets " (2)".
        Assert.Equal(new[] { "П-17_Общие данные_A3", "П-17_План_A3", "П-17_Разрез 11_A1", "П-17_Общие данные_A3 (2)" },
            items.Select(i => i.FileName));
        // Kept, the zero-width space makes a name that looks the same but differs.
        Assert.Equal("Разрез 11\u200B", service.PreviewFileName(items[2], "{Имя листа}", removeInvisibleUnicode: false));
    }

    [Fact]
    public void PlannedFiles_FlagExisting_AndTheModeSkipsReplacesOrNumbers()
    {
        var service = TestHost.Get<IExportSheetsService>();
        var doc = Project();
        var items = Items(service, doc, "АР1", "АР2");
        // 1.pdf already exists in the PDF subfolder, which ByFormat uses for these A3 sheets.
        Directory.CreateDirectory(Path.Combine(Out, "PDF"));
        File.WriteAllText(Path.Combine(Out, "PDF", "1.pdf"), "old");
        var settings = new ExportSettings { Folder = Out, FileNameTemplate = "{Номер листа}", SubfolderMode = SubfolderMode.ByFormat };

        var planned = service.GetPlannedFiles(doc, items, settings);
        // Only 1.pdf is flagged as existing.
        Assert.Equal(new[] { true, false }, planned.Select(p => p.Exists));
        Assert.Equal(Path.Combine(Out, "PDF", "2.pdf"), planned[1].Path);

        settings.ExistingFilesMode = ExistingFilesMode.Skip;
        // Skip leaves the old 1.pdf untouched but writes 2.pdf, so both names exist before the
        // next export.
        var skipped = service.Export(doc, items, settings);
        Assert.Equal(new[] { "1.pdf" }, skipped.Skipped);
        Assert.Equal("old", File.ReadAllText(Path.Combine(Out, "PDF", "1.pdf")));

        settings.ExistingFilesMode = ExistingFilesMode.AddNumber;
        var numbered = service.Export(doc, items, settings);
        // With both names taken, AddNumber writes "1 (2).pdf" and "2 (2).pdf".
        Assert.Equal(new[] { "1 (2).pdf", "2 (2).pdf" }, numbered.CreatedFiles.Select(Path.GetFileName));

        settings.ExistingFilesMode = ExistingFilesMode.Replace;
        service.Export(doc, items, settings);
        // Replace overwrites the old file, and the new content starts with "PDF".
        Assert.StartsWith("PDF", File.ReadAllText(Path.Combine(Out, "PDF", "1.pdf")));
    }

    [Fact]
    public void Export_FromTheWindow_WritesPdfDwgAndCombined_AndReportsCreatedSkippedAndFailed()
    {
        var doc = Project();
        var service = TestHost.Get<IExportSheetsService>();
        var vm = new ExportSheetsViewModel(new UIApplication(doc), doc, service, new List<ElementId>(), ElementId.InvalidElementId);
        ExportResultViewModel shown = null;
        vm.ShowResult = r => shown = r;
        // The existing-file prompt answers Skip, which applies to the pre-made АР-10.dwg.
        vm.AskExisting = _ => ExistingFilesAction.Skip;
        // Applying a set by sheet numbers checks 1, 10 and К1.
        vm.ApplySetCommand.Execute(new SheetSelectionSet { SheetNumbers = { "1", "10", "К1" } });
        vm.Folder = Out;
        vm.ExportDwg = true;
        vm.DwgSetup = "ГОСТ";
        vm.FileNameTemplate = "{Раздел}-{Номер листа}";
        vm.CombinedTemplate = "<Шифр проекта> комплект";
        Directory.CreateDirectory(Out);
        File.WriteAllText(Path.Combine(Out, "АР-10.dwg"), "old");

        vm.ExportCommand.Execute(null);

        Assert.NotNull(shown);
        // Created files are listed as PDFs, then DWGs, then the combined file named from the
        // project parameter. АР-10.dwg is the one skipped.
        Assert.Equal(new[] { "АР-1.pdf", "АР-10.pdf", "КР-К1.pdf", "АР-1.dwg", "КР-К1.dwg", "П-17 комплект.pdf" },
            shown.Rows.Where(r => r.Kind == "ok").Select(r => r.File));
        Assert.Equal("АР-10.dwg", Assert.Single(shown.Rows, r => r.Kind == "skip").File);
        Assert.Contains("setup: ГОСТ", File.ReadAllText(Path.Combine(Out, "КР-К1.dwg")));
        // The combined PDF lists the sheets in order and keeps each raw sheet name, slash and
        // zero-width space included.
        Assert.Equal(new[] { "view: 1 - Общие данные", "view: 10 - Разрез 1/1\u200B", "view: К1 - Общие данные" },
            File.ReadAllLines(Path.Combine(Out, "П-17 комплект.pdf")).Where(l => l.StartsWith("view:")));

        // A PDF printer that is not installed fails each sheet; the report lists them as errors.
        var failed = service.Export(doc, Items(service, doc, "АР2"),
            new ExportSettings { Folder = Out, PdfPrinter = "Bullzip PDF Printer", FileNameTemplate = "{Номер листа}" });
        Assert.Empty(failed.CreatedFiles);
        // The failing printer creates no files, records one issue labelled with the sheet, and the
        // result view model reports errors.
        Assert.Equal("2 - План", Assert.Single(failed.Issues).SheetLabel);
        Assert.True(new ExportResultViewModel(failed, Out).HasErrors);
    }

    [Fact]
    public void ProfilesAndOwnSheetSets_SaveAndLoad()
    {
        var doc = Project();
        var service = TestHost.Get<IExportSheetsService>();
        var vm = new ExportSheetsViewModel(new UIApplication(doc), doc, service, new List<ElementId>(), ElementId.InvalidElementId);
        // The name prompt returns "Только А1" for both the set and the profile.
        vm.AskName = (_, _, _) => "Только А1";
        vm.ApplySetCommand.Execute(new SheetSelectionSet { SheetNumbers = { "10" } });
        // The saved own set holds only sheet 10, the one checked just before.
        vm.SaveSetCommand.Execute(null);
        vm.FileNameTemplate = "[Формат] {Номер листа}";
        vm.ExportDwg = true;
        vm.SaveProfileAsCommand.Execute(null);
        vm.RememberParameter("[Формат]");
        // After Close, a new view model on the same document must restore the active profile, its
        // template and DWG flag, the recent token and the own set.
        vm.Close();

        var again = new ExportSheetsViewModel(new UIApplication(doc), doc, TestHost.Get<IExportSheetsService>(), new List<ElementId>(), ElementId.InvalidElementId);
        Assert.Equal("Только А1", again.ActiveProfile);
        // The profile list holds the default profile plus the saved one.
        Assert.Equal(new[] { ExportSettingsStore.DefaultProfile, "Только А1" }, again.Profiles);
        Assert.Equal("[Формат] {Номер листа}", again.FileNameTemplate);
        Assert.True(again.ExportDwg);
        Assert.Equal("[Формат]", Assert.Single(again.RecentParams).Token);
        var set = Assert.Single(again.SheetSets, s => s.IsOwn);
        again.ApplySetCommand.Execute(set);
        Assert.Equal(new[] { "10" }, again.CheckedItems().Select(i => i.Number));

        // Another model does not see the sets of this one.
        var other = new Document { Title = "Другой" };
        // Own sheet sets belong to their document, so a document with another title sees none of
        // them.
        Assert.DoesNotContain(service.GetSheetSets(other), s => s.IsOwn);
    }
}
