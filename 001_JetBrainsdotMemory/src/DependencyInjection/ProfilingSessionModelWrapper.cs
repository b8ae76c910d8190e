using System;
using JetBrains.Common.Util;
using JetBrains.DataFlow;
using JetBrains.dotMemory.Dal;
using JetBrains.dotMemory.Model.Interface;

namespace JetBrains.dotMemory.DependencyInjection
{
  /// <summary>
  /// Exposes the session's snapshots with each one rewrapped as a probing snapshot scope. The GUID
  /// and controller are passed through from the wrapped session.
  /// </summary>
  public class ProfilingSessionModelWrapper : IProfilingSessionModel
  {
    readonly IProfilingSessionModel myOriginal;
    readonly ICollectionEvents<ISnapshotScope> mySnapshots;

    public ProfilingSessionModelWrapper(IProfilingSessionModel original, IWorkspaceDal overridenWorkspaceDal, DataStorageLocation dataStorageLocation, FullLifetime probingFullLifetime)
    {
      myOriginal = original;
      mySnapshots = new CollectionEvents<ISnapshotScope>(probingFullLifetime.RuntimeLifetime, "_");
      // Every incoming snapshot gets its own child lifetime defined under the probing lifetime,
      // terminated when the snapshot leaves the original session. The flow ends when the probing
      // runtime lifetime ends. The cast requires every original snapshot scope to be a
      // SnapshotSharedScope, or it throws InvalidCastException.
      original.Snapshots.FlowInto(probingFullLifetime.RuntimeLifetime, mySnapshots, (snapshotLifetime, snapshotSharedScope) =>
      {
        var snapshotLifetimeDefinition = probingFullLifetime.Define();
        snapshotLifetime.AddAction(snapshotLifetimeDefinition.Terminate);
        return new ProbingSnapshotScope(
          (SnapshotSharedScope) snapshotSharedScope,
          dataStorageLocation,
          overridenWorkspaceDal,
          this,
          snapshotLifetimeDefinition.FullLifetime
          );
      });
    }

    public ICollectionEvents<ISnapshotScope> Snapshots
    {
      get { return mySnapshots; }
    }

    public Guid ProfilingSessionGuid
    {
      get { return myOriginal.ProfilingSessionGuid; }
    }

    public IProperty<IProfilingSessionController> ProfilingSessionController
    {
      get { return myOriginal.ProfilingSessionController; }
    }
  }
}
