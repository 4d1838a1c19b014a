using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.GALVODOR.AutoTag
{
    /// <summary>Строка категории в окне: маркировать ли, какой маркой, поворачивать ли марку.</summary>
    public sealed partial class AutoTagCategoryRow : ObservableObject
    {
        /// <summary>Варианты полок из правила (второй и далее типы): окно их не меняет, но сохраняет.</summary>
        private readonly List<string> _shelfVariants;

        [ObservableProperty]
        private bool _enabled;

        [ObservableProperty]
        private string _tagType;

        [ObservableProperty]
        private bool _rotateWithComponent;

        public AutoTagCategoryRow(string key, string title, int count, IReadOnlyList<string> tagTypes,
                                  IReadOnlyList<string> ruleTypes)
        {
            Key = key;
            Title = title;
            Count = count > 0 ? count + " шт." : "нет на виде";
            TagTypes = tagTypes;
            // Тип правила, которого нет в проекте, не подставляется: берётся первый из проекта.
            _tagType = ruleTypes.FirstOrDefault(tagTypes.Contains) ?? tagTypes.FirstOrDefault() ?? string.Empty;
            _shelfVariants = ruleTypes.Skip(1).ToList();
        }

        /// <summary>Имя BuiltInCategory.</summary>
        public string Key { get; }
        public string Title { get; }
        public string Count { get; }

        /// <summary>Типы марок категории в проекте («Семейство: Тип»).</summary>
        public IReadOnlyList<string> TagTypes { get; }

        public bool HasTagTypes => TagTypes.Count > 0;

        /// <summary>Основной тип и за ним варианты полок.</summary>
        public List<string> RuleTypes()
        {
            var types = new List<string>();
            if (!string.IsNullOrEmpty(TagType)) types.Add(TagType);
            types.AddRange(_shelfVariants.Where(t => t != TagType));
            return types;
        }
    }
}
