namespace LorroFen.Core.Worksets
{
    /// <summary>Элемент, как его видно вне Revit: id, имя и тип — достаточно, чтобы собрать группы и причины.</summary>
    public sealed class WorksetElementSnapshot
    {
        public WorksetElementSnapshot(long id, string? name, string? categoryName, WorksetContentKind kind, int worksetId, bool canMove = true, string? lockReason = "", string? familyName = "", string? typeName = "")
        {
            Id = id;
            // Blank names are replaced with placeholders, so grouping and sorting never meet null
            // or whitespace.
            Name = string.IsNullOrWhiteSpace(name) ? "(без имени)" : name!;
            CategoryName = string.IsNullOrWhiteSpace(categoryName) ? "(без категории)" : categoryName!;
            Kind = kind;
            WorksetId = worksetId;
            // The auditor proposes only elements with CanMove set to true for moving; the others
            // still count in the messages.
            CanMove = canMove;
            // Unlike the other strings, a null lock reason becomes empty rather than a
            // placeholder.
            LockReason = lockReason ?? string.Empty;
            FamilyName = string.IsNullOrWhiteSpace(familyName) ? "(без семейства)" : familyName!;
            TypeName = string.IsNullOrWhiteSpace(typeName) ? "(без типоразмера)" : typeName!;
        }

        public string FamilyName { get; }

        public string TypeName { get; }

        public long Id { get; }

        public string Name { get; }

        public string CategoryName { get; }

        public WorksetContentKind Kind { get; }

        /// <summary>Где элемент лежит: Id набора Revit.</summary>
        public int WorksetId { get; }

        /// <summary>Можно ли перенести элемент в другой набор.</summary>
        public bool CanMove { get; }

        /// <summary>Почему элемент нельзя перенести (пустое — можно).</summary>
        public string LockReason { get; }
    }
}
