#region Namespaces
using System.Collections.Generic;
using LorroFen.Core.AutoTag;
#endregion

namespace LorroFen.Models.GALVODOR.AutoTag
{
    /// <summary>
    /// Конфигурация авторасстановки марок (JSON). Режим «Совместить марки» принадлежит компьютеру:
    /// AutoTagConfigService переносит его из файла поверх проектной копии.
    /// </summary>
    public sealed class AutoTagConfig
    {
        /// <summary>Совмещать за один шаг несколько марок (выбор рамкой), а не по одной.</summary>
        public bool MergeMultiple { get; set; }

        /// <summary>Правила по категориям: что маркировать и какой маркой.</summary>
        public List<AutoTagCategoryRule> Categories { get; set; } = new List<AutoTagCategoryRule>();

        public LeaderMode LeaderMode { get; set; } = LeaderMode.Auto;
        public double GapMm { get; set; } = 1.0;
        public double LeaderAngleDeg { get; set; } = 45.0;
        public double ShelfMm { get; set; } = 1.0;
        public bool AllowTextOverlap { get; set; }
        public bool StackBundles { get; set; }
        public bool AlignColumns { get; set; } = true;

        /// <summary>Участки короче (мм модели) не маркируются.</summary>
        public double MinLengthMm { get; set; } = 500;
        /// <summary>Марки по ветви с шагом SpacingMm, а не одна на участок одного размера и системы.</summary>
        public bool BranchMode { get; set; }
        public double SpacingMm { get; set; } = 10000;

        /// <summary>Одна марка на пару параллельных соседних линий одного размера и системы.</summary>
        public bool SkipParallel { get; set; }
        /// <summary>Наибольший зазор между осями пары (мм на бумаге).</summary>
        public double ParallelGapMm { get; set; } = 6.0;

        /// <summary>Элементы, у которых на виде уже есть марка, не маркируются повторно.</summary>
        public bool SkipTagged { get; set; } = true;

        public bool SaveSnapshot { get; set; }

        public List<AutoTagPreset> Presets { get; set; } = new List<AutoTagPreset>();
        public string ActivePreset { get; set; } = string.Empty;

        /// <summary>Настройки движка раскладки; длины в мм на бумаге.</summary>
        public TagLayoutSettings ToSettings()
        {
            return new TagLayoutSettings
            {
                LeaderMode = LeaderMode,
                GapMm = GapMm,
                LeaderAngleDeg = LeaderAngleDeg,
                ShelfMm = ShelfMm,
                AllowTextOverlap = AllowTextOverlap,
                StackBundles = StackBundles,
                AlignColumns = AlignColumns,
            };
        }
    }

    /// <summary>Правило одной категории элементов.</summary>
    public sealed class AutoTagCategoryRule
    {
        /// <summary>Имя BuiltInCategory маркируемых элементов (OST_PipeCurves…).</summary>
        public string Category { get; set; } = string.Empty;
        public bool Enabled { get; set; }
        /// <summary>
        /// Типы марок «Семейство: Тип». Первый — основной; остальные — варианты с другой длиной
        /// полки, подбираются по ширине текста у марок на выноске.
        /// </summary>
        public List<string> TagTypes { get; set; } = new List<string>();
        /// <summary>Марка поворачивается вдоль элемента.</summary>
        public bool RotateWithComponent { get; set; }
    }

    public sealed class AutoTagPreset
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>Полный набор настроек, без списка наборов.</summary>
        public AutoTagConfig Settings { get; set; } = new AutoTagConfig();
    }
}
