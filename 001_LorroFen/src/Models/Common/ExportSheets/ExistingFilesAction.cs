/*
 * Three choices, Skip, Replace or Cancel, for files that already exist.
 */
namespace LorroFen.Models.Common.ExportSheets;

public enum ExistingFilesAction
{
    Skip,
    Replace,
    Cancel
}
