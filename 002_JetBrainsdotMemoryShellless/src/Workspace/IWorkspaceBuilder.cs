/*
 * Assembles a workspace from an output location, a name, profiling sessions and snapshots. A
 * snapshot is added under a session id and gets a path back; it is then named and committed by its
 * snapshot id. Build returns the final path.
 */
using JetBrains.Annotations;
using JetBrains.dotMemory.Dal.Interface;
using JetBrains.Util;

namespace JetBrains.dotMemory.Model.Interface.Workspace
{
    public interface IWorkspaceBuilder
    {
        bool IsEmpty { get; }
        FileSystemPath WorkspaceRootFolder { get; }
        void SetOutputDirectory([NotNull] FileSystemPath directory);
        void SetOutputFile([NotNull] FileSystemPath file, bool overwrite);
        void SetWorkspaceName([NotNull] string name);
        SavingMode SavingMode { get; set; }
        bool IsSaveNeeded { get; }

        /// <summary>
        /// This overload returns a session id to the caller. The other two overloads take the id as
        /// an argument, and only the third also records a command line.
        /// </summary>
        [NotNull]
        ProfilingSessionId AddProfilingSession(
            int processId, [NotNull] string processName,
            [CanBeNull] RelativePath streamingStoragePath);

        void AddProfilingSession(
            ProfilingSessionId profilingSessionId,
            int processId, [NotNull] string processName,
            [CanBeNull] RelativePath streamingStoragePath);

        void AddProfilingSession(
            ProfilingSessionId profilingSessionId, int processId, [NotNull] string processName,
            [CanBeNull] string commandLine, [CanBeNull] RelativePath streamingStoragePath);

        void UpdateProfilingSessionInfo(
            ProfilingSessionId profilingSessionId,
            int processId, [NotNull] string processName,
            [CanBeNull] RelativePath streamingStoragePath);

        /// <summary>
        /// The returned path is meant for the snapshot's data. The snapshot id it takes is the one
        /// that SetSnapshotName and CommitSnapshot use later.
        /// </summary>
        [NotNull]
        FileSystemPath AddSnapshot(
            [NotNull] ProfilingSessionId sessionId,
            [NotNull] SnapshotId snapshotId,
            int snapshotIndex);
        void SetSnapshotName([NotNull] SnapshotId snapshotId, [CanBeNull] string name);
        void CommitSnapshot([NotNull] SnapshotId snapshotId);
        
        [NotNull] FileSystemPath Build();
    }
}
