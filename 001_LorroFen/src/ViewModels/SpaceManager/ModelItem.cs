using Autodesk.Revit.DB;

namespace LorroFen.ViewModels.SpaceManager
{
    /// <summary>
    /// Элемент списка моделей: либо текущий документ (LinkInstance == null),
    /// либо подключённая RevitLinkInstance.
    /// </summary>
    public class ModelItem
    {
        public Document? Document { get; set; }
        public RevitLinkInstance? LinkInstance { get; set; }

        /// <summary>Текущий документ — не является ссылкой.</summary>
        public bool IsCurrentDocument => LinkInstance == null;

        public string Name { get; set; } = string.Empty;
    }
}
