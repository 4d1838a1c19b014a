/*
 * Turns Revit exception messages into Russian user-facing texts by case-insensitive substring
 * search in Exception.Message. A null exception counts as an empty message. The three predicates
 * test the same tokens Describe uses, so a caller can branch on disk space, coordinate mismatch or
 * closed workset and still show the matching text.
 */
using System;

namespace LorroFen.Services.BIM.LinkUpdater;

/// <summary>
/// Переводит тексты ошибок Revit на понятный русский и распознаёт отдельные типовые
/// отказы.
/// </summary>
public static class RevitErrorRu
{
    public static bool IsDiskSpace(Exception ex) => Has(ex?.Message ?? string.Empty, "disk space");

    public static bool IsSharedCoordinateMismatch(Exception ex)
        => Has(ex?.Message ?? string.Empty, "same coordinate system");

    public static bool IsClosedWorkset(Exception ex) => Has(ex?.Message ?? string.Empty, "closed workset");

    public static string Describe(Exception ex)
    {
        string raw = ex?.Message ?? string.Empty;

        // Checks run in a fixed order and the first hit wins. For example, a message containing
        // both "closed workset" and "not found" gets the workset text, not the missing-file one.
        if (Has(raw, "closed workset"))
            return "Рабочий набор связи закрыт. Revit не позволяет обновлять такие связи, " +
                   "а открыть рабочий набор из плагина нельзя: откройте его вручную " +
                   "(«Совместная работа» → «Рабочие наборы») и повторите обновление.";
        if (Has(raw, "disk space"))
            return "Недостаточно места на диске для временных файлов, которые нужны Revit.";
        if (Has(raw, "same coordinate system"))
            return "Нет общей системы координат с хост-моделью. Для этого файла выберите " +
                   "способ размещения, отличный от «По общим координатам» " +
                   "(например, «Совмещение внутренних начал»).";
        if (Has(raw, "not a valid") || Has(raw, "is corrupt") || Has(raw, "corrupted"))
            return "Файл не является корректной моделью Revit или повреждён.";
        if (Has(raw, "newer version") || Has(raw, "later version")
            || Has(raw, "created in a newer"))
            return "Модель сохранена в более новой версии Revit — загрузка невозможна.";
        if (Has(raw, "not found") || Has(raw, "could not find") || Has(raw, "cannot find")
            || Has(raw, "does not exist"))
            return "Файл модели не найден по указанному пути.";
        // Both words may appear anywhere and need not be adjacent, so "Access to the path is
        // denied" matches.
        if (Has(raw, "access") && Has(raw, "denied"))
            return "Нет доступа к файлу модели (проверьте права или блокировку файла).";
        if (Has(raw, "workshared") || Has(raw, "central model") || Has(raw, "central file"))
            return "Проблема совместной работы: не удалось подключить файл-хранилище. " +
                   "Убедитесь, что путь ведёт к нужной модели, а не к чужой локальной копии.";
        // As above, "already" and "loaded" are matched independently anywhere in the message.
        if (Has(raw, "already") && Has(raw, "loaded"))
            return "Связь с таким файлом уже подключена.";
        if (Has(raw, "outside of API context") || Has(raw, "no open transaction"))
            return "Внутренняя ошибка контекста Revit — повторите операцию из окна.";

        // Fallback when no token matches. With a null exception the raw text is empty, so only the
        // prefix is returned.
        return "Ошибка Revit: " + raw;
    }

    /// <summary>
    /// Ordinal ignore-case search, so "Disk Space" and "disk space" both match. A culture setting
    /// has no effect on the result.
    /// </summary>
    private static bool Has(string source, string token)
        => source.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
}
