/*
 * Tree nodes for the standard editor. Each node wraps live parts of the StandardFile being edited
 * rather than copies, so a form bound to a node writes straight into the standard. List and map
 * fields are edited as text: getters format the current value through StandardText, and setters
 * parse the text and replace the whole collection. ToString returns Caption, and check captions
 * are indented so they sit under their group in the editor's flat node list.
 */
using System.Collections.Generic;
using LorroFen.Core.Standards;

namespace LorroFen.ViewModels.BIM.Standards
{
    /// <summary>Узел дерева редактора стандарта; у каждого вида узла своя форма (EditorFormSelector).</summary>
    public abstract class EditorNode
    {
        public abstract string Caption { get; }
        public override string ToString() => Caption;
    }

    /// <summary>Название, версия, источник и автор стандарта.</summary>
    public sealed class MetaNode : EditorNode
    {
        public MetaNode(StandardFile standard) => Standard = standard;
        public StandardFile Standard { get; }
        public override string Caption => "Стандарт";
    }

    /// <summary>Переменные проекта.</summary>
    public sealed class VariablesNode : EditorNode
    {
        /// <summary>
        /// Holds the list reference taken at construction, so edits through it change the
        /// standard's own list for as long as the standard keeps that list.
        /// </summary>
        public VariablesNode(StandardFile standard) => Variables = standard.Variables;
        public List<StandardVariable> Variables { get; }
        public override string Caption => "Переменные проекта";
    }

    /// <summary>Справочники: строки «Справочник: Тип = Значение; Значение».</summary>
    public sealed class DictionariesNode : EditorNode
    {
        readonly StandardFile _standard;
        public DictionariesNode(StandardFile standard) => _standard = standard;
        public string Text
        {
            // Each read formats the dictionaries afresh, and each write parses the whole text and
            // replaces Standard.Dictionaries, so the form rewrites all dictionaries at once.
            get => StandardText.FormatDictionaries(_standard.Dictionaries);
            set => _standard.Dictionaries = StandardText.ParseDictionaries(value);
        }
        public override string Caption => "Справочники";
    }

    /// <summary>Группа проверок.</summary>
    public sealed class GroupEditNode : EditorNode
    {
        public GroupEditNode(StandardGroup group) => Group = group;
        public StandardGroup Group { get; }
        public string Title
        {
            get => Group.Title;
            // A null from the form is stored as an empty title, because Caption reads
            // Title.Length.
            set => Group.Title = value ?? "";
        }
        /// <summary>
        /// An empty title still gives the node a visible caption in the tree.
        /// </summary>
        public override string Caption => Group.Title.Length > 0 ? Group.Title : "(группа без названия)";
    }

    /// <summary>Одна проверка. Списки правятся текстом: через «;» или с новой строки.</summary>
    public sealed class CheckNode : EditorNode
    {
        public CheckNode(StandardGroup group, StandardCheck check)
        {
            Group = group;
            Check = check;
        }

        public StandardGroup Group { get; }
        public StandardCheck Check { get; }
        /// <summary>
        /// Three leading spaces indent checks under their group in the flat list; an empty title
        /// falls back to the id, followed by a dot separator and the check type.
        /// </summary>
        public override string Caption => "   " + (Check.Title.Length > 0 ? Check.Title : Check.Id) + " · " + Check.Type;

        /// <summary>
        /// Returns the check's own list, so rows edited in a grid change the check directly without
        /// a setter.
        /// </summary>
        public List<RequiredParameterRow> Rows => Check.Rows;

        /// <summary>
        /// The same round trip applies to every list property below: the getter joins through
        /// StandardText.JoinList, and the setter drops the check's old list for a new one parsed by
        /// SplitList.
        /// </summary>
        public string FilterCategories { get => Join(Check.Filter.Categories); set => Check.Filter.Categories = Split(value); }
        /// <summary>
        /// Parts and Defaults are maps, so they use their own format and parse pair instead of
        /// JoinList and SplitList.
        /// </summary>
        public string Parts { get => StandardText.FormatParts(Check.Parts); set => Check.Parts = StandardText.ParseParts(value); }
        public string Defaults { get => StandardText.FormatDefaults(Check.Defaults); set => Check.Defaults = StandardText.ParseDefaults(value); }
        public string Parameters { get => Join(Check.Parameters); set => Check.Parameters = Split(value); }
        public string Values { get => Join(Check.Values); set => Check.Values = Split(value); }
        public string RequiredWorksets { get => Join(Check.RequiredWorksets); set => Check.RequiredWorksets = Split(value); }
        public string ProjectInfo { get => Join(Check.ProjectInfo); set => Check.ProjectInfo = Split(value); }
        public string Families { get => Join(Check.Families); set => Check.Families = Split(value); }
        public string SizeParameters { get => Join(Check.SizeParameters); set => Check.SizeParameters = Split(value); }
        public string Categories { get => Join(Check.Categories); set => Check.Categories = Split(value); }
        public string RequiredTypeParameters { get => Join(Check.RequiredTypeParameters); set => Check.RequiredTypeParameters = Split(value); }
        public string ForbiddenParameters { get => Join(Check.ForbiddenParameters); set => Check.ForbiddenParameters = Split(value); }

        static string Join(IEnumerable<string> items) => StandardText.JoinList(items);
        static List<string> Split(string text) => StandardText.SplitList(text);
    }
}
