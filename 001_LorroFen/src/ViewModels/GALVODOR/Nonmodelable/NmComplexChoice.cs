/*
 * Holds an immutable id and display name pair, and shows the name wherever the object is converted
 * to text.
 */
namespace LorroFen.ViewModels.GALVODOR.Nonmodelable
{
    public sealed class NmComplexChoice
    {
        public NmComplexChoice(string id, string name)
        {
            Id   = id;
            Name = name;
        }

        public string Id   { get; }
        public string Name { get; }

        public override string ToString() => Name;
    }
}
