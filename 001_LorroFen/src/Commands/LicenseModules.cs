/*
 * Module names passed to LicenseGuard.CheckAccess. All gathers the seven names in one array so
 * code can iterate over every module.
 */
namespace LorroFen.Commands;

public static class LicenseModules
{
    public const string BIM = "BIM";
    public const string Specifications = "Specifications";
    public const string MEP = "MEP";
    public const string Export = "Export";
    public const string AR = "AR";
    public const string Mark = "Mark";
    public const string Plus = "Plus";

    public static readonly string[] All =
        [BIM, Specifications, MEP, Export, AR, Mark, Plus];
}
