/*
 * Keeps the in-memory model of a workspace being recorded into a private temporary folder.
 * Sessions and snapshots are stored in two dictionaries guarded by Mutex, and subclasses are
 * notified through virtual hooks that run inside that lock. A snapshot goes through AddSnapshot,
 * which registers it and returns where its raw index file belongs, then optionally
 * SetSnapshotName, then CommitSnapshot, which attaches it to its session and calls the subclass to
 * persist. Cleanup is registered to run when the lifetime terminates.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.dotMemory.Model.Interface.Workspace;
using JetBrains.dotMemory.Core.Structure;
using JetBrains.dotMemory.Dal.Interface;
using JetBrains.dotMemory.Dal.Interface.Workspace;
using JetBrains.dotMemory.Dal.Interface.Workspace.Structure;
using JetBrains.dotMemory.Dal.Workspace;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.dotMemory.Shellless.Workspace.Impl
{
  /// <summary>
  ///   Provides core implementation of workspace builder and environment for implementations in this assembly.
  /// </summary>
  public abstract partial class WorkspaceBuilderBase : IWorkspaceBuilder
  {
    /// <summary>
    ///   Extension/content type used by independent process as a snapshot data.
    /// </summary>
    private readonly string mySnapshotFileExtWithDot;

    /// <summary>
    ///   Lazy initialized random name. Do not use directly, use <see cref="WorkspaceName" /> instead when initialization needed.
    /// </summary>
    private string myWorkspaceName;

    public abstract void SetOutputDirectory(FileSystemPath directory);
    public abstract void SetOutputFile(FileSystemPath file, bool overwrite);
    public abstract FileSystemPath Build();

    /// <summary>
    /// A duplicate session id makes Dictionary.Add throw inside AddProfilingSession.
    /// </summary>
    protected readonly IDictionary<ProfilingSessionId, WsProfilingSession> Sessions = new Dictionary<ProfilingSessionId, WsProfilingSession>();

    // b/c of persistence of snapshots right after they're created, we need to keep informationa about snapshots that were created but not yet persisted into index files
    // we may remove the info about snapshot after the index file is persisted
    protected readonly IDictionary<SnapshotId, WsSnapshot> Snapshots = new Dictionary<SnapshotId, WsSnapshot>();

    /// <summary>
    /// Guards both dictionaries and every hook; derived Build takes the same lock, so a build
    /// cannot interleave with a commit.
    /// </summary>
    protected readonly object Mutex = new object();

    protected WorkspaceBuilderBase(Lifetime lifetime, [CanBeNull] FileSystemPath tempFolder, [CanBeNull] string snapshotFileExtWithDot)
    {
      // Created in the constructor, so even a builder that is never used owns a folder until its
      // lifetime ends.
      WorkspaceRootFolder = FileSystemDefinition.CreateTemporaryDirectory(tempFolder, "");
      // Only null falls back to .dms; an empty string is kept.
      mySnapshotFileExtWithDot = snapshotFileExtWithDot ?? ".dms";
      lifetime.OnTermination(Cleanup);
    }

    [NotNull]
    protected string WorkspaceName
    {
      // The first read without an earlier SetWorkspaceName fixes a random name, and
      // SetWorkspaceName throws from then on. A name must therefore be set before anything reads
      // this property, such as writing the index or generating the output file name.
      get { return myWorkspaceName ?? (myWorkspaceName = StringUtil.GenerateRandomName()); }
    }

    public bool IsEmpty
    {
      get { lock (Mutex) return Sessions.IsEmpty(); }
    }

    public FileSystemPath WorkspaceRootFolder { get; }

    public void SetWorkspaceName(string name)
    {
      if (StringUtil.IsNullOrWhitespace(name))
        throw new ArgumentException("name must not be null or empty", "name");
      if (myWorkspaceName != null)
        throw new InvalidOperationException("Workspace name already set.");
      myWorkspaceName = name;
    }

    public void AddProfilingSession(ProfilingSessionId profilingSessionId, int processId, string processName, [CanBeNull] string commandLine, [CanBeNull] RelativePath streamingStoragePath)
    {
      if (processName == null)
        throw new ArgumentNullException("processName");

      var newSession = WsProfilingSession.New(profilingSessionId, processId, processName, streamingStoragePath?.FullPath);
      newSession.CommandLine = commandLine;

      // create session directory in order for it to appear in index file and all session-related files in root workspace folder
      (WorkspaceRootFolder / (string) newSession.Folder).CreateDirectory();

      // The session directory is created before the lock. If Sessions.Add then throws for a
      // duplicate id, that directory remains and ProfilingSessionAdding has already run.
      lock (Mutex)
      {
        ProfilingSessionAdding(newSession);
        Sessions.Add(newSession.Id, newSession);
        // Runs inside the lock, so a subclass can persist the new session before another thread
        // sees it.
        ProfilingSessionAdded(newSession);
      }
    }

    public void UpdateProfilingSessionInfo(
      ProfilingSessionId profilingSessionId, int processId, string processName, [CanBeNull] RelativePath streamingStoragePath)
    {
      if (processName == null)
        throw new ArgumentNullException("processName");


      lock (Mutex)
      {
        // An unknown id throws KeyNotFoundException from the indexer, not the
        // InvalidOperationException that GetSession throws. Nothing is written to disk here.
        var existingSession = Sessions[profilingSessionId];
        existingSession.ProcessId = processId;
        existingSession.ProcessName = processName;
        existingSession.StreamingStoragePath = streamingStoragePath?.FullPath;
      }
    }

    public ProfilingSessionId AddProfilingSession(int processId, string processName, [CanBeNull] RelativePath streamingStoragePath)
    {
      if (processName == null)
        throw new ArgumentNullException("processName");
      var profilingSessionId = ProfilingSessionId.NewId();
      AddProfilingSession(profilingSessionId, processId, processName, streamingStoragePath);
      return profilingSessionId;
    }

    public FileSystemPath AddSnapshot(ProfilingSessionId sessionId, SnapshotId snapshotId, int snapshotIndex)
    {
      if (sessionId == null)
        throw new ArgumentNullException("sessionId");
      if (snapshotId == null)
        throw new ArgumentNullException("snapshotId");

      lock (Mutex)
      {
        WsSnapshot newSnapshot;
        // Repeated calls with a known snapshot id reuse the first entry and ignore the new
        // sessionId and snapshotIndex.
        if (!Snapshots.TryGetValue(snapshotId, out newSnapshot))
        {
          newSnapshot = WsSnapshot.New(sessionId, snapshotId, snapshotIndex);

          SnapshotAdding(newSnapshot);
          Snapshots.Add(snapshotId, newSnapshot);
          SnapshotAdded(newSnapshot);
        }

        // The directory is created so that the caller can write the raw snapshot index file
        // directly to the returned path.
        var rawSnapshotIndexFile = GetSnapshotIndexFilePath(snapshotId);
        rawSnapshotIndexFile.Directory.CreateDirectory();
        return rawSnapshotIndexFile;
      }
    }

    public void SetSnapshotName(SnapshotId snapshotId, string name)
    {
      if (snapshotId == null)
        throw new ArgumentNullException("snapshotId");
      if (StringUtil.IsEmpty(name))
        return; // do not override default value

      lock (Mutex)
      {
        var snapshot = GetSnapshot(snapshotId);
        snapshot.Name = name;
      }
    }

    public void CommitSnapshot(SnapshotId snapshotId)
    {
      if (snapshotId == null)
        throw new ArgumentNullException("snapshotId");

      lock (Mutex)
      {
        var snapshot = GetSnapshot(snapshotId);
        // Throws if the session was never added; because this happens before ResetDirty, the
        // snapshot stays dirty.
        GetSession(snapshot.SessionId).AddSnapshot(snapshot);

        // Cleared before the hook and restored if the hook throws, so IsDirty is false only after
        // a successful DoCommitSnapshot. The snapshot stays attached to its session either way.
        snapshot.ResetDirty();
        try
        {
          DoCommitSnapshot(snapshot);
        }
        catch
        {
          snapshot.MarkDirty();
          throw;
        }
      }
    }

    /// <summary>
    ///   Performs steps before a new profiling session is added to index.
    /// </summary>
    protected virtual void ProfilingSessionAdding([NotNull] WsProfilingSession session)
    {
    }

    /// <summary>
    ///   Performs steps after a new profiling session is added to index.
    /// </summary>
    protected virtual void ProfilingSessionAdded([NotNull] WsProfilingSession session)
    {
    }

    /// <summary>
    /// Runs inside the lock before the snapshot is stored; throwing here keeps the snapshot out of
    /// the dictionary.
    /// </summary>
    protected virtual void SnapshotAdding([NotNull] WsSnapshot snapshot)
    {
    }

    protected virtual void SnapshotAdded([NotNull] WsSnapshot snapshot)
    {
    }

    /// <summary>
    /// Runs inside the lock after the snapshot is attached to its session; an exception marks the
    /// snapshot dirty again and reaches CommitSnapshot's caller.
    /// </summary>
    protected virtual void DoCommitSnapshot([NotNull] WsSnapshot snapshot)
    {
    }

    /// <summary>
    /// Every call in this class happens while Mutex is held.
    /// </summary>
    protected WsProfilingSession GetSession(ProfilingSessionId sessionId)
    {
      WsProfilingSession session;
      if (!Sessions.TryGetValue(sessionId, out session))
        throw new InvalidOperationException("No session found by specified id.");
      return session;
    }

    protected WsSnapshot GetSnapshot(SnapshotId snapshotId)
    {
      WsSnapshot snapshot;
      if (!Snapshots.TryGetValue(snapshotId, out snapshot))
        throw new InvalidOperationException("No snapshot found by specified snapshot data.");
      return snapshot;
    }

    private FileSystemPath GetSnapshotIndexFilePath(SnapshotId snapshotId)
    {
      var snapshot = GetSnapshot(snapshotId);
      return WorkspaceRootFolder / (string) snapshot.Folder.IndexFile(mySnapshotFileExtWithDot);
    }

    protected class WsProfilingSession : JsonWsProfilingSession
    {
      public readonly ProfilingSessionFolder Folder;

      private WsProfilingSession(ProfilingSessionFolder folder, ProfilingSessionId id, int processId, string processName, string streamingStoragePath)
        : base(id, processName, processId, streamingStoragePath)
      {
        Folder = folder;
      }

      public static WsProfilingSession New(ProfilingSessionId profilingSessionId, int processId, string processName, [CanBeNull] string streamingFilePath)
      {
        return new WsProfilingSession(WorkspaceStructure.Root().ProfilingSessionFolder(profilingSessionId), profilingSessionId, processId, processName, streamingFilePath);
      }
    }

    protected class WsSnapshot : JsonWsSnapshot
    {
      public readonly ProfilingSessionId SessionId;
      /// <summary>
      /// Chosen from the session id and the snapshot index, not from the snapshot id.
      /// </summary>
      public readonly SnapshotFolder Folder;

      private WsSnapshot(ProfilingSessionId sessionId, SnapshotFolder folder, SnapshotId snapshotId, int index) : base(snapshotId, index)
      {
        SessionId = sessionId;
        Folder = folder;
        // New snapshots start dirty until a commit succeeds.
        IsDirty = true;
      }


      public bool IsDirty { get; private set; }

      public void MarkDirty()
      {
        IsDirty = true;
      }

      public void ResetDirty()
      {
        IsDirty = false;
      }

      public static WsSnapshot New(ProfilingSessionId sessionId, SnapshotId snapshotId, int index)
      {
        return new WsSnapshot(sessionId, WorkspaceStructure.Root().ProfilingSessionFolder(sessionId).SnapshotFolder(index), snapshotId, index);
      }
    }
  }
}
