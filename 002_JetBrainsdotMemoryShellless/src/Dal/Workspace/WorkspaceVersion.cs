using System;
using JetBrains.Annotations;
using JetBrains.dotMemory.Dal.Interface.Workspace;

namespace JetBrains.dotMemory.Dal.Workspace
{
  public static class WorkspaceVersion
  {
    /// <summary>
    /// The version of the workspaces this code writes, and the only one it reads.
    /// </summary>
    public const int Current = 1;

    public static void ThrowIfNotCompatible([NotNull] IWorkspaceIndex index)
    {
      if (index == null)
        throw new ArgumentNullException(nameof(index));
      if (index.Version != Current)
        throw new InvalidOperationException($"Workspace version {index.Version} is not supported; expected {Current}.");
    }
  }
}
