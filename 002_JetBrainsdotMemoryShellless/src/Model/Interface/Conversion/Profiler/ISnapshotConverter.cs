using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.Util;

namespace JetBrains.dotMemory.Model.Interface.Conversion.Profiler
{
  /// <summary>
  /// Turns a raw snapshot, as the profiler saved it, into the snapshot file of the workspace.
  /// </summary>
  public interface ISnapshotConverter
  {
    void Convert(
      [NotNull] FileSystemPath rawSnapshotIndexFilePath, [NotNull] FileSystemPath targetIndexFilePath, [NotNull] IExecutionController executionController);
  }
}
