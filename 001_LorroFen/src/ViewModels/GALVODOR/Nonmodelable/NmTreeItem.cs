/*
 * Row view-model for a flat tree list, built as a section header, a complex row or a type row
 * through static factories. Display properties derive from whichever model object is set, falling
 * back from Complex to Type to the section title. Setting IsOn writes Enabled on the underlying
 * model, raises change notifications and then calls the owner's changed callback. The toggle
 * command forwards to the owner's toggle callback.
 */
using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Core.Nonmodelable;

namespace LorroFen.ViewModels.GALVODOR.Nonmodelable
{
    public sealed partial class NmTreeItem : ObservableObject
    {
        /// <summary>
        /// The owner supplies these callbacks; section rows get no-op actions for both, and type
        /// rows get a no-op toggle.
        /// </summary>
        private readonly Action<NmTreeItem> _toggle;
        private readonly Action<NmTreeItem> _changed;

        /// <summary>
        /// ExpandGlyph is derived from this flag, so it is re-notified whenever the generated
        /// IsExpanded property changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ExpandGlyph))]
        private bool _isExpanded;

        private NmTreeItem(NmTreeKind                         kind,
                           Action<NmTreeItem>                 toggle,
                           Action<NmTreeItem>                 changed)
        {
            Kind     = kind;
            _toggle  = toggle;
            _changed = changed;
        }

        public static NmTreeItem Section(string title)
        {
            // Section rows have neither Complex nor Type, so their IsOn reads true and setting it
            // returns without effect.
            return new NmTreeItem(NmTreeKind.Section, _ => { }, _ => { })
            {
                SectionTitle = title
            };
        }

        public static NmTreeItem ForComplex(NmComplex               complex,
                                            int                     count,
                                            bool                    expanded,
                                            Action<NmTreeItem>      toggle,
                                            Action<NmTreeItem>      changed)
        {
            return new NmTreeItem(NmTreeKind.Complex, toggle, changed)
            {
                Complex    = complex,
                Count      = count,
                IsExpanded = expanded
            };
        }

        public static NmTreeItem ForType(NmType           type,
                                         bool             nested,
                                         bool             parentOn,
                                         Action<NmTreeItem> changed)
        {
            // parentOn records whether the parent row was on; Status reports Off when it is false.
            return new NmTreeItem(NmTreeKind.Type, _ => { }, changed)
            {
                Type       = type,
                Nested     = nested,
                ParentOn   = parentOn
            };
        }

        public NmTreeKind Kind { get; }

        public string SectionTitle { get; private set; } = string.Empty;
        public NmComplex Complex   { get; private set; } = null!;
        public NmType    Type      { get; private set; } = null!;
        public int       Count     { get; private set; }
        public bool      Nested    { get; private set; }
        public bool      ParentOn  { get; private set; } = true;

        // --- состояние для привязок -------------------------------------------------

        public bool IsSection => Kind == NmTreeKind.Section;
        public bool IsComplex => Kind == NmTreeKind.Complex;
        public bool IsType    => Kind == NmTreeKind.Type;

        /// <summary>
        /// The first non-null source wins: a type row yields the type's name, and a section row
        /// yields its title.
        /// </summary>
        public string Name      => Complex?.Name ?? Type?.Name ?? SectionTitle;
        /// <summary>
        /// Complex rows show their child count, for example "3", type rows show the type's unit,
        /// and section rows show nothing.
        /// </summary>
        public string CountText => IsComplex ? Count.ToString() : Type?.Unit ?? string.Empty;

        public string ExpandGlyph => IsExpanded ? "\uE70D" : "\uE76C";

        public bool IsOn
        {
            get => Complex?.Enabled ?? Type?.Enabled ?? true;
            set
            {
                // Each factory sets at most one of Complex and Type; when the value is unchanged,
                // the setter returns without notifications or the callback.
                if (Complex != null && Complex.Enabled != value)        Complex.Enabled = value;
                else if (Type != null && Type.Enabled != value)          Type.Enabled = value;
                else return;

                OnPropertyChanged(nameof(IsOn));
                OnPropertyChanged(nameof(Status));
                // The owner is told only after this row has raised its own notifications.
                _changed(this);
            }
        }

        public string Status
        {
            get
            {
                if (Type == null) return string.Empty;
                // A disabled type, or one under a parent that is off, reads Off even when its
                // method is Manual.
                if (!Type.Enabled || !ParentOn) return "Off";
                return Type.Method == NmMethod.Manual ? "Manual" : "On";
            }
        }

        /// <summary>
        /// An empty property name signals that every property changed, so bindings re-read state
        /// that changed in the models directly.
        /// </summary>
        public void Refresh() => OnPropertyChanged(string.Empty);

        /// <summary>
        /// Generates ToggleCommand; for section and type rows it calls a no-op.
        /// </summary>
        [RelayCommand]
        private void Toggle() => _toggle(this);

        public static string GroupOf(NmType type)
        {
            // Pipe and duct fixtures share one group, and Manual shares its label with every
            // unlisted method.
            return type.Method switch
            {
                NmMethod.Manual                                        => "Вводятся вручную",
                NmMethod.PipeFixtures or NmMethod.DuctFixtures         => "Крепления",
                NmMethod.Paint                                         => "Окраска",
                NmMethod.ByInsulation                                  => "Изоляция — своё правило",
                _                                                      => "Вводятся вручную",
            };
        }
    }
}
