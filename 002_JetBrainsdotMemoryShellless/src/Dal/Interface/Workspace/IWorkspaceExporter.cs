using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.Util;

namespace JetBrains.dotMemory.Dal.Interface.Workspace
{
  /// <summary>
  /// Writes a workspace, its index and the data files of its folder, into one workspace file.
  /// </summary>
  public interface IWorkspaceExporter
  {
    void WriteIndexAndData(
      [NotNull] IWorkspaceIndex index, [NotNull] FileSystemPath workspaceFolder, [NotNull] FileSystemPath workspaceFile,
      [NotNull] IExecutionController executionController);
  }
}
