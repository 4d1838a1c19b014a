// Stand-in for the Revit API (RevitAPIUI.dll): the add-in's side of the ribbon. Tabs, panels and
// buttons are recorded so that they can be listed.
using System.Windows.Media;

namespace Autodesk.Revit.UI;

public abstract partial class RibbonItemData
{
    protected RibbonItemData(string name) => Name = name;

    public string Name { get; }

    public string Text { get; set; }

    public string ToolTip { get; set; }

    public string LongDescription { get; set; }
}

public abstract partial class ButtonData : RibbonItemData
{
    protected ButtonData(string name, string text) : base(name) => Text = text;

    public ImageSource Image { get; set; }

    public ImageSource LargeImage { get; set; }
}

public partial class PushButtonData : ButtonData
{
    public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
    {
        AssemblyName = assemblyName;
        ClassName = className;
    }

    public string AssemblyName { get; }

    public string ClassName { get; }

    public string AvailabilityClassName { get; set; }
}

public abstract partial class RibbonItem
{
    public string Name { get; internal set; }

    public string ItemText { get; set; }

    public string ToolTip { get; set; }

    public bool Enabled { get; set; } = true;

    public bool Visible { get; set; } = true;
}

public partial class RibbonButton : RibbonItem
{
    public ImageSource Image { get; set; }

    public ImageSource LargeImage { get; set; }
}

public partial class PushButton : RibbonButton
{
    public string AssemblyName { get; internal set; }

    public string ClassName { get; internal set; }

    public string AvailabilityClassName { get; set; }

    internal static PushButton From(PushButtonData data) => new()
    {
        Name = data.Name, ItemText = data.Text, ToolTip = data.ToolTip, Image = data.Image, LargeImage = data.LargeImage,
        AssemblyName = data.AssemblyName, ClassName = data.ClassName, AvailabilityClassName = data.AvailabilityClassName,
    };
}

/// <summary>A separator between the items of a panel.</summary>
internal sealed class RibbonSeparator : RibbonItem
{
}

public partial class RibbonPanel
{
    private readonly List<RibbonItem> _items = new();

    internal RibbonPanel(string tabName, string name)
    {
        TabName = tabName;
        Name = name;
        Title = name;
    }

    internal string TabName { get; }

    public string Name { get; }

    public string Title { get; set; }

    public bool Enabled { get; set; } = true;

    public bool Visible { get; set; } = true;

    public RibbonItem AddItem(RibbonItemData itemData)
    {
        var item = Make(itemData);
        _items.Add(item);
        return item;
    }

    public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2) => AddStacked(item1, item2);

    public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3) => AddStacked(item1, item2, item3);

    private List<RibbonItem> AddStacked(params RibbonItemData[] data)
    {
        var items = data.Select(Make).ToList();
        _items.AddRange(items);
        return items;
    }

    public void AddSeparator() => _items.Add(new RibbonSeparator());

    public IList<RibbonItem> GetItems() => _items.Where(i => i is not RibbonSeparator).ToList();

    private static RibbonItem Make(RibbonItemData data) => data switch
    {
        PushButtonData p => PushButton.From(p),
        _ => throw new Exceptions.ArgumentException("This kind of ribbon item is not supported."),
    };
}
