namespace LorroFen.Services.BIM.Worksets
{
    /// <summary>
    /// Пользовательский рабочий набор модели, как его видит окно «Рабочие наборы».
    /// </summary>
    public sealed class WorksetInfo
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool IsOpen { get; set; }
        public bool IsEditable { get; set; }
        public string Owner { get; set; } = string.Empty;
        public bool IsOwnedByOther { get; set; }
        public bool IsActive { get; set; }

        /// <summary>Видимость на всех видах по умолчанию.</summary>
        public bool VisibleByDefault { get; set; }

        /// <summary>Настройка набора на виде, для которого читались наборы.</summary>
        public WorksetViewVisibility ViewSetting { get; set; }

        /// <summary>Итоговая видимость набора на этом виде.</summary>
        public bool IsVisibleInView { get; set; }
    }

    /// <summary>
    /// Итог переноса одного элемента.
    /// </summary>
    public sealed class WorksetMoveResult
    {
        public long ElementId { get; set; }
        public string Name { get; set; } = string.Empty;
        public WorksetMoveResultKind Kind { get; set; }
        public string Details { get; set; } = string.Empty;
    }

    /// <summary>
    /// Итог действия над наборами: сообщение для строки состояния и подробности.
    /// </summary>
    public sealed class WorksetOperationResult
    {
        public bool Success { get; set; }
        public int Changed { get; set; }
        public int Skipped { get; set; }
        public string Message { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;

        /// <summary>Id созданного набора (CreateWorkset).</summary>
        public int NewWorksetId { get; set; }

        public static WorksetOperationResult Ok(string message, int changed, int skipped) =>
            new WorksetOperationResult { Success = true, Message = message, Changed = changed, Skipped = skipped };

        public static WorksetOperationResult Fail(string message) =>
            new WorksetOperationResult { Success = false, Message = message };
    }
}
