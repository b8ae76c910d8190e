/*
 * Converts a raw snapshot only by passing its raw and target index paths to SnapshotUtil.Move
 * without progress reporting; the execution controller is accepted but never used.
 */
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Common.Util;
using JetBrains.dotMemory.Model.Interface.Conversion.Profiler;
using JetBrains.Profiler.Snapshot.Storage;
using JetBrains.Util;

namespace JetBrains.dotMemory.Model.Conversion.Profiler
{
  public sealed class NoopSnapshotConverter : ISnapshotConverter
  {
    public void Convert(
      [NotNull] FileSystemPath rawSnapshotIndexFilePath, [NotNull] FileSystemPath targetIndexFilePath, [NotNull] IExecutionController executionController)
    {
      SnapshotUtil.Move(NullProgressIndicator.Create(), rawSnapshotIndexFilePath, targetIndexFilePath);
    }
  }
}
