/*
 * Exposes one profiled process: its id, runtime, executable and command line, the read-only
 * streaming storage with its path, and the profiling session id. Dumps, forced garbage collections
 * and allocation switching are requested through Try methods, each of which returns a bool. The
 * onConnected callback passed to IProfilingLauncher.Launch receives the core.
 */
using JetBrains.Annotations;
using JetBrains.Common.MemoryMappedStorage;
using JetBrains.dotMemory.Dal.Interface;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Host;
using JetBrains.Util;

namespace JetBrains.dotMemory.Profiling.v2
{
    public interface IProfilerCore
    {
        Lifetime Lifetime { get; }
        int ProcessId { get; }
        RuntimeInfo Runtime { get; }
        string Executable { get; }
        string CommandLine { get; }
        [NotNull] IReadonlyMemoryMappedStorage Streaming { get; }
        [NotNull] FileSystemPath StreamingPath { get; }
        /// <summary>
        /// StreamingPath relative to the workspace root folder given to Launch.
        /// </summary>
        [NotNull] RelativePath StreamingFile { get; }
        ProfilingSessionId ProfilingSessionId { get; }
        bool IsAllocationsSupported { get; }

        bool TryEnqueueDump();
        bool TryEnqueueForceGc();
        bool TryEnqueueEnableAllocations();
        bool TryEnqueueDisableAllocations();

        void Close();
    }
}
