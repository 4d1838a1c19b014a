/*
 * Resolves each service type the add-in's container registers through TestHost, which starts the
 * container once for the whole run, and checks that each comes back non-null. Two more checks
 * compare repeated resolutions: the license manager must be the same object each time, and the
 * worksets service a new one.
 */
using LorroFen.Services;
using LorroFen.Services.BIM;
using LorroFen.Services.BIM.CheckMge;
using LorroFen.Services.BIM.LinkUpdater;
using LorroFen.Services.BIM.LinkUpdater.RevitServer;
using LorroFen.Services.BIM.Levels;
using LorroFen.Services.BIM.Worksets;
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

namespace LorroFen.Tests.Start;

public class HostTests
{
    [Fact]
    public void TheContainer_ResolvesEveryTypeHostRegisters()
    {
        // The list mixes interfaces and concrete classes, view models included. Any of them coming
        // back null fails the assertion below.
        object[] services =
        [
            TestHost.Get<IMirrorFinderService>(), TestHost.Get<ILinkWorksetService>(), TestHost.Get<ILinkUpdaterService>(),
            TestHost.Get<ILinkUpdaterSettingsService>(), TestHost.Get<IRevitServerBrowser>(), TestHost.Get<ILevelsService>(),
            TestHost.Get<ILevelsSettingsService>(), TestHost.Get<IWorksetsService>(), TestHost.Get<IWorksetTemplateStore>(),
            TestHost.Get<INonModeledSettingsService>(), TestHost.Get<INonModeledElementsService>(), TestHost.Get<IConfigurationService>(),
            TestHost.Get<IElementCollectorService>(), TestHost.Get<INestedElementService>(), TestHost.Get<IParameterProcessingService>(),
            TestHost.Get<IGroupingValueEngine>(), TestHost.Get<IAutoTagConfigService>(), TestHost.Get<ITagPlacementService>(),
            TestHost.Get<IPipeGroupingService>(), TestHost.Get<TagMergeService>(), TestHost.Get<IMgeClassifierService>(),
            TestHost.Get<IMgeCheckService>(), TestHost.Get<IClashResolverService>(), TestHost.Get<HeatLossViewModel>(),
            TestHost.Get<ParameterBinder>(), TestHost.Get<IAutoDimensionConfigService>(), TestHost.Get<IAutoDimensionService>(),
            TestHost.Get<IGridRebindService>(), TestHost.Get<ISpaceManagerService>(), TestHost.Get<ISpaceManagerSettingsService>(),
            TestHost.Get<IRadialMenuConfigService>(), TestHost.Get<ICommandDiscoveryService>(), TestHost.Get<ICommandUsageStatsService>(),
            TestHost.Get<ApiClient>(), TestHost.Get<AuthService>(), TestHost.Get<LicenseManager>(), TestHost.Get<IExportSheetsService>(),
            TestHost.Get<ISetSystemNameSettingsService>(), TestHost.Get<ISetSystemNameService>(), TestHost.Get<ISystemCalculationService>(),
            TestHost.Get<IRoomElevationsSettingsService>(), TestHost.Get<IReportService>(), TestHost.Get<ISectionFactory>(),
            TestHost.Get<ISheetLayoutService>(), TestHost.Get<IPlanAnnotationService>(), TestHost.Get<ISectionLabelService>(),
            TestHost.Get<IRoomElevationsRunner>(), TestHost.Get<RoomElevationsViewModel>(),
        ];

        // Assert.NotNull is the per-item check, so a failure reports the position of the null
        // entry in the list.
        Assert.All(services, Assert.NotNull);
        // A singleton is one object for the session; a transient is built anew for each caller.
        Assert.Same(TestHost.Get<LicenseManager>(), TestHost.Get<LicenseManager>());
        Assert.NotSame(TestHost.Get<IWorksetsService>(), TestHost.Get<IWorksetsService>());
    }
}
