using Autodesk.Revit.DB;

namespace LorroFen.Core.RoomElevations.Revit
{
    /// <summary>Размещение разверток на листах.</summary>
    public sealed class SheetOptions
    {
        public SheetPlacementMode Mode { get; set; } = SheetPlacementMode.NewSheet;
        public ElementId ExistingSheetId { get; set; } = ElementId.InvalidElementId;
        public ElementId TitleBlockTypeId { get; set; } = ElementId.InvalidElementId;
        /// <summary>InvalidElementId — тип видового экрана по умолчанию.</summary>
        public ElementId ViewportTypeId { get; set; } = ElementId.InvalidElementId;
        public string NumberTemplate { get; set; } = "Р-{Лист}";
        public string NameTemplate { get; set; } = "Развертки {Номер} {Имя}";

        /// <summary>Зазор между видами на листе, футы.</summary>
        public double GapFt { get; set; }

        /// <summary>Поле под заголовок вида под его рамкой, футы листа (15 мм).</summary>
        public double LabelMarginFt { get; set; } = 15.0 / 304.8;
        public bool ShowViewTitles { get; set; } = true;

        /// <summary>Номер для токена {Лист} следующего нового листа.</summary>
        public int NextSheetNumber { get; set; } = 1;

        /// <summary>Перезаливка: лист прежнего набора и левый нижний угол его видов.</summary>
        public ElementId ReplaceSheetId { get; set; } = ElementId.InvalidElementId;
        public XYZ? ReplaceAnchor { get; set; }
    }
}
