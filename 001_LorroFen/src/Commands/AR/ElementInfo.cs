using LorroFen.Core.RoomElevations.Models;
using LorroFen.Services.RoomElevations;

namespace LorroFen.Commands.AR
{
    /// <summary>Узел дерева диалога: элемент и его описание.</summary>
    public sealed class ElementInfo
    {
        /// <summary>
        /// Ref and the strings start non-null, so a node created with only some fields set still
        /// has values.
        /// </summary>
        public ElementRefItem Ref { get; set; } = new();
        public string Title { get; set; } = "";
        public string Sub { get; set; } = "";

        /// <summary>
        /// Контуры помещения для предпросмотра.
        /// </summary>
        public RoomContourPreview? Preview { get; set; }

        /// <summary>
        /// Число уже существующих видов на этот элемент.
        /// </summary>
        public int ExistingViews { get; set; }
    }
}
