using System;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.dotMemory.Shellless.Workspace.Impl
{
  public sealed partial class RecoverableWorkspaceBuilder
  {
    private const string DotDmw = ".dmw";

    /// <summary>
    /// A workspace committed to but not saved keeps its temporary folder, which its marker names.
    /// </summary>
    protected override bool KeepsRootFolder => myIsWorkspaceDirty;

    /// <summary>
    /// Builds the .dmw beside the marker from the folder the marker names, then deletes both.
    /// </summary>
    public FileSystemPath Recover(FileSystemPath recoveryFile)
    {
      if (recoveryFile == null)
        throw new ArgumentNullException("recoveryFile");
      var folder = GetMarkedFolder(recoveryFile);
      if (folder.IsEmpty)
        throw new InvalidOperationException($"The recovery file names no workspace folder: {recoveryFile}");
      var workspaceZipFile = recoveryFile.ChangeExtension(DotDmw);
      SaveWorkspace(folder, workspaceZipFile);
      Delete(recoveryFile);
      return workspaceZipFile;
    }

    /// <summary>
    /// Deletes the folder the marker names, then the marker.
    /// </summary>
    public void Delete(FileSystemPath recoveryFile)
    {
      if (recoveryFile == null)
        throw new ArgumentNullException("recoveryFile");
      GetMarkedFolder(recoveryFile).DeleteDirectory();
      recoveryFile.DeleteFile();
    }

    /// <summary>
    /// Already loaded: a workspace file of the marker's name exists. Valid: the marked folder still
    /// holds a workspace index.
    /// </summary>
    private static bool IsRecoverable([NotNull] FileSystemPath recoveryFile, bool excludeAlreadyLoaded, bool validateWorkspace)
    {
      if (excludeAlreadyLoaded && recoveryFile.ChangeExtension(DotDmw).ExistsFile)
        return false;
      if (!validateWorkspace)
        return true;
      var folder = GetMarkedFolder(recoveryFile);
      return !folder.IsEmpty && GetWorkspaceIndexFilePath(folder).ExistsFile;
    }

    [NotNull]
    private static FileSystemPath GetMarkedFolder([NotNull] FileSystemPath recoveryFile)
    {
      return FileSystemPath.TryParse(recoveryFile.ReadAllText(Encoding.UTF8));
    }
  }
}
