/*
 * Builds the application-wide dependency-injection scope: the constructor checks its arguments,
 * sets the product version as static state, and then fills the inherited Injector with settings,
 * UI services, platform components, data-access services, model and analytics services, and view
 * models. Platform services are not created here; lambdas forward each request to the platform
 * component container when the service is resolved. Later scopes start from this one, because
 * CreateWorkspace hands the same Injector to each WorkspaceScopeFactory. The nested settings key
 * keeps the installation ID and visit counters that the analytics registrations read and update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Cm.Platform;
using JetBrains.Application.Components;
using JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Progress;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.Application.Threading;
using JetBrains.Common.ActivityTracking.Interface;
using JetBrains.DataFlow;
using JetBrains.JetInjector;
using JetBrains.Util;
using JetBrains.UI.Application;
using JetBrains.UI.Application.Progress;
using JetBrains.UI.Icons;
using JetBrains.UI.StatusBar;
using JetBrains.UI.GotoByName;
using JetBrains.UI.PlatformHarmonizers.WinForms;

using JetBrains.dotMemory.BL;
using JetBrains.dotMemory.BL.Settings;

using JetBrains.dotMemory.Dal;
using JetBrains.dotMemory.Dal.Conversion;

using JetBrains.dotMemory.Model;

using JetBrains.dotMemory.NumericValueTrackingService;

using JetBrains.dotMemory.Presentation;
using JetBrains.dotMemory.Presentation.Common;
using JetBrains.dotMemory.Presentation.ConfigurationTab;
using JetBrains.dotMemory.Presentation.ConfigurationTab.ViewModel;
using JetBrains.dotMemory.Presentation.MainView;
using JetBrains.dotMemory.Presentation.WelcomeScreen.ViewModel;

using JetBrains.dotMemory.Presentation.Interface;

using JetBrains.dotMemory.Presentation.ProfilingSession;
using JetBrains.dotMemory.Presentation.ProfilingSession.Persistence;
using JetBrains.dotMemory.Presentation.ProgressBar;
using JetBrains.dotMemory.Presentation.Interface.ProfilingSession;
using JetBrains.dotMemory.Presentation.Interface.ProfilingSession.Persistence;
using JetBrains.dotMemory.Presentation.Interface.ProgressBar;
using JetBrains.dotMemory.Presentation.Interface.WelcomeScreen;
using JetBrains.dotMemory.Presentation.Interface.NamesAndPaths;
using JetBrains.dotMemory.Presentation.Interface.MainView;
using JetBrains.dotMemory.Presentation.Interface.ToolWindows;

using JetBrains.dotMemory.GUI;
using JetBrains.dotMemory.GUI.WelcomeScreen.ViewModel;

using JetBrains.dotMemory.MainWindowSettings;

using JetBrains.Common.Util;
using JetBrains.Common.Util.PerformanceCounters;
using JetBrains.dotMemory.Impl;
using JetBrains.dotMemory.Model.Interface;
using JetBrains.Common.APM.Interface;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Host.Configurator;
using JetBrains.Profiler.Host.Configurator.Settings;
using JetBrains.Profiler.Host.Core;
using JetBrains.Profiler.Host.Configuration;
using JetBrains.Profiler.History;
using JetBrains.Threading;

using JetBrains.dotMemory.ShellBase;
using JetBrains.dotMemory.Dal.Interface;
using JetBrains.Common.APM;
using JetBrains.Platform.dotMemory.Interop.WinApi;
using JetBrains.Platform.dotMemory.UI.WPF;
using JetBrains.Timeline.dotMemory.EventLog.Interface;
using JetBrains.Timeline.dotMemory.Framework.Interface.RuleExecution;
using JetBrains.Timeline.dotMemory.Framework.Interface.RuleExecution.TimelineRules;
using JetBrains.Timeline.dotMemory.Framework.Interface.RuleExecution.TimelineRules.Commands;
using JetBrains.Timeline.dotMemory.Framework.RuleExecution;
using JetBrains.Timeline.dotMemory.Framework.RuleExecution.TimelineRules;
using JetBrains.Timeline.dotMemory.Framework.RuleExecution.TimelineRules.Commands;

namespace JetBrains.dotMemory.DependencyInjection
{
  /// <summary>
  /// Owns the global registrations; every registration below is made on the Injector inherited from
  /// StandardFactory, and singletons are tied to the lifetime given to the constructor.
  /// </summary>
  public class GlobalScopeFactory : StandardFactory<IGlobalScopeFactory>, IGlobalScopeFactory
  {
    /// <summary>
    /// Passed to FieldValueFormatter as its only explicit constructor argument.
    /// </summary>
    private const int DefaultPresentableStringLength = 50;
    /// <summary>
    /// Token that tells the installation-ID string apart from other string registrations; the
    /// sanitised ID and the numeric tracking session read it back.
    /// </summary>
    private const string AnalyticsInstallationId = "AnalyticsInstallationId";
    /// <summary>
    /// Token under which the TrackerParameters singleton is registered and later supplied to the
    /// activity tracking monitor.
    /// </summary>
    private const string AnalyticsTrackerParameters = "AnalyticsTrackerParameters";
    
    /// <summary>
    /// Kept in a field because the instance methods RegisterUIServices and RegisterViewModels use
    /// it for their singletons instead of taking it as a parameter.
    /// </summary>
    private readonly Lifetime myLifetime;

    public GlobalScopeFactory([NotNull] IComponentContainer platformComponentContainer, [NotNull] IProductNameAndVersion productInfo, [NotNull] string googleProfileId, [NotNull] Lifetime lifetime) : base(null)
    {
      if (platformComponentContainer == null) throw new ArgumentNullException("platformComponentContainer");
      if (productInfo == null) throw new ArgumentNullException("productInfo");
      if (googleProfileId == null) throw new ArgumentNullException("googleProfileId");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      
      myLifetime = lifetime;

      // Static assignment, so the version is visible process-wide before any registered service is
      // built.
      BLStatic.DotMemoryVersion = productInfo.ProductVersion;

      Injector.Treat<IDotMemoryGlobalState>().AsInstance(new DotMemoryGlobalState());

      // The steps run in a fixed order, but most registrations only describe how to build a
      // service. Services such as ISettingsStore, which is used by the settings bindings here, are
      // added later in RegisterPlatformEntities.
      RegisterSettings(Injector, lifetime);
      RegisterUIServices(Injector);
      RegisterPlatformEntities(platformComponentContainer, Injector);
      RegisterDal(Injector, lifetime);
      RegisterModel(new TrackingDescriptor(productInfo.ProductName, googleProfileId, productInfo.ProductVersion), Injector, lifetime);
      RegisterViewModels(Injector);
    }

    /// <summary>
    /// A null profile configuration or workspace path is passed straight on; only the lifetime is
    /// required.
    /// </summary>
    public IWorkspaceScopeFactory CreateWorkspace([NotNull] Lifetime lifetime, [CanBeNull] ProfileConfiguration profileConfiguration, [CanBeNull] FileSystemPath workspaceFilePath)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      return new WorkspaceScopeFactory(lifetime, profileConfiguration, workspaceFilePath, Injector); 
    }

    /// *********************************************************************************************
    /// Dal Initialize
    /// *********************************************************************************************
    private static void RegisterDal(Injector injector, Lifetime lifetime)
    {
      // The true argument appears on most As<T> registrations in this file; its meaning comes from
      // the injector library.
      injector.Treat<IWorkspaceDiskUtil>().As<WorkspaceDiskUtilImpl>(true).AsSingleton(lifetime);
      // Applies only while WorkspaceDiskUtilImpl is being built: its settings key dependency is
      // taken from IApplicationSettings instead of being registered globally.
      injector.InContext<WorkspaceDiskUtilImpl>().Treat<IKey<OptionsGeneralSettingsKey>>().As<IApplicationSettings>(settings => settings.GetKey<OptionsGeneralSettingsKey>());
      
      injector.Treat<IDotNetMemoryPerformanceCountersFactory>().As<DotNetMemoryPerformanceCountersFactory>(true).AsSingleton(lifetime);
      injector.Treat<IProcessPerformanceCountersFactory>().As<ProcessPerformanceCountersFactory>(true).AsSingleton(lifetime);
      injector.Treat<IDotNetLocksAntThreadsPerformanceCountersFactory>().As<DotNetLocksAntThreadsPerformanceCountersFactory>(true).AsSingleton(lifetime);
    }

    /// <summary>
    /// Calls to this method are compiled only when DEBUG is defined; other builds have no debug
    /// task windows or dispatcher monitor.
    /// </summary>
    [Conditional("DEBUG")]
    static void RegisterDebugServices(Injector injector)
    {
      injector.Treat<ITaskParallelizerDebugService>().As<TaskParallelizerDebugWindow>(true);
      injector.Treat<IAsyncTaskDispatcherMonitor>().As<AsyncTaskDispatcher>(true);
    }

    private static void RegisterSettings(Injector injector, Lifetime lifetime)
    {
      // The live store is derived on demand by binding the platform ISettingsStore to this
      // lifetime across the whole application context.
      injector.Treat<IContextBoundSettingsStoreLive>().As<ISettingsStore>(settings => settings.BindToContextLive(lifetime, ContextRange.ApplicationWide));
      injector.Treat<IApplicationSettings>().As<ApplicationSettings>(true).AsSingleton(lifetime);
      injector.Treat<ISettingsFactory>().As<SettingsFactory>(true).AsSingleton(lifetime);
      injector.Register<DotMemorySettings>().AsSingleton(lifetime);
    }
    
    /// *********************************************************************************************
    /// UI Initialize
    /// *********************************************************************************************
    private void RegisterUIServices(Injector injector)
    {
      /// MainWindowState
      injector.Register<MainWindowStateTracker>().AsSingleton(myLifetime);
      // Both UI services live until myLifetime ends.
      injector.Treat<IAlertUser>().As<AlertUser>(true).AsSingleton(myLifetime);
    }

    /// *********************************************************************************************
    /// Platform Initialize
    /// *********************************************************************************************
    private void RegisterPlatformEntities(IComponentContainer platformComponentContainer, Injector injector)
    {
      // Each lambda calls GetComponent when the interface is resolved, not when it is registered.
      // A component missing from the container therefore fails only at first use.
      injector.Treat<IMainWindow>().As(() => platformComponentContainer.GetComponent<IMainWindow>());
      injector.Treat<IWpfMainWindow>().As(() => platformComponentContainer.GetComponent<IWpfMainWindow>());
      // The container itself is injectable, so dependent services can pull further platform
      // components directly.
      injector.Treat<IComponentContainer>().AsInstance(platformComponentContainer);
      
      injector.Treat<IThreading>().As(() => platformComponentContainer.GetComponent<IThreading>());
      injector.Treat<IShellLocks>().As(() => platformComponentContainer.GetComponent<IShellLocks>());

      injector.Treat<IActionManager>().As(() => platformComponentContainer.GetComponent<IActionManager>());
      injector.Treat<IActionBarManager>().As(() => platformComponentContainer.GetComponent<IActionBarManager>());
      // Both executors come from the same UITaskExecutor component. Its SingleThreaded executor is
      // exposed as is, while FreeThreaded is wrapped in a new FreeThreadedUITaskExecutor on each
      // resolution.
      injector.Treat<ITaskExecutor>().As(() => platformComponentContainer.GetComponent<UITaskExecutor>().SingleThreaded);
      injector.Treat<IFreeThreadedUITaskExecutor>().As(() => new FreeThreadedUITaskExecutor(platformComponentContainer.GetComponent<UITaskExecutor>().FreeThreaded));
      injector.Treat<IStatusBar>().As(() => platformComponentContainer.GetComponent<IStatusBar>());

      injector.Treat<ISettingsStore>().As(() => platformComponentContainer.GetComponent<ISettingsStore>());
      injector.Treat<IFileSystemTracker>().As(() => platformComponentContainer.GetComponent<IFileSystemTracker>());
      injector.Treat<IHistoryManager>().As(() => platformComponentContainer.GetComponent<IHistoryManager>());

      injector.Treat<IThemedIconManager>().As(() => platformComponentContainer.GetComponent<IThemedIconManager>());

      injector.Treat<ProductConfigurations>().As(() => platformComponentContainer.GetComponent<ProductConfigurations>());

      injector.Treat<IFileSettingsStorageBehavior>().As(() => platformComponentContainer.GetComponent<IFileSettingsStorageBehavior>());
      injector.Treat<IFileSettingsStorageBehaviorProvider>().As(() => platformComponentContainer.GetComponent<IFileSettingsStorageBehaviorProvider>());
      injector.Treat<InternKeyPathComponent>().As(() => platformComponentContainer.GetComponent<InternKeyPathComponent>());

      injector.Treat<IProductNameAndVersion>().As(() => platformComponentContainer.GetComponent<IProductNameAndVersion>());

      // A single wrapper instance, created now, that exposes the settings storage providers
      // collection through IShellComponent.
      var platformClasses = new InjectablePlatformClasses(platformComponentContainer);
      injector.Treat<IShellComponent<SettingsStorageProvidersCollection>>().AsInstance(platformClasses);

      injector.Treat<IConfigurator>().As(() => platformComponentContainer.GetComponent<IConfigurator>());
      injector.Treat<IHostManager>().As(() => platformComponentContainer.GetComponent<IHostManager>());

      
      injector.Treat<GotoByNameMenuComponent>().As(() => platformComponentContainer.GetComponent<GotoByNameMenuComponent>());
      injector.Treat<IDotNetLocksAntThreadsPerformanceCountersFactory>().As(() => platformComponentContainer.GetComponent<IDotNetLocksAntThreadsPerformanceCountersFactory>());
    }

    private static void RegisterModel(TrackingDescriptor trackingDescriptor, Injector injector, Lifetime lifetime)
    {
      // The remaining model services are created no more than once per lifetime, except the
      // registrations that have no AsSingleton call.
      injector.Treat<IMainWindowTitle>().As<MainWindowTitle>(true).AsSingleton(lifetime);

      // Leaves one core free for other work but never goes below one worker. For example, 8
      // processors give 7 workers and 1 processor gives 1.
      injector.Treat<IAsyncTaskDispatcher>().As<AsyncTaskDispatcher>(true).UsingParameters(Math.Max(Environment.ProcessorCount - 1, 1), lifetime).AsSingleton(lifetime);
      injector.Treat<ISerializer>().As<CommonSerializer>(true);
      injector.Treat<IMemoryConsumptionMonitor>().As<MemoryConsumptionMonitor>(true).AsSingleton(lifetime);
      injector.Treat<ILog>().As<Log>(true);


      injector.Treat<ISnapshotConversionSubsystem>().As<SnapshotConversionSubsystem>(true);
      injector.Treat<IObjectSetReferenceFactory>().As<ObjectSetReferenceFactory>(true).AsSingleton(lifetime);
      injector.Treat<ISnapshotDiskManager>().As<SnapshotDiskManager>(true).AsSingleton(lifetime);
      
      // LexiconPlugin is itself a singleton, and the codes-provider and lexicon-plugin interfaces
      // below both map to it.
      injector.Treat<global::dotMemory.Analytics.Lexicon.LexiconPlugin>().AsSingleton(lifetime);
      injector.Treat<global::dotMemory.Analytics.Lexicon.ICodesProvider>().As<global::dotMemory.Analytics.Lexicon.LexiconPlugin>(true);
      injector.Treat<BLL.Interface.Lexic.ILexiconPlugin>().As<global::dotMemory.Analytics.Lexicon.LexiconPlugin>(true);

      // Reads the installation ID from settings and, when it is null or empty, writes a new GUID
      // back through the property so later runs reuse it. The TransientLifetime scope only spans
      // the property access.
      injector.Treat<string>().WithToken(AnalyticsInstallationId).As<IApplicationSettings>(settings =>
      {
        using (var scope = new TransientLifetime())
        {
          var installationId = settings.GetKey<InstallationPlaceSettingsKey>().GetProperty(k => k.ID, scope);
          if (string.IsNullOrEmpty(installationId.Value))
          {
            installationId.Value = Guid.NewGuid().ToString();
          }

          return installationId.Value;
        }
      }).AsSingleton(lifetime);

      // Updates visit statistics in settings once per lifetime, because the result is a singleton.
      // Each build adds one to SessionsCount and moves the stored current visit into the last
      // visit. For example, stored current T1 at a start at T2 gives last T1 and current T2.
      injector.Treat<TrackerParameters>().WithToken(AnalyticsTrackerParameters).As<IApplicationSettings>(settings =>
      {
        using (var scope = new TransientLifetime())
        {
          var key = settings.GetKey<InstallationPlaceSettingsKey>();
          var sessionsCount = key.GetProperty(k => k.SessionsCount, scope);

          sessionsCount.Value += 1;

          var firstVisitTime = key.GetProperty(k => k.FirstVisitTime, scope);
          // Default(DateTime) marks a value that was never set, so the first visit is set once and
          // then kept.
          if (firstVisitTime.Value == default(DateTime))
          {
            firstVisitTime.Value = DateTime.UtcNow;
          }

          var currentVisitTime = key.GetProperty(k => k.CurrentVisitTime, scope);
          // On the very first run there is no previous current visit. It is set to now here, so
          // last and current visit both become roughly the start time.
          if (currentVisitTime.Value == default(DateTime))
          {
            currentVisitTime.Value = DateTime.UtcNow;
          }

          var lastVisitTime = key.GetProperty(k => k.LastVisitTime, scope);
          lastVisitTime.Value = currentVisitTime.Value;

          // Must follow the copy into lastVisitTime, or the previous visit would be lost.
          currentVisitTime.Value = DateTime.UtcNow;

          // The returned snapshot holds the values after the updates above.
          return new TrackerParameters
               {
                 FirstVisitTime = firstVisitTime.Value,
                 LastVisitTime = lastVisitTime.Value,
                 CurrnetVisitTime = currentVisitTime.Value,
                 SessionsCount = sessionsCount.Value
               };
        }
      }).AsSingleton(lifetime);

      // Derives the value under the "SanitaziedIID" token from the installation ID: the GUID
      // string is parsed and its 16 bytes are written as decimal numbers with no separator.
      injector.Treat<string>().WithToken("SanitaziedIID").As<string>(iid =>
      {
        var array = new Guid(iid).ToByteArray();
        var sb = new StringBuilder();
        foreach (var raw in array)
        {
          // Each value is a byte from 0 to 255, so "N0" gives plain digits with no group
          // separator. For example, bytes 5 and 200 append "5200".
          sb.Append(raw.ToString("N0"));
        }

        return sb.ToString();
      }).UsingParameters(For.Parameter<string>().UseToken(AnalyticsInstallationId)).AsSingleton(lifetime);
      

      // The version is passed by position and the other arguments by parameter name. The tracker
      // parameters and sanitised ID come from the token registrations above.
      injector.Treat<IActivityTrackingMonitor>().As<InjectableActivityTrackingMonitor>(true)
        .UsingParameters(trackingDescriptor.ProductVersion,
          For.Parameter("productShortName").UseValue(trackingDescriptor.ProductName),
          For.Parameter("googleProfileID").UseValue(trackingDescriptor.GoogleProfileId),
          For.Parameter("TrackingParameters").UseToken(AnalyticsTrackerParameters),
          For.Parameter("iid").UseToken("SanitaziedIID"))
        .AsSingleton(lifetime);

      // The session is tagged with two metric groups: the product version and the raw installation
      // ID (not the sanitised one). Both groups are taken from the lexicon codes provider.
      injector.Treat<INumericTrackingSession>().As<global::dotMemory.Analytics.Lexicon.ICodesProvider, string>((provider, iid) => 
        new NumericTrackingSession(new[]
        {
          new KeyValuePair<BLL.Interface.Lexic.MetricGroup, string>(provider.GetApplicationVersionGroup(), trackingDescriptor.ProductVersion.ToString()),
          new KeyValuePair<BLL.Interface.Lexic.MetricGroup, string>(provider.GetInstallationIdGroup(), iid)
        }, provider))
        .UsingParameters(For.Parameter<string>().UseToken(AnalyticsInstallationId)).AsSingleton(lifetime);
      injector.Treat<INumericValueTrackingService>().As<NumericValueTracker>(true);

      injector.Treat<IFindByNameMenuFactory>().As<FindByNameMenuWrapperComponent>(true);
      
      // Formatted field values are presented using the 50-character length defined at the top of
      // the class.
      injector.Treat<IFieldValueFormatter>().As<FieldValueFormatter>(true).UsingParameters(DefaultPresentableStringLength).AsSingleton(lifetime);
    }

    void RegisterViewModels(Injector injector)
    {
      /// PVM of ConfigPage
      injector.Register<ProfilingConfigurator>();

      /// PVM of MainPage
      injector.Treat<IMainVM>().As<MainVM>(true);
      // One view model class serves three interfaces: main view, welcome screen action executor
      // and popup notifier.
      injector.Treat<IWelcomeScreenActionsExecutor>().As<MainVM>(true);
      injector.Treat<IPopupNotifierService>().As<MainVM>(true);

      // MainVM itself is made a singleton for myLifetime; the three interface registrations above
      // map to that class.
      injector.Treat<MainVM>().AsSingleton(myLifetime);

      // The welcome screen receives the logo icon, a title built from the resource template and
      // product display name, and the message text. The tutorial manager and demo configuration
      // are explicitly given as null.
      injector.Treat<IWelcomeScreenVM>().As<WelcomeScreenVM>(true).UsingParameters(
        new WelcomeData(UnnamedThemedIcons.Logo.Id, string.Format(Presentation.Interface.Properties.Resources.WelcomeScreen_Title_Template, Defines.ProductDisplayName), Presentation.Interface.Properties.Resources.WelcomeScreen_Message),
        myLifetime,
        For.Parameter<ITutorialManager>().UseValue(null),
        For.Parameter<IDemoConfiguration>().UseValue(null)
      ).AsSingleton(myLifetime);

      // History presenter lives as long as the global scope. The converter, tracking-confirmation
      // and save-dialog registrations have no AsSingleton call.
      injector.Treat<IHistoryPresenter>().As<HistoryPresenter>(true).AsSingleton(myLifetime);

      injector.Treat<IConverterPresenter>().As<ConverterPresenter>(true);

      injector.Treat<IActivityTrackingConfimationPresenter>().As<ActivityTrackingConfirmationPresenter>(true);
      injector.Treat<ISaveWorkspaceDialogVM>().As<SaveWorkspaceDialogVM>(true);
    }

    /// <summary>
    /// Settings key behind the analytics registrations: the installation ID plus the session count
    /// and visit times that are updated once per tracker-parameter build.
    /// </summary>
    [SettingsKey(typeof(Missing), "InstallationPlace")]
    public class InstallationPlaceSettingsKey
    {
      [SettingsEntry(null, "Installation ID")]
      public string ID;

      /// <summary>
      /// Starts at 0 and increases by one each time the TrackerParameters singleton is built.
      /// </summary>
      [SettingsEntry(0, "Sessions Count")]
      public int SessionsCount;

      /// <summary>
      /// Set only while it still holds default(DateTime).
      /// </summary>
      [SettingsEntry(null, "First Visit")]
      public DateTime FirstVisitTime;

      [SettingsEntry(null, "Last Visit")]
      public DateTime LastVisitTime;

      [SettingsEntry(null, "Current Visit")]
      public DateTime CurrentVisitTime;
    }
  }
}
