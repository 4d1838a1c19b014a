// Stand-in for the Revit API (RevitAPI.dll): the family editor adding a shared parameter to a family,
// loading the edited family back into its project, and saving a family document to a file. The file is
// the plain-text placeholder that stands in for an .rfa here (see Family.nonmod.cs):
//   Type: <type name>            (one line per type)
//   Parameter: <name>; Text|Number|Integer; Instance|Type
using System.IO;

namespace Autodesk.Revit.DB;

public partial class FamilyParameter
{
    public bool IsInstance { get; internal set; } = true;

    public StorageType StorageType { get; internal set; } = StorageType.String;
}

public partial class FamilyManager
{
    public FamilyParameter get_Parameter(string name) =>
        Parameters.FirstOrDefault(p => p.Definition.Name == name);

    /// <summary>Adds a shared parameter to the family; refused when the family has one of that name.</summary>
    public FamilyParameter AddParameter(ExternalDefinition familyDefinition, ForgeTypeId groupTypeId, bool isInstance)
    {
        Owner?.EnsureModifiable();
        if (familyDefinition == null || get_Parameter(familyDefinition.Name) != null)
            throw new Exceptions.ArgumentException("The family already has a parameter of this name.");
        var parameter = new FamilyParameter(familyDefinition.Name)
        {
            IsInstance = isInstance,
            StorageType = SpecCheckStorage.Of(familyDefinition.GetDataType()),
        };
        Parameters.Add(parameter);
        Owner?.Changed(() => Parameters.Remove(parameter));
        return parameter;
    }
}

internal static class SpecCheckStorage
{
    /// <summary>How a value of the spec is stored: text (an empty spec), integer (and yes/no) or double.</summary>
    internal static StorageType Of(ForgeTypeId spec) =>
        spec == null || spec.TypeId.Length == 0 ? StorageType.String
        : spec == SpecTypeId.Int.Integer || spec == SpecTypeId.Boolean.YesNo ? StorageType.Integer
        : StorageType.Double;
}

public class SaveAsOptions
{
    public bool OverwriteExistingFile { get; set; }
}

public partial class Document
{
    /// <summary>
    /// Loads this family document into a project. The host does this in its own transaction, so the
    /// project must have none open. A family of the same name is offered to the options; the
    /// parameters the family document has and the family lacks reach the family, its types (type
    /// parameters) and its placed instances (instance parameters), whose values stay as they are.
    /// </summary>
    public Family LoadFamily(Document targetDocument, IFamilyLoadOptions familyLoadOptions)
    {
        if (!IsFamilyDocument) throw new Exceptions.InvalidOperationException("Only a family document loads into a project.");
        if (targetDocument == null || targetDocument.IsFamilyDocument) throw new Exceptions.ArgumentException("The target is not a project.");
        if (targetDocument.IsModifiable) throw new Exceptions.InvalidOperationException("The target document is modifiable: a transaction is open.");

        var family = targetDocument.Elements.OfType<Family>().FirstOrDefault(f => f.Name == Title);
        var instances = targetDocument.Elements.OfType<FamilyInstance>().Where(i => family != null && i.Symbol?.Family == family).ToList();
        if (family != null && !familyLoadOptions.OnFamilyFound(instances.Count > 0, out _)) return null;

        using var transaction = new Transaction(targetDocument, "Load family");
        transaction.Start();
        if (family == null)
        {
            family = targetDocument.AddElement(new Family(), BuiltInCategory.INVALID);
            family.Name = Title;
        }
        var symbols = targetDocument.Elements.OfType<FamilySymbol>().Where(s => s.Family == family).ToList();
        foreach (var parameter in FamilyManager?.Parameters ?? [])
        {
            var name = parameter.Definition.Name;
            if (parameter.IsInstance)
            {
                if (family.InstanceParameters.Any(p => p.Name == name)) continue;
                family.InstanceParameters.Add((name, parameter.StorageType));
                foreach (var instance in instances.Where(i => i.LookupParameter(name) == null))
                    instance.AddParameter(name, parameter.StorageType);
            }
            else
            {
                foreach (var symbol in symbols.Where(s => s.LookupParameter(name) == null))
                    symbol.AddParameter(name, parameter.StorageType);
            }
        }
        transaction.Commit();
        return family;
    }

    /// <summary>Saves the document to a file: for a family, its types and parameters.</summary>
    public void SaveAs(string filepath, SaveAsOptions options)
    {
        if (File.Exists(filepath) && options?.OverwriteExistingFile != true)
            throw new Exceptions.InvalidOperationException($"The file '{filepath}' exists.");
        var lines = new List<string>();
        if (FamilyManager != null)
        {
            lines.AddRange(FamilyManager.Types.Select(t => "Type: " + t.Name));
            lines.AddRange(FamilyManager.Parameters.Select(p =>
                $"Parameter: {p.Definition.Name}; {Word(p.StorageType)}; {(p.IsInstance ? "Instance" : "Type")}"));
        }
        File.WriteAllLines(filepath, lines);
        PathName = filepath;
        Title = Path.GetFileNameWithoutExtension(filepath);
    }

    /// <summary>Opens a saved family file as a family document.</summary>
    internal static Document OpenFamilyFile(string filepath)
    {
        if (!File.Exists(filepath)) throw new Exceptions.ArgumentException($"The file '{filepath}' does not exist.");
        var document = new Document
        {
            IsFamilyDocument = true,
            PathName = filepath,
            Title = Path.GetFileNameWithoutExtension(filepath),
        };
        var parameters = new List<FamilyParameter>();
        foreach (var line in File.ReadAllLines(filepath).Where(l => l.StartsWith("Parameter:")))
        {
            var cells = line.Substring("Parameter:".Length).Split(';').Select(c => c.Trim()).ToArray();
            parameters.Add(new FamilyParameter(cells[0])
            {
                StorageType = cells.Length > 1 && cells[1] == "Number" ? StorageType.Double
                    : cells.Length > 1 && cells[1] == "Integer" ? StorageType.Integer : StorageType.String,
                IsInstance = cells.Length < 3 || cells[2] != "Type",
            });
        }
        document.SetFamilyManager(new FamilyManager(parameters) { Owner = document });
        return document;
    }

    private static string Word(StorageType storage) => storage switch
    {
        StorageType.Double => "Number",
        StorageType.Integer => "Integer",
        _ => "Text",
    };
}
