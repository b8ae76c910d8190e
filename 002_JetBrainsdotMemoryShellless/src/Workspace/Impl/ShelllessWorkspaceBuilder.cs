/*
 * Builds a .dmw workspace archive from a temporary folder. Each added session and each committed
 * snapshot rewrites a JSON index in that folder. Build reads the index back, checks its version
 * and hands the folder to the exporter to write the archive. The output target is set once, either
 * as a file or as a directory, where a generated name is made unique on first use and then reused.
 * Subclasses use OnWorkspaceSaved to act after a successful build.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Common.Util;
using JetBrains.dotMemory.Dal.Interface;
using JetBrains.dotMemory.Dal.Interface.Workspace;
using JetBrains.dotMemory.Dal.Interface.Workspace.Structure;
using JetBrains.dotMemory.Dal.Workspace;
using JetBrains.dotMemory.Shellless.Utils;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory.Shellless.Workspace.Impl
{
  public abstract class ShelllessWorkspaceBuilder : WorkspaceBuilderBase
  {
    private const string DotTmp = ".tmp";

    private readonly IWorkspaceFileNameGenerator myFileNameGenerator;
    private readonly IWorkspaceExporter myWorkspaceExporter;
    private readonly JsonWorkspaceIndexSerializer mySerializer = new JsonWorkspaceIndexSerializer();

    protected FileSystemPath OutputDirectory { get; private set; }
    protected FileSystemPath OutputFile { get; private set; }

    protected ShelllessWorkspaceBuilder(
      Lifetime lifetime, [CanBeNull] FileSystemPath tempFolder, [CanBeNull] string snapshotFileExtWithDot,
      [NotNull] IWorkspaceFileNameGenerator fileNameGenerator, [NotNull] IWorkspaceExporter workspaceExporter)
      : base(lifetime, tempFolder, snapshotFileExtWithDot)
    {
      if (fileNameGenerator == null)
        throw new ArgumentNullException("fileNameGenerator");
      if (workspaceExporter == null)
        throw new ArgumentNullException("workspaceExporter");
      myFileNameGenerator = fileNameGenerator;
      myWorkspaceExporter = workspaceExporter;
    }

    public override void SetOutputDirectory(FileSystemPath directory)
    {
      if (directory == null)
        throw new ArgumentNullException("directory");
      // The target can be chosen only once; a second call to either setter throws, even with the
      // same value.
      if (OutputFile != null || OutputDirectory != null)
        throw new InvalidOperationException("The output file or directory already set.");
      OutputDirectory = directory;
      OutputFile = null;
    }

    public override void SetOutputFile(FileSystemPath file, bool overwrite)
    {
      if (file == null)
        throw new ArgumentNullException("file");
      if (OutputFile != null || OutputDirectory != null)
        throw new InvalidOperationException("The output file or directory already set.");
      // Appends .dmw instead of replacing the extension, so report.zip becomes report.zip.dmw. A
      // name already ending in .dmw is kept, compared with the platform's path case rules.
      var path = string.Equals(file.ExtensionWithDot, ".dmw", FileSystemDefinition.PathStringComparison) ? file : file.Directory / (file.Name + ".dmw");
      // Existence is checked now, not when the archive is written later.
      if (!overwrite && path.Exists != FileSystemPath.Existence.Missing)
        throw new InvalidOperationException($"File (or directory) already exists: {path}");
      OutputFile = path;
      OutputDirectory = null;
    }

    protected override void ProfilingSessionAdded(WsProfilingSession session)
    {
      // save metadata in order to have workspace in a consistent state
      // write index always, because this should be called upon new profiling session
      SaveMeta();
    }

    /// <summary>
    ///   Override this method with creation of auxiliary files, e.g. not essential files like external profiling options.
    /// </summary>
    protected virtual void OnWorkspaceSaved(FileSystemPath workspaceZipFile)
    {
    }

    public override FileSystemPath Build()
    {
      if (IsEmpty)
        throw new InvalidOperationException("Workspace is empty.");

      lock (Mutex)
      {
        // sweep before building to include possibly new files created externally
        Sweep();

        var workspaceZipFile = GetWorkspaceZipFilePath();
        try
        {
          SaveWorkspace(WorkspaceRootFolder, workspaceZipFile);
        }
        catch (Exception)
        {
          // A partial archive is deleted, and any error from that deletion is swallowed. The
          // original exception is then rethrown, so OnWorkspaceSaved is skipped.
          Logger.CatchSilent(workspaceZipFile.DeleteFile);
          throw;
        }

        OnWorkspaceSaved(workspaceZipFile);
        return workspaceZipFile;
      }
    }

    /// <summary>
    /// Runs after CommitSnapshot has attached the snapshot to its session, so the rewritten index
    /// reflects that session state.
    /// </summary>
    protected override void DoCommitSnapshot(WsSnapshot snapshot)
    {
      SaveMeta();
    }

    protected override void Sweep()
    {
      base.Sweep();
      // Removes a temporary index left by an interrupted SaveMeta; errors, including a missing
      // file, do not propagate.
      Logger.CatchSilent(GetWorkspaceIndexFilePath(WorkspaceRootFolder).ChangeExtension(DotTmp).DeleteFile);
    }

    private void SaveMeta()
    {
      var indexFilePath = GetWorkspaceIndexFilePath(WorkspaceRootFolder);
      // The index is serialized to a side file and then moved over the real one, so a failed
      // serialization never leaves a half-written index.
      var tempIndexFilePath = indexFilePath.ChangeExtension(DotTmp);
      // Reading WorkspaceName here fixes a random name if none was set yet.
      var index = new JsonWorkspaceIndex(WorkspaceName, Sessions.Values);

      using (var s = tempIndexFilePath.OpenFileForWriting())
        mySerializer.Serialize(index, s);

      tempIndexFilePath.MoveFile(indexFilePath, overwrite: true);
    }

    protected void SaveWorkspace(FileSystemPath workspaceTempFolder, FileSystemPath workspaceZipFile)
    {
      IWorkspaceIndex index;
      using (var s = GetWorkspaceIndexFilePath(workspaceTempFolder).OpenFileForReading())
        index = mySerializer.DeserializeIndex(s);
      WorkspaceVersion.ThrowIfNotCompatible(index);

      myWorkspaceExporter.WriteIndexAndData(index, workspaceTempFolder, workspaceZipFile, NullExecutionController.Instance);
    }

    [NotNull]
    protected static FileSystemPath GetWorkspaceIndexFilePath([NotNull] FileSystemPath workspaceTempFolder)
    {
      return workspaceTempFolder / (string) WorkspaceStructure.Root().WorkspaceDotJson();
    }

    [NotNull]
    protected FileSystemPath GetWorkspaceZipFilePath()
    {
      if (OutputFile != null)
        return OutputFile;

      if (OutputDirectory != null)
        return OutputFile = (OutputDirectory / myFileNameGenerator.Generate(WorkspaceName)).MakeUniqueFile();

      throw new InvalidOperationException("Workspace file path is undefined. Use eigther SetOutputFile() or SetOutputDirectory()");
    }
  }
}
