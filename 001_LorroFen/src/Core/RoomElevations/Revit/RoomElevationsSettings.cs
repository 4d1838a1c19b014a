/*
 * A plain settings bag with defaults for the elevation window, covering project element ids,
 * contour, views, sheets and annotations. It holds values only; no member validates or converts
 * them.
 */
namespace LorroFen.Core.RoomElevations.Revit
{
    /// <summary>Что делать с развертками, уже созданными для этого же объекта.</summary>
    public enum ExistingElevationMode { Skip, Replace, AddNew }

    /// <summary>
    /// Настройки окна разверток в том виде, в каком они сохраняются (XML): Id элементов — int
    /// (≤0 — не задан), расстояния — мм, режимы листа и начального угла — int перечислений.
    /// </summary>
    public sealed class RoomElevationsSettings
    {
        // Типы и виды проекта.
        public int SectionTypeId { get; set; }
        public int ViewTemplateId { get; set; }
        public int ExistingSheetId { get; set; }
        public int TitleBlockTypeId { get; set; }
        public int ViewportTypeId { get; set; }
        public int CornerTagTextTypeId { get; set; }
        public int DetailLineStyleId { get; set; }

        // Контур.
        public bool IncludeLinks { get; set; } = true;
        /// <summary>
        /// When this is off, the boundary collector still collects the room, but only the outer
        /// ring gets faces and a skip note reports the inner loops.
        /// </summary>
        public bool IncludeIslands { get; set; } = true;
        /// <summary>
        /// Stored in millimetres like every distance here, while the boundary options work in feet,
        /// so the default of 100 mm is about 0.328 ft.
        /// </summary>
        public double MinSegmentMm { get; set; } = 100;
        /// <summary>
        /// With this on, arcs are split according to ArcSagMm; with it off, every arc gets
        /// ArcSegmentCount chords.
        /// </summary>
        public bool UseArcSag { get; set; } = true;
        public double ArcSagMm { get; set; } = 50;
        public int ArcSegmentCount { get; set; } = 8;
        public bool Clockwise { get; set; } = true;
        /// <summary>(int)StartCornerRule.</summary>
        public int StartRule { get; set; }

        // Виды.
        public int Scale { get; set; } = 50;
        public double UpOffsetMm { get; set; } = 300;
        public double DownOffsetMm { get; set; } = 100;
        public double SideOffsetMm { get; set; } = 100;
        public double WallOffsetMm { get; set; } = 100;
        public double FarClipMm { get; set; } = 300;
        public bool CropActive { get; set; } = true;
        public bool CropVisible { get; set; }
        /// <summary>
        /// {Номер} and {Имя} match the token keys the collector fills from the room; {N} is not
        /// among those keys.
        /// </summary>
        public string NameTemplate { get; set; } = "Развертка_{Номер}_{N}";
        public string WallNameTemplate { get; set; } = "Развертка стены_{Имя}_{N}";
        public string ColumnNameTemplate { get; set; } = "Развертка колонны_{Имя}_{N}";
        /// <summary>
        /// Replace is the default for elevations that already exist for the same object.
        /// </summary>
        public ExistingElevationMode ExistingMode { get; set; } = ExistingElevationMode.Replace;

        // Листы.
        /// <summary>(int)SheetPlacementMode.</summary>
        public int SheetMode { get; set; } = (int)SheetPlacementMode.NewSheet;
        public string SheetNumberTemplate { get; set; } = "Р-{Лист}";
        public string SheetNameTemplate { get; set; } = "Развертки {Номер} {Имя}";
        public string WallSheetNameTemplate { get; set; } = "Развертки стен {Имя}";
        public string ColumnSheetNameTemplate { get; set; } = "Развертки колонн {Имя}";
        public int SheetStartNumber { get; set; } = 1;
        public double SheetGapMm { get; set; }
        public bool ShowViewTitles { get; set; } = true;

        // Аннотации.
        public bool PlaceCornerTags { get; set; } = true;
        public double TagOffsetMm { get; set; } = 10;
        public bool PlaceDetailLines { get; set; } = true;
        public bool PlaceFoldLines { get; set; } = true;
        public bool ShowViewCornerNumbers { get; set; } = true;
        public bool ShowViewBreakLines { get; set; }
    }
}
