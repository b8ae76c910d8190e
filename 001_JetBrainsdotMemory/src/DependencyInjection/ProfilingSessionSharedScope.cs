/*
 * Builds the dependency-injection scope for one profiling session by filling the injector
 * inherited from StandardFactory with session-level services. The constructor picks one of two
 * registration sets: with no profiling core it registers saved-data readers and null controller
 * placeholders, and with a core it registers live controller, converter and history services bound
 * to the core's lifetime. It then registers the data-access, model, view-model and realtime-chart
 * services in that order. The realtime step reads the current RunningMode and either creates new
 * storage files under the session's "realtime" folder or opens existing ones for reading.
 * Per-snapshot scopes are built on demand and cached by snapshot GUID under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Common.Util.PerformanceCounters;
using JetBrains.DataFlow;
using JetBrains.dotMemory.Dal;
using JetBrains.dotMemory.Dal.Realtime;
using JetBrains.dotMemory.ExternalProcessor;
using JetBrains.dotMemory.Model;
using JetBrains.dotMemory.Model.Comparison;
using JetBrains.dotMemory.Model.Interface;
using JetBrains.dotMemory.Model.Interface.Allocations;
using JetBrains.dotMemory.Model.Interface.Comarison;
using JetBrains.dotMemory.Model.Interface.Traffic;
using JetBrains.dotMemory.Model.Realtime;
using JetBrains.dotMemory.Model.Services;
using JetBrains.dotMemory.Model.Services.Allocations;
using JetBrains.dotMemory.Model.Traffic;
using JetBrains.dotMemory.NumericValueTrackingService;
using JetBrains.dotMemory.Presentation;
using JetBrains.dotMemory.Presentation.Comparisons;
using JetBrains.dotMemory.Presentation.FloatingProfilingController;
using JetBrains.dotMemory.Presentation.Interface;
using JetBrains.dotMemory.Presentation.Interface.FloatingProfilerController;
using JetBrains.dotMemory.Presentation.Objects;
using JetBrains.dotMemory.Presentation.ProfilerAlerts;
using JetBrains.dotMemory.Presentation.Properties;
using JetBrains.JetInjector;
using JetBrains.Profiler.Host.Bridge;
using JetBrains.Timeline.EventLog.Interface;
using JetBrains.Timeline.Framework;
using JetBrains.Timeline.Framework.Interface;
using JetBrains.Timeline.Framework.Interface.Realtime;
using JetBrains.Timeline.Framework.Interface.Realtime.EventTypeTransformation;
using JetBrains.Timeline.Framework.Realtime;
using JetBrains.Timeline.Framework.Realtime.EventTypeTransformation;
using JetBrains.Util;

namespace JetBrains.dotMemory.DependencyInjection
{
	/// <summary><para>Represents the scope for data related to a particullar profiling session (see <see cref="ProfilingSessionDescriptor"/>), such as <i>snapshots, settings and so forth</i> and manages its lifetime.</para><para>Is used when profiling a process or loading a session file.</para></summary>
	public class ProfilingSessionSharedScope : StandardFactory<IProfilingSessionScopeFactory>, IProfilingSessionScopeFactory
  {
    /// <summary>
    /// Creates and initializes a new instance of the <see cref="T:JetBrains.dotMemory.DependencyInjection.ProfilingSessionSharedScope"/> class.
    /// </summary>
    /// <param name="parentInjector">The parent injector.</param><param name="profilingSessionDescriptor">The profiling session descriptor.</param><param name="profilingCore">The profiling core. You may pass <see langword="null" /> to indicate that the profiling is loaded from disk.</param><param name="dataStorageRoot">The location to store created files.</param><param name="lifetime">The lifetime.</param>
    public ProfilingSessionSharedScope([JetBrains.Annotations.NotNull] Injector parentInjector, [JetBrains.Annotations.NotNull] IProfilingSessionDescriptor profilingSessionDescriptor, [JetBrains.Annotations.CanBeNull] IProfilingCore profilingCore, [JetBrains.Annotations.NotNull] IDataStorageLocationRoot dataStorageRoot, [JetBrains.Annotations.NotNull] Lifetime lifetime)
      : base(parentInjector)
    {
      if (parentInjector == null)
        throw new ArgumentNullException("parentInjector");
      if (profilingSessionDescriptor == null)
        throw new ArgumentNullException("profilingSessionDescriptor");
      if (dataStorageRoot == null)
        throw new ArgumentNullException("dataStorageRoot");
      this.ProfilingSessionDescriptor = profilingSessionDescriptor;
      this.myCore = profilingCore;
      
      // The location name is the session GUID as a string, so every scope built for the same
      // session is given the same location name.
      myDataStorageLocation = dataStorageRoot.CreateLocation(profilingSessionDescriptor.SessionGuid.ToString(), PersistenceLifetime.Eternal);
      DataStoragesRegistrar.RegisterSharedDataStorages(Injector, myDataStorageLocation, lifetime);
      // A null core means the session was loaded from disk. The controller and its property are
      // still registered, as null instances, so consumers that ask for them resolve to null
      // instead of failing.
      if (profilingCore == null)
      {
        Injector.Treat<IProfilingSessionDal>().As<ProfilingSessionDalSaved>(true).AsSingleton(lifetime);
        Injector.Treat<SnapshotProgressHandler>().AsInstance<SnapshotProgressHandler>(null);
        Injector.Treat<IProfilingSessionController>().AsInstance<IProfilingSessionController>(null);
        // The property gets the placeholder name "_" and a null value, so it stays null in this
        // branch.
        Injector.Treat<IProperty<IProfilingSessionController>>().AsInstance(new Property<IProfilingSessionController>("_", null));
        Injector.Treat<IAllocationStatesHistoryManager>().As<DiskReaderAllocationStatesHistoryManager>(true).AsSingleton(lifetime);
      }
      else
      {
        // Live branch. The controller, its property and the history manager are bound to
        // profilingCore.Lifetime rather than the session lifetime, so they end when the core ends
        // while the DAL stays for the whole session.
        Injector.Treat<IProfilingCore>().AsInstance(profilingCore);
        Injector.Treat<IMemoryCoreHostProfile>().AsInstance(profilingCore.Core);
        Injector.Register<SnapshotProgressHandler>().AsSingleton(lifetime);
        Injector.Treat<ISnapshotConverterClient>().AsInstance(profilingCore.SnapshotConverterClient);
        Injector.Treat<IProfilingSessionController>().As<ProfilingSessionController>(true).AsSingleton(profilingCore.Lifetime);
        Injector.Treat<IProperty<IProfilingSessionController>>().As<Lifetime, IProfilingSessionController>(CreateProfilingSessionControllerProperty).AsSingleton(profilingCore.Lifetime);
        Injector.Treat<IAllocationStatesHistoryManager>().As<AllocationStatesHistoryManager>(true).AsSingleton(profilingCore.Lifetime);
        Injector.Treat<IProfilingSessionDal>().As<ProfilingSessionDal>(true).AsSingleton(lifetime);
      }
      // RegisterRealtimeDal runs last because it resolves instances immediately through Create
      // rather than only registering them, so everything registered above is already available
      // when those instances are built.
      RegisterDal(Injector, lifetime);
      RegisterModel(Injector, lifetime);
      RegisterViewModel(Injector, lifetime);
      RegisterRealtimeDal(lifetime);
    }

    /// <summary>
    /// Wraps the controller in a property that is made read-only with a token named after this
    /// class. The same token is used when the lifetime ends to write null back, so holders of the
    /// property see the controller disappear with its lifetime.
    /// </summary>
    [NotNull]
    private IProperty<IProfilingSessionController> CreateProfilingSessionControllerProperty([NotNull] Lifetime lifetime, [NotNull] IProfilingSessionController controller)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      if (controller == null)
        throw new ArgumentNullException("controller");

      var token = new StandardPreconditions.ReadonlyToken(GetType().Name);
      var value = new Property<IProfilingSessionController>(lifetime, "IProfilingSessionController", controller, true).EnsureReadonly(token);
      lifetime.AddAction(() => value.SetValue(null, token));
      return value;
    }

    /// <summary>
    /// Creates new instance of <see cref="SnapshotSharedScope" /> or returns already existing.
    /// </summary>
    /// <param name="snapshotDal">The snapshot DAL.</param><param name="lifetime">The lifetime.</param>
    public IFactory CreateSnapshotScopeFactory(ISnapshotDal snapshotDal, Lifetime lifetime)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      // The lock guards the cache dictionary. GetOrCreateValue reuses a scope already stored under
      // the snapshot's GUID, so a second call for the same snapshot returns the first scope, and
      // that call's lifetime argument has no effect. Each newly built scope gets its own
      // INumericTrackingSession from this scope.
      lock (mySnapshotSharedScopesAccess)
        return mySnapshotSharedScopes.GetOrCreateValue(snapshotDal.SnapshotGuid, () => new SnapshotSharedScope(Injector, this.Create<INumericTrackingSession>(), snapshotDal, myDataStorageLocation, lifetime));
    }

    private void RegisterDal([NotNull] Injector injector, Lifetime lifetime)
    {
      // The data directory must exist before the settings file path below, which points inside it,
      // is registered.
      ProfilingSessionDescriptor.DataDirectoryPath.CreateDirectory();
      injector.Treat<IProfilingSessionDescriptor>().AsInstance(ProfilingSessionDescriptor);
      RegisterSnapshotDescriptorList(injector, lifetime);

      var settingsFilePath = new Property<FileSystemPath>("_", ProfilingSessionDescriptor.DataDirectoryPath.Combine(IndexFileName));
      // A fresh object serves as a private key. It links the settings file registered on the next
      // line to the ISettingsFile parameter of ProfilingSessionModel, so the model receives
      // exactly this session's settings file.
      var tokenSettingsFile = new object();
      // The settings id is "ProfilingSession" followed by the session GUID, which keeps the
      // settings of different sessions apart.
      SettingsRegistrar.RegisterSettingsFile<ISettingsFile, SettingsFileLive>(injector, tokenSettingsFile, settingsFilePath, "ProfilingSession" + ProfilingSessionDescriptor.SessionGuid, lifetime);

      injector.Treat<IProfilingSessionModel>().As<ProfilingSessionModel>(true).UsingParameters(For.Parameter<ISettingsFile>().UseToken(tokenSettingsFile)).AsSingleton(lifetime);
      // The process id is passed from the descriptor. There is no AsSingleton call here, unlike on
      // the neighbouring lines.
      injector.Treat<IPerformanceCountersFactory>().As<PerformanceCountersFactory>(true).UsingParameters(ProfilingSessionDescriptor.ProcessId);
      injector.Treat<ITickTimeConverter>().As<TickTimeConverter>(true).AsSingleton(lifetime).UsingParameters((ulong) 1000000000);  
      // DateTime.UtcNow is evaluated now, while the scope is being built, so the tick holder's
      // start time is the construction time and not the time of first resolution.
      injector.Treat<ITickHolder>().As<CurrentTickHolder>(true).UsingParameters(For.Parameter<DateTime>().UseValue(DateTime.UtcNow)).AsSingleton(lifetime);
    }

    private static void RegisterSnapshotDescriptorList([NotNull] Injector injector, Lifetime lifetime)
    {
      // The list is a singleton tied to a named sub-lifetime of the session lifetime, so it can
      // end separately from the session.
      injector.Treat<ListEvents<ISnapshotDal>>().As<Lifetime>(lt => new ListEvents<ISnapshotDal>(lt, "snapshotDescriptorList")).AsSingleton(lifetime.CreateSubLifetime("snapshotDescriptorList"));
      // Requests for the interface are redirected to the ListEvents registration above.
      injector.Treat<IListEvents<ISnapshotDal>>().As<ListEvents<ISnapshotDal>>(true);
    }

    private static void RegisterModel([NotNull] Injector injector, Lifetime lifetime)
    {
      injector.Treat<IComparisonDescriptionBuilder>().As<ComparisonDescriptionBuilder>(true);
      injector.Treat<INamespaceTree>().As<NamespaceTree>(true).AsSingleton(lifetime);

      // The lambda receives the resolved IProfilingSessionModel and creates one ISnapshot for each
      // entry in its Snapshots list. There is no AsSingleton call, so the list is built from the
      // Snapshots present when it is resolved.
      injector.Treat<IIndexable<Model.Interface.Snapshot.ISnapshot>>().As<IProfilingSessionModel>(profilingSessionDal => profilingSessionDal.Snapshots.Select(e => e.Create<Model.Interface.Snapshot.ISnapshot>()).ToJetList());

      injector.Treat<IAllocationPointsService>().As<AllocationPointsService>(true);
      injector.Treat<IObjectMarkerStateNotifier>().As<ObjectMarkerService>(true);
      // ObjectMarkerService is mapped for two interfaces. Only this mapping is bound as a
      // singleton to the session lifetime.
      injector.Treat<IObjectMarkerService>().As<ObjectMarkerService>(true).AsSingleton(lifetime);
      injector.Treat<ISnapshotServiceLocator>().As<SnapshotServiceLocator>(true);
      injector.Treat<ITrafficService>().As<TrafficService>(true);
    }

    private static void RegisterViewModel([NotNull] Injector injector, Lifetime lifetime)
    {
      injector.Treat<ISnapshotComparer>().As<SnapshotComparer>(true);
      injector.Treat<IPresenter>().WithToken("MarkObjectToken").As<MarkObjectDialogContentVM>(true).UsingParameters(For.Parameter<int>().UseValue(MaxObjectTagLength), For.Parameter<Lifetime>().UseValue(EternalLifetime.Instance));
      injector.Treat<string>().WithToken("MarkObjectTokenCancelationToken").AsInstance(Resources.Cancel);
      injector.Treat<string>().WithToken("MarkObjectTokenConfirmationToken").AsInstance(Resources.Ok);
      injector.Treat<IUserInteractionDialogVM>().WithToken("MarkObjectToken").As<UserInteractionDialogVM>(true).UsingParameters(For.Parameter<string>().UseValue(Resources.MarkObjectTitle), For.Parameter<Lifetime>().UseValue(EternalLifetime.Instance), For.Parameter("CancelationToken").UseToken("MarkObjectTokenCancelationToken"), For.Parameter("ConfirmationToken").UseToken("MarkObjectTokenConfirmationToken"), For.Parameter<IPresenter>().UseToken("MarkObjectToken"));
      // The palette length of 20 is passed as the suggester's int parameter.
      injector.Treat<IObjectMarkerSuggester>().As<ObjectMarkerSuggester>(true).UsingParameters(For.Parameter<int>().UseValue(MarkerPalleteLength)).AsSingleton(lifetime);
      // Same token wiring as the mark-object dialog above, using the "SurvivedObjectsToken" prefix
      // and the survived-objects dialog title.
      injector.Treat<IPresenter>().WithToken("SurvivedObjectsToken").As<ChooseSnapshotForSurvivedObjectsOriginDialogContentVM>(true).UsingParameters(For.Parameter<Lifetime>().UseValue(EternalLifetime.Instance));
      injector.Treat<string>().WithToken("SurvivedObjectsTokenCancelationToken").AsInstance(Resources.Cancel);
      injector.Treat<string>().WithToken("SurvivedObjectsTokenConfirmationToken").AsInstance(Resources.Ok);
      injector.Treat<IUserInteractionDialogVM>().WithToken("SurvivedObjectsToken").As<UserInteractionDialogVM>(true).UsingParameters(For.Parameter<string>().UseValue(Resources.Comparison_OpenSurvivedObjectsDialogTitle), For.Parameter<Lifetime>().UseValue(EternalLifetime.Instance), For.Parameter("CancelationToken").UseToken("SurvivedObjectsTokenCancelationToken"), For.Parameter("ConfirmationToken").UseToken("SurvivedObjectsTokenConfirmationToken"), For.Parameter<IPresenter>().UseToken("SurvivedObjectsToken"));
      injector.Treat<IFloatingControllerTimelineDescriptor>().As<FloatingControllerTimelineDescriptor>(true);
      // Single() throws unless FloatingControllerChartEventTypes has exactly one entry. The data
      // factory is the one registered under FloatingControllerChartKey.
      injector.Treat<IFloatingControllerRealtime>().As<FloatingControllerRealtime>(true).UsingParameters(For.Parameter<KnownEventTypes>().UseValue(FloatingControllerChartEventTypes.Single()), For.Parameter<IRealtimeDataFactory>().UseToken(FloatingControllerChartKey));
      injector.Treat<IProfilerAlertsVM>().As<ProfilerAlertsVM>(true).AsSingleton(lifetime);
    }

    private void RegisterRealtimeDal(Lifetime lifetime)
    {
      // The mode is read once, at construction. A later change of mode does not switch the branch,
      // although the storage sub-lifetimes below react to mode changes.
      var runningMode = this.Create<IProperty<RunningMode>>().Value;
      switch (runningMode)
      {
        // Profiling and AuditingMemory both produce new data, SessionFile reads stored data, and
        // any other mode, such as Idle, throws with the mode attached as exception data.
        case RunningMode.Profiling:
        case RunningMode.AuditingMemory:
          RegisterRealtimeDataGeneratorDal(lifetime);
          break;

        case RunningMode.SessionFile:
          RegisterRealtimeDataReaderDal(lifetime);
          break;

        default:
          var exception = new InvalidOperationException();
          exception.AddData("RunningMode", () => runningMode);
          throw exception;
      }

      // This is the untokened range provider, registered in both branches and separate from the
      // one keyed for the floating chart.
      Injector.Treat<IChartRangeProvider>().As<ChartRangeProvider>(true);
    }

    private void RegisterRealtimeDataGeneratorDal(Lifetime lifetime)
    {
      // Data generation needs a live core, so a session built without one cannot take this path.
      if (myCore == null)
        throw new InvalidOperationException();
      // The timeline pieces stop with this sub-lifetime of the core, while several singletons that
      // use them are bound to the longer session lifetime.
      Lifetime profilingLifetime = myCore.Lifetime.CreateSubLifetime("Timeline profiling lifetime");

      RegisterCountersProvider(profilingLifetime, lifetime);

      Injector.Treat<IEventDataProvider>().As<EventDataProvider>(true);

      // The raw UI tick interval is 0.01 s, or 10 ms. The tick provider stops with the profiling
      // lifetime, and its registration lasts as long as the session.
      Injector.Treat<ITickProvider>().WithToken("RawUIUpdateTickProvider").As<TickProvider>(true).UsingParameters(TimeSpan.FromSeconds(0.01), profilingLifetime).AsSingleton(lifetime);
      // The untokened ITickProvider wraps the raw provider, which it receives through its
      // "RawUIUpdateTickProvider" token.
      Injector.Treat<ITickProvider>().As<SnapshotsTakingNormalizedTickProvider>(true).UsingParameters(For.Parameter<ITickProvider>().UseToken("RawUIUpdateTickProvider")).AsSingleton(profilingLifetime);

      RegisterNewStorages(lifetime, ProfilingSessionDescriptor.DataDirectoryPath);

      // This must follow RegisterNewStorages, which registers IInMemoryChartStorage. Each
      // main-chart event is appended to that storage until the profiling lifetime ends.
      var inMemoryChartStorage = this.Create<IInMemoryChartStorage>();
      var eventDataProvider = this.Create<IEventDataProvider>(MainChartEventTypes);
      eventDataProvider.Provider.Subscribe(profilingLifetime, inMemoryChartStorage.AddEntry);

      RegisterRealtimeForFloatingChart(lifetime);

      StartCollectingRealtimeDataIfPossible(lifetime);

      Injector.Treat<IRealtimeDataFactory>().As<RealtimeDataGeneratorFactory>(true);
      Injector.Treat<IViewportFactory>().As<DataGenerationViewportFactory>(true).UsingParameters(5000000L);
    }

    /// <summary>
    /// Ticks every 0.1 s (100 ms) on a separate thread. The same singleton is exposed as
    /// IDifferedStartTickProvider, which StartCollectingRealtimeDataIfPossible starts later, and as
    /// the tokened ITickProvider that the normalized wrapper consumes.
    /// </summary>
    private void RegisterCountersProvider(Lifetime profilingLifetime, Lifetime sessionLifetime)
    {
      var normalizedTickProviderInterval = TimeSpan.FromSeconds(0.1);

      Injector.Register<SeparateThreadTickProvider>().UsingParameters(normalizedTickProviderInterval, profilingLifetime).AsSingleton(sessionLifetime);
      Injector.Treat<IDifferedStartTickProvider>().As<SeparateThreadTickProvider>(true);

      Injector.Treat<ITickProvider>().WithToken("SeparateThreadTickProvider").As<SeparateThreadTickProvider>(new Maybe<object>(null), true);

      Injector.Treat<ITickProvider>().WithToken("SeparateThreadNormalizedTickProviderKey").As<SnapshotsTakingNormalizedTickProvider>(true).UsingParameters(For.Parameter<ITickProvider>().UseToken("SeparateThreadTickProvider")).AsSingleton(sessionLifetime);
      // The counters provider samples the five AvailableCounters on the normalized separate-thread
      // ticks.
      Injector.Treat<IPerformanceCountersDataProvider>().As<PerformanceCountersDataProvider>(true).UsingParameters(For.Parameter<IList<PerformanceCounterId>>().UseValue(AvailableCounters), For.Parameter<ITickProvider>().UseToken("SeparateThreadNormalizedTickProviderKey")).AsSingleton(sessionLifetime);
    }

    private void RegisterNewStorages(Lifetime lifetime, FileSystemPath rootPath)
    {
      // The "realtime" folder under the session data directory holds the "heaps" and "snapshots"
      // files written below.
      FileSystemPath realtimeRootPath = rootPath.Combine("realtime").CreateDirectory();

      RegisterNewRealtimeChartStorage(lifetime, realtimeRootPath);

      RegisterNewRealtimeSnapshotStorage(lifetime, realtimeRootPath);
    }

    private void RegisterNewRealtimeChartStorage(Lifetime lifetime, FileSystemPath realtimeRootPath)
    {
      // The writer's sub-lifetime ends once the mode becomes AuditingMemory, Idle or SessionFile,
      // so the chart writer bound to it stops when live profiling stops, while the session
      // lifetime continues.
      var storageLTD = lifetime.CreateSubLifetimeDefinition("RealtimeChartStorageLTD");
      var storageLifetime = storageLTD.Lifetime;
      this.Create<IProperty<RunningMode>>().Change.Advise_HasNew(lifetime, args =>
        {
          if (args.New == RunningMode.AuditingMemory ||
              args.New == RunningMode.Idle ||
              args.New == RunningMode.SessionFile)
          {
            storageLTD.Terminate();
          }
        });

      // FileMode.Create truncates any existing "heaps" file. FileShare.ReadWrite lets other
      // streams open the file while it is being written.
      Injector.Treat<FileStream>().WithToken("heaps").As<Lifetime>(lt => realtimeRootPath.Combine("heaps").OpenStream(FileMode.Create, FileAccess.Write, FileShare.ReadWrite));
      // The event types are cast to int for the writer. With the five MainChartEventTypes this
      // list has five entries.
      var listOfTypes = MainChartEventTypes.Select(eventType => (int) eventType).ToList();
      Injector.Treat<InMemoryChartDataWriter>().UsingParameters(listOfTypes, For.Parameter<FileStream>().UseToken("heaps")).AsSingleton(storageLifetime);
      // Both the read-only and the writable storage interfaces are redirected to the same writer
      // registration.
      Injector.Treat<IInMemoryChartStorageReadonly>().As<InMemoryChartDataWriter>(true);
      Injector.Treat<IInMemoryChartStorage>().As<InMemoryChartDataWriter>(true);
    }

    private void RegisterNewRealtimeSnapshotStorage(Lifetime lifetime, FileSystemPath realtimeRootPath)
    {
      // Same termination rule as the chart storage: the snapshot writer's lifetime ends when the
      // mode leaves live profiling.
      var storageLTD = lifetime.CreateSubLifetimeDefinition("RealtimeSnapshotStorageLTD");
      var storageLifetime = storageLTD.Lifetime;
      this.Create<IProperty<RunningMode>>().Change.Advise_HasNew(lifetime, args =>
      {
        if (args.New == RunningMode.AuditingMemory ||
            args.New == RunningMode.Idle ||
            args.New == RunningMode.SessionFile)
        {
          storageLTD.Terminate();
        }
      });
      Injector.Treat<IRealtimeSnapshotProvider>().As<RealtimeSnapshotProvider>(true).AsSingleton(lifetime);
      // Each call of the delegate opens "snapshots" with FileMode.Create, so every call truncates
      // the file.
      Injector.Treat<Func<BinaryWriter>>().WithToken("snapshots").AsInstance(() => new BinaryWriter(realtimeRootPath.Combine("snapshots").OpenStream(FileMode.Create, FileAccess.Write, FileShare.ReadWrite)));
      Injector.Treat<IRealtimeChartSnapshotsData>().As<RealtimeChartSnapshotsDataWriter>(true).UsingParameters(For.Parameter<Func<BinaryWriter>>().UseToken("snapshots")).AsSingleton(storageLifetime);
      Injector.Treat<IRealtimeSnapshotProgressProvider>().As<DataGenerationRealtimeSnapshotProgressProvider>(true).AsSingleton(lifetime);
      // Resolved once here so the singleton writer is built during registration rather than on
      // first use.
      this.Create<IRealtimeChartSnapshotsData>();
    }

    private void RegisterRealtimeForFloatingChart(Lifetime lifetime)
    {
      List<int> listOfTypes = FloatingControllerChartEventTypes.Select(et => (int) et).ToList();
      var floatingControllerChartEvents = this.Create<IEventDataProvider>(FloatingControllerChartEventTypes);
      // The floating chart keeps its data only in this in-memory ring, not in a file, unlike the
      // main chart.
      var inMemoryChartData = new RingInMemoryChartData(listOfTypes, 600);
      floatingControllerChartEvents.Provider.Subscribe(lifetime, inMemoryChartData.AddEntry);
      // The same instance is registered under the key and passed directly to the keyed range
      // provider, and the keyed data factory reaches both through the key.
      Injector.Treat<IInMemoryChartStorageReadonly>().WithToken(FloatingControllerChartKey).AsInstance(inMemoryChartData);

      Injector.Treat<IChartRangeProvider>().WithToken(FloatingControllerChartKey).As<ChartRangeProvider>(true).UsingParameters(For.Parameter<IInMemoryChartStorageReadonly>().UseValue(inMemoryChartData)).AsSingleton(lifetime);

      Injector.Treat<IRealtimeDataFactory>().WithToken(FloatingControllerChartKey).As<RealtimeDataGeneratorFactory>(true).UsingParameters(For.Parameter<IInMemoryChartStorageReadonly>().UseToken(FloatingControllerChartKey), For.Parameter<IChartRangeProvider>().UseToken(FloatingControllerChartKey));
    }

    private void StartCollectingRealtimeDataIfPossible(Lifetime lifetime)
    {
      Injector.Register<RealtimeStateNotifier>();
      // The notifier's State property is shared as the IProperty<PerformanceCountersState> for
      // this scope.
      var pcState = this.Create<RealtimeStateNotifier>(lifetime).State;
      Injector.Register<IProperty<PerformanceCountersState>>().AsInstance(pcState);
      // Each time the state changes to Active, the deferred separate-thread tick provider is
      // started.
      pcState.Change.Advise_HasNew(lifetime, arg =>
        {
          if (arg.New == PerformanceCountersState.Active)
            this.Create<IDifferedStartTickProvider>().Start();
        });
    }
    private void RegisterRealtimeDataReaderDal(Lifetime lifetime)
    {
      // The storages must be registered first, because RegisterTimelineStateProperty resolves
      // IInMemoryChartStorageReadonly immediately.
      RegisterExistingStorages(lifetime, ProfilingSessionDescriptor.DataDirectoryPath);
      RegisterTimelineStateProperty();

      Injector.Treat<IRealtimeDataFactory>().As<RealtimeDataReaderFactory>(true);
      Injector.Treat<IViewportFactory>().As<DataReadingViewportFactory>(true).UsingParameters(5e6);
    }

    private void RegisterExistingStorages(Lifetime lifetime, FileSystemPath rootPath)
    {
      // No directory is created here. The files are opened with FileMode.Open, so they must
      // already exist when the streams are resolved.
      FileSystemPath realtimeRootPath = rootPath.Combine("realtime");
      RegisterExistingChartStorage(lifetime, realtimeRootPath);
      RegisterExistingRealtimeSnapshotStorage(lifetime, realtimeRootPath);
    }

    private void RegisterExistingChartStorage(Lifetime lifetime, FileSystemPath realtimeRootPath)
    {
      // This is a read-only, shared-read open of the "heaps" file written in live mode.
      Injector.Treat<FileStream>().WithToken("heaps").As<Lifetime>(lt => realtimeRootPath.Combine("heaps").OpenStream(FileMode.Open, FileAccess.Read, FileShare.Read));
      Injector.Treat<IInMemoryChartStorageReadonly>().As<InMemoryChartDataReader>(true).UsingParameters(For.Parameter<FileStream>().UseToken("heaps")).AsSingleton(lifetime);
    }

    private void RegisterExistingRealtimeSnapshotStorage(Lifetime lifetime, FileSystemPath realtimeRootPath)
    {
      Injector.Treat<Func<BinaryReader>>().WithToken("snapshots").AsInstance(() =>
        {
          FileStream stream = realtimeRootPath.Combine("snapshots").OpenStream(FileMode.Open, FileAccess.Read, FileShare.Read);
          return new BinaryReader(stream);
        });
      Injector.Treat<IRealtimeChartSnapshotsData>().WithToken("RealtimeChartSnapshotsData").As<RealtimeChartSnapshotsDataReader>(true).UsingParameters(For.Parameter<Func<BinaryReader>>().UseToken("snapshots")).AsSingleton(lifetime);
      // RealtimeSnapshotProvider is registered as a concrete type here, with no interface mapping,
      // unlike in live mode.
      Injector.Register<RealtimeSnapshotProvider>();
      Injector.Treat<IRealtimeChartSnapshotsData>().As<DroppedRealtimeSnapshotFilter>(true).UsingParameters(For.Parameter<JetBrains.dotMemory.Dal.Realtime.IRealtimeChartSnapshotsData>().UseToken("RealtimeChartSnapshotsData")).AsSingleton(lifetime);
      Injector.Treat<IRealtimeSnapshotProgressProvider>().As<DataReadingRealtimeSnapshotProgressProvider>(true).AsSingleton(lifetime);
    }

    private void RegisterTimelineStateProperty()
    {
      IInMemoryChartStorageReadonly inMemoryChartStorage = this.Create<IInMemoryChartStorageReadonly>();
      // With zero or one stored entries the state is Stopped, and with two or more it is Active.
      // For example, a count of 1 gives Stopped and a count of 2 gives Active.
      PerformanceCountersState state = inMemoryChartStorage.Count <= 1 ? PerformanceCountersState.Stopped : PerformanceCountersState.Active;
      // The state is fixed at the value computed here, under the name "TimelineState".
      Injector.Treat<IProperty<PerformanceCountersState>>().AsInstance(new Property<PerformanceCountersState>("TimelineState", state));
    }

    /// <summary>
    /// Exactly one entry, which the Single() call in RegisterViewModel relies on.
    /// </summary>
    public static readonly KnownEventTypes[] FloatingControllerChartEventTypes = new[] {KnownEventTypes.ServerCpuUsage};
    /// <summary>
    /// These five event types feed the main chart and are the types written to and read from the
    /// "heaps" file.
    /// </summary>
    public static readonly KnownEventTypes[] MainChartEventTypes = new[] {KnownEventTypes.DotNetGcHeapSize, KnownEventTypes.DotNetGcHeapAllocationRate, KnownEventTypes.DotNetGcHeapGenSizes, KnownEventTypes.DotNetGcTimeInGC, KnownEventTypes.ServerMemoryUsage};
    private const string IndexFileName = "session.index";
    private const int MarkerPalleteLength = 20;

    /// <summary>
    /// These five counters are passed to PerformanceCountersDataProvider in
    /// RegisterCountersProvider.
    /// </summary>
    private static readonly PerformanceCounterId[] AvailableCounters = new[]
      {
        PerformanceCounterId.FramesCountOfCurrentProcess, PerformanceCounterId.Allocations, PerformanceCounterId.TrafficByteSent, PerformanceCounterId.TrafficByteReceived,
        PerformanceCounterId.ManagedGcMemorySize
      };

    private const int MaxObjectTagLength = 150;
    private const string FloatingControllerChartKey = "FloatingControllerChartKey";
    public readonly IProfilingSessionDescriptor ProfilingSessionDescriptor;
    /// <summary>
    /// This is null when the session was loaded from disk. RegisterRealtimeDataGeneratorDal throws
    /// in that case.
    /// </summary>
    [CanBeNull] private readonly IProfilingCore myCore;
    private readonly DataStorageLocation myDataStorageLocation;

    /// <summary>
    /// Guards mySnapshotSharedScopes, which CreateSnapshotScopeFactory may use from several
    /// callers.
    /// </summary>
    private readonly object mySnapshotSharedScopesAccess = new object();
    /// <summary>
    /// Snapshot scopes are keyed by SnapshotGuid. Entries are added in CreateSnapshotScopeFactory
    /// and never removed by this class.
    /// </summary>
    private readonly Dictionary<Guid, SnapshotSharedScope> mySnapshotSharedScopes = new Dictionary<Guid, SnapshotSharedScope>();
  }
}
