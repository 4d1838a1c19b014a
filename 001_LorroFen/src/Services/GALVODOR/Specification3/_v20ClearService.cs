using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using LorroFen.Core.Specification;

namespace LorroFen.Services.GALVODOR.Specification3
{
    /// <summary>Параметры « Очистка выбранного».</summary>
    public sealed class SpecClearRequest
    {
        /// <summary>Область очистки.</summary>
        public SpecScope Scope { get; set; }

        /// <summary>Категории для очистки.</summary>
        public System.Collections.Generic.IReadOnlyCollection<SpecCategory> Categories { get; set; } = System.Array.Empty<SpecCategory>();

        /// <summary>Очищать наименование.</summary>
        public bool ClearName { get; set; } = true;

        /// <summary>Очищать количество.</summary>
        public bool ClearQuantity { get; set; } = true;

        /// <summary>Удалять лишнее.</summary>
        public bool DeleteExtras { get; set; } = true;
    }

    /// <summary>Результат « Очистка выбранного».</summary>
    public sealed class SpecClearResult
    {
        /// <summary>Всего очищено экземпляров (имя и/или количество).</summary>
        public int Cleared { get; set; }

        /// <summary>Уже были пустыми.</summary>
        public int AlreadyEmpty { get; set; }

        /// <summary>Удалено лишнего.</summary>
        public int ExtrasDeleted { get; set; }

        /// <summary>Элементы, запись в которые не удалась.</summary>
        public SpecWriteResult Busy { get; } = new SpecWriteResult();
    }
}
