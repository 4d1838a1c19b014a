/*
 * Immutable pair of a name and an active flag, both fixed at construction and read-only.
 */
namespace LorroFen.ViewModels.GALVODOR.AutoTag
{
    public sealed class AutoTagPresetItem
    {
        public AutoTagPresetItem(string name, bool isActive)
        {
            Name = name;
            IsActive = isActive;
        }

        public string Name { get; }
        public bool IsActive { get; }
    }
}
