/*
 * Plain holders for the parameter palette, the per-element example list and the preview filter. A
 * PaletteItem does nothing itself when picked; it passes itself to a callback supplied by its
 * creator.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels.GALVODOR.Specification3
{
    /// <summary>Группа палитры параметров: параметры типа, экземпляра, вычисляемые.</summary>
    public sealed class PaletteGroup
    {
        public PaletteGroup(string title, List<PaletteItem> items)
        {
            Title = title;
            Items = items;
        }

        public string Title { get; }
        public List<PaletteItem> Items { get; }
    }

    /// <summary>Параметр палитры: щелчок добавляет его строкой наименования.</summary>
    public sealed partial class PaletteItem
    {
        /// <summary>
        /// The callback that receives the picked item; it is called only through PickCommand.
        /// </summary>
        private readonly Action<PaletteItem> _pick;

        public PaletteItem(string name, bool computed, string value, string description, bool editable,
            Action<PaletteItem> pick)
        {
            Name = name;
            IsComputed = computed;
            Value = value;
            Description = description;
            Editable = editable;
            _pick = pick;
        }

        public string Name { get; }
        public bool IsComputed { get; }
        /// <summary>Значение на первом примере.</summary>
        public string Value { get; }
        public string Description { get; }
        public bool Editable { get; }

        /// <summary>
        /// CanExecute reads Editable, which is set once in the constructor, so a read-only item
        /// keeps its command disabled for its whole life. The class is partial so the toolkit
        /// generator can add PickCommand.
        /// </summary>
        [RelayCommand(CanExecute = nameof(Editable))]
        private void Pick() => _pick(this);
    }

    /// <summary>Пример на элементе модели: что получится у него.</summary>
    public sealed class ExampleItem
    {
        public ExampleItem(string id, string name, string reason, string quantity)
        {
            Id = id;
            Name = name;
            Reason = reason;
            Quantity = quantity;
        }

        public string Id { get; }
        public string Name { get; }
        public string Reason { get; }
        /// <summary>
        /// True only when Reason holds text; null and an empty string both give false.
        /// </summary>
        public bool HasReason => !string.IsNullOrEmpty(Reason);
        public string Quantity { get; }
    }

    /// <summary>Фильтр строк предпросмотра. All — первый: с него начинается окно.</summary>
    public enum PreviewFilter
    {
        All,
        Change,
        Same,
        Problem
    }
}
