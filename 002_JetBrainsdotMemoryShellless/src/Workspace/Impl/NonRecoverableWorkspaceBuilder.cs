using JetBrains.Annotations;
using JetBrains.dotMemory.Dal.Interface.Workspace;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.dotMemory.Shellless.Workspace.Impl
{
  /// <summary>
  ///   Implementation of workspace builder which does not support recovery and emmits a single ZIP after
  ///   <see cref="IWorkspaceBuilder.Build" />).
  /// </summary>
  [UsedImplicitly]
  public sealed class NonRecoverableWorkspaceBuilder : ShelllessWorkspaceBuilder
  {
    /// <summary>
    /// Adds nothing to the base class: no recovery marker is written, so an interrupted run leaves
    /// only the temporary folder and its JSON index behind.
    /// </summary>
    public NonRecoverableWorkspaceBuilder(
      [NotNull] Lifetime lifetime, [CanBeNull] FileSystemPath tempFolder, [CanBeNull] string snapshotFileExtWithDot,
      [NotNull] IWorkspaceFileNameGenerator fileNameGenerator, [NotNull] IWorkspaceExporter workspaceExporter)
      : base(lifetime, tempFolder, snapshotFileExtWithDot, fileNameGenerator, workspaceExporter)
    {
    }
  }
}
