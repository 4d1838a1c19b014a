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
    private string _itemText;
    private string _toolTip;

    public string Name { get; internal set; }

    public string ItemText
    {
        get => _itemText;
        set { _itemText = value; Sync(); }
    }

    public string ToolTip
    {
        get => _toolTip;
        set { _toolTip = value; Sync(); }
    }

    /// <summary>Shows a change on the host's ribbon.</summary>
    internal virtual void Sync() { }

    public bool Enabled { get; set; } = true;

    public bool Visible { get; set; } = true;
}

public partial class RibbonButton : RibbonItem
{
    private ImageSource _image;
    private ImageSource _largeImage;

    public ImageSource Image
    {
        get => _image;
        set { _image = value; Sync(); }
    }

    public ImageSource LargeImage
    {
        get => _largeImage;
        set { _largeImage = value; Sync(); }
    }
}

public partial class PushButton : RibbonButton
{
    /// <summary>The button as the host's ribbon shows it (its id is the command id the host posts).</summary>
    internal Autodesk.Windows.RibbonButton Shown { get; set; }

    internal override void Sync()
    {
        if (Shown == null) return;
        Shown.Text = ItemText;
        Shown.ToolTip = ToolTip;
        Shown.Image = Image;
        Shown.LargeImage = LargeImage;
    }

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
        Shown = new Autodesk.Windows.RibbonPanel { Source = new Autodesk.Windows.RibbonPanelSource { Title = name } };
    }

    internal string TabName { get; }

    /// <summary>The panel as the host's ribbon shows it.</summary>
    internal Autodesk.Windows.RibbonPanel Shown { get; }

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

    private RibbonItem Make(RibbonItemData data)
    {
        // Only push buttons are made in this stub; Revit's panels also take pulldown, split, radio
        // group, combo box and text box data.
        if (data is not PushButtonData p) throw new Exceptions.ArgumentException("This kind of ribbon item is not supported.");
        if (_items.Any(i => i.Name == p.Name)) throw new Exceptions.ArgumentException($"The item '{p.Name}' already exists.");
        var button = PushButton.From(p);
        button.Shown = new Autodesk.Windows.RibbonButton { Id = $"{TabName}%{Name}%{p.Name}", Name = p.Name };
        button.Sync();
        Shown.Source.Items.Add(button.Shown);
        return button;
    }
}
