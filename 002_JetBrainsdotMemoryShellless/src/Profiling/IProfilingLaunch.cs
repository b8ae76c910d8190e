/*
 * Tracks one launch through a lifetime, finished and succeeded flags, and a nullable aggregate of
 * failures. Co-workers report their start and their exit, with any error, through it.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Lifetimes;

namespace JetBrains.dotMemory.Profiling.v2
{
    public interface IProfilingLaunch
    {
        bool IsFinished { get; }
        bool IsSucceeded { get; }
        Lifetime Lifetime { get; }

        [CanBeNull] AggregateException Exception { get; }

        void CoWorkerStarted();
        void CoWorkerExited([CanBeNull] Exception exception);
        void Close();
    }
}
