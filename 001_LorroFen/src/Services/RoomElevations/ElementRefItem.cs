namespace LorroFen.Services.RoomElevations
{
    /// <summary>Ссылка на стену или колонну для выбора: Id элемента, Id связи и сторона стены.</summary>
    public sealed class ElementRefItem
    {
        public int ElementId { get; set; }
        /// <summary>−1 — элемент этого документа; иначе Id связи.</summary>
        public int LinkInstanceId { get; set; } = -1;
        public bool FromLink => LinkInstanceId > 0;
        /// <summary>Развертка наружной стороны стены (для колонн не используется).</summary>
        public bool Exterior { get; set; } = true;
        public ElementRefItem() { }
        public ElementRefItem(int elementId, int linkInstanceId, bool exterior)
        {
            ElementId = elementId;
            LinkInstanceId = linkInstanceId;
            Exterior = exterior;
        }

        /// <summary>Тот же элемент той же связи (сторона не сравнивается).</summary>
        public bool Same(ElementRefItem other) =>
            other != null && other.ElementId == ElementId && other.LinkInstanceId == LinkInstanceId;
    }
}
