/*
 * Chooses the editor form template for the node selected in the standard editor. It matches the
 * item's runtime type against five node types, each mapped to its own settable template property.
 */
using System.Windows;
using System.Windows.Controls;
using LorroFen.ViewModels.BIM.Standards;

namespace LorroFen.Views.BIM.Standards
{
    public sealed class EditorFormSelector : DataTemplateSelector
    {
        public DataTemplate Meta { get; set; }
        public DataTemplate Variables { get; set; }
        public DataTemplate Dictionaries { get; set; }
        public DataTemplate Group { get; set; }
        public DataTemplate Check { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            switch (item)
            {
                case MetaNode _: return Meta;
                case VariablesNode _: return Variables;
                case DictionariesNode _: return Dictionaries;
                case GroupEditNode _: return Group;
                case CheckNode _: return Check;
                // Any other item, including null, gets no template.
                default: return null;
            }
        }
    }
}
