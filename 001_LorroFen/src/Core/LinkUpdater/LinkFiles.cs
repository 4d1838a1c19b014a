using System;

namespace LorroFen.Core.LinkUpdater
{
    /// <summary>
    /// Найденный файл модели: локальный путь или путь RSN, имя без расширения, дата и размер
    /// (для файла, который не удалось прочитать, — пустые).
    /// </summary>
    public sealed record ScannedFile(string FullPath, string NameWithoutExtension, DateTime LastWriteTime, long Size);

    /// <summary>Открытая модель: её путь, путь хранилища (для совместной работы) и имя без .rvt.</summary>
    public sealed record SelfModelInfo(string FullPath, string CentralPath, string Title);
}
