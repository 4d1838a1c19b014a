using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using LorroFen.Models.GALVODOR.Grouping;

namespace LorroFen.Services.GALVODOR.Grouping
{
    public static partial class GroupingRunner
    {
        /// <summary>Прогон на сервисах из контейнера (Host).</summary>
        public static List<ElementProcessingResult> Run(Document doc, GroupingRulesConfig config, bool preview,
            Action<string, int, int> progress)
        {
            return Run(doc, config, preview, progress,
                Host.GetService<IElementCollectorService>(),
                Host.GetService<INestedElementService>(),
                Host.GetService<IGroupingValueEngine>(),
                Host.GetService<IParameterProcessingService>());
        }
    }
}
