using System.Collections.Generic;

namespace LorroFen.Core.Worksets
{
    /// <summary>Один рабочий набор как его видит аудит: id и имя.</summary>
    public sealed class WorksetRef
    {
        public WorksetRef(int id, string name)
        {
            Id = id;
            // A null name is stored as empty, so Name is never null.
            Name = name ?? string.Empty;
        }
        public int Id { get; }
        public string Name { get; }
    }

    /// <summary>
    /// Одна находка аудита.
    /// <para>
    /// <see cref="SuggestedTarget"/> задан для расхождений, которые можно исправить
    /// перемещением элементов, и пуст — когда исправление не предлагается.
    /// </para>
    /// </summary>
    public sealed class AuditFinding
    {
        public AuditFinding(AuditCode code, AuditSeverity severity, WorksetRef workset, string message,
            IReadOnlyList<long> elementIds = null, WorksetRef suggestedTarget = null)
        {
            Code = code;
            Severity = severity;
            Workset = workset;
            Message = message ?? string.Empty;
            // A null list becomes empty, so ElementIds.Count can be read without a null check.
            ElementIds = elementIds ?? System.Array.Empty<long>();
            SuggestedTarget = suggestedTarget;
        }

        public AuditCode Code { get; }
        public AuditSeverity Severity { get; }
        public WorksetRef Workset { get; }
        public string Message { get; }
        /// <summary>Элементы этой находки.</summary>
        public IReadOnlyList<long> ElementIds { get; }
        public WorksetRef SuggestedTarget { get; }

        /// <summary>
        /// A fix needs both a target and at least one element. A target with no elements is not
        /// auto-fixable.
        /// </summary>
        public bool CanAutoFix => SuggestedTarget != null && ElementIds.Count > 0;
    }
}
