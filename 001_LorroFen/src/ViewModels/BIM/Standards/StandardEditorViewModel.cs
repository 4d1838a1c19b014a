/*
 * Edits a detached copy of a standard and keeps a second copy as the saved baseline. The
 * constructor clones the given standard into _saved and clones that again into Standard, and
 * Refresh lists the differences between the two in Changes. Each structural command changes
 * Standard, calls Rebuild to recreate the flat node list and reselect the affected group or check,
 * then calls Touch to mark the editor dirty and refresh Changes. Save writes Standard with the
 * original header, makes a new baseline from it and calls Saved. ApplyAnswer folds an AI result
 * into the current group or into the whole standard.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Core.Standards;
using LorroFen.Services.BIM.Standards;
using LorroFen.Views.Common;

namespace LorroFen.ViewModels.BIM.Standards
{
    /// <summary>
    /// Редактор стандарта: правится копия (<see cref="StandardWriter.Clone"/>), дерево узлов и форма узла,
    /// добавление проверок и примеров, сохранение с шапкой «//» прежнего файла и список изменений.
    /// </summary>
    public sealed partial class StandardEditorViewModel : ObservableObject
    {
        const string Command = "Редактор стандарта";
        /// <summary>
        /// Baseline that Refresh compares against; only Save replaces it.
        /// </summary>
        StandardFile _saved;

        public StandardEditorViewModel(StandardFile standard, string path, string header = "")
        {
            // A null standard starts an empty one; both working fields hold results of Clone, so
            // the caller's object is not the one edited.
            _saved = StandardWriter.Clone(standard ?? new StandardFile());
            Standard = StandardWriter.Clone(_saved);
            Path = path;
            Header = header ?? "";
            // A null selection puts the cursor on the first node, the standard's metadata.
            Rebuild(null);
        }

        public Window Owner { get; set; }
        public StandardFile Standard { get; private set; }
        public string Path { get; }
        public string Header { get; }

        /// <summary>Вызывается после сохранения — окно проверки перечитывает стандарт.</summary>
        public Action Saved { get; set; }

        public ObservableCollection<EditorNode> Nodes { get; } = new ObservableCollection<EditorNode>();

        [ObservableProperty]
        private EditorNode _current;

        [ObservableProperty]
        private bool _isDirty;

        [ObservableProperty]
        private string _status = "";

        /// <summary>Что изменилось против сохранённого файла.</summary>
        public ObservableCollection<StandardDiff> Changes { get; } = new ObservableCollection<StandardDiff>();

        public IReadOnlyList<string> CheckTypes => StandardLoader.CheckTypes;
        /// <summary>
        /// AddExample looks examples up by these same titles and takes the first match.
        /// </summary>
        public IReadOnlyList<string> ExampleNames => Examples.Select(e => e.Title).ToList();

        /// <summary>Правка в форме: стандарт отличается от сохранённого.</summary>
        public void Touch()
        {
            IsDirty = true;
            Refresh();
        }

        /// <summary>Закрыть без сохранения можно, если правок нет или пользователь согласился их потерять.</summary>
        public bool ConfirmDiscard()
            => !IsDirty || MessageDialog.Ask(Command, "Закрыть без сохранения?", "Правки стандарта будут потеряны.", "Закрыть", "Остаться");

        [RelayCommand]
        private void AddGroup()
        {
            // The new group is appended last, and Rebuild selects it.
            var group = new StandardGroup { Title = "Новая группа" };
            Standard.Groups.Add(group);
            Rebuild(group);
            Touch();
        }

        [RelayCommand]
        private void AddCheck(string type)
        {
            // The check goes into the selected group or the selected check's group. When metadata,
            // variables or dictionaries are selected it goes into the last group, and
            // GroupOfCurrent creates a group if there is none.
            StandardGroup group = GroupOfCurrent();
            // The id comes from StandardText.NewId, given the whole standard and the check type.
            var check = new StandardCheck { Type = type, Id = StandardText.NewId(Standard, type), Title = "Новая проверка" };
            group.Checks.Add(check);
            Rebuild(check);
            Touch();
        }

        [RelayCommand]
        private void AddExample(string title)
        {
            StandardCheck example = Examples.FirstOrDefault(e => e.Title == title);
            // An unknown title leaves the standard untouched.
            if (example == null) return;
            StandardGroup group = GroupOfCurrent();
            // The static example is wrapped in a throwaway standard only so it can pass through
            // StandardWriter.Clone; the check added is the one taken back out of the clone, not
            // the shared Examples entry.
            StandardCheck check = StandardWriter.Clone(new StandardFile { Groups = { new StandardGroup { Checks = { example } } } }).Groups[0].Checks[0];
            // The cloned example gets a fresh id against the current standard, so adding the same
            // example twice goes through NewId each time.
            check.Id = StandardText.NewId(Standard, check.Type);
            group.Checks.Add(check);
            Rebuild(check);
            Touch();
        }

        [RelayCommand]
        private void RemoveCurrent()
        {
            // Only check and group nodes can be removed; for the metadata, variables and
            // dictionaries nodes the command returns without rebuilding or marking the editor
            // dirty. Removing a group drops its checks with it.
            switch (Current)
            {
                case CheckNode c:
                    c.Group.Checks.Remove(c.Check);
                    break;
                case GroupEditNode g:
                    Standard.Groups.Remove(g.Group);
                    break;
                default:
                    return;
            }
            // After a removal the selection returns to the metadata node.
            Rebuild(null);
            Touch();
        }

        [RelayCommand]
        private void Save()
        {
            // The diff is taken on the edited state before writing.
            Refresh();
            // If StandardStore.Save throws, the lines below do not run, so the baseline, IsDirty
            // and the status stay as they were.
            StandardStore.Save(Standard, Path, Header);
            // The baseline becomes a clone of what was written, not Standard itself, so later
            // edits show up as differences.
            _saved = StandardWriter.Clone(Standard);
            IsDirty = false;
            // Recomputes Changes against the new baseline.
            Refresh();
            Status = "Сохранено: " + Path;
            Saved?.Invoke();
        }

        /// <summary>Ответ ИИ: проверки добавляются в текущую группу, иначе стандарт сливается с ответом.</summary>
        public void ApplyAnswer(object result, string text)
        {
            // Anything other than a StandardFile, including null, is ignored.
            if (result is not StandardFile answer) return;
            // With a group or check selected, the answer's groups are discarded and all of their
            // checks are appended to that one group. Each check is renamed by NewId, starting from
            // its own id or, when that is empty, from its type.
            if (Current is GroupEditNode or CheckNode)
            {
                StandardGroup group = GroupOfCurrent();
                foreach (StandardCheck check in answer.Groups.SelectMany(g => g.Checks))
                {
                    check.Id = StandardText.NewId(Standard, check.Id.Length > 0 ? check.Id : check.Type);
                    group.Checks.Add(check);
                }
            }
            else
            {
                // Otherwise Standard is replaced by a merge of itself with the answer; the
                // baseline is untouched, so the merged content appears in Changes.
                Standard = StandardWriter.Merge(new[] { Standard, answer });
            }
            // Источник — документ, из которого ответ получен: его первая строка.
            if (Standard.Source.Length == 0)
                Standard.Source = (text ?? "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
            // Nodes are recreated because the merge branch may have replaced Standard. Source was
            // filled, only when empty, from the document's first non-blank trimmed line; a text
            // starting "\n  Client EIR\n…" gives «Client EIR».
            Rebuild(null);
            Touch();
        }

        void Refresh()
        {
            // Changes is cleared and refilled, not patched.
            Changes.Clear();
            foreach (StandardDiff d in StandardWriter.Diff(_saved, Standard)) Changes.Add(d);
        }

        /// <summary>
        /// Has a side effect when neither a group nor a check is selected: an empty standard gets a
        /// group titled «Проверки». Every caller rebuilds the nodes afterwards, so that group
        /// appears in the tree.
        /// </summary>
        StandardGroup GroupOfCurrent()
        {
            switch (Current)
            {
                case CheckNode c: return c.Group;
                case GroupEditNode g: return g.Group;
            }
            if (Standard.Groups.Count == 0) Standard.Groups.Add(new StandardGroup { Title = "Проверки" });
            // Without a selected group, the last group receives the new checks.
            return Standard.Groups[Standard.Groups.Count - 1];
        }

        void Rebuild(object select)
        {
            // Order: metadata, variables, dictionaries, then each group directly followed by its
            // checks. The nodes are new objects each time, so the selection is matched through the
            // underlying group or check reference.
            Nodes.Clear();
            Nodes.Add(new MetaNode(Standard));
            Nodes.Add(new VariablesNode(Standard));
            Nodes.Add(new DictionariesNode(Standard));
            foreach (StandardGroup g in Standard.Groups)
            {
                Nodes.Add(new GroupEditNode(g));
                foreach (StandardCheck c in g.Checks) Nodes.Add(new CheckNode(g, c));
            }
            // && binds tighter than ||, so this matches a group node holding the given group or a
            // check node holding the given check; no match falls back to the first node.
            Current = Nodes.FirstOrDefault(n => n is GroupEditNode g && ReferenceEquals(g.Group, select) || n is CheckNode c && ReferenceEquals(c.Check, select))
                ?? Nodes[0];
        }

        /// <summary>Образцы проверок для меню «Пример».</summary>
        static readonly StandardCheck[] Examples =
        {
            new StandardCheck
            {
                // Titles here are what ExampleNames lists and what AddExample searches for.
                Type = "name", Title = "Имена видов по шаблону", Target = "views", Severity = "warning",
                Pattern = "{Раздел}_{Уровень.Этаж}_{*}", Parts = { ["Раздел"] = new List<string> { "ОВ", "ВК", "ЭО" } }
            },
            new StandardCheck
            {
                Type = "requiredParameters", Title = "Обязательные параметры",
                Rows = { new RequiredParameterRow { Categories = { "OST_PipeCurves", "OST_DuctCurves" }, Parameter = "ADSK_Наименование" } }
            },
            new StandardCheck
            {
                Type = "worksets", Title = "Рабочие наборы", Severity = "warning",
                RequiredWorksets = { "00_Общие уровни и сетки" }
            },
        };
    }
}
