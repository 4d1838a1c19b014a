/*
 * Holds the user's auto-dimension options with their defaults and turns them into a DimSettings
 * for the dimensioning core. ToSettings passes on only the element-category, measurement and chain
 * options. The model, grid, wall and column reference, snapshot, dimension type and preset fields
 * stay on the config. Each preset pairs a name with a full config, and ActivePreset holds a preset
 * name rather than a reference to a preset.
 */
using System.Collections.Generic;
using LorroFen.Core.AutoDimension;

namespace LorroFen.Models.MEP.AutoDimension
{
    public class AutoDimensionConfig
    {
        public const string HostModel = "";

        public const string NoGrids = "-";

        public bool Pipes { get; set; } = true;
        public bool Ducts { get; set; } = true;
        public bool Trays { get; set; } = true;

        // 장방형 덕트 측정 방식 (Edge / Center).
        public MeasureMode RectDuctMode { get; set; } = MeasureMode.Edge;
        public MeasureMode TrayMode { get; set; } = MeasureMode.Edge;

        public double ChainGap { get; set; } = 1000;
        public double MinRunLength { get; set; } = 300;
        public double EndOffset { get; set; } = 300;
        public double MaxRefDistance { get; set; } = 20000;
        public double MinRefGap { get; set; } = 50;
        public double MinChainStep { get; set; } = 100;
        public int MaxChainSize { get; set; } = 5;
        public bool MoveText { get; set; } = true;
        /// <summary>
        /// Edge and Priority have no initializer, so they start at their enum's zero value.
        /// </summary>
        public EdgeSide Edge { get; set; }
        public RefPriority Priority { get; set; }

        public List<string> StructureModels { get; set; }
        public string GridModel { get; set; }
        public bool SaveSnapshot { get; set; }

        public List<string> ExcludedTypes { get; set; } = new List<string>();

        /// <summary>True 면 벽(Wall) 면에서 치수 위치를 수집해 참조로 사용한다.</summary>
        public bool Walls { get; set; } = true;

        /// <summary>True 면 건축 기둥(Column) 면에서 치수 위치를 수집해 참조로 사용한다.</summary>
        public bool Columns { get; set; } = true;

        /// <summary>True 면 구조 기둥(Structural Column) 면에서 치수 위치를 수집해 참조로 사용한다.</summary>
        public bool StructuralColumns { get; set; } = true;

        public string DimensionTypeName { get; set; } = string.Empty;

        // 사전 설정 (이름 기반) — 마지막으로 선택한 프리셋 이름은 ActivePreset에 저장
        public List<AutoDimensionPreset> Presets { get; set; } = new List<AutoDimensionPreset>();
        public string ActivePreset { get; set; } = string.Empty;

        /// <summary>
        /// Builds a new DimSettings on each call. ExcludedTypes is copied into a new list, so later
        /// edits to this config's list do not reach settings already handed out. The list
        /// constructor throws ArgumentNullException if ExcludedTypes has been set to null.
        /// </summary>
        public DimSettings ToSettings()
        {
            return new DimSettings
            {
                Pipes = Pipes,
                Ducts = Ducts,
                Trays = Trays,
                RectDuctMode = RectDuctMode,
                TrayMode = TrayMode,
                Edge = Edge,
                Priority = Priority,
                ChainGap = ChainGap,
                MinRunLength = MinRunLength,
                EndOffset = EndOffset,
                MaxRefDistance = MaxRefDistance,
                MinRefGap = MinRefGap,
                MinChainStep = MinChainStep,
                MoveText = MoveText,
                MaxChainSize = MaxChainSize,
                ExcludedTypes = new List<string>(ExcludedTypes),
            };
        }
    }

    public class AutoDimensionPreset
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Settings is a whole AutoDimensionConfig, so a preset carries its own Presets list and
        /// ActivePreset as well. A new preset starts with the same defaults as a new config.
        /// </summary>
        public AutoDimensionConfig Settings { get; set; } = new AutoDimensionConfig();
    }
}
