#region Namespaces
using System.Collections.Generic;
using Autodesk.Revit.DB;
#endregion

namespace LorroFen.Models.GALVODOR.AutoTag
{
    /// <summary>Исход расстановки марок на виде: по элементу, плюс общие замечания.</summary>
    public sealed class AutoTagReport
    {
        /// <summary>One result per element.</summary>
        public List<AutoTagResult> Results { get; set; } = new List<AutoTagResult>();

        /// <summary>Марки, чей текст оказался пустым.</summary>
        public List<ElementId> EmptyTags { get; set; } = new List<ElementId>();

        /// <summary>Советы по длине полок типов марок.</summary>
        public List<string> ShelfAdvice { get; set; } = new List<string>();

        /// <summary>Марки, легшие не туда, где рассчитано.</summary>
        public int Misplaced { get; set; }

        public string? SnapshotPath { get; set; }
    }

    /// <summary>Исход для одного элемента.</summary>
    public sealed class AutoTagResult
    {
        public ElementId ElementId { get; set; } = ElementId.InvalidElementId;
        public AutoTagStatus Status { get; set; }
        public string CategoryName { get; set; } = string.Empty;
        public string TagTypeName { get; set; } = string.Empty;
        /// <summary>Причина пропуска или текст ошибки.</summary>
        public string Message { get; set; } = string.Empty;
    }
}
