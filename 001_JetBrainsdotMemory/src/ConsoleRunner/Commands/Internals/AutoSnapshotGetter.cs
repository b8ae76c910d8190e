/*
 * Snapshot getter that asks for a snapshot as soon as it is built. The base constructor runs first
 * and sends the connected message and sets up the conversion queue, then this constructor reports
 * attachment and requests a dump. Its hook override closes the profiler session.
 */
using JetBrains.Annotations;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Model.Interface.Conversion.Profiler;
using JetBrains.dotMemory.Model.Interface.Workspace;
using JetBrains.dotMemory.Dal.Profiling;
using JetBrains.dotMemory.Profiling.v2;
using JetBrains.dotMemory.ConsoleRunner.ServiceMessages;

namespace JetBrains.dotMemory.ConsoleRunner.Commands.Internals
{
  public sealed class AutoSnapshotGetter : SnapshotGetterBase
  {
    public AutoSnapshotGetter(
      [NotNull] IConsole console,
      [NotNull] IWorkspaceBuilder workspaceBuilder,
      [NotNull] IMessagingService messagingService,
      [NotNull] ISnapshotConverter converter,
      [NotNull] IProfilerCore profilerCore,
      [NotNull] IProfilingLaunch profilingLaunch)
      : base(console, workspaceBuilder, messagingService, converter, profilerCore, profilingLaunch)
    {
      console.Info("  ATTACHED. Getting snapshot...");

      // The dump is requested only after the base constructor has set up the conversion queue that
      // OnSnapshotSaved schedules onto.
      profilerCore.TryEnqueueDump();
    }

    protected override void BeforeConvert(RawSnapshotDescriptor raw)
    {
      // Overrides the base no-op hook; it closes the profiler and does not use the raw snapshot
      // descriptor.
      ProfilerCore.Close();
    }
  }
}
