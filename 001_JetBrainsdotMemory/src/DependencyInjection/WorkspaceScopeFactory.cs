/*
 * Builds the dependency-injection scope for one workspace, whether it is a new one or one opened
 * from a file. The constructor runs the setup in a fixed order: it resolves the workspace
 * directory and its state and cache subdirectories, registers shared data storages, then a
 * running-mode property, the profiler, the model and the view models. A null profile configuration
 * means saved local files, so the profiler types are registered as null. Child scopes for
 * profiling sessions and probings share this scope's data storage location, and their lifetimes
 * are sub-lifetimes of this one.
 */
using System;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.DataFlow;
using JetBrains.dotMemory.BL.Settings;
using JetBrains.dotMemory.Dal;
using JetBrains.dotMemory.ExternalProcessor;
using JetBrains.dotMemory.GUI;
using JetBrains.dotMemory.Model.Interface;
using JetBrains.dotMemory.Presentation;
using JetBrains.dotMemory.Presentation.FloatingProfilingController;
using JetBrains.dotMemory.Presentation.Interface;
using JetBrains.dotMemory.Presentation.MainView.MainVM;
using JetBrains.dotMemory.Util;
using JetBrains.JetInjector;
using JetBrains.Profiler.Host.Bridge;
using JetBrains.Profiler.Host.Configuration;
using JetBrains.Profiler.Host.Configuration.Argument;
using JetBrains.Util;

using IFloatingProfilingControllerVM = JetBrains.dotMemory.Presentation.Interface.FloatingProfilerController.IFloatingProfilingControllerVM;

namespace JetBrains.dotMemory.DependencyInjection
{
  public class WorkspaceScopeFactory : StandardFactory<IWorkspaceScopeFactory>, IWorkspaceScopeFactory
  {

    /// <summary>
    /// Passed as the int constructor argument of the singleton FieldValueFormatter.
    /// </summary>
    private const int DefaultPresentableStringLength = 50;

    /// <summary>
    /// Owns every singleton, bracket and sub-lifetime registered here, and keeps
    /// NewProfilingSessionNotifier alive through AddRef.
    /// </summary>
    [NotNull] private readonly Lifetime myLifetime;
    /// <summary>
    /// Null selects RunningMode.LocalFiles and null profiler registrations; otherwise
    /// RunningMode.Application.
    /// </summary>
    [CanBeNull] private readonly ProfileConfiguration myProfileConfiguration;

    [NotNull] private readonly IWorkspaceDiskUtil myWorkspaceDiskUtil;

    /// <summary>
    /// Set once in the constructor and reused by session scopes, probing scopes and
    /// CopyProbingData.
    /// </summary>
    [NotNull] private readonly DataStorageLocation myDataStorageLocation;

    public WorkspaceScopeFactory([NotNull] Lifetime lifetime, [CanBeNull] ProfileConfiguration profileConfiguration, [CanBeNull] FileSystemPath workspaceFilePath, [NotNull] Injector parentInjector) : base(parentInjector)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (parentInjector == null) throw new ArgumentNullException("parentInjector");

      myLifetime = lifetime;
      // Both fields must be assigned before RegisterWorkspaceDal, which reads them when no
      // workspace file is given.
      myProfileConfiguration = profileConfiguration;
      myWorkspaceDiskUtil = this.Create<IWorkspaceDiskUtil>();
      FileSystemPath workspaceDirectory = RegisterWorkspaceDal(workspaceFilePath);

      FileSystemPath workspaceDataDirectory;
      FileSystemPath workspaceCacheDirectory;
      // A new workspace uses fixed resource subdirectory names, while an existing one takes its
      // relative paths from the settings file.
      if (workspaceFilePath == null)
      {
        workspaceDataDirectory = workspaceDirectory.Combine(Dal.Properties.Resources.WorkspaceStateDirectory_Name);
        workspaceCacheDirectory = workspaceDirectory.Combine(Dal.Properties.Resources.WorkspaceCacheDirectory_Name);
      }
      else
      {
        SettingsFactory settingsFactory = this.Create<SettingsFactory>();

        // The settings file is opened only to read the key, and the transient lifetime closes it
        // when the block ends.
        using (var settingsLifetime = new TransientLifetime())
        {
          SettingsFileLive settings = settingsFactory.OpenLiveSettings(workspaceFilePath, settingsLifetime);
          WorkspaceSettingsKey workspaceSettingsKey = settings.GetKey<WorkspaceSettingsKey>().GetEntry();

          workspaceDataDirectory = workspaceDirectory.Combine(workspaceSettingsKey.StateRelativeDirectoryPath);
          workspaceCacheDirectory = workspaceDirectory.Combine(workspaceSettingsKey.CacheRelativeDirectoryPath);
        }
      }

      myDataStorageLocation = new DataStorageLocation(workspaceDataDirectory, workspaceCacheDirectory);

      DataStoragesRegistrar.RegisterSharedDataStorages(Injector, myDataStorageLocation, myLifetime);

      // For example, a null configuration yields LocalFiles, and an attach or launch configuration
      // yields Application.
      Property<RunningMode> runningMode = new Property<RunningMode>("RunningMode", profileConfiguration == null ? RunningMode.LocalFiles : RunningMode.Application);
      Injector.Treat<IProperty<RunningMode>>().AsInstance(runningMode);

      RegisterProfiler(workspaceDirectory, profileConfiguration);

      RegisterModel();
      RegisterViewModel();

      // Only live profiling registers the notifier; it is created right away and tied to the scope
      // lifetime.
      if (runningMode.Value == RunningMode.Application)
      {
        Injector.Register<NewProfilingSessionNotifier>();
        lifetime.AddRef(this.Create<NewProfilingSessionNotifier>(myLifetime));
      }
    }

    private void RegisterModel()
    {
      // Created once at registration, so every client the factory creates shares this one
      // sub-lifetime.
      Lifetime externalProcessorLifetime = myLifetime.CreateSubLifetime("ExternalProcessor");
      Injector.Treat<SnapshotConverterClientFactory>().AsInstance(new SnapshotConverterClientFactory
      (
        instanceName =>
        {
          // Each call starts an external processor under instanceName and connects to it, with
          // two-minute values for both timeouts.
          EventWaitHandle externalProcessorHandle = WcfUtil.StartExternalProcessor(instanceName);
          ExternalProcessorClient externalProcessorClient = ExternalProcessorClient.Create(instanceName, externalProcessorHandle, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(2), externalProcessorLifetime);
          ISnapshotConverterService snapshotConverterService = WcfUtil.CreateWcfClient<ISnapshotConverterService, SnapshotConverterWcfService>(instanceName, externalProcessorLifetime);

          // All three channels address the same instanceName, so they talk to the same process.
          return new SnapshotConverterClient(externalProcessorClient, snapshotConverterService, WcfUtil.CreateWcfClient<IOperationService, OperationWcfService>(instanceName, externalProcessorLifetime));
        })
      );
    }

    /// <summary>
    /// Registers the workspace name, the window-title binding, the directory bracket, the settings
    /// file and IWorkspaceDal, then returns the index file's directory.
    /// </summary>
    private FileSystemPath RegisterWorkspaceDal([CanBeNull] FileSystemPath workspaceIndexFilePath)
    {
      WorkspaceName workspaceName = new WorkspaceName();
      Injector.Treat<WorkspaceName>().AsInstance(workspaceName);

      IMainWindowTitle mainWindowTitle = this.Create<IMainWindowTitle>();
      // A new name becomes the title with a fixed prefix, and a cleared name sets the title to
      // null.
      workspaceName.Name.Change.Advise(myLifetime, args =>
      {
        if (args.HasNew)
          mainWindowTitle.Title.Value = ":   " + args.New;
        else if (args.HasOld)
          mainWindowTitle.Title.Value = null;
      });

      // With no file given, a name and a new index path are generated; the name is set only in
      // this branch.
      if (workspaceIndexFilePath == null)
      {
        workspaceName.Name.Value = myWorkspaceDiskUtil.MakeNewWorkspaceName(myProfileConfiguration);
        workspaceIndexFilePath = myWorkspaceDiskUtil.MakeNewWorkspaceFilePath();
      }
      FileSystemPath workspaceDirectory = workspaceIndexFilePath.Directory;

      // The directory is created now; when the lifetime ends, it is deleted unless the DAL reports
      // the workspace saved, so unsaved workspaces leave no folder.
      myLifetime.AddBracket(() => workspaceDirectory.CreateDirectory(), () =>
      {
        IWorkspaceDal workspaceDal = this.Create<IWorkspaceDal>();
        if (!workspaceDal.IsSaved)
          workspaceDirectory.Delete();
      });

      // This object's identity links the settings-file registration to the WorkspaceDal parameter
      // below.
      object workspaceTokenKey = new object();
      Property<FileSystemPath> workspaceFile = new Property<FileSystemPath>(myLifetime, "WorkspaceFile", workspaceIndexFilePath);

      Injector.RegisterSettingsFile<ISettingsFile, SettingsFileLive>(workspaceTokenKey
        , workspaceFile, "WorkspaceFile", myLifetime);

      // The singleton WorkspaceDal receives the directory and the settings file registered under
      // workspaceTokenKey.
      Injector.Treat<IWorkspaceDal>().As<WorkspaceDal>(true)
        .UsingParameters(workspaceDirectory, For.Parameter<ISettingsFile>().UseToken(workspaceTokenKey))
        .AsSingleton(myLifetime);

      return workspaceDirectory;
    }

    public IFactory CreateProfilingSessionScopeSaved(IProfilingSessionDescriptor profilingSessionDescriptor)
    {
      return CreateProfilingSessionScope(profilingSessionDescriptor, null);
    }

    /// <summary>
    /// Finds the live core whose ProcessGuid equals SessionGuid and passes null if none matches.
    /// IListEvents is registered only in DoRegisterProfiler.
    /// </summary>
    public IFactory CreateProfilingSessionScopeRuntime(IProfilingSessionDescriptor profilingSessionDescriptor)
    {
      IListEvents<IProfilingCore> profilings = this.Create<IListEvents<IProfilingCore>>();
      IProfilingCore profilingCore = profilings.FirstOrDefault(e => ((ICoreHostProfile)e.Core).CoreIdentity.ProcessGuid == profilingSessionDescriptor.SessionGuid);
      return CreateProfilingSessionScope(profilingSessionDescriptor, profilingCore);
    }

    private IFactory CreateProfilingSessionScope(IProfilingSessionDescriptor profilingSessionDescriptor, IProfilingCore profilingCore)
    {
      // Each session gets its own sub-lifetime named "profilingSession:" plus its guid.
      return new ProfilingSessionSharedScope(Injector, profilingSessionDescriptor, profilingCore, myDataStorageLocation,
        myLifetime.CreateSubLifetime("profilingSession:" + profilingSessionDescriptor.SessionGuid));
    }

    private void RegisterViewModel()
    {
      // Both interfaces map to ProbingCollectionVM, which is a singleton, so they resolve to the
      // same instance.
      Injector.Treat<IAnalysisCollection>().As<ProbingCollectionVM>(true);
      Injector.Treat<IProbingCollectionVM>().As<ProbingCollectionVM>(true);
      Injector.Treat<ProbingCollectionVM>().AsSingleton(myLifetime);

      // Each CreateProbing call builds a new ProbingScope and returns the IProbing resolved from
      // it.
      Injector.Treat<CreateProbing>().AsInstance((uniqueId, stateKey, flt)
        => new ProbingScope(this, myDataStorageLocation, uniqueId, stateKey, flt).Create<IProbing>());

      Injector.Treat<CopyProbingData>().AsInstance((sourceProbingGuid, targetProbingGuid) =>
      {
        ProbingScope.CopyProbingData(myDataStorageLocation, sourceProbingGuid, targetProbingGuid);
      });

      Injector.Treat<IFieldValueFormatter>().As<FieldValueFormatter>(true)
        .UsingParameters(For.Parameter<int>().UseValue(DefaultPresentableStringLength))
        .AsSingleton(myLifetime);

      Injector.Register<Workspace>();

      Injector.Treat<IFloatingProfilingControllerVM>().As<FloatingProfilingControllerVM>(true);
    }

    private void RegisterProfiler(FileSystemPath workspaceDirectory, ProfileConfiguration profileConfiguration)
    {
      // ProfilerDal stands behind three interfaces and ProfilerVM behind two, so with singletons
      // each group shares one object.
      Injector.Treat<IProfiler>().As<ProfilerDal>(true);
      Injector.Treat<IProfilerDal>().As<ProfilerDal>(true);
      Injector.Treat<IGlobalProfilingController>().As<ProfilerDal>(true);

      Injector.Treat<IProfilerVM>().As<ProfilerVM>(true);
      Injector.Treat<IProfilerClient>().As<ProfilerVM>(true);

      // Registered even when null, so consumers resolve null for saved workspaces.
      Injector.Treat<ProfileConfiguration>().AsInstance(profileConfiguration);

      if (profileConfiguration == null)
        RegisterDumpProfilerForSavedWorkspace();
      else
        DoRegisterProfiler(workspaceDirectory, profileConfiguration);
    }

    private void DoRegisterProfiler(FileSystemPath workspaceDirectory, ProfileConfiguration profileConfiguration)
    {
      // The mode is fixed at construction from the configuration's argument type.
      Injector.Treat<ProfilingState>().AsInstance(new ProfilingState(GetProfilingMode(profileConfiguration)));

      Injector.Treat<ProfilerVM>().AsSingleton(myLifetime);

      Injector.Treat<ProfilerDal>().UsingParameters(workspaceDirectory).AsSingleton(myLifetime);
      // The singleton list of profiling cores, searched by CreateProfilingSessionScopeRuntime.
      Injector.Treat<IListEvents<IProfilingCore>>().As((Lifetime lifetime) => new ListEvents<IProfilingCore>(lifetime, "ICoreDescriptor.Collection")).AsSingleton(myLifetime);
    }

    private void RegisterDumpProfilerForSavedWorkspace()
    {
      // For saved workspaces, these three types resolve to null instead of live objects.
      Injector.Treat<ProfilerVM>().AsInstance(null);
      Injector.Treat<ProfilerDal>().AsInstance(null);
      Injector.Treat<ProfilingState>().AsInstance(null);
    }

    private static ProfilingMode GetProfilingMode([NotNull] ProfileConfiguration configuration)
    {
      // An AttachArgument gives Attach; any other argument, including null, gives Launch.
      if (configuration.Argument is AttachArgument)
        return ProfilingMode.Attach;
      return ProfilingMode.Launch;
    }
  }
}
