/*
 * Holds one row of a placeholder element: the schedule columns as plain values and the id of the
 * element placed for it. Whether the row is placed depends only on that id. Whether it is empty
 * depends only on the entered columns, so the origin label and the id play no part in that test.
 */
using Autodesk.Revit.DB;

namespace LorroFen.Models.GALVODOR
{
    /// <summary>
    /// Одна строка элемента-пустышки: графы спецификации и размещённый элемент.
    /// </summary>
    public sealed class ManualItemModel
    {
        public string SystemName { get; set; } = string.Empty;
        public string Position { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Mark { get; set; } = string.Empty;
        public string Article { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        /// <summary>
        /// Quantity and Mass count as entered only when non-zero, so a typed zero leaves the row
        /// empty.
        /// </summary>
        public double Quantity { get; set; }
        public double Mass { get; set; }
        public string Note { get; set; } = string.Empty;
        /// <summary>Метка происхождения строки («Авторасчёт», «Вручную» и т. п.).</summary>
        public string CategoryIdentifier { get; set; } = string.Empty;

        /// <summary>Размещённый элемент; InvalidElementId — ещё не размещена.</summary>
        public ElementId RevitElementId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// A null id and InvalidElementId both count as not placed, so a row with no id set stays
        /// unplaced.
        /// </summary>
        public bool IsPlaced => RevitElementId != null && RevitElementId != ElementId.InvalidElementId;

        /// <summary>Ничего не введено.</summary>
        public bool IsEmpty =>
            string.IsNullOrWhiteSpace(SystemName) && string.IsNullOrWhiteSpace(Position) &&
            string.IsNullOrWhiteSpace(Description) && string.IsNullOrWhiteSpace(Mark) &&
            string.IsNullOrWhiteSpace(Article) && string.IsNullOrWhiteSpace(Manufacturer) &&
            string.IsNullOrWhiteSpace(Unit) && string.IsNullOrWhiteSpace(Note) &&
            Quantity == 0 && Mass == 0;
    }
}
