using System;
using System.Linq;
using Autodesk.Windows;

namespace LorroFen.Services.Common
{
    /// <summary>
    /// Пристегивает к панели Revit стрелку для открытия окна настроек.
    /// </summary>
    public static class RibbonDialogLauncher
    {
        /// <summary>
        /// Убирает кнопку из панели и назначает её стрелкой панели.
        /// </summary>
        /// <param name="tabTitle">Вкладка, на которой стоит команда, как показано в ленте Revit.</param>
        /// <param name="panelTitle">Панель, как показано в ленте Revit.</param>
        /// <param name="buttonName">Окончание идентификатора кнопки.</param>
        public static bool Attach(string tabTitle, string panelTitle, string buttonName)
        {
            // Any ribbon failure, including a missing ribbon before Revit builds it, ends in false
            // rather than an exception, so callers only learn whether the arrow was attached.
            try
            {
                var panel = ComponentManager.Ribbon?.Tabs
                    .FirstOrDefault(t => t.Title == tabTitle)?.Panels
                    .FirstOrDefault(p => p.Source?.Title == panelTitle);
                if (panel == null)
                {
                    return false;
                }

                // Matching is by the end of the Id with ordinal comparison, so the first command
                // item whose Id ends with buttonName wins; duplicates beyond it are ignored.
                var button = panel.Source.Items
                    .OfType<RibbonCommandItem>()
                    .FirstOrDefault(i => i.Id != null && i.Id.EndsWith(buttonName, StringComparison.Ordinal));
                if (button == null)
                {
                    return false;
                }

                // The button is removed from the visible items before becoming the launcher, so it
                // appears only as the panel arrow, not twice.
                panel.Source.Items.Remove(button);
                panel.Source.DialogLauncher = button;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
