/*
 * Snapshot getter that adds nothing of its own: all six dependencies go unchanged to
 * SnapshotGetterBase, so the base class sends the connected message and queues saved snapshots for
 * conversion with its no-op hooks.
 */
using JetBrains.Annotations;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Model.Interface.Conversion.Profiler;
using JetBrains.dotMemory.Model.Interface.Workspace;
using JetBrains.dotMemory.Profiling.v2;
using JetBrains.dotMemory.ConsoleRunner.ServiceMessages;

namespace JetBrains.dotMemory.ConsoleRunner.Commands.Internals
{
  public sealed class ApiSnapshotGetter : SnapshotGetterBase
  {
    /// <summary>
    /// Unlike AutoSnapshotGetter, this constructor neither requests a dump nor prints an attach
    /// message.
    /// </summary>
    public ApiSnapshotGetter(
      [NotNull] IConsole console,
      [NotNull] IWorkspaceBuilder workspaceBuilder,
      [NotNull] IMessagingService messagingService,
      [NotNull] ISnapshotConverter converter,
      [NotNull] IProfilerCore profilerCore,
      [NotNull] IProfilingLaunch profilingLaunch)
      : base(console, workspaceBuilder, messagingService, converter, profilerCore, profilingLaunch)
    {
    }
  }
}
