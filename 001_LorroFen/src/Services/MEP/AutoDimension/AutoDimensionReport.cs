using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace LorroFen.Services.MEP.AutoDimension
{
    /// <summary>результат авторасстановки: что проставлено, что пропущено и почему</summary>
    public sealed class AutoDimensionReport
    {
        /// <summary>
        /// Plain public fields rather than properties; the report is filled in during a run and
        /// then read once.
        /// </summary>
        public string ViewName = string.Empty;
        /// <summary>проставлено размеров по горизонтали</summary>
        public int RunsDimensioned;
        /// <summary>уже были с нужными привязками — не тронуты</summary>
        public int RunsAlready;
        /// <summary>ни одной опорной линии (оси / стены)</summary>
        public int RunsNoReference;
        /// <summary>проставлено на стояках</summary>
        public int RisersDimensioned;
        /// <summary>стояков, для которых выполнено позиционирование</summary>
        public int RisersPositioned;
        /// <summary>стояки без опоры</summary>
        public int RisersNoReference;
        /// <summary>горизонтали на линии оси</summary>
        public int RunsOnGrid;
        /// <summary>короче порога — простановку пропустили</summary>
        public int RunsShort;
        /// <summary>слишком много линий в ряду — пропущены</summary>
        public int RunsDense;
        /// <summary>не подошли под типы настроек</summary>
        public int RunsExcluded;
        /// <summary>сдвинуто текстовых заметок</summary>
        public int TextsMoved;
        /// <summary>заметки, задевающие инженерку, которые не удалось сдвинуть</summary>
        public int TextsOverlapping;
        public bool ModPlusDimBias;
        /// <summary>путь к снимку до прогона, иначе null</summary>
        public string? SnapshotPath;
        /// <summary>
        /// Ids of the dimensions created in this run.
        /// </summary>
        public List<ElementId> Created = new List<ElementId>();
        /// <summary>
        /// Elements skipped for lack of a reference line; the count for horizontal runs is
        /// RunsNoReference.
        /// </summary>
        public List<ElementId> NoReference = new List<ElementId>();
        public List<ElementId> Risers = new List<ElementId>();
        /// <summary>
        /// Elements skipped because their row held too many lines, matching RunsDense.
        /// </summary>
        public List<ElementId> Dense = new List<ElementId>();
        /// <summary>элементы, где не получилось расставить</summary>
        public List<ElementId> Failed = new List<ElementId>();
        /// <summary>
        /// Messages collected during the run rather than thrown, so one failure does not abort the
        /// rest.
        /// </summary>
        public List<string> Errors = new List<string>();
    }
}
