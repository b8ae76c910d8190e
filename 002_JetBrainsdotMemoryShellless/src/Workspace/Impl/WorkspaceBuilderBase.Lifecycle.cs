using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.dotMemory.Dal.Interface;
using JetBrains.dotMemory.Dal.Workspace;
using JetBrains.dotMemory.Model.Interface.Workspace;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory.Shellless.Workspace.Impl
{
  public abstract partial class WorkspaceBuilderBase
  {
    public SavingMode SavingMode { get; set; }

    /// <summary>
    /// Always and Silent save once a session was added, HasSnapshot once a snapshot was committed;
    /// Postponed saves nothing until saving is confirmed, which switches the mode to Silent.
    /// </summary>
    public bool IsSaveNeeded
    {
      get
      {
        lock (Mutex)
          return SavingMode switch
          {
            SavingMode.HasSnapshot => Snapshots.Values.Any(x => !x.IsDirty),
            SavingMode.Postponed => false,
            _ => !Sessions.IsEmpty()
          };
      }
    }

    /// <summary>
    /// A workspace that can still be recovered keeps its root folder when the lifetime ends.
    /// </summary>
    protected virtual bool KeepsRootFolder => false;

    public void AddProfilingSession(ProfilingSessionId profilingSessionId, int processId, string processName, [CanBeNull] RelativePath streamingStoragePath)
    {
      AddProfilingSession(profilingSessionId, processId, processName, null, streamingStoragePath);
    }

    /// <summary>
    /// Forgets the snapshots that were added but never committed and removes their folders, so the
    /// workspace holds only what its index lists.
    /// </summary>
    protected virtual void Sweep()
    {
      lock (Mutex)
      {
        var committed = new HashSet<JsonWsSnapshot>(Sessions.Values.SelectMany(x => x.Snapshots));
        foreach (var pair in Snapshots.Where(x => !committed.Contains(x.Value)).ToList())
        {
          Snapshots.Remove(pair.Key);
          // Two snapshots with one index in a session share a folder; a committed one keeps it.
          if (committed.OfType<WsSnapshot>().All(x => (string) x.Folder != (string) pair.Value.Folder))
            Logger.CatchSilent((WorkspaceRootFolder / (string) pair.Value.Folder).DeleteDirectory);
        }
      }
    }

    private void Cleanup()
    {
      if (!KeepsRootFolder)
        Logger.CatchSilent(WorkspaceRootFolder.DeleteDirectory);
    }
  }
}
