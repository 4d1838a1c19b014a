using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Microsoft.Extensions.Logging;

namespace LorroFen.Services.BIM.LinkUpdater;

/// <summary>
/// Пока открыто окно загрузчика связей, сообщения Revit не останавливают загрузку:
/// предупреждения удаляются, ошибки с решением разрешаются (зависимые элементы,
/// например размеры по связи, удаляются), диалоги закрываются ответом «ОК».
/// Последний подавленный текст и разрешённые ошибки сервис дописывает в статус строки.
/// </summary>
public sealed class LinkOperationSuppressor : IDisposable
{
    /// <summary>Код ответа IDOK для диалогов Revit.</summary>
    private const int DialogOk = 1;

    private readonly UIApplication _uiApp;
    private readonly ILogger _logger;
    private readonly LinkOperationSuppressor? _previous;
    private readonly List<string> _appliedResolutions = new();

    public LinkOperationSuppressor(UIApplication uiApp, ILogger logger)
    {
        _uiApp = uiApp;
        _logger = logger;
        _previous = Current;
        Current = this;
        _uiApp.Application.FailuresProcessing += OnFailuresProcessing;
        _uiApp.DialogBoxShowing += OnDialogBoxShowing;
    }

    /// <summary>Подавитель открытого окна; null — окно закрыто.</summary>
    public static LinkOperationSuppressor? Current { get; private set; }

    /// <summary>Текст последнего подавленного сообщения Revit; пусто — не было.</summary>
    public string LastSuppressedProblem { get; private set; } = string.Empty;

    /// <summary>Ошибки Revit, разрешённые автоматически с последнего сброса.</summary>
    public IReadOnlyList<string> AppliedResolutions => _appliedResolutions;

    /// <summary>Начало новой операции: прежние сообщения к ней не относятся.</summary>
    public void ResetLastProblem()
    {
        LastSuppressedProblem = string.Empty;
        _appliedResolutions.Clear();
    }

    private void OnFailuresProcessing(object sender, FailuresProcessingEventArgs e)
    {
        FailuresAccessor accessor = e.GetFailuresAccessor();
        bool resolved = false;
        foreach (FailureMessageAccessor failure in accessor.GetFailureMessages())
        {
            string text = failure.GetDescriptionText();
            LastSuppressedProblem = text;
            if (failure.GetSeverity() == FailureSeverity.Warning)
            {
                accessor.DeleteWarning(failure);
                _logger.LogInformation("Предупреждение Revit подавлено: {Text}", text);
            }
            else if (failure.HasResolutions())
            {
                accessor.ResolveFailure(failure);
                _appliedResolutions.Add(text);
                resolved = true;
                _logger.LogWarning("Ошибка Revit разрешена автоматически: {Text}", text);
            }
            else
            {
                _logger.LogWarning("Ошибка Revit без решения: {Text}", text);
            }
        }

        if (resolved)
        {
            e.SetProcessingResult(FailureProcessingResult.ProceedWithCommit);
        }
    }

    private void OnDialogBoxShowing(object sender, DialogBoxShowingEventArgs e)
    {
        string text = e is TaskDialogShowingEventArgs task ? task.Message : e.DialogId;
        LastSuppressedProblem = text ?? string.Empty;
        e.OverrideResult(DialogOk);
        _logger.LogInformation("Диалог Revit «{Id}» закрыт автоматически: {Text}", e.DialogId, text);
    }

    public void Dispose()
    {
        _uiApp.Application.FailuresProcessing -= OnFailuresProcessing;
        _uiApp.DialogBoxShowing -= OnDialogBoxShowing;
        if (Current == this)
        {
            Current = _previous;
        }
    }
}
