// Stand-in for the Revit API (RevitAPI.dll): tags of elements in a view. A tag shows a text read from
// the elements it tags (the parameter its tag type labels, else the element's name), has a head
// position and, with a leader, per reference a leader end (attached to the element or free) and an
// optional elbow. A tag may tag several elements of one category (Revit 2022+).
namespace Autodesk.Revit.DB;

/// <summary>
/// Keeps a tag's tagged references and, per reference, a leader end and an elbow in maps keyed by
/// element id plus linked element id, so references to the same element share one entry. Elbow and
/// end calls reject a reference the tag does not hold, and a leader end can be read or set only
/// while the tag has a leader whose end is free.
/// </summary>
public enum LeaderEndCondition
{
    Attached,
    Free,
}

public enum TagOrientation
{
    Horizontal,
    Vertical,
    AnyModelDirection,
}

public partial class FamilySymbol
{
    /// <summary>For a tag type: the name of the parameter its label shows.</summary>
    internal string Label { get; set; }
}

public partial class IndependentTag : Element
{
    private readonly List<Reference> _references = new();
    private readonly Dictionary<string, XYZ> _ends = new();
    private readonly Dictionary<string, XYZ> _elbows = new();
    private bool _hasLeader;
    private LeaderEndCondition _endCondition;
    private XYZ _head;

    internal IndependentTag() { }

    public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerViewId, Reference referenceToTag,
        bool addLeader, TagOrientation tagOrientation, XYZ pnt)
    {
        if (document.GetElement(symbolId) is not FamilySymbol symbol) throw new Exceptions.ArgumentException("The tag type is not in the document.");
        if (document.GetElement(ownerViewId) is not View) throw new Exceptions.ArgumentException("The view is not in the document.");
        if (document.GetElement(referenceToTag.ElementId) == null) throw new Exceptions.ArgumentException("The element to tag is not in the document.");
        var tag = new IndependentTag { _hasLeader = addLeader, _head = pnt, _orientation = tagOrientation, OwnerViewId = ownerViewId };
        tag._references.Add(referenceToTag);
        tag.SetTypeId(symbolId);
        document.AddElement(tag, symbol.Category?.BuiltInCategory ?? BuiltInCategory.INVALID);
        return tag;
    }

    public string TagText
    {
        get
        {
            var label = (Document.GetElement(GetTypeId()) as FamilySymbol)?.Label;
            return string.Join(", ", _references.Select(r => Document.GetElement(r.ElementId)).Where(e => e != null)
                .Select(e => label != null && e.LookupParameter(label) is { } p ? p.AsValueString() ?? p.AsString() ?? string.Empty : e.Name)
                .Distinct());
        }
    }

    public IList<Reference> GetTaggedReferences() => _references.Select(Copy).ToList();

    public ICollection<ElementId> GetTaggedLocalElementIds() => _references.Select(r => r.ElementId).Distinct().ToList();

    /// <summary>Adds references; every tagged element must be of the category of those already tagged.</summary>
    public void AddReferences(IList<Reference> referencesToTag)
    {
        var category = Document.GetElement(_references[0].ElementId)?.Category?.Id;
        foreach (var r in referencesToTag)
        {
            var e = Document.GetElement(r.ElementId) ?? throw new Exceptions.ArgumentException("An element to tag is not in the document.");
            if (e.Category?.Id != category) throw new Exceptions.ArgumentException("The elements to tag are of another category.");
        }
        var added = referencesToTag.Where(r => !_references.Any(x => Key(x) == Key(r))).Select(Copy).ToList();
        Change(0, 1, v => { if (v == 1) _references.AddRange(added); else _references.RemoveAll(added.Contains); });
    }

    public bool HasLeader
    {
        get => _hasLeader;
        set => Change(_hasLeader, value, v => _hasLeader = v);
    }

    public LeaderEndCondition LeaderEndCondition
    {
        get => _endCondition;
        set
        {
            if (!CanLeaderEndConditionBeAssigned(value)) throw new Exceptions.InvalidOperationException("The tag has no leader.");
            Change(_endCondition, value, v => _endCondition = v);
        }
    }

    public bool CanLeaderEndConditionBeAssigned(LeaderEndCondition leaderEndCondition) => _hasLeader;

    public XYZ TagHeadPosition
    {
        get => _head;
        set => Change(_head, value, v => _head = v);
    }

    public bool HasLeaderElbow(Reference referenceTagged) => _hasLeader && _elbows.ContainsKey(Known(referenceTagged));

    public XYZ GetLeaderElbow(Reference referenceTagged) =>
        HasLeaderElbow(referenceTagged) ? _elbows[Key(referenceTagged)] : throw new Exceptions.InvalidOperationException("The leader has no elbow.");

    public void SetLeaderElbow(Reference referenceTagged, XYZ elbow)
    {
        if (!_hasLeader) throw new Exceptions.InvalidOperationException("The tag has no leader.");
        Set(_elbows, Known(referenceTagged), elbow);
    }

    /// <summary>The free end of the leader; an attached end has no position of its own.</summary>
    public XYZ GetLeaderEnd(Reference referenceTagged)
    {
        if (!_hasLeader || _endCondition != LeaderEndCondition.Free) throw new Exceptions.InvalidOperationException("The leader end is not free.");
        var key = Known(referenceTagged);
        return _ends.TryGetValue(key, out var end) ? end : AnchorOf(referenceTagged) ?? _head;
    }

    public void SetLeaderEnd(Reference referenceTagged, XYZ pnt)
    {
        if (!_hasLeader || _endCondition != LeaderEndCondition.Free) throw new Exceptions.InvalidOperationException("The leader end is not free.");
        Set(_ends, Known(referenceTagged), pnt);
    }

    /// <summary>A box about the head: the text's length in characters of 2.5 mm on paper, times the view scale.</summary>
    public override BoundingBoxXYZ get_BoundingBox(View view)
    {
        var scale = (Document.GetElement(OwnerViewId) as View)?.Scale ?? 100;
        var halfWidth = Math.Max(1, TagText.Length) * 2.5 / 304.8 * scale / 2;
        var halfHeight = 2.5 / 304.8 * scale / 2;
        if (_orientation == TagOrientation.Vertical) (halfWidth, halfHeight) = (halfHeight, halfWidth);
        return new BoundingBoxXYZ
        {
            Min = new XYZ(_head.X - halfWidth, _head.Y - halfHeight, _head.Z),
            Max = new XYZ(_head.X + halfWidth, _head.Y + halfHeight, _head.Z),
        };
    }

    private XYZ AnchorOf(Reference r) => Document.GetElement(r.ElementId)?.Location switch
    {
        LocationCurve lc => lc.Curve.Evaluate(0.5, true),
        LocationPoint lp => lp.Point,
        _ => null,
    };

    private void Set(Dictionary<string, XYZ> map, string key, XYZ value)
    {
        var had = map.TryGetValue(key, out var old);
        Change(0, 1, v => { if (v == 1) map[key] = value; else if (had) map[key] = old; else map.Remove(key); });
    }

    private string Known(Reference r) =>
        _references.Any(x => Key(x) == Key(r)) ? Key(r) : throw new Exceptions.ArgumentException("The reference is not tagged by this tag.");

    private static string Key(Reference r) => $"{r.ElementId}|{r.LinkedElementId}";

    private static Reference Copy(Reference r) => new(r.Element) { LinkedElementId = r.LinkedElementId, Part = r.Part };
}
