// Stand-in for the Revit API (RevitAPI.dll): what the sheet export reads of a sheet: its number,
// name and current revision as parameters, a placeholder flag, and the size of its title block
// (the title block's extent) as the title block's sheet width and height.
namespace Autodesk.Revit.DB;

public partial class ViewSheet
{
    public bool IsPlaceholder { get; internal set; }

    /// <summary>The sheet's parameters as the host shows them, and the size of its title block.</summary>
    internal void AddExportParameters()
    {
        AddParameter("Номер листа", StorageType.String, null, true, BuiltInParameter.SHEET_NUMBER).Computed = () => SheetNumber;
        AddParameter("Имя листа", StorageType.String, null, true, BuiltInParameter.SHEET_NAME).Computed = () => Name;
        AddParameter("Текущая редакция", StorageType.String, string.Empty, true, BuiltInParameter.SHEET_CURRENT_REVISION);
        foreach (var block in Document.Elements.OfType<FamilyInstance>()
                     .Where(e => e.OwnerViewId == Id && e.Category?.BuiltInCategory == BuiltInCategory.OST_TitleBlocks))
        {
            block.AddParameter("Ширина листа", StorageType.Double, null, true, BuiltInParameter.SHEET_WIDTH).Computed =
                () => block.Extent == null ? 0.0 : block.Extent.Max.X - block.Extent.Min.X;
            block.AddParameter("Высота листа", StorageType.Double, null, true, BuiltInParameter.SHEET_HEIGHT).Computed =
                () => block.Extent == null ? 0.0 : block.Extent.Max.Y - block.Extent.Min.Y;
        }
    }
}
