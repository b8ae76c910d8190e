/*
 * Receives the descriptor of each saved snapshot and a close notice for one process; the
 * onConnected callback returns it.
 */
using JetBrains.Annotations;
using JetBrains.dotMemory.Dal.Profiling;
using JetBrains.Lifetimes;

namespace JetBrains.dotMemory.Profiling.v2
{
    public interface IProfilingClient
    {
        int ProcessId { get; }
        void OnSnapshotSaved([NotNull] RawSnapshotDescriptor snapshotDescriptor);
        void OnClose();
    }
}
