using System.Collections.Generic;

namespace LorroFen.ViewModels.SpaceManager
{
    /// <summary>
    /// Приёмник запросов окна пространств (старая схема): методы только запоминают аргументы,
    /// работу в модели делает обработчик внешнего события после Raise.
    /// </summary>
    public interface ISpaceManagerEventHandler
    {
        void ExecuteCreateSpaces(ModelItem selectedModel, List<LevelMappingItem> selectedLevels, string numberParam, string nameParam);

        void ExecuteDeleteAllSpaces(List<LevelMappingItem> selectedLevels);

        void ExecuteDeleteUnplacedSpaces(List<LevelMappingItem> selectedLevels);
    }
}
