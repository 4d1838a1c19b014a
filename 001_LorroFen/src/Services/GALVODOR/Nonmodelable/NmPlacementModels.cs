/*
 * Data types for placed non-modeled rows. NmPlacedElement pairs a Revit element id with its
 * source, position code and ManualItemModel, and flattens them into a core NmPlaced. NmManualRow
 * links a layout row to the code of its automatic position. NmApplyReport counts placed, updated
 * and deleted elements and collects problem messages.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using LorroFen.Core.Extensions;
using LorroFen.Core.Nonmodelable;
using LorroFen.Models.GALVODOR;

namespace LorroFen.Services.GALVODOR.Nonmodelable
{
    /// <summary>
    /// Размещённый экземпляр и строка, которую он представляет.
    /// </summary>
    public sealed class NmPlacedElement
    {
        /// <summary>
        /// Values are stored as given; Item must not be null, because ToPlaced reads from it.
        /// </summary>
        public NmPlacedElement(ElementId id, NmSource source, string typeId, ManualItemModel item)
        {
            Id = id;
            Source = source;
            TypeId = typeId;
            Item = item;
        }

        public ElementId Id { get; }
        public NmSource Source { get; }
        /// <summary>Код позиции.</summary>
        public string TypeId { get; }
        public ManualItemModel Item { get; }

        /// <summary>
        /// Reads Item at call time, so later edits to the item show up; the id is turned into an
        /// int through ToInt.
        /// </summary>
        public NmPlaced ToPlaced()
        {
            return new NmPlaced
            {
                ElementId = Id.ToInt(),
                Source = Source,
                TypeId = TypeId,
                System = Item.SystemName,
                Name = Item.Description,
                Quantity = Item.Quantity,
                Note = Item.Note
            };
        }
    }

    /// <summary>
    /// Строка раскладки, связанная с исходным кодом для автоматических разделов.
    /// </summary>
    public sealed class NmManualRow
    {
        /// <summary>
        /// Both properties start non-null, so a new row never exposes null.
        /// </summary>
        public ManualItemModel Item { get; set; } = new ManualItemModel();
        /// <summary>Исходный код автоматической позиции.</summary>
        public string TypeId { get; set; } = string.Empty;
    }

    public sealed class NmApplyReport
    {
        public int Placed { get; set; }
        public int Updated { get; set; }
        public int Deleted { get; set; }
        /// <summary>
        /// Problems are not part of ToString; callers must show them separately.
        /// </summary>
        public List<string> Problems { get; } = new List<string>();

        public override string ToString()
        {
            return string.Format("размещено {0}, обновлено {1}, удалено {2}",
                Placed, Updated, Deleted);
        }
    }
}
