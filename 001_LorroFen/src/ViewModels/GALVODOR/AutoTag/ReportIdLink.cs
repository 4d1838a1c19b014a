using Autodesk.Revit.DB;

namespace LorroFen.ViewModels.GALVODOR.AutoTag
{
    /// <summary>Ссылка на элемент в дереве отчёта: текст — id, параметр команды — сам id.</summary>
    public sealed class ReportIdLink
    {
        public ReportIdLink(ElementId id) => Id = id;

        public ElementId Id { get; }

        public string Text => Id.ToString();
    }
}
