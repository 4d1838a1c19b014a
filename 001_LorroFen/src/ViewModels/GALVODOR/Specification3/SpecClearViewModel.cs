/*
 * Builds the state of the Clear dialog from per-category element counts and the selection size,
 * and turns the user's choices into one SpecClearRequest. Only categories in SpecCleaner.Allowed
 * are listed, and only the checked ones reach the request.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LorroFen.Core.Specification;
using LorroFen.Services.GALVODOR.Specification3;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.GALVODOR.Specification3
{
    /// <summary>Диалог «Очистить»: область, категории с числом элементов, что очищать.</summary>
    public sealed partial class SpecClearViewModel : ObservableObject
    {
        public SpecClearViewModel(IReadOnlyDictionary<SpecCategory, int> counts, int selectionCount)
        {
            foreach (SpecCategory c in SpecCleaner.Allowed)
                Categories.Add(new SpecClearCategory(c, counts.TryGetValue(c, out int n) ? n : 0));

            // The selection entry shows its size in the label; for example, 12 selected elements
            // give "Выбранное (12)". Project is passed as the starting choice, and the callback
            // stores the picked scope and has SpecOptions.Mark update the list.
            Scopes = SpecOptions.Create(new[]
            {
                ("Весь проект", SpecScope.Project, (string?)null),
                ("Видимое на виде", SpecScope.ActiveView, (string?)null),
                ($"Выбранное ({selectionCount})", SpecScope.Selection, (string?)null),
            }, SpecScope.Project, s => { Scope = s; SpecOptions.Mark(Scopes, s); });
        }

        public ObservableCollection<SpecOption<SpecScope>> Scopes { get; }
        public ObservableCollection<SpecClearCategory> Categories { get; } = new();

        [ObservableProperty] private SpecScope _scope;
        [ObservableProperty] private bool _clearName = true;
        [ObservableProperty] private bool _clearQuantity = true;
        [ObservableProperty] private bool _deleteExtras = true;

        /// <summary>
        /// Takes a snapshot of the current values at call time. The category list keeps the order
        /// of SpecCleaner.Allowed and is empty when nothing is checked.
        /// </summary>
        public SpecClearRequest BuildRequest() => new()
        {
            Scope = Scope,
            Categories = Categories.Where(c => c.IsChecked).Select(c => c.Category).ToList(),
            ClearName = ClearName,
            ClearQuantity = ClearQuantity,
            DeleteExtras = DeleteExtras,
        };
    }

    /// <summary>Категория в списке очистки.</summary>
    public sealed partial class SpecClearCategory : ObservableObject
    {
        public SpecClearCategory(SpecCategory category, int count)
        {
            Category = category;
            Count = count;
            // Empty categories start unchecked.
            _isChecked = count > 0;
        }

        public SpecCategory Category { get; }
        public int Count { get; }
        public string Name => SpecCategories.DisplayName(Category);

        [ObservableProperty] private bool _isChecked;
    }
}
