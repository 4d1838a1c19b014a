// Stand-in for the Revit API (RevitAPI.dll): MEP connectors. A curve has one connector at each end,
// a fitting or an equipment has the connectors of its family placed by its transform. Connecting two
// connectors records each in the other's references; both changes go through the document.
using System.Collections;

namespace Autodesk.Revit.DB;

public enum ConnectorType
{
    Invalid = 0,
    End = 1,
    Curve = 2,
    Physical = 3,
    Reference = 4,
    Logical = 5,
    AnyEnd = 8,
    NodeReference = 16,
    MasterSurface = 32,
}

public enum Domain
{
    DomainUndefined,
    DomainHvac,
    DomainElectrical,
    DomainPiping,
    DomainCableTrayConduit,
}

public enum ConnectorProfileType
{
    Invalid = -1,
    Round = 0,
    Rectangular = 1,
    Oval = 2,
}

/// <summary>
/// Holds fewer members than Revit's MEPSystemClassification, which also lists electrical and other
/// kinds of system.
/// </summary>
public enum MEPSystemClassification
{
    UndefinedSystemClassification,
    SupplyAir,
    ReturnAir,
    ExhaustAir,
    SupplyHydronic,
    ReturnHydronic,
    DomesticHotWater,
    DomesticColdWater,
    Sanitary,
    Vent,
    FireProtectWet,
    OtherPipe,
    OtherAir,
}

public partial class Connector
{
    private readonly List<Connector> _refs = new();
    private readonly Func<Transform> _place;

    /// <param name="place">The connector's coordinate system in the model: its origin, and BasisZ pointing out of the owner.</param>
    internal Connector(Element owner, int id, Func<Transform> place, Domain domain, ConnectorProfileType shape)
    {
        Owner = owner;
        Id = id;
        _place = place;
        Domain = domain;
        Shape = shape;
    }

    public int Id { get; }

    public Element Owner { get; }

    public ConnectorManager ConnectorManager => Owner switch
    {
        MEPCurve c => c.ConnectorManager,
        FamilyInstance f => f.MEPModel?.ConnectorManager,
        _ => null,
    };

    public ConnectorType ConnectorType { get; internal set; } = ConnectorType.End;

    public Domain Domain { get; }

    public ConnectorProfileType Shape { get; internal set; }

    public Transform CoordinateSystem => _place();

    public XYZ Origin => _place().Origin;

    /// <summary>Size of a round connector; for a curve it follows the curve's size.</summary>
    internal Func<double> RadiusSource { get; set; } = () => 0;

    internal Func<double> WidthSource { get; set; } = () => 0;

    internal Func<double> HeightSource { get; set; } = () => 0;

    public double Radius => Shape == ConnectorProfileType.Round ? RadiusSource() : throw new Exceptions.InvalidOperationException("The connector is not round.");

    public double Width => Shape != ConnectorProfileType.Round ? WidthSource() : throw new Exceptions.InvalidOperationException("The connector is round.");

    public double Height => Shape != ConnectorProfileType.Round ? HeightSource() : throw new Exceptions.InvalidOperationException("The connector is round.");

    /// <summary>
    /// Only a connector on an MEP curve reports a system in this stub; a fitting's or equipment's
    /// connector always gives null, while Revit reports the system that connector belongs to.
    /// </summary>
    public MEPSystem MEPSystem => (Owner as MEPCurve)?.MEPSystem;

    public ConnectorSet AllRefs => new(_refs);

    public bool IsConnected => _refs.Count > 0;

    public bool IsConnectedTo(Connector other) => _refs.Contains(other);

    public void ConnectTo(Connector other)
    {
        if (other == this || other.Owner == Owner) throw new Exceptions.InvalidOperationException("A connector cannot be connected to its own element.");
        if (IsConnectedTo(other)) throw new Exceptions.InvalidOperationException("The connectors are already connected.");
        if (other.Domain != Domain && Domain != Domain.DomainUndefined && other.Domain != Domain.DomainUndefined)
            throw new Exceptions.InvalidOperationException("The connectors are of different domains.");
        var doc = Owner.Document;
        doc.EnsureModifiable();
        _refs.Add(other);
        other._refs.Add(this);
        doc.Changed(() => { _refs.Remove(other); other._refs.Remove(this); });
    }

    public void DisconnectFrom(Connector other)
    {
        if (!IsConnectedTo(other)) throw new Exceptions.InvalidOperationException("The connectors are not connected.");
        var doc = Owner.Document;
        doc.EnsureModifiable();
        _refs.Remove(other);
        other._refs.Remove(this);
        doc.Changed(() => { _refs.Add(other); other._refs.Add(this); });
    }

    /// <summary>Drops the links to this connector when its owner goes (and restores them on undo).</summary>
    internal void DropLinks()
    {
        foreach (var r in _refs.ToList()) r._refs.Remove(this);
    }

    internal void RestoreLinks()
    {
        foreach (var r in _refs) if (!r._refs.Contains(this)) r._refs.Add(this);
    }
}

public partial class ConnectorSet : IEnumerable<Connector>
{
    private readonly List<Connector> _items;

    public ConnectorSet() => _items = new List<Connector>();

    internal ConnectorSet(IEnumerable<Connector> items) => _items = items.ToList();

    public int Size => _items.Count;

    public bool IsEmpty => _items.Count == 0;

    public void Insert(Connector connector)
    {
        if (!_items.Contains(connector)) _items.Add(connector);
    }

    public bool Contains(Connector connector) => _items.Contains(connector);

    public IEnumerator<Connector> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class ConnectorManager
{
    internal ConnectorManager(Element owner) => Owner = owner;

    public Element Owner { get; }

    internal List<Connector> All { get; } = new();

    public ConnectorSet Connectors => new(All);

    public ConnectorSet UnusedConnectors => new(All.Where(c => !c.IsConnected));

    public Connector Lookup(int index) => All.FirstOrDefault(c => c.Id == index);
}

public partial class MEPModel
{
    internal MEPModel(FamilyInstance owner) => ConnectorManager = new ConnectorManager(owner);

    public ConnectorManager ConnectorManager { get; }
}

/// <summary>The model part of a fitting (elbow, tee, transition...).</summary>
public partial class MechanicalFitting : MEPModel
{
    internal MechanicalFitting(FamilyInstance owner) : base(owner) { }
}
