/*
 * Builds one .NET Generic Host for the add-in and keeps it in a static field, so any command can
 * resolve services through GetService. Start must run first: it registers options, file-only
 * logging and every service, builds and starts the host, then points the static Log at the
 * container's logger factory. Stop reverses this by shutting Log down before stopping the host.
 * Singleton registrations are shared by every caller for the host's lifetime, while transient ones
 * are created anew on each resolution.
 */
using System.IO;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using LorroFen.Config.Options;
using LorroFen.Services;
using LorroFen.Services.BIM;
using LorroFen.Services.BIM.CheckMge;
using LorroFen.Services.BIM.LinkUpdater;
using LorroFen.Services.BIM.LinkUpdater.RevitServer;
using LorroFen.Services.BIM.Levels;
using LorroFen.Services.BIM.Worksets;
using LorroFen.Services.Common.Logging;
using LorroFen.Services.Common.ExportSheets;
using LorroFen.Services.Common;
using LorroFen.Services.HeatLoss.SpaceManager;
using LorroFen.Services.HeatLoss;
using LorroFen.Services.GALVODOR.AutoTag;
using LorroFen.Services.GALVODOR.Grouping;
using LorroFen.Services.GALVODOR;
using LorroFen.Services.MEP.AutoDimension;
using LorroFen.Services.MEP;
using LorroFen.Services.RoomElevations;
using LorroFen.ViewModels.HeatLoss;
using LorroFen.ViewModels.RoomElevations;

namespace LorroFen;

/// <summary>
/// Composition root: .NET Generic Host + DI. Регистрирует настройки, логирование
/// и сервисы команд; живёт весь срок сессии Ревита до вызова Stop.
/// </summary>
public static class Host
{
    /// <summary>
    /// Stays null until Start runs, so calling GetService or Stop before Start throws a
    /// NullReferenceException.
    /// </summary>
    private static IHost _host;

    public static void Start()
    {
        // The content root is the folder holding this assembly, so paths the host resolves
        // relative to it point next to the add-in's DLL rather than the process working directory.
        var builder = new HostApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
            // Источники конфигурации по умолчанию не подключаем — настройки идут через options-классы.
            DisableDefaults = true,
        });

        builder.Services.AddApplicationOptions();

        builder.Services.AddLogging(logging =>
        {
            // Removing existing providers first leaves the file provider as the only sink for log
            // entries.
            logging.ClearProviders();
            logging.AddProvider(new FileLoggerProvider(LogLevel.Information));
        });

        // A transient service that depends on a singleton receives the shared instance, but a
        // singleton that took a transient dependency would keep that one transient instance for
        // the whole session.
        builder.Services.AddSingleton<IMirrorFinderService, MirrorFinderService>();

        builder.Services.AddTransient<ILinkWorksetService, LinkWorksetService>();
        builder.Services.AddTransient<ILinkUpdaterService, LinkUpdaterService>();
        builder.Services.AddSingleton<ILinkUpdaterSettingsService, LinkUpdaterSettingsService>();
        builder.Services.AddTransient<IRevitServerBrowser, RevitServerBrowser>();

        builder.Services.AddTransient<ILevelsService, LevelsService>();
        builder.Services.AddSingleton<ILevelsSettingsService, LevelsSettingsService>();

        builder.Services.AddTransient<IWorksetsService, WorksetsService>();
        builder.Services.AddSingleton<IWorksetTemplateStore, WorksetTemplateStore>();

        builder.Services.AddTransient<INonModeledSettingsService, NonModeledSettingsService>();
        builder.Services.AddTransient<INonModeledElementsService, NonModeledElementsService>();
        builder.Services.AddSingleton<IConfigurationService, ConfigurationService>();
        builder.Services.AddTransient<IElementCollectorService, ElementCollectorService>();
        builder.Services.AddTransient<INestedElementService, NestedElementService>();
        builder.Services.AddTransient<IParameterProcessingService, ParameterProcessingService>();
        builder.Services.AddTransient<IGroupingValueEngine, GroupingValueEngine>();

        builder.Services.AddSingleton<IAutoTagConfigService, AutoTagConfigService>();
        builder.Services.AddTransient<ITagPlacementService, TagPlacementService>();
        builder.Services.AddTransient<IPipeGroupingService, PipeGroupingService>();
        // Registered by concrete type only, so callers must ask for TagMergeService itself; there
        // is no interface to resolve it by.
        builder.Services.AddTransient<TagMergeService>();

        builder.Services.AddSingleton<IMgeClassifierService, MgeClassifierService>();
        builder.Services.AddTransient<IMgeCheckService, MgeCheckService>();
        builder.Services.AddSingleton<IClashResolverService, ClashResolverService>();

        // Transient, so each window that resolves it starts with a fresh view model instead of
        // state left from an earlier run.
        builder.Services.AddTransient<HeatLossViewModel>();
        builder.Services.AddTransient<ParameterBinder>();

        builder.Services.AddSingleton<IAutoDimensionConfigService, AutoDimensionConfigService>();
        builder.Services.AddTransient<IAutoDimensionService, AutoDimensionService>();
        builder.Services.AddTransient<IGridRebindService, GridRebindService>();
        builder.Services.AddTransient<ISpaceManagerService, SpaceManagerService>();
        builder.Services.AddSingleton<ISpaceManagerSettingsService, SpaceManagerSettingsService>();

        builder.Services.AddSingleton<IRadialMenuConfigService, RadialMenuConfigService>();
        builder.Services.AddSingleton<ICommandDiscoveryService, CommandDiscoveryService>();
        builder.Services.AddSingleton<ICommandUsageStatsService, CommandUsageStatsService>();

        // These three are singletons, so every command resolving them gets the same instances and
        // any state they keep persists until the host stops.
        builder.Services.AddSingleton<ApiClient>();
        builder.Services.AddSingleton<AuthService>();
        builder.Services.AddSingleton<LicenseManager>();

        builder.Services.AddTransient<IExportSheetsService, ExportSheetsService>();

        builder.Services.AddTransient<ISetSystemNameSettingsService, SetSystemNameSettingsService>();
        builder.Services.AddTransient<ISetSystemNameService, SetSystemNameService>();
        builder.Services.AddTransient<ISystemCalculationService, SystemCalculationService>();
        builder.Services.AddSingleton<IRoomElevationsSettingsService, RoomElevationsSettingsService>();
        builder.Services.AddSingleton<IReportService, ReportService>();

        builder.Services.AddTransient<ISectionFactory, SectionFactory>();
        builder.Services.AddTransient<ISheetLayoutService, SheetLayoutService>();
        builder.Services.AddTransient<IPlanAnnotationService, PlanAnnotationService>();
        builder.Services.AddTransient<ISectionLabelService, SectionLabelService>();
        builder.Services.AddTransient<IRoomElevationsRunner, RoomElevationsRunner>();
        builder.Services.AddTransient<RoomElevationsViewModel>();

        // Build creates the container; Start then runs the start phase of any hosted services
        // before returning.
        _host = builder.Build();
        _host.Start();

        // This can only run after Build, because the logger factory comes from the built
        // container.
        Log.Initialize(_host.Services.GetRequiredService<ILoggerFactory>());
    }

    public static void Stop()
    {
        // Static logging is shut down before the host stops, while the container that produced the
        // logger factory is still running.
        Log.Shutdown();
        // Blocking on StopAsync makes Stop return only after the host has stopped, and GetResult
        // rethrows a failure as-is rather than wrapped in an AggregateException.
        _host.StopAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// GetRequiredService throws InvalidOperationException when T is not registered; asking for an
    /// implementation registered only under its interface, such as LevelsService, fails the same
    /// way.
    /// </summary>
    public static T GetService<T>() where T : class
        => _host.Services.GetRequiredService<T>();
}
