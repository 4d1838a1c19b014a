// Stand-in for the Revit API (RevitAPI.dll): schedules, placeholder sheets, view templates and the
// view filters a view applies, as the model audit and the customer standards read them.
namespace Autodesk.Revit.DB
{
    public partial class ViewSchedule : View
    {
        internal ViewSchedule() { ViewType = ViewType.Schedule; }

        public bool IsTitleblockRevisionSchedule { get; internal set; }

        public bool IsInternalKeynoteSchedule { get; internal set; }

        /// <summary>A schedule of the category, for a test model.</summary>
        internal static ViewSchedule Make(Document document, string name, BuiltInCategory category)
        {
            var schedule = document.AddElement(new ViewSchedule(), BuiltInCategory.INVALID);
            schedule.Name = name;
            schedule.ScheduledCategory = category;
            return schedule;
        }

        internal BuiltInCategory ScheduledCategory { get; set; }
    }

    public partial class View
    {
        private readonly List<ElementId> _filters = new();

        public ICollection<ElementId> GetFilters() => _filters.ToList();

        public void AddFilter(ElementId filterElementId)
        {
            if (Document.GetElement(filterElementId) is not FilterElement) throw new Exceptions.ArgumentException("The id is not a filter of the document.");
            if (_filters.Contains(filterElementId)) return;
            Change(false, true, v => { if (v) _filters.Add(filterElementId); else _filters.Remove(filterElementId); });
        }

        /// <summary>A view template made from this view, for a test model ("Create Template from View").</summary>
        internal View MakeTemplate(string name)
        {
            var template = (View)Activator.CreateInstance(GetType(), true)!;
            template.ViewType = ViewType;
            template.IsTemplate = true;
            template.SetTypeId(GetTypeId());
            Document.AddElement(template, BuiltInCategory.INVALID);
            template.Name = name;
            return template;
        }

        /// <summary>A 3D view, for a test model.</summary>
        internal static View3D Make3D(Document document, string name)
        {
            var view = document.AddElement(new View3D { ViewType = ViewType.ThreeD }, BuiltInCategory.INVALID);
            view.Name = name;
            return view;
        }
    }

    public partial class ViewFamilyType
    {
        private ElementId _defaultTemplateId = ElementId.InvalidElementId;

        /// <summary>The template new views of this type get.</summary>
        public ElementId DefaultTemplateId
        {
            get => _defaultTemplateId;
            set => Change(_defaultTemplateId, value, v => _defaultTemplateId = v);
        }
    }

    public abstract partial class FilterElement : Element
    {
        internal FilterElement() { }
    }

    public partial class ParameterFilterElement : FilterElement
    {
        internal ParameterFilterElement() { }

        private readonly List<ElementId> _categories = new();

        public ICollection<ElementId> GetCategories() => _categories.ToList();

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories)
        {
            if (document.Elements.OfType<FilterElement>().Any(f => f.Name == name)) throw new Exceptions.ArgumentException("The filter name is already in use.");
            var filter = document.AddElement(new ParameterFilterElement(), BuiltInCategory.INVALID);
            filter._categories.AddRange(categories);
            filter.Name = name;
            return filter;
        }
    }
}
