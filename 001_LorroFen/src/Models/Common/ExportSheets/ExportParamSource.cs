namespace LorroFen.Models.Common.ExportSheets;

/// <summary>Where a name token takes its value: the sheet, the project information, the title block; All lists every place.</summary>
public enum ExportParamSource
{
    Sheet,
    Project,
    TitleBlock,
    All
}
