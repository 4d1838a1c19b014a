/*
 * Registers the plugin with Revit at load time. It starts the service host and connects a global
 * radial-menu hook to a Revit ExternalEvent. It then builds the ribbon panels on the "LorroFen"
 * and "LorroFen Plus" tabs and starts usage tracking, update checks and license warm-up. When the
 * hook calls ShowRadialMenuAction, the action reads the config, builds a preset of frequently used
 * commands and shows a window. On close, the window saves the active preset, stores the chosen
 * command id on the shared handler and raises the event, so the command runs where Revit API calls
 * are allowed. OnShutdown stops the tracker and hook, disposes the event and stops the host.
 */
using Autodesk.Revit.UI;
using LorroFen.Commands;
using LorroFen.Commands.BIM;
using LorroFen.Commands.Common;
using LorroFen.Commands.MEP;
using Microsoft.Extensions.Logging;
using Nice3point.Revit.Extensions;
using Nice3point.Revit.Extensions.UI;
using LorroFen.Services.Common;
using LorroFen.Services.Common.Logging;
using Nice3point.Revit.Toolkit.External;

namespace LorroFen;

/// <summary>
///     Application entry point
/// </summary>
public class Application : ExternalApplication
{
    /// <summary>
    /// Holds the command id picked in the menu. The same instance goes to the hook and to
    /// ExternalEvent.Create, so whatever SetCommandToExecute stores here is what runs when the
    /// event is raised.
    /// </summary>
    private LorroFen.Core.RadialMenu.RadialMenuExternalEvent _radialMenuHandler;
    /// <summary>
    /// Wraps the handler. Raise only queues the handler, and Revit runs it later. OnShutdown
    /// disposes this field with ?., so a null left by an early failure in OnStartup is skipped.
    /// </summary>
    private ExternalEvent _radialMenuExternalEvent;

    /// <summary>
    ///     OnStartup
    /// </summary>
    public override void OnStartup()
    {
        // The host starts before anything else because every GetService call in this method reads
        // from it.
        Host.Start();
        ClientInfo.InitRevit(Application.ControlledApplication);

        // Инициализация ExternalEvent для работы с Revit API из потока окна меню
        _radialMenuHandler = new LorroFen.Core.RadialMenu.RadialMenuExternalEvent();
        // The event is created inside OnStartup because Revit allows ExternalEvent.Create only
        // from an API context. The menu window and its Closed callback can then call Raise from
        // outside that context.
        _radialMenuExternalEvent = ExternalEvent.Create(_radialMenuHandler);

        // Инициализация глобального хука для радиального меню.
        var configService = Host.GetService<IRadialMenuConfigService>();
        // The discovery and usage-stats services are captured by the show action and are resolved
        // again on every menu opening. The stats service is also handed to the usage tracker later
        // in OnStartup.
        var discoveryService = Host.GetService<ICommandDiscoveryService>();
        var usageStatsService = Host.GetService<ICommandUsageStatsService>();
        // The hook receives the same handler and event instances that the Closed callback below
        // uses. Both paths therefore queue commands through one event.
        LorroFen.Core.RadialMenu.RadialMenuHook.Start(configService, _radialMenuHandler, _radialMenuExternalEvent);
        // Each invocation calls GetConfig again and rebuilds the frequent preset. Changed slots or
        // new usage counts appear the next time the menu opens.
        LorroFen.Core.RadialMenu.RadialMenuHook.ShowRadialMenuAction = () =>
        {
            // An exception while building or showing the window is logged under the "Application"
            // category and goes no further than this catch.
            try
            {
                var config = configService.GetConfig();
                var frequent = BuildFrequentPreset(usageStatsService, discoveryService);
                // Даже при пустом конфиге показываем меню с пресетом "Часто используемые" —
                // пользователю для этого не нужно заранее настраивать слоты вручную.
                if (config.Presets.TrueForAll(p => p.Items.Count == 0) && frequent.Items.Count == 0)
                {
                    // No window opens only when both sources are empty: every configured preset
                    // has zero items and no ranked command resolves. TrueForAll returns true on an
                    // empty Presets list, so a config with no presets counts as empty here.
                    return;
                }

                // A new view and view model are created on every opening, so no window state
                // carries over from the previous one.
                var view = new LorroFen.Views.RadialMenu.RadialMenuView();
                // The frequent preset is passed as a separate argument rather than added to config
                // here. The close callback lets the view model shut the window itself.
                var viewModel = new LorroFen.ViewModels.RadialMenu.RadialMenuViewModel(
                    config, frequent, () => view.Close());
                // The view binds to this view model. The Closed handler below reads
                // ActivePresetIndex and SelectedCommandId back from the same instance.
                view.DataContext = viewModel;

                // После закрытия окна выбранная команда выполняется через ExternalEvent.
                // Сохраняем активный пресет в config (он хранится в памяти DTO).
                view.Closed += (_, _) =>
                {
                    // The active preset index is copied back before saving, so the next opening
                    // starts on the preset used last. The config is saved on every close, even
                    // when no command was picked.
                    config.ActivePresetIndex = viewModel.ActivePresetIndex;
                    configService.SaveConfig(config);

                    // A null or empty id means nothing was chosen. In that case nothing is stored
                    // on the handler and the event is not raised.
                    if (!string.IsNullOrEmpty(viewModel.SelectedCommandId))
                    {
                        // The id is set before Raise so the handler already holds it when Revit
                        // later calls it. The reverse order could run the handler with an earlier
                        // id.
                        _radialMenuHandler.SetCommandToExecute(viewModel.SelectedCommandId);
                        // Raise returns at once. The command itself runs afterwards, when Revit
                        // calls the handler.
                        _radialMenuExternalEvent.Raise();
                    }
                };
                // Show is modeless and returns immediately, so the try block ends here. The save
                // and the Raise happen later, inside the Closed handler.
                view.Show();
            }
            catch (System.Exception ex)
            {
                // The failure is logged and the menu stays closed. The hook and the other features
                // keep running.
                Log.For("Application").LogError(ex, "Ошибка при показе кругового меню");
            }
        };

        // Panels are created in this sequence, and Revit lays them out on each tab in creation
        // order. CreatePlusRibbon also creates the heat-loss panel.
        CreateBIMRibbon();
        CreateGroupingRibbon();
        CreateAutoTagRibbon();
        CreateMepRibbon();
        CreateArRibbon();
        CreateExportRibbon();
        CreateSettingsRibbon();
        CreatePlusRibbon();

        // PlusTab is started now and applied again on ApplicationInitialized. Revit raises that
        // event after its own initialization, which is later than OnStartup.
        PlusTab.Start();
        Application.ControlledApplication.ApplicationInitialized += (_, _) => PlusTab.Reapply();

        // Статистика использования команд — чтобы в «Часто используемые» попадали реально
        // запускаемые команды, а не случайный первый набор
        LorroFen.Core.RadialMenu.CommandUsageTracker.Start(usageStatsService, typeof(RadialMenuSettingsCommand));

        // UpdateNotifier starts after CreateSettingsRibbon has assigned
        // UpdateNotifier.AboutButton.
        UpdateNotifier.Start(Application);
        // UpdatePolicy.WatchStartup runs only when ClientHello.SendInBackground returns true.
        if (ClientHello.SendInBackground())
            UpdatePolicy.WatchStartup(Application);

        // Лицензия — заранее, чтобы кнопки спрашивали её сразу (QuickLicense)
        Host.GetService<LicenseManager>().WarmUpInBackground();
    }

    /// <summary>
    ///     OnShutdown — завершение работы плагина
    /// </summary>
    public override void OnShutdown()
    {
        // Shutdown runs roughly in reverse of startup: tracker, hook, event, then the host last,
        // after the parts that were given its services.
        LorroFen.Core.RadialMenu.CommandUsageTracker.Stop();

        // Останавливаем глобальный хук
        LorroFen.Core.RadialMenu.RadialMenuHook.Stop();
        // ?. skips Dispose when the event was never created.
        _radialMenuExternalEvent?.Dispose();

        // The host stops after everything that was resolved from it has been stopped or disposed.
        Host.Stop();
    }

    /// <summary>
    ///     Пресет «Часто используемые»: до maxSlots команд с наибольшим счётчиком запусков.
    ///     Строится на лету — кнопка, созданная позже (или плагином после запуска Revit),
    ///     попадает в меню сразу, без перезагрузки.
    /// </summary>
    private static Config.RadialMenuPreset BuildFrequentPreset(
        ICommandUsageStatsService statsService, ICommandDiscoveryService discoveryService,
        int maxSlots = 7)
    {
        // The preset is rebuilt on every call and never saved. A command that appears in the
        // ranking later shows up on the next opening.
        var preset = new Config.RadialMenuPreset { Name = "Часто используемые" };
        // The slot counter advances only when an item is added, so slot indices stay contiguous
        // from 0. Example with maxSlots 7: in a ranking of ten where the second id no longer
        // resolves, slots 0–6 are filled from ranks 1, 3, 4, 5, 6, 7 and 8.
        int slot = 0;
        // Entries are taken in the order GetRanked yields them. The preset's slot order therefore
        // follows the service's ranking.
        foreach (var usage in statsService.GetRanked())
        {
            // The limit is checked at the top of the loop. After the seventh item is added, one
            // more ranked entry is read and then the loop breaks.
            if (slot >= maxSlots) break;
            var cmd = discoveryService.FindCommand(usage.CommandId);
            // An id that FindCommand cannot resolve is skipped without using a slot. The stored
            // statistics are left as they are.
            if (cmd == null) continue; // команда могла пропасть (плагин выключен/удалён)
            // The title falls back to the command Name when Text is null, empty or whitespace. The
            // icon is copied as the Base64 string the discovery service supplies.
            preset.Items.Add(new Config.RadialMenuItemConfig
            {
                SlotIndex = slot++,
                CommandId = usage.CommandId,
                Title = string.IsNullOrWhiteSpace(cmd.Text) ? cmd.Name : cmd.Text, // как в Revit: panel_button
                IconBase64 = cmd.IconBase64
            });
        }
        // The result can be empty when there are no statistics or none of them resolve. The show
        // action checks Items.Count before opening the window.
        return preset;
    }

    /// <summary>
    /// Builds the "Экспорт" panel with one button on the "LorroFen" tab.
    /// </summary>
    private void CreateExportRibbon()
    {
        var exportPanel = Application.CreatePanel("Экспорт", "LorroFen");

        // The generic AddPushButton<T> from Nice3point.Revit.Extensions binds the button to
        // command type T. SetIcon and SetToolTip chain on the returned button.
        exportPanel.AddPushButton<ExportSheetsCommand>("Экспорт\nлистов").SetIcon("Export")
            .SetToolTip("Пакетный экспорт листов в PDF/DWG/ по шаблону имени файла");
    }

    /// <summary>
    /// Builds the settings panel: radial-menu settings, module settings, account and about.
    /// </summary>
    private void CreateSettingsRibbon()
    {
        var settingsPanel = Application.CreatePanel("Настройка", "LorroFen");

        settingsPanel
            .AddPushButton<RadialMenuSettingsCommand>("Круговое\nменю").SetIcon("SettingsRingMenu")
            .SetToolTip("Настройка быстрого кругового меню. Горячая клавиша настраивается в окне параметров.");

        settingsPanel
            .AddPushButton<Commands.GALVODOR.Nonmodelable.NonmodelableSettingsCommand>("Настройка").SetIcon("Settings")
            .SetToolTip("Настройка модулей плагина LorroFen (немоделируемые элементы и др.)");

        settingsPanel
            .AddPushButton<Commands.AccountCommand>("Аккаунт\nLorroFen").SetIcon("Account")
            .SetToolTip("Личный кабинет: вход, регистрация, статус лицензий");

        // The About button is kept on UpdateNotifier. This panel is built before
        // UpdateNotifier.Start runs in OnStartup, so the reference is already set when the
        // notifier starts.
        UpdateNotifier.AboutButton = settingsPanel
            .AddPushButton<Commands.AboutCommand>("О плагине").SetIcon("App")
            .SetToolTip("Версия плагина, история изменений, загрузка обновлений");
    }

    /// <summary>
    /// Builds the "BIM" panel with buttons for mirror search, link worksets, link update, worksets,
    /// workset update and levels.
    /// </summary>
    private void CreateBIMRibbon()
    {
        var bimPanel = Application.CreatePanel("BIM", "LorroFen");

        // Кнопка 1
        bimPanel.AddPushButton<Commands.BIM.MirrorFinderCommand>("Поиск\nзеркал").SetIcon("MirrorFinderIcon")
            .SetToolTip("Поиск отзеркаленных экземпляров семейств в проекте");

        // Редактор рабочих наборов связей
        bimPanel.AddPushButton<Commands.BIM.LinkWorksetEditorCommand>("Редактор РН\nсвязей").SetIcon("LinkEditIcon")
            .SetToolTip("Редактирование рабочих наборов экземпляров и типов связанных моделей");

        // Кнопка "Обновить связи"
        bimPanel.AddPushButton<LinkUpdaterCommand>("Обновить\nсвязи").SetIcon("InLinkManager")
            .SetToolTip("Обновление и добавление Revit-связей из нового местоположения "
                + "(сопоставление имён с учётом суффиксов, вкладка «Модели из папки»)."
                + "Автоматический поиск и сопоставление рабочих наборов связям.");

        // Кнопка "Рабочие наборы": вкладки Элементы - Наборы и Правила
        // (единое окно; команда WorksetsUpdateCommand переносит элементы по сохранённым правилам без окна)
        bimPanel.AddPushButton<WorksetsCommand>("Рабочие\nнаборы").SetIcon("Worksets")
            .SetToolTip("Что лежит в каждом рабочем наборе: связи, уровни и оси, элементы модели по категориям. "
                + "Перенос элементов между наборами перетаскиванием, проверка содержимого, "
                + "применение одной транзакцией. "
                + "Вкладка «Наборы»: создание, переименование, удаление, активный набор, видимость, выделение и изоляция элементов. "
                + "Вкладка «Правила»: шаблон наборов в файле, наборы для связей, распределение по правилам."
                );
        //Кнопка ускоренного запуска WorksetsUpdateCommand
        bimPanel.AddPushButton<WorksetsUpdateCommand>("Обновить\nнаборы").SetIcon("WorksetsUpdate")
            .SetToolTip("Разложить элементы модели по рабочим наборам по правилам последнего сохранённого шаблона "
                + "(«Рабочие наборы» → «Правила»), не открывая окна. Перед переносом — сводка и подтверждение; "
                + "перенос отменяется Ctrl+Z.");

        // Кнопка "Создать уровни"
        bimPanel.AddPushButton<CreateLevelsCommand>("Создать\nуровни").SetIcon("CreateLevels")
            .SetToolTip("Создание уровней вручную и копирование уровней из связанной модели с переносом в рабочий набор и фиксацией. Растяжение существующих уровней по связи, сверка имён, признак мониторинга.");

    }

    /// <summary>
    /// Builds the "АР" panel, which holds only the room elevations command.
    /// </summary>
    private void CreateArRibbon()
    {
        var arPanel = Application.CreatePanel("АР", "LorroFen");

        arPanel.AddPushButton<Commands.AR.RoomElevationsCommand>("Развёртки\nпомещений").SetIcon("RoomElevations")
            .SetToolTip("Автоматическое создание развёрток стен помещений: разрезы по граням контура,\n" +
                        "именование, размещение на листе, аннотации на плане. Раздел АР.");
    }

    /// <summary>
    /// Despite its name, this method builds the "Спецификация" panel. It adds four large buttons
    /// and then a stack of two small ones.
    /// </summary>
    private void CreateGroupingRibbon()
    {

        var specificationPanel = Application.CreatePanel("Спецификация", "LorroFen");

        specificationPanel.AddPushButton<Commands.GALVODOR.NonmodelableCommand>("Расчёт\nнемоделируемых").SetIcon("NonModelableElement")
            .SetToolTip("Немоделируемые позиции спецификации: крепления, окраска, клей, ленты и огнезащита по изоляции — расчёт по системам по каталогу с нормами производителей; ручные строки.");

        // Кнопка 2 - Группирование
        specificationPanel.AddPushButton<Commands.GALVODOR.FillGroupingParameterCommand>("Группировка").SetIcon("Grouping")
            .SetToolTip("Автоматическое заполнение параметра ADSK_Группирование по правилам");

        // Кнопка "Наименование и количество" (трубы и воздуховоды по правилам с предпросмотром)
        specificationPanel.AddPushButton<Commands.GALVODOR.SpecificationV3Command>("Наименование\nи количество").SetIcon("NameAndCol")
            .SetToolTip("Наименования и количества ОВ/ВК: трубы, воздуховоды, соединительные детали, изоляция.\n" +
                        "Правило на категорию и свои правила типов, пример на элементах модели, предпросмотр «было → станет» и сводка как в спецификации.");

        // Проверка спецификации: точные правила «элемент встанет в спецификацию или нет»
        specificationPanel.AddPushButton<Commands.GALVODOR.SpecCheckCommand>("Проверка\nспецификации").SetIcon("SpecCheck")
            .SetToolTip("Попадут ли элементы в спецификацию правильно: нет параметра в семействе, параметр заблокирован формулой, пустые значения, количество меньше, чем в модели.\n" +
                        "Исправления без правки семейств — параметр проекта из ФОП и значения в тип или элементы.");

        // Лотки и короба живут в отдельной кнопке стека: та же спецификация,
        // свои настройки (отдельное окно без вкладок труб и воздуховодов).
        var assembly = System.Reflection.Assembly.GetExecutingAssembly().Location;
        // Stacked items take PushButtonData rather than the generic helper. Each entry gives a
        // button name, which Revit requires to be unique within the panel, plus the assembly path
        // and full type name Revit uses to load the command.
        var trayButton = new PushButtonData("SpecificationTraysCommand", "Лотки и короба", assembly,
            typeof(Commands.GALVODOR.SpecificationTraysCommand).FullName)
        {
            Image = RibbonIcons.Small("SpecTrays"),
            ToolTip = "Наименования и количества кабельных лотков, коробов и их соединительных деталей.\n"
                      + "Тот же движок, свои настройки."
        };

        // The clear button shares the assembly path computed above. Its command class is resolved
        // by full type name.
        var clearButton = new PushButtonData("SpecificationClearCommand", "Очистить", assembly,
            typeof(Commands.GALVODOR.SpecificationClearCommand).FullName)
        {
            Image = RibbonIcons.Small("SpecClear"),
            ToolTip = "Очистить наименование и количество у труб, воздуховодов, лотков и соединительных деталей воздуховодов.\n"
                      + "Когда значения не нужны, Revit быстрее перестраивает спецификации."
        };

        // The two buttons stack vertically as small buttons, which is why both use
        // RibbonIcons.Small images.
        specificationPanel.AddStackedItems(trayButton, clearButton);

    }

    /// <summary>
    /// Builds the "Маркировка" panel: auto-tag, a merge-tags stack with a mode toggle, and then two
    /// dimension commands after a separator.
    /// </summary>
    private void CreateAutoTagRibbon()
    {
        var codingPanel = Application.CreatePanel("Маркировка", "LorroFen");

        // Кнопка 5 - Автоматическая простановка марок
        codingPanel.AddPushButton<Commands.GALVODOR.AutoTagCommand>("Авторасстановка\nмарок").SetIcon("AutoTag")
            .SetToolTip("Автоматическая расстановка марок на активном виде");

        // Стек "Совместить марки": кнопка команды и кнопка режима
        var assembly = System.Reflection.Assembly.GetExecutingAssembly().Location;
        var mergeImage = RibbonIcons.Small("MergeTags");
        var mergeButton = new PushButtonData("MergeTagsCommand", "Совместить марки", assembly,
            typeof(Commands.GALVODOR.MergeTagsCommand).FullName)
        {
            Image = mergeImage,
            ToolTip = "Одинаковые марки — в одну. Укажите основную марку, затем марку с тем же текстом: "
                      + "текст совместится, выноски пойдут к своим элементам "
                      + "(в Revit 2022+ — одна марка на несколько элементов). Работает до Esc."
        };
        // The mode button's caption, icon and tooltip are all derived from MergeTagsMode.Multiple
        // as it stands at startup.
        bool mergeMultiple = Commands.GALVODOR.MergeTagsMode.Multiple;
        var modeButton = new PushButtonData("MergeTagsModeCommand",
            Commands.GALVODOR.MergeTagsMode.Text(mergeMultiple), assembly,
            typeof(Commands.GALVODOR.MergeTagsModeCommand).FullName)
        {
            Image = RibbonIcons.Small(Commands.GALVODOR.MergeTagsMode.Icon(mergeMultiple)),
            ToolTip = Commands.GALVODOR.MergeTagsMode.ToolTip(mergeMultiple)
        };
        var mergeStack = codingPanel.AddStackedItems(mergeButton, modeButton);
        // The second stacked item is the mode button. It is stored on MergeTagsMode.Button so it
        // can be reached later. Button becomes null when the stack has fewer than two items or the
        // item is not a PushButton.
        Commands.GALVODOR.MergeTagsMode.Button = mergeStack.Count > 1 ? mergeStack[1] as PushButton : null;

        // Авторасстановка привязок размерами на активном плане + перепривязка размеров (другая функциональность)
        codingPanel.AddSeparator();
        // Comes after the separator, so the dimension commands sit apart from the tag commands.
        codingPanel.AddPushButton<AutoDimensionCommand>("Авторасстановка\nпривязок").SetIcon("AutoDimension")
            .SetToolTip("Размеры-привязки труб, воздуховодов и лотков к конструкциям связей и осям на активном плане. "
                        + "Трубы по оси, лотки и прямоугольные воздуховоды по краю; текст, который не помещается, уходит на выноски лесенкой.");
        // The dimension rebinding command sits beside auto-dimension in the same group.
        codingPanel.AddPushButton<RebindGridsCommand>("Перепривязать\nразмеры").SetIcon("RebindDimensions")
            .SetToolTip("Размеры вида или выбранные размеры переводятся на оси выбранной модели: "
                        + "например, в модели появились свои оси, а размеры стоят к осям связи. "
                        + "Значения размеров не меняются.");
    }

    /// <summary>
    /// Builds the "Сети" panel: two stacks of network-editing commands, a settings button with a
    /// corner launcher, and then the larger HVAC/plumbing buttons.
    /// </summary>
    private void CreateMepRibbon()
    {
        var mepPanel = Application.CreatePanel("Сети", "LorroFen");

        // Кнопки редактирования сетей (команды Разъединить/Соединить/Соединить и выровнять/Поворот фитинга)
        // в двух вертикальных стеках.
        var assembly = System.Reflection.Assembly.GetExecutingAssembly().Location;
        // All four stacked buttons use small images, matching their place in two-item stacks.
        var disconnectImage = RibbonIcons.Small("MEPdisconnect");
        var moveImage = RibbonIcons.Small("MEPconnect");
        var alignImage = RibbonIcons.Small("MEPconnectAndAlign");
        var fittingImage = RibbonIcons.Small("MEProtationFitting");

        // The internal name "NetworkToolsSettingsCommand" given to the later settings button is
        // what RibbonDialogLauncher.Attach refers to. The stacked buttons likewise use their own
        // fixed names.
        var disconnectButton = new PushButtonData("DisconnectCommand", "Разъединить", assembly,
            typeof(Commands.MEP.DisconnectCommand).FullName)
        {
            Image = disconnectImage,
            ToolTip = "Разъединить два элемента сети: выберите два соединённых элемента.\n"
                      + "Команда повторяется до Esc. Порядок выбора и повтор — в настройках (стрелка в углу панели «Сети»)."
        };

        var moveButton = new PushButtonData("MoveConnectCommand", "Соединить", assembly,
            typeof(Commands.MEP.MoveConnectCommand).FullName)
        {
            Image = moveImage,
            ToolTip = "Соединить два элемента сети: подвижный сдвинется к неподвижному\n"
                      + "и соединится по ближайшим присоединениям.\n"
                      + "Команда повторяется до Esc. Порядок выбора и повтор — в настройках (стрелка в углу панели «Сети»)."
        };

        var alignButton = new PushButtonData("MoveConnectAlignCommand", "Соединить\nи выровнять", assembly,
            typeof(Commands.MEP.MoveConnectAlignCommand).FullName)
        {
            Image = alignImage,
            ToolTip = "Как «Соединить», но подвижный элемент ещё и поворачивается соосно.\n"
                      + "Две трубы, два воздуховода или два лотка одного типа и размера сливаются в один элемент.\n"
                      + "Команда повторяется до Esc. Порядок выбора и повтор — в настройках (стрелка в углу панели «Сети»)."
        };

        var fittingButton = new PushButtonData("RotateFittingCommand", "Поворот\nфитинга", assembly,
            typeof(Commands.MEP.RotateFittingCommand).FullName)
        {
            Image = fittingImage,
            ToolTip = "Повернуть фитинг вокруг оси подключённой трубы (свободный — вокруг присоединения,\n"
                      + "ближайшего к щелчку): угол спрашивается один раз, дальше фитинги выбираются подряд до Esc."
        };

        // Each call forms one vertical stack of two buttons. Splitting them into two calls gives
        // two side-by-side columns of two.
        mepPanel.AddStackedItems(disconnectButton, moveButton);
        mepPanel.AddStackedItems(alignButton, fittingButton);

        // Настройки команд «Сетей» — отдельная кнопка после стеков
        mepPanel.AddItem(new PushButtonData(
            "NetworkToolsSettingsCommand", "Настройки\n«Сетей»", assembly,
            typeof(Commands.MEP.NetworkToolsSettingsCommand).FullName)
        {
            ToolTip = "Порядок выбора элементов, повтор команд до Esc, слияние одинаковых труб и угол поворота фитинга"
        });

        // Кнопка-шорткат «открыть окно» в углу панели (как в других панелях),
        // открывает ту же настройку что и кнопка выше
        RibbonDialogLauncher.Attach("LorroFen", "Сети", "NetworkToolsSettingsCommand");

        // Кнопки ОВ/ВК
        mepPanel.AddPushButton<SetSystemNameCommand>("Имя\nсистемы").SetIcon("SetSystemName")
            .SetToolTip("Записать имя системы в параметр элементов ОВ и ВК — всей модели, вида или выделенного.\n"
                        + "Парные системы пишутся вместе («Т1 Т2»), вложенные семейства и изоляция получают систему основы.");
        // Adds the calculation on/off button to the same panel, after the settings button and the
        // corner launcher.
        mepPanel.AddPushButton<SystemCalculationCommand>("Вкл/выкл\nрасчёты").SetIcon("MEPCalculationOnOff")
            .SetToolTip("Режим «Расчёты» у типов трубопроводных и воздуховодных систем:\n"
                        + "выключить все, чтобы модель работала быстрее, и включить обратно перед выпуском.");

        // The space manager button is the last item on the "Сети" panel.
        mepPanel.AddPushButton<Commands.HeatLoss.SpaceManagerCommand>("Менеджер\nпространств").SetIcon("SpaceManager")
            .SetToolTip("Создание пространств по помещениям текущей модели или связи: "
                        + "один набор параметров или правила для разных групп помещений (квартиры, МОП); "
                        + "удаление пространств по уровням");
    }

    /// <summary>
    /// Builds the panels of the "LorroFen Plus" tab. The second CreatePanel argument selects the
    /// tab.
    /// </summary>
    private void CreatePlusRibbon()
    {
        // The Plus panels go on their own tab, "LorroFen Plus". All the other panels go on
        // "LorroFen".
        var plusPanel = Application.CreatePanel("Проверка", "LorroFen Plus");

        // Model audit is the first button on the "Проверка" panel.
        plusPanel.AddPushButton<Commands.BIM.ModelAuditCommand>("Проверка\nмодели").SetIcon("ModelAudit")
            .SetToolTip("Проверка модели ИОС с исправлением из окна: встроенные проверки " +
                        "(уровень и этаж, наследование от основы, стыки сетей, параметры проекта, " +
                        "связи, уровни и оси, оформление) и проверки по стандарту заказчика " +
                        "(EIR, BEP, манифест): имена видов и наборов, обязательные параметры и форматы " +
                        "значений, отверстия, семейства. Редактор стандарта, стандарт из EIR с помощью ИИ. Подписка Plus.");

        // The MGE check shares the "InProcess" icon with the clash resolver.
        plusPanel.AddPushButton<Commands.BIM.CheckMgeCommand>("Проверка\nМГЭ").SetIcon("InProcess")
            .SetToolTip("Проверка элементов модели на соответствие классификатору МГЭ (МССК 4.1.1)");

        // A separate "Коллизии" panel on the same Plus tab.
        var clashPanel = Application.CreatePanel("Коллизии", "LorroFen Plus");

        clashPanel.AddPushButton<Commands.BIM.ClashResolverCommand>("Решатель\nколлизий").SetIcon("InProcess")
            .SetToolTip("Применение исправлений коллизий из Navisworks");

        // The heat-loss panel is created from here, so it lands on the Plus tab after "Коллизии".
        CreateHeatLossRibbon();
    }

    private void CreateHeatLossRibbon()
    {
        // Builds the "Теплопотери" panel on the Plus tab with two commands.
        var heatPanel = Application.CreatePanel("Теплопотери", "LorroFen Plus");

        // Both heat buttons use the "Heatloss" icon but bind to different command types.
        heatPanel.AddPushButton<Commands.HeatLoss.HeatLossCommand>("Расчёт\nтеплопотерь").SetIcon("Heatloss")
            .SetToolTip("Расчёт теплопотерь — в разработке");

        // The second button binds to the HeatBalance command.
        heatPanel.AddPushButton<Commands.HeatBalance.HeatBalanceCommand>("Теплопотери\n(new)").SetIcon("Heatloss")
            .SetToolTip("Теплопотери и теплопритоки (новый модуль): зимний и летний расчёт,\n" +
                        "разбивка по ограждениям, диагностика, справочник R.");
    }
}
