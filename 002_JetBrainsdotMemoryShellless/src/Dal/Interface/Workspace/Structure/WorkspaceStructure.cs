using System;
using JetBrains.Annotations;
using JetBrains.dotMemory.Core.Structure;
using JetBrains.Util;

namespace JetBrains.dotMemory.Dal.Interface.Workspace.Structure
{
  /// <summary>
  /// The layout of a workspace folder: the JSON index at the root, a folder per profiling session and,
  /// in it, a folder per snapshot.
  /// </summary>
  public static class WorkspaceStructure
  {
    [NotNull]
    public static WorkspaceFolder Root()
    {
      return new WorkspaceFolder();
    }

    [NotNull]
    public static Rooted<WorkspaceFolder> Root([NotNull] FileSystemPath rootFolder)
    {
      if (rootFolder == null)
        throw new ArgumentNullException(nameof(rootFolder));
      return new Rooted<WorkspaceFolder>(rootFolder, Root());
    }
  }
}
