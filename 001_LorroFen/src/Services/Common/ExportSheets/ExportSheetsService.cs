/*
 * Collects the printable sheets of a Revit model, turns naming templates into Windows-safe file
 * names, and writes each sheet to PDF or DWG. GetSheets gathers each sheet's own, project and
 * title-block parameter values; PreviewFileName resolves templates against those maps, and
 * UpdateFileNamePreviews stores unique, numbered names on the items. GetPlannedFiles turns the
 * items and settings into one path per sheet and format, with an optional combined PDF last.
 * Export walks that list, settles clashes with existing files, and sends each entry to the Revit
 * export, a PDF printer or a merge. PrintPdf uses the form name that ResolveFormats or
 * AddMissingFormats stored on each item; without it the printer keeps its current paper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using Autodesk.Revit.DB;
using LorroFen.Models.Common.ExportSheets;
using LorroFen.Services.Common.ExportSheets.PdfPrinters;
using Microsoft.Win32;
using UglyToad.PdfPig.Writer;

namespace LorroFen.Services.Common.ExportSheets
{
    /// <summary>
    /// Экспорт листов в PDF и DWG: листы и дерево браузера, имена файлов по шаблонам с токенами
    /// листа {…}, проекта &lt;…&gt; и основной надписи […], наборы листов, план файлов и сам экспорт —
    /// PDF через экспорт Revit или через PDF-принтер, DWG через настройку экспорта модели.
    /// Профили, недавние токены и свои наборы хранятся локально, в %AppData%\LorroFen\ExportSheets.
    /// </summary>
    public sealed class ExportSheetsService : IExportSheetsService
    {
        /// <summary>
        /// Revit keeps lengths in feet, and sheet sizes are multiplied by this to get millimetres:
        /// 1.9488 ft gives 593.99, which rounds to 594 mm.
        /// </summary>
        private const double MmPerFoot = 304.8;

        /// <summary>How long a PDF printer may take to save one sheet.</summary>
        private static readonly TimeSpan PrinterTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Used for both the settings file and the sheet-set file: output is indented, and enums
        /// are written and read by name rather than by number.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        // Characters Windows refuses in file names.
        private static readonly Regex InvalidChars = new(@"[<>:""/\\|?*\x00-\x1F]", RegexOptions.Compiled);

        /// <summary>
        /// Has one alternative per source: group 1 captures the inside of {…} for sheet parameters,
        /// group 2 &lt;…&gt; for project ones and group 3 […] for title-block ones. Brackets cannot
        /// nest, so in "{a{b}" only "{b}" is a token and "{a" stays as text.
        /// </summary>
        private static readonly Regex Token = new(@"\{([^{}]*)\}|<([^<>]*)>|\[([^\[\]]*)\]", RegexOptions.Compiled);

        /// <summary>
        /// Holds settings.json and sheet_sets.json. The folder is created only when something is
        /// saved, so reads before that find no files and fall back to defaults.
        /// </summary>
        private readonly string _folder;

        public ExportSheetsService()
        {
            _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorroFen", "ExportSheets");
        }

        /// <summary>
        /// Holds the whole ExportSettingsStore: every profile and the name of the active one.
        /// </summary>
        private string StorePath => Path.Combine(_folder, "settings.json");

        /// <summary>
        /// Own sheet sets of all models share this one file, keyed by DocumentKey.
        /// </summary>
        private string SetsPath => Path.Combine(_folder, "sheet_sets.json");

        /// <summary>
        /// Returns one item per sheet that is neither a placeholder nor a template, sorted
        /// naturally by number. Each item carries the parameter maps that PreviewFileName later
        /// reads.
        /// </summary>
        public List<SheetExportItem> GetSheets(Document document)
        {
            // Project information is read once, and every item shares this same dictionary
            // instance.
            var project = Values(document.ProjectInformation, null);
            // Supplies each sheet's chain of browser folders, which becomes Groups and later
            // drives the tree and the ByGroup subfolders.
            var browser = BrowserOrganization.GetCurrentBrowserOrganizationForSheets(document);
            // Title blocks are keyed by the sheet that owns them. When a sheet holds several, only
            // the first one the collector returns is used; grouping first keeps ToDictionary from
            // throwing on duplicate keys.
            var titleBlocks = new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType()
                .ToElements()
                .GroupBy(e => e.OwnerViewId)
                .ToDictionary(g => g.Key, g => g.First());

            var items = new List<SheetExportItem>();
            foreach (var sheet in new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
            {
                // Placeholder sheets only list drawings of others; there is nothing to print.
                if (sheet.IsPlaceholder || sheet.IsTemplate) continue;

                // A sheet without a title block leaves this null. It then gets an empty
                // title-block map and no width or height, which keeps it out of form matching.
                titleBlocks.TryGetValue(sheet.Id, out var titleBlock);
                var item = new SheetExportItem
                {
                    SheetId = sheet.Id,
                    Number = sheet.SheetNumber ?? string.Empty,
                    Name = sheet.Name ?? string.Empty,
                    Revision = sheet.get_Parameter(BuiltInParameter.SHEET_CURRENT_REVISION)?.AsString() ?? string.Empty,
                    Groups = browser.GetFolderItems(sheet.Id).Select(f => f.Name).ToList(),
                    SheetValues = Values(sheet, null),
                    ProjectValues = project,
                    TitleBlockValues = titleBlock == null ? new Dictionary<string, string>() : Values(titleBlock, document.GetElement(titleBlock.GetTypeId())),
                };
                if (titleBlock != null)
                {
                    // A missing size parameter reads as 0 and gives 0 mm, which ResolveFormats and
                    // AddMissingFormats treat as an unknown size.
                    item.WidthMm = (int)Math.Round((titleBlock.get_Parameter(BuiltInParameter.SHEET_WIDTH)?.AsDouble() ?? 0) * MmPerFoot);
                    item.HeightMm = (int)Math.Round((titleBlock.get_Parameter(BuiltInParameter.SHEET_HEIGHT)?.AsDouble() ?? 0) * MmPerFoot);
                }
                items.Add(item);
            }

            // Natural order puts "A-2" before "A-10", which plain string order would not.
            return items.OrderBy(i => i.Number, NaturalComparer.Instance).ToList();
        }

        public List<SheetTreeNode> GetSheetTree(Document document)
        {
            var roots = new List<SheetTreeNode>();
            // Items are sorted by their folder names joined with U+0001, then naturally by number,
            // so sheets of one folder arrive together and in number order.
            foreach (var item in GetSheets(document)
                         .OrderBy(i => string.Join("\u0001", i.Groups), NaturalComparer.Instance)
                         .ThenBy(i => i.Number, NaturalComparer.Instance))
            {
                // Each browser folder becomes a group node; sheets without folders sit at the top.
                IList<SheetTreeNode> level = roots;
                SheetTreeNode parent = null;
                // Walks the folder chain one level at a time, reusing a group node of that name on
                // the current level or creating one. For example, Groups ["Plans", "Level 1"]
                // finds or adds "Plans" at the root, then "Level 1" under it, and the sheet leaf
                // goes under "Level 1".
                foreach (var group in item.Groups)
                {
                    // Sheet nodes are skipped in this lookup, so only group nodes are reused.
                    var node = level.FirstOrDefault(n => !n.IsSheet && n.Name == group);
                    if (node == null)
                    {
                        node = SheetTreeNode.Group(group);
                        // A new node hangs from the previous group, or from the roots at the first
                        // level.
                        if (parent == null) roots.Add(node); else parent.Add(node);
                    }
                    parent = node;
                    level = node.Children;
                }

                var leaf = SheetTreeNode.Sheet(item);
                if (parent == null) roots.Add(leaf); else parent.Add(leaf);
            }
            return roots;
        }

        /// <summary>
        /// Sets FileName on each item in list order. The dictionary maps every name handed out to
        /// the last suffix used for it, and it ignores case because Windows compares file names
        /// that way.
        /// </summary>
        public void UpdateFileNamePreviews(IReadOnlyList<SheetExportItem> items, string template, bool removeInvisibleUnicode)
        {
            // Names that come out the same get " (2)", " (3)"... in list order, so no file overwrites another.
            var taken = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
            {
                var name = PreviewFileName(item, template, removeInvisibleUnicode);
                // Three items that all resolve to "A" get "A", "A (2)" and "A (3)": the second
                // finds count 1 and tries "A (2)", and the third finds count 2 and tries "A (3)".
                // The loop skips suffixes already taken, so an earlier item literally named "A
                // (2)" pushes the second "A" on to "A (3)".
                if (taken.TryGetValue(name, out var count))
                {
                    var numbered = name;
                    do numbered = $"{name} ({++count})"; while (taken.ContainsKey(numbered));
                    // Storing the count lets the next duplicate start after it. Marking the
                    // numbered name keeps a later item with that literal name from reusing it.
                    taken[name] = count;
                    taken[numbered] = 1;
                    name = numbered;
                }
                else
                {
                    taken[name] = 1;
                }
                item.FileName = name;
            }
        }

        /// <summary>
        /// Returns a file name without extension that is never empty. It replaces tokens,
        /// optionally drops invisible characters, removes characters Windows rejects and trims; if
        /// nothing is left it falls back to the sheet number, then to a fixed word.
        /// </summary>
        public string PreviewFileName(SheetExportItem item, string template, bool removeInvisibleUnicode)
        {
            // For example, "{Sheet Number}_<Project Number>" for sheet A-101 in project P-7 gives
            // "A-101_P-7". With no project number it gives "A-101_".
            var text = Token.Replace(template ?? string.Empty, m =>
            {
                // The capture group that succeeded tells which map to read. The name is trimmed,
                // so "{ Sheet Number }" reads the same parameter as "{Sheet Number}", and the maps
                // built by Values ignore case.
                var (values, name) = m.Groups[1].Success ? (item.SheetValues, m.Groups[1].Value)
                    : m.Groups[2].Success ? (item.ProjectValues, m.Groups[2].Value)
                    : (item.TitleBlockValues, m.Groups[3].Value);
                // A parameter the sheet lacks gives nothing, so the rest of the name still reads.
                return values.TryGetValue(name.Trim(), out var value) ? value : string.Empty;
            });

            // Removes characters of Unicode category Format, such as a zero-width space, so names
            // that look equal on screen come out equal.
            if (removeInvisibleUnicode)
                text = new string(text.Where(c => !IsInvisible(c)).ToArray());

            // Parameter values are cleaned here too, so "1/2" becomes "12"; an unmatched "<" or
            // ">" left in the template is removed as well.
            text = InvalidChars.Replace(text, string.Empty);
            // Windows drops trailing dots and spaces from file names.
            text = text.Trim().TrimEnd('.', ' ');
            // The sheet number is cleaned the same way but not trimmed of dots.
            if (text.Length == 0)
                text = InvalidChars.Replace(item.Number, string.Empty).Trim();
            return text.Length == 0 ? "Лист" : text;
        }

        /// <summary>
        /// Takes the union over every sheet, so a name that exists only on some sheets is still
        /// offered.
        /// </summary>
        public List<string> GetSheetParameterNames(Document document) =>
            Names(new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).ToElements());

        public List<string> GetProjectParameterNames(Document document) =>
            Names(new[] { document.ProjectInformation });

        /// <summary>
        /// Lists instance and type parameter names together, since Values lets instance values fall
        /// back to the type's. Types are reached through instances, so only types that have an
        /// instance count.
        /// </summary>
        public List<string> GetTitleBlockParameterNames(Document document)
        {
            var instances = new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType()
                .ToElements();
            var types = instances.Select(i => document.GetElement(i.GetTypeId())).Where(t => t != null);
            return Names(instances.Concat(types).Distinct());
        }

        /// <summary>
        /// Returns the model's own sheet sets plus the sets saved for this model, sorted naturally
        /// by name so both kinds mix. IsOwn tells them apart, and only sets marked own are saved
        /// back.
        /// </summary>
        public List<SheetSelectionSet> GetSheetSets(Document document)
        {
            var sets = new List<SheetSelectionSet>();
            foreach (var set in new FilteredElementCollector(document).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>())
            {
                // Only sheets inside a model set are kept, since OfType drops other views. Sets
                // record sheet numbers, not ids.
                sets.Add(new SheetSelectionSet
                {
                    Name = set.Name,
                    SheetNumbers = set.Views.OfType<ViewSheet>().Select(s => s.SheetNumber).ToList(),
                    IsOwn = false
                });
            }

            // Looks up own sets by the model's path, or by its title while the model is unsaved.
            // IsOwn is set again after loading rather than taken from the file.
            if (ReadSets().TryGetValue(DocumentKey(document), out var own))
                sets.AddRange(own.Select(s => { s.IsOwn = true; return s; }));
            return sets.OrderBy(s => s.Name, NaturalComparer.Instance).ToList();
        }

        /// <summary>
        /// Reads the whole file, replaces this model's entry with its own sets only, and writes it
        /// back; entries of other models are kept.
        /// </summary>
        public void SaveOwnSheetSets(Document document, IReadOnlyList<SheetSelectionSet> sets)
        {
            var all = ReadSets();
            all[DocumentKey(document)] = sets.Where(s => s.IsOwn).ToList();
            Directory.CreateDirectory(_folder);
            File.WriteAllText(SetsPath, JsonSerializer.Serialize(all, JsonOptions));
        }

        /// <summary>
        /// Lists the names of the DWG export setups stored in the model; ExportDwg looks one up by
        /// that name.
        /// </summary>
        public List<string> GetDwgExportSetupNames(Document document) =>
            BaseExportOptions.GetPredefinedSetupNames(document).OrderBy(n => n, NaturalComparer.Instance).ToList();

        /// <summary>
        /// Rewrites FileName on every item through UpdateFileNamePreviews. Entries come format by
        /// format, each in item order, with the combined PDF last; Export relies on that order,
        /// because the merge needs the per-sheet PDFs made before it.
        /// </summary>
        public List<PlannedExportFile> GetPlannedFiles(Document document, IReadOnlyList<SheetExportItem> items, ExportSettings settings)
        {
            UpdateFileNamePreviews(items, settings.FileNameTemplate, settings.RemoveInvisibleUnicode);

            var planned = new List<PlannedExportFile>();
            // Distinct keeps a format listed twice from planning every file twice.
            foreach (var format in settings.Formats.Distinct())
            {
                foreach (var item in items)
                {
                    // Both formats use the same FileName; only the extension and, with ByFormat,
                    // the subfolder differ.
                    var path = Path.Combine(Folder(settings, format, item), item.FileName + Extension(format));
                    planned.Add(new PlannedExportFile { Item = item, Format = format, Path = path, Exists = File.Exists(path) });
                }
            }

            if (settings.Formats.Contains(ExportFormat.Pdf) && !string.IsNullOrWhiteSpace(settings.CombinedTemplate) && items.Count > 0)
            {
                // Sheet and title-block tokens in the combined template take the first item's
                // values. The file goes to the main folder whatever the subfolder mode, and it has
                // no item.
                var name = PreviewFileName(items[0], settings.CombinedTemplate, settings.RemoveInvisibleUnicode);
                var path = Path.Combine(settings.Folder, name + ".pdf");
                // Exists is read at planning time, and Target uses it to decide whether to
                // replace, number or skip.
                planned.Add(new PlannedExportFile { Item = null, Format = ExportFormat.Pdf, Path = path, Exists = File.Exists(path) });
            }
            return planned;
        }

        public ExportResult Export(Document document, IReadOnlyList<SheetExportItem> items, ExportSettings settings, IProgress<ExportProgress> progress = null)
        {
            var result = new ExportResult();
            var planned = GetPlannedFiles(document, items, settings);
            // Seeded with every planned path, so a numbered name chosen for an existing file
            // cannot land on a path that another planned file will write.
            var taken = new HashSet<string>(planned.Select(p => p.Path), StringComparer.OrdinalIgnoreCase);
            // Records the per-sheet PDFs written in this run; the printer route of the combined
            // export merges these files.
            var sheetPdfs = new Dictionary<SheetExportItem, string>();
            var done = 0;

            foreach (var file in planned)
            {
                // Progress is reported before each file, counting the files already handled. With
                // 3 planned files it reports 0, 1 and 2 with names, then 3 with an empty name.
                progress?.Report(new ExportProgress(done, planned.Count, Path.GetFileName(file.Path)));
                done++;

                // A null target means the file exists and the mode keeps the old one.
                var target = Target(file, settings.ExistingFilesMode, taken);
                if (target == null)
                {
                    result.Skipped.Add(Path.GetFileName(file.Path));
                    continue;
                }

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (file.IsCombined)
                        ExportCombined(document, items, settings, target, sheetPdfs);
                    else if (file.Format == ExportFormat.Dwg)
                        ExportDwg(document, file.Item, settings, target);
                    else
                    {
                        ExportPdf(document, file.Item, settings, target);
                        // Only PDFs actually written are recorded. A skipped or failed sheet is
                        // absent, so a later printer-route combined export throws and names that
                        // sheet.
                        sheetPdfs[file.Item] = target;
                    }
                    // Records the final path, which under AddNumber can differ from the planned
                    // one.
                    result.CreatedFiles.Add(target);
                }
                catch (Exception ex)
                {
                    // The combined entry has no item, so its file name labels the issue.
                    result.Issues.Add(new ExportIssue(file.Item?.Label ?? Path.GetFileName(file.Path), ex.Message));
                }
            }

            progress?.Report(new ExportProgress(done, planned.Count, string.Empty));
            return result;
        }

        public List<string> GetInstalledPdfPrinters()
        {
            // The printers of this user are the value names of the Devices key; only the PDF
            // printers the export can configure are offered.
            try
            {
                // Off Windows, registry access throws PlatformNotSupportedException, which yields
                // an empty list, and a missing key also gives none. Other exceptions reach the
                // caller.
                using var devices = Registry.CurrentUser?.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Devices");
                return (devices?.GetValueNames() ?? Array.Empty<string>())
                    .Where(PdfPrinterConfiguratorFactory.IsSupported)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (PlatformNotSupportedException)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Reads the printer's forms once per call and gives each item the name of a fitting form,
        /// or null. FormMissing is set only for items of known size with no fitting form.
        /// </summary>
        public void ResolveFormats(IReadOnlyList<SheetExportItem> items, string printerName)
        {
            var sizes = PrinterForms.GetPaperSizes(printerName);
            foreach (var item in items)
            {
                var match = item.WidthMm > 0 && item.HeightMm > 0 ? PrinterForms.Match(sizes, item.WidthMm, item.HeightMm) : null;
                item.FormName = match?.Name;
                item.FormMissing = item.WidthMm > 0 && item.HeightMm > 0 && match == null;
            }
        }

        /// <summary>
        /// Adds one form per distinct missing size and returns how many were added. A failure is
        /// recorded in errors and does not stop the other sizes.
        /// </summary>
        public int AddMissingFormats(IReadOnlyList<SheetExportItem> items, string printerName, out List<string> errors)
        {
            errors = new List<string>();
            var added = 0;
            // Each size is put as long side and short side first, so sheets of 841x594 and 594x841
            // share one form, "LorroFen 594x841".
            foreach (var size in items.Where(i => i.FormMissing)
                         .Select(i => (Long: Math.Max(i.WidthMm, i.HeightMm), Short: Math.Min(i.WidthMm, i.HeightMm)))
                         .Distinct())
            {
                // Forms are registered portrait; Match compares sides regardless of orientation.
                var name = $"LorroFen {size.Short}x{size.Long}";
                try
                {
                    PrinterForms.AddForm(printerName, name, size.Short, size.Long);
                    added++;
                }
                catch (Exception ex)
                {
                    errors.Add(ex.Message);
                }
            }

            // Matches the items again so FormName picks up the new forms.
            if (added > 0) ResolveFormats(items, printerName);
            return added;
        }

        /// <summary>
        /// Returns defaults on a missing or broken file instead of throwing. Afterwards there is at
        /// least one profile, and ActiveProfile names one that exists.
        /// </summary>
        public ExportSettingsStore LoadSettingsStore()
        {
            ExportSettingsStore store = null;
            try
            {
                if (File.Exists(StorePath))
                    store = JsonSerializer.Deserialize<ExportSettingsStore>(File.ReadAllText(StorePath), JsonOptions);
            }
            catch (Exception)
            {
                // An unreadable file starts over from the defaults rather than closing the window.
            }

            store ??= new ExportSettingsStore();
            if (store.Profiles.Count == 0)
                store.Profiles[ExportSettingsStore.DefaultProfile] = new ExportSettings();
            // A null or unknown active profile falls back to the first key in dictionary order.
            if (!store.Profiles.ContainsKey(store.ActiveProfile ?? string.Empty))
                store.ActiveProfile = store.Profiles.Keys.First();
            return store;
        }

        /// <summary>
        /// Overwrites the whole file, creating the folder first because the constructor does not.
        /// </summary>
        public void SaveSettingsStore(ExportSettingsStore store)
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(StorePath, JsonSerializer.Serialize(store, JsonOptions));
        }

        private static void ExportPdf(Document document, SheetExportItem item, ExportSettings settings, string target)
        {
            if (string.IsNullOrWhiteSpace(settings.PdfPrinter))
            {
                // A "combined" export of one sheet is the host's way to write it under a name of our choosing.
                var folder = Path.GetDirectoryName(target);
                var options = new PDFExportOptions
                {
                    Combine = true,
                    FileName = Path.GetFileNameWithoutExtension(target),
                    ColorDepth = ColorDepth(settings.ColorMode),
                    PaperFormat = ExportPaperFormat.Default
                };
                // Deleting first lets the check after the export tell a new file from an old one
                // with the same name.
                if (File.Exists(target)) File.Delete(target);
                // The code expects Revit to write exactly the target path; the check below throws
                // otherwise.
                document.Export(folder, new List<ElementId> { item.SheetId }, options);
                if (!File.Exists(target))
                    throw new IOException("Revit не создал файл PDF.");
                return;
            }

            PrintPdf(document, item, settings, target);
        }

        /// <summary>
        /// Prints the sheet on a PDF printer: the printer is set to save silently into an empty
        /// staging folder, the sheet is printed at its own form, and the PDF that appears there is
        /// moved to the target. Printers name the file after the print job, so the staging folder,
        /// not the name, identifies the result.
        /// </summary>
        private static void PrintPdf(Document document, SheetExportItem item, ExportSettings settings, string target)
        {
            // Fails early if the sheet is gone from the model or no configurator exists for the
            // printer.
            var sheet = document.GetElement(item.SheetId) as ViewSheet
                ?? throw new InvalidOperationException("Лист не найден в модели.");
            var configurator = PdfPrinterConfiguratorFactory.Create(settings.PdfPrinter)
                ?? throw new InvalidOperationException($"Принтер «{settings.PdfPrinter}» не поддерживается.");

            // Uses a fresh GUID folder for each sheet, so leftovers of earlier runs cannot be
            // taken for this sheet's PDF.
            var staging = Path.Combine(Path.GetTempPath(), "LorroFen", "ExportStaging", Guid.NewGuid().ToString("N"));
            var stagingName = "sheet";
            Directory.CreateDirectory(staging);
            try
            {
                // A SlackPdfPrinterConfigurator also gets the sheet size when it is known; any
                // other configurator, or an unknown size, uses plain Configure.
                var slack = configurator as SlackPdfPrinterConfigurator;
                if (slack != null && item.WidthMm > 0 && item.HeightMm > 0)
                    slack.ConfigureWithDimensions(staging, stagingName, item.WidthMm, item.HeightMm);
                else
                    configurator.Configure(staging, stagingName);

                var print = document.PrintManager;
                print.SelectNewPrintDriver(settings.PdfPrinter);
                print.PrintRange = PrintRange.Current;
                print.CombinedFile = false;
                // The Slack printer converts what Revit spools to its input file; the others save
                // the PDF themselves where they were just set to.
                print.PrintToFile = slack != null;
                if (slack != null) print.PrintToFileName = slack.SpoolFilePath;

                var parameters = print.PrintSetup.CurrentPrintSetting.PrintParameters;
                // Uses the form chosen by ResolveFormats; if no paper size has that name, the
                // current paper stays.
                var paper = print.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => p.Name == item.FormName);
                if (paper != null) parameters.PaperSize = paper;
                // A sheet wider than tall, a square one and an unknown 0x0 one all print
                // landscape.
                parameters.PageOrientation = item.WidthMm >= item.HeightMm ? PageOrientationType.Landscape : PageOrientationType.Portrait;
                // A fixed 100 % zoom prints the sheet at its real size on a form of that size.
                parameters.ZoomType = ZoomType.Zoom;
                parameters.Zoom = 100;
                parameters.ColorDepth = ColorDepth(settings.ColorMode);
                print.Apply();

                if (!print.SubmitPrint(sheet))
                    throw new InvalidOperationException("Revit не отправил лист на печать.");

                // Waits at the configurator's DirectOutputPath if it has one, otherwise for any
                // PDF in the staging folder.
                var produced = WaitForPdf(staging, slack?.DirectOutputPath)
                    ?? throw new TimeoutException($"Принтер «{settings.PdfPrinter}» не сохранил PDF за {PrinterTimeout.TotalSeconds:0} с.");
                // File.Move throws if the destination exists, so an existing target is deleted
                // first.
                if (File.Exists(target)) File.Delete(target);
                File.Move(produced, target);
            }
            finally
            {
                // Runs on success and on failure alike. A staging folder still locked is left in
                // the temp path, so no cleanup error hides the real one.
                configurator.Restore();
                try { Directory.Delete(staging, true); } catch (IOException) { }
            }
        }

        /// <summary>The first PDF saved into the staging folder (or at the direct path), once its writer lets go of it.</summary>
        private static string WaitForPdf(string staging, string directPath)
        {
            // Polls every 250 ms until PrinterTimeout, which means about 240 checks with the 60 s
            // limit.
            var until = DateTime.UtcNow + PrinterTimeout;
            while (DateTime.UtcNow < until)
            {
                // The direct path wins when it is set and exists; otherwise the first PDF in
                // staging is taken, whatever its name.
                var file = directPath != null && File.Exists(directPath)
                    ? directPath
                    : Directory.EnumerateFiles(staging, "*.pdf").FirstOrDefault();
                if (file != null)
                {
                    try
                    {
                        // Opening with FileShare.None fails while the printer still holds the
                        // file, so a half-written PDF is never returned.
                        using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                        return file;
                    }
                    catch (IOException)
                    {
                        // Still being written.
                    }
                }
                Thread.Sleep(250);
            }
            // A null result makes PrintPdf throw a TimeoutException.
            return null;
        }

        private static void ExportDwg(Document document, SheetExportItem item, ExportSettings settings, string target)
        {
            // Uses the named setup, or default options when no name is set or the lookup returns
            // null.
            var options = (string.IsNullOrWhiteSpace(settings.DwgSetupName) ? null : DWGExportOptions.GetPredefinedOptions(document, settings.DwgSetupName))
                          ?? new DWGExportOptions();
            // Views on the sheet are bound into the one file instead of coming as separate xrefs.
            options.MergedViews = true;
            // Deletes first and checks afterwards, as the Revit PDF route does, so the check
            // proves a new file.
            if (File.Exists(target)) File.Delete(target);
            document.Export(Path.GetDirectoryName(target), Path.GetFileNameWithoutExtension(target), new List<ElementId> { item.SheetId }, options);
            if (!File.Exists(target))
                throw new IOException("Revit не создал файл DWG.");
        }

        /// <summary>
        /// The combined PDF, pages in tree order or by sheet number: through the host's combined
        /// export, or, with a PDF printer, by joining the sheets' printed PDFs.
        /// </summary>
        private static void ExportCombined(Document document, IReadOnlyList<SheetExportItem> items, ExportSettings settings, string target,
            Dictionary<SheetExportItem, string> sheetPdfs)
        {
            // ByNumber sorts naturally by number; otherwise pages follow the order of the items
            // passed in.
            var ordered = settings.CombinedPageOrder == CombinedPageOrder.ByNumber
                ? items.OrderBy(i => i.Number, NaturalComparer.Instance).ToList()
                : items.ToList();

            // Deleting first keeps the final existence check from being met by an older file.
            if (File.Exists(target)) File.Delete(target);
            if (string.IsNullOrWhiteSpace(settings.PdfPrinter))
            {
                document.Export(Path.GetDirectoryName(target), ordered.Select(i => i.SheetId).ToList(), new PDFExportOptions
                {
                    Combine = true,
                    FileName = Path.GetFileNameWithoutExtension(target),
                    ColorDepth = ColorDepth(settings.ColorMode),
                    PaperFormat = ExportPaperFormat.Default
                });
            }
            else
            {
                // Every sheet must have a PDF from this run. All missing labels are reported in
                // one exception and nothing is merged.
                var missing = ordered.Where(i => !sheetPdfs.ContainsKey(i)).Select(i => i.Label).ToList();
                if (missing.Count > 0)
                    throw new InvalidOperationException("Нет PDF листов: " + string.Join(", ", missing));
                // Merges the per-sheet files in page order and writes the resulting bytes to the
                // target.
                File.WriteAllBytes(target, PdfMerger.Merge(ordered.Select(i => sheetPdfs[i]).ToArray()));
            }

            if (!File.Exists(target))
                throw new IOException("Объединённый PDF не создан.");
        }

        /// <summary>
        /// Where a planned file goes given the existing-files mode: its own path, a numbered free
        /// path, or null to skip it. Ask reaching here (nobody answered) keeps the old file.
        /// </summary>
        private static string Target(PlannedExportFile file, ExistingFilesMode mode, HashSet<string> taken)
        {
            // A file that does not exist keeps its planned path in every mode.
            if (!file.Exists) return file.Path;
            switch (mode)
            {
                case ExistingFilesMode.Replace:
                    return file.Path;
                // If "A-101.pdf" and "A-101 (2).pdf" both exist, the result is "A-101 (3).pdf".
                // taken.Add both checks and reserves the name, so two planned files cannot get the
                // same number.
                case ExistingFilesMode.AddNumber:
                    var folder = Path.GetDirectoryName(file.Path);
                    var name = Path.GetFileNameWithoutExtension(file.Path);
                    var extension = Path.GetExtension(file.Path);
                    for (var n = 2; ; n++)
                    {
                        var candidate = Path.Combine(folder, $"{name} ({n}){extension}");
                        if (!File.Exists(candidate) && taken.Add(candidate)) return candidate;
                    }
                default:
                    return null;
            }
        }

        private static string Folder(ExportSettings settings, ExportFormat format, SheetExportItem item)
        {
            switch (settings.SubfolderMode)
            {
                case SubfolderMode.ByFormat:
                    return Path.Combine(settings.Folder, format == ExportFormat.Dwg ? "DWG" : "PDF");
                case SubfolderMode.ByGroup:
                    // With ByGroup, Groups ["Plans", "Level 1"] put the file in Folder\Plans\Level
                    // 1. Folder names are cleaned like file names, and empty ones are dropped, so
                    // a folder named "?" adds no level.
                    var parts = item.Groups.Select(g => InvalidChars.Replace(g, string.Empty).Trim().TrimEnd('.'))
                        .Where(g => g.Length > 0);
                    return Path.Combine(new[] { settings.Folder }.Concat(parts).ToArray());
                default:
                    return settings.Folder;
            }
        }

        private static string Extension(ExportFormat format) => format == ExportFormat.Dwg ? ".dwg" : ".pdf";

        /// <summary>
        /// Any mode other than gray scale or black line prints in colour.
        /// </summary>
        private static ColorDepthType ColorDepth(PdfColorMode mode) => mode switch
        {
            PdfColorMode.GrayScale => ColorDepthType.GrayScale,
            PdfColorMode.BlackLine => ColorDepthType.BlackLine,
            _ => ColorDepthType.Color
        };

        /// <summary>Zero-width and other format characters, which show nothing yet make names differ.</summary>
        private static bool IsInvisible(char c) =>
            CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format;

        /// <summary>Parameter values by name: the element's own, then its type's for names it lacks.</summary>
        private static Dictionary<string, string> Values(Element element, Element type)
        {
            // Keys ignore case, and the element is read before its type, so an instance value wins
            // and the type only fills names the instance lacks. Within one element, the first
            // parameter of a name also wins.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in new[] { element, type })
            {
                if (source == null) continue;
                foreach (Parameter parameter in source.Parameters)
                {
                    var name = parameter.Definition?.Name;
                    if (string.IsNullOrEmpty(name) || values.ContainsKey(name)) continue;
                    // Text parameters give their raw string, and others give Revit's formatted
                    // value string with units. Null becomes empty.
                    values[name] = (parameter.StorageType == StorageType.String ? parameter.AsString() : parameter.AsValueString()) ?? string.Empty;
                }
            }
            return values;
        }

        /// <summary>
        /// Returns distinct names across all elements, ignoring case, sorted in the current culture
        /// for display.
        /// </summary>
        private static List<string> Names(IEnumerable<Element> elements) =>
            elements.SelectMany(e => e.Parameters.Cast<Parameter>())
                .Select(p => p.Definition?.Name)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

        /// <summary>Own sheet sets belong to a model: its path, or its title while it is unsaved.</summary>
        private static string DocumentKey(Document document) =>
            string.IsNullOrEmpty(document.PathName) ? document.Title : document.PathName;

        /// <summary>
        /// A missing or unreadable file, or one holding null, gives an empty map; no exception
        /// reaches the caller.
        /// </summary>
        private Dictionary<string, List<SheetSelectionSet>> ReadSets()
        {
            try
            {
                if (File.Exists(SetsPath))
                    return JsonSerializer.Deserialize<Dictionary<string, List<SheetSelectionSet>>>(File.ReadAllText(SetsPath), JsonOptions)
                           ?? new Dictionary<string, List<SheetSelectionSet>>();
            }
            catch (Exception)
            {
                // An unreadable file counts as no own sets.
            }
            return new Dictionary<string, List<SheetSelectionSet>>();
        }

        /// <summary>Orders "2" before "10" and "А-2" before "А-10": digit runs compare as numbers.</summary>
        private sealed class NaturalComparer : IComparer<string>
        {
            /// <summary>
            /// The comparer holds no state, so one shared instance serves every sort.
            /// </summary>
            public static readonly NaturalComparer Instance = new();

            /// <summary>
            /// Treats nulls as empty strings. Digit runs compare as numbers without parsing:
            /// leading zeros are stripped, the shorter run is smaller, and runs of equal length
            /// compare ordinally, so long runs cannot overflow. For "А-2" against "А-10", "А-"
            /// matches and "2" is shorter than "10", which gives a negative result.
            /// </summary>
            public int Compare(string x, string y)
            {
                x ??= string.Empty;
                y ??= string.Empty;
                int i = 0, j = 0;
                while (i < x.Length && j < y.Length)
                {
                    if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                    {
                        var si = i; while (i < x.Length && char.IsDigit(x[i])) i++;
                        var sj = j; while (j < y.Length && char.IsDigit(y[j])) j++;
                        // Leading zeros do not count, so "007" and "7" compare equal and
                        // comparison goes on after them. Strings that differ only this way return
                        // 0 and keep their input order under OrderBy.
                        var a = x[si..i].TrimStart('0');
                        var b = y[sj..j].TrimStart('0');
                        var c = a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
                        if (c != 0) return c;
                    }
                    else
                    {
                        // Other characters compare one at a time, ignoring case in the current
                        // culture.
                        var c = string.Compare(x[i].ToString(), y[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
                        if (c != 0) return c;
                        i++; j++;
                    }
                }
                // When one string runs out, the one with less left sorts first, so "A1" comes
                // before "A1b".
                return (x.Length - i).CompareTo(y.Length - j);
            }
        }
    }
}
