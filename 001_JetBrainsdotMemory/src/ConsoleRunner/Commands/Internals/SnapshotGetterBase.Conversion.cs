using System;
using JetBrains.Common.Util;
using JetBrains.dotMemory.Dal.Profiling;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory.ConsoleRunner.Commands.Internals
{
  public abstract partial class SnapshotGetterBase
  {
    /// <summary>
    /// Runs in the conversion queue: the raw snapshot goes into the workspace under the core's
    /// session, is converted into the file the workspace gives and is committed. On failure the raw
    /// snapshot is kept as a zip and the failure is recorded with the launch.
    /// </summary>
    private void ConvertSnapshot(RawSnapshotDescriptor raw, IExecutionController executionController)
    {
      // Taken first, so the names stay in step with the snapshots even when one fails.
      var name = NextSnapshotName();
      try
      {
        BeforeConvert(raw);
        var target = myWorkspaceBuilder.AddSnapshot(ProfilerCore.ProfilingSessionId, raw.SnapshotId, raw.SnapshotOrderNumber);
        myWorkspaceBuilder.SetSnapshotName(raw.SnapshotId, name);
        myConverter.Convert(raw.IndexFile, target, executionController);
        myWorkspaceBuilder.CommitSnapshot(raw.SnapshotId);
        AfterConvertSucceeded(raw);
      }
      catch (Exception exception)
      {
        Console.Error("  [PID:{0}] SNAPSHOT #{1} PROCESSING FAILED: {2}", ProcessId, raw.SnapshotOrderNumber + 1, exception.Message);
        Logger.CatchSilent(() =>
        {
          SaveRawSnapshot(raw.IndexFile);
          DeleteRawSnapshot(raw.IndexFile);
        });
        // A co-worker of its own, so the failure is recorded without ending the launch early.
        myLaunch.CoWorkerStarted();
        myLaunch.CoWorkerExited(DotMemoryExitCode.SnapshotProcessingFailedException(exception));
        AfterConvertFailed(exception);
      }
    }
  }
}
