using System;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Configuration;
using JetBrains.Util;

namespace JetBrains.dotMemory.Profiling.v2
{
    public interface IProfilingLauncher
    {
        /// <summary>
        /// onConnected receives the core and this launch, and returns the client that gets snapshot
        /// and close notices; the cores' streaming files are created in workspaceRootFolder.
        /// </summary>
        [NotNull]
        IProfilingLaunch Launch(
            Lifetime lifetime,
            CancellationToken cancellationToken,
            [NotNull] ProfileConfiguration configuration,
            [NotNull] FileSystemPath workspaceRootFolder,
            [NotNull] Func<IProfilerCore, IProfilingLaunch, IProfilingClient> onConnected
        );
    }
}
