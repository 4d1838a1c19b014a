namespace LorroFen.ViewModels.GALVODOR.Nonmodelable;

/// <summary>The kind of a catalog tree row.</summary>
public enum NmTreeKind {
    Section,
    Complex,
    Type
}
