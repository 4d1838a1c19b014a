/*
 * Tests the customer standards: the loader's checks on the JSON, the store's fallback to a stored
 * copy, the editor's save round-trip, rename planning, and drafting a standard from an AI answer.
 * Each test points StandardStore's folder and AiSettings' path into its own temporary folder, and
 * Dispose sets them back and deletes the folder.
 */
using LorroFen.Core.ModelAudit;
using LorroFen.Core.Standards;
using LorroFen.Services.BIM.Standards;
using LorroFen.Stubs.AiService;
using LorroFen.ViewModels.BIM.Standards;

namespace LorroFen.Tests.Plus;

public class StandardsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lorrofen-std").FullName;

    public StandardsTests()
    {
        StandardStore.FolderOverride = Path.Combine(_dir, "Standards");
        AiSettings.PathOverride = Path.Combine(_dir, "ai.json");
    }

    public void Dispose()
    {
        StandardStore.FolderOverride = "";
        AiSettings.PathOverride = "";
        Directory.Delete(_dir, true);
    }

    private const string Eir = """
        // Стандарт заказчика, ред. 2
        {
          "format": "LorroFen.Standard", "version": 1, "name": "EIR ОВ",
          "groups": [ { "title": "Имена", "checks": [
            { "id": "views", "type": "name", "title": "Виды", "target": "views", "pattern": "ОВ_{*}" },
            { "id": "views", "type": "name", "title": "Повтор", "target": "views", "pattern": "ОВ_{*}" },
            { "id": "fmt", "type": "valueFormat", "title": "Марка", "parameters": [ "Марка" ], "allowed": "[" },
            { "id": "odd", "type": "colours", "title": "?" },
            { "id": "ws", "type": "worksets", "title": "Наборы", "requiredWorksets": [ "ОВ" ], "todo": "какие наборы для связей" }
          ] } ]
        }
        """;

    [Fact]
    public void Loader_BlocksChecksItCannotRun_AndKeepsTheRest()
    {
        var load = StandardLoader.Load(Eir);

        Assert.NotNull(load.Standard);
        // The repeat, the broken regex and the unknown type are blocked by their raw ids.
        Assert.Equal(new[] { "fmt", "odd", "views" }, load.BlockedChecks.OrderBy(x => x));
        var todo = Assert.Single(load.Issues, i => i.Level == IssueLevel.Todo);
        Assert.Equal(9, todo.Line);
        Assert.Contains(load.Issues, i => i.Level == IssueLevel.Error && i.Message.Contains("регулярн"));

        // A different format or version 2 yields no standard, and text that is not valid JSON
        // reports errors.
        Assert.Null(StandardLoader.Load("{ \"format\": \"other\" }").Standard);
        Assert.Null(StandardLoader.Load("{ \"format\": \"LorroFen.Standard\", \"version\": 2 }").Standard);
        Assert.True(StandardLoader.Load("{ broken").HasErrors);
    }

    [Fact]
    public void Store_ReadsTheModelsCopy_WhenThePathIsGone()
    {
        var copies = new Dictionary<string, string>();
        string source = Path.Combine(_dir, "eir.json");
        File.WriteAllText(source, Eir);
        // Import is given the copies dictionary; after the source file is deleted, Read still
        // finds the standard by the link's Key.
        var link = StandardStore.Import(source, [], copies);
        File.Delete(source);

        var moved = new StandardLink { Key = link.Key, Path = source };
        var read = StandardStore.Read(moved, copies);
        Assert.Equal("EIR ОВ", read.Title);
        // The scoped id never parses as a built-in check.
        Assert.Null(AuditCatalog.Find(read.CheckId(read.Standard!.Groups[0].Checks[0])));

        // A key with no stored copy and a missing path gives no standard and an error.
        var missing = StandardStore.Read(new StandardLink { Key = "нет", Path = source }, copies);
        Assert.Null(missing.Standard);
        Assert.True(missing.Load.HasErrors);
    }

    [Fact]
    public void Editor_SavesAStandardThatLoadsBack_WithItsHeader()
    {
        string path = Path.Combine(_dir, "eir.json");
        File.WriteAllText(path, Eir);
        var loaded = StandardStore.Read(new StandardLink { Key = "eir", Path = path }, []);
        // The header is the leading comment of the loaded text, passed on so the saved file keeps
        // it.
        var editor = new StandardEditorViewModel(loaded.Standard, path, StandardWriter.HeaderOf(loaded.Text));

        editor.Current = editor.Nodes.OfType<GroupEditNode>().First();
        // The argument is the check type; the new check becomes Current.
        editor.AddCheckCommand.Execute("requiredParameters");
        var node = Assert.IsType<CheckNode>(editor.Current);
        node.Check.Rows.Add(new RequiredParameterRow { Categories = { "OST_PipeCurves" }, Parameter = "ADSK_Марка" });
        // The semicolon-separated text is split into the filter's category list, as checked after
        // saving.
        node.FilterCategories = "OST_PipeCurves; OST_DuctCurves";
        // The check's fields were changed directly, so Touch is called afterwards and Changes then
        // lists the addition.
        editor.Touch();
        Assert.Contains(editor.Changes, c => c.Kind == "added");
        editor.SaveCommand.Execute(null);

        Assert.False(editor.IsDirty);
        string text = File.ReadAllText(path);
        Assert.Contains("// Стандарт заказчика, ред. 2", text);
        var again = StandardLoader.Load(text).Standard!;
        var check = again.Groups[0].Checks.Single(c => c.Type == "requiredParameters");
        // The new check's id is its type name.
        Assert.Equal("requiredParameters", check.Id);
        Assert.Equal("ADSK_Марка", check.Rows.Single().Parameter);
        Assert.Equal(["OST_PipeCurves", "OST_DuctCurves"], check.Filter.Categories);
    }

    [Fact]
    public void RenamePlan_AFailedRenameKeepsItsName_SoNoOtherItemIsGivenIt()
    {
        // Item 2 asks for B to become A while item 1 asks for A to become C, and C already exists.
        var plan = RenamePlanner.Plan(
            [new RenameRequest { Id = 2, Scope = "views", Current = "B", Target = "A" },
             new RenameRequest { Id = 1, Scope = "views", Current = "A", Target = "C" }],
            new Dictionary<string, IEnumerable<string>> { ["views"] = ["A", "B", "C"] });

        // C is taken, so A stays, and B cannot have it.
        Assert.All(plan.Outcomes, o => Assert.Null(o.Final));
        Assert.Empty(plan.Steps);
    }

    [Fact]
    public async Task AiAnswer_DraftsAStandardFromTheEir_AndTheEditorTakesItIn()
    {
        // A local test server stands in for the AI service; its Url is saved to the overridden
        // settings path.
        using var server = new AiServer();
        new AiSettings { Url = server.Url }.Save();
        var editor = new StandardEditorViewModel(new StandardFile { Name = "Черновик" }, Path.Combine(_dir, "new.json"));
        var ai = new AiAnswerViewModel(editor.Current)
        {
            Key = "key-1",
            Source = "Требования к модели ОВ.\nВ модели должны быть рабочие наборы «ОВ_Воздуховоды» и «ОВ_Оборудование».\n" +
                     "У воздуховодов заполняется параметр «ADSK_Наименование».",
        };

        await ai.RunCommand.ExecuteAsync(null);
        // The window cancels on every close; a received answer stays.
        ai.Cancel();

        var result = Assert.IsType<StandardFile>(ai.Result);
        // A single request reached the server.
        Assert.Equal(1, server.Requests);
        // The key entered above is stored and read back by a new view model.
        Assert.Equal("key-1", new AiAnswerViewModel(null).StoredKey);
        // The answer adds a worksets check with the two named worksets and a required parameter
        // for ducts; Source is expected to be the first line of the input text.
        editor.ApplyAnswer(ai.Result, ai.Text);
        var checks = editor.Standard.Groups.SelectMany(g => g.Checks).ToList();
        Assert.Equal(["ОВ_Воздуховоды", "ОВ_Оборудование"], checks.Single(c => c.Type == "worksets").RequiredWorksets);
        Assert.Equal("OST_DuctCurves", checks.Single(c => c.Type == "requiredParameters").Rows.Single().Categories.Single());
        Assert.Equal("Требования к модели ОВ.", editor.Standard.Source);
        Assert.True(editor.IsDirty);

        // A wrong address or a refused key leaves no result and says why.
        var refused = new AiAnswerViewModel(null) { Key = "", Source = "текст" };
        await refused.RunCommand.ExecuteAsync(null);
        Assert.Null(refused.Result);
        Assert.Contains("ключ", refused.Status);
    }
}
