// Stand-in for the Revit API (RevitAPI.dll): the built-in parameter groups and their labels, and the
// application's creation members for project parameter bindings (app.Create).
namespace Autodesk.Revit.DB
{
    public static partial class ParameterUtils
    {
        /// <summary>The parameter groups the host knows here.</summary>
        public static IList<ForgeTypeId> GetAllBuiltInGroups() =>
            [GroupTypeId.Data, GroupTypeId.General, GroupTypeId.Geometry, GroupTypeId.IdentityData];
    }

    public static partial class LabelUtils
    {
        /// <summary>The group's name as the host shows it (English UI): "identityData" → "Identity Data".</summary>
        public static string GetLabelForGroup(ForgeTypeId groupTypeId)
        {
            const string prefix = "autodesk.parameter.group:";
            var id = groupTypeId?.TypeId ?? string.Empty;
            var name = id.StartsWith(prefix) ? id.Substring(prefix.Length) : string.Empty;
            if (name.Length == 0)
                throw new Exceptions.ArgumentException("The id is not a parameter group.");
            var words = System.Text.RegularExpressions.Regex.Replace(name, "([a-z])([A-Z])", "$1 $2");
            return string.Join(" ", words.Split(' ').Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1)));
        }
    }
}

namespace Autodesk.Revit.Creation
{
    /// <summary>The application's creation members (app.Create).</summary>
    public partial class Application
    {
        internal Application() { }

        public DB.CategorySet NewCategorySet() => new();

        public DB.InstanceBinding NewInstanceBinding(DB.CategorySet categorySet) => new(categorySet);

        public DB.TypeBinding NewTypeBinding(DB.CategorySet categorySet) => new(categorySet);
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public Creation.Application Create { get; } = new();
    }
}
