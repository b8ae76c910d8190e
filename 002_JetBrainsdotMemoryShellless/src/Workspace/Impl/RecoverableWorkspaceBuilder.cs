using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.dotMemory.Dal.Interface.Workspace;
using JetBrains.dotMemory.Dal.Interface.Workspace.Structure;
using JetBrains.dotMemory.Model.Interface.Workspace;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.dotMemory.Shellless.Workspace.Impl
{
  /// <summary>
  ///   Implementation of workspace builder which supports recovery and emmits a single ZIP after
  ///   <see cref="IWorkspaceBuilder.Build" />).
  /// </summary>
  [UsedImplicitly]
  public sealed partial class RecoverableWorkspaceBuilder : ShelllessWorkspaceBuilder, ISupportWorkspaceRecovery
  {
    /// <summary>
    ///   Defines the extension for recovery files.
    /// </summary>
    private const string DotRecovery = ".recovery";

    private bool myIsWorkspaceDirty;

    public RecoverableWorkspaceBuilder(
      [NotNull] Lifetime lifetime, [CanBeNull] FileSystemPath tempFolder, [CanBeNull] string snapshotFileExtWithDot,
      [NotNull] IWorkspaceFileNameGenerator fileNameGenerator, [NotNull] IWorkspaceExporter workspaceExporter, [CanBeNull] string workspaceName = null)
      : base(lifetime, tempFolder, snapshotFileExtWithDot, fileNameGenerator, workspaceExporter)
    {
      if (workspaceName != null)
        SetWorkspaceName(workspaceName);
    }

    /// <summary>
    /// Lists the recovery markers left by earlier runs for the configured output; with a fixed
    /// output file there is at most one, otherwise every *.recovery file in the output directory, or
    /// in the current directory, where workspaces are saved by default, when no output is set.
    /// </summary>
    public IReadOnlyList<FileSystemPath> GetRecoverables(bool excludeAlreadyLoaded = false, bool validateWorkspaces = true)
    {
      var empty = Empty.Array<FileSystemPath>();
      if (OutputFile != null)
      {
        var recoveryFile = OutputFile.ChangeExtension(DotRecovery);
        if (!recoveryFile.ExistsFile || !IsRecoverable(recoveryFile, excludeAlreadyLoaded, validateWorkspaces))
          return empty;

        return new[] { recoveryFile };
      }

      // Directory mode cannot know which generated name a past run used, so every marker in the
      // folder counts.
      return (OutputDirectory ?? FileSystemPath.Parse(Environment.CurrentDirectory)).GetChildFiles("*.recovery")
        .Where(x => IsRecoverable(x, excludeAlreadyLoaded, validateWorkspaces)).ToArray();
    }

    /// <summary>
    /// The index is saved by the base first, then the marker is written, so a marker never points
    /// at a folder whose index predates this snapshot.
    /// </summary>
    protected override void DoCommitSnapshot(WsSnapshot snapshot)
    {
      base.DoCommitSnapshot(snapshot);

      // This call fixes the output name in directory mode, so the later Build writes to the same
      // file the marker sits beside.
      var recoveryFile = GetWorkspaceZipFilePath().ChangeExtension(DotRecovery);
      // The marker holds the temp root folder path as UTF-8 text and is written at the first
      // commit since the workspace was last saved, over a marker left by an earlier run; later
      // commits keep it.
      if (!myIsWorkspaceDirty)
        recoveryFile.WriteAllText(WorkspaceRootFolder.FullPath, Encoding.UTF8);

      myIsWorkspaceDirty = true;
    }

    /// <summary>
    ///   Override this method with creation of auxiliary files, e.g. not essential files like external profiling options.
    /// </summary>
    protected override void OnWorkspaceSaved(FileSystemPath workspaceZipFile)
    {
      // Runs only after a successful save, so a failed build keeps the marker for recovery.
      myIsWorkspaceDirty = false;
      workspaceZipFile.ChangeExtension(DotRecovery).DeleteFile();
    }
  }
}
