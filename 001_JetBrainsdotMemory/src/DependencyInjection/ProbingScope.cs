/*
 * Sets up a dependency scope for one probing, numbered by probingUniqueId, on top of the workspace
 * scope's injector. The constructor creates the probing's data storage location and registers
 * temporary storages against it. It then replaces the workspace DAL with a wrapper bound to that
 * location, and finally registers the probing view models. The static CopyProbingData copies one
 * probing's cache and state directories to another's, using the same directory naming as the
 * constructor.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.dotMemory.Model.Interface;
using JetBrains.dotMemory.Presentation;
using JetBrains.dotMemory.Presentation.Interface;
using JetBrains.JetInjector;
using JetBrains.Util;

namespace JetBrains.dotMemory.DependencyInjection
{
  public class ProbingScope : StandardFactory<IProbingScope>, IProbingScope
  {
    readonly int myProbingUniqueId;
    readonly JetBrains.DataFlow.Lifetime myLifetime;
    readonly FullLifetime myFullLifetime;

    public ProbingScope([NotNull] WorkspaceScopeFactory workspaceScope, [NotNull] IDataStorageLocationRoot dataStorageLocationRoot, int probingUniqueId, [CanBeNull] Guid? profilingSessionGuid, [NotNull] FullLifetime fullLifetime) : base(workspaceScope.Injector)
    {
      if (workspaceScope == null) throw new ArgumentNullException("workspaceScope");
      if (fullLifetime == null) throw new ArgumentNullException("fullLifetime");

      myProbingUniqueId = probingUniqueId;
      myFullLifetime = fullLifetime;
      // The runtime lifetime bounds the singleton registrations. The full lifetime is kept as well
      // because ProbingVM receives it as a parameter.
      myLifetime = fullLifetime.RuntimeLifetime;

      // The location is kept for the persistence lifetime, but its temporary storages are
      // registered only for the runtime lifetime.
      var dataStorageLocation = dataStorageLocationRoot.CreateLocation(GetLocationDirectoryName(probingUniqueId), fullLifetime.PersistenceLifetime);
      DataStoragesRegistrar.RegisterProbingScopeTemp(Injector, dataStorageLocation, fullLifetime.RuntimeLifetime);

      // The DAL is resolved from the workspace scope, not this one, so the wrapper wraps the
      // original DAL instead of the override registered next.
      var originalWorkspaceDal = workspaceScope.Create<IWorkspaceDal>();
      var workspaceDalWrapper = new WorkspaceDalWrapper(originalWorkspaceDal, dataStorageLocation, fullLifetime);
      Injector.Treat<IWorkspaceDal>().AsInstance(workspaceDalWrapper);

      RegisterViewModel(profilingSessionGuid);
    }

    void RegisterViewModel(Guid? profilingSessionGuid)
    {
      // The session GUID may be null and is passed as a value parameter.
      Injector.Treat<IProfilingSessionChooserVM>().As<ProfilingSessionChooserVM>().UsingParameters(Parameter.Value(profilingSessionGuid)).AsSingleton(myLifetime);
      Injector
        .Treat<ProbingVM>()
        .UsingParameters(myProbingUniqueId, myFullLifetime)
        .AsSingleton(myLifetime);

      Injector.Treat<IProbingVM>().As<ProbingVM>();
      Injector.Treat<IProbing>().As<ProbingVM>();
      Injector.Treat<IProbingFrameVM>().As<ProbingFrameVM>();
      Injector.Treat<IProbingFrame>().As<ProbingFrameVM>();
    }

    public static void CopyProbingData(IDataStorageLocationRoot dataStorageLocationRoot, int sourceProbingUniqueid, int targetProbingUniqueId)
    {
      // Both locations use the Eternal persistence lifetime, independent of any running probing.
      var sourceLocation = dataStorageLocationRoot.CreateLocation(GetLocationDirectoryName(sourceProbingUniqueid), PersistenceLifetime.Eternal);
      var targetLocation = dataStorageLocationRoot.CreateLocation(GetLocationDirectoryName(targetProbingUniqueId), PersistenceLifetime.Eternal);
      sourceLocation.CacheDirectoryPath.CopyDirectory(targetLocation.CacheDirectoryPath);
      sourceLocation.StateDirectoryPath.CopyDirectory(targetLocation.StateDirectoryPath);
    }

    static string GetLocationDirectoryName(int probingUniqueId)
    {
      // The id is padded to at least two digits: 7 gives "A#07" and 123 gives "A#123".
      return "A#" + probingUniqueId.ToString("00");
    }
  }
}
