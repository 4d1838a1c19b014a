using Autodesk.Revit.DB;
using LorroFen.Core.RoomElevations.Models;

namespace LorroFen.Core.RoomElevations.Revit
{
    /// <summary>Настройки создания видов-разверток.</summary>
    public sealed class SectionOptions
    {
        /// <summary>Тип вида-разреза для развертки.</summary>
        public ElementId SectionTypeId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// InvalidElementId means no template is set here.
        /// </summary>
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        public bool CropVisible { get; set; }

        /// <summary>Обрезка аннотаций по границе вида.</summary>
        public bool TightAnnotationCrop { get; set; }

        /// <summary>Включает обрезку вида.</summary>
        public bool CropActive { get; set; } = true;

        /// <summary>Шаблон имени вида.</summary>
        public string NameTemplate { get; set; } = "Развертка_{Номер}_{N}";

        /// <summary>
        /// Offsets are stored as given, without checks for sign or range.
        /// </summary>
        public SectionOffsets Offsets { get; set; } = new SectionOffsets();

        /// <summary>Масштаб в знаменателе (50 → 1:50).</summary>
        public int Scale { get; set; } = 50;
    }
}
