/*
 * Builds a .dmw zip from a workspace folder and an index. The index is serialized into memory
 * first, then the folder's files are added, and the serialized index replaces whatever
 * "workspace.json" the folder held. Cancellation is checked once, then the zip is saved to the
 * target file.
 */
using System;
using System.IO;
using Ionic.Zip;
using Ionic.Zlib;
using JetBrains.Common.Util;
using JetBrains.dotMemory.Dal.Interface.Workspace;
using JetBrains.dotMemory.Dal.Interface.Workspace.Structure;
using JetBrains.dotMemory.Dal.Workspace;
using JetBrains.Util;

namespace JetBrains.dotMemory.Shellless.Workspace.Impl
{
  /// <summary>
  /// Packs the whole workspace folder into one zip, the .dmw file, with the given index as its
  /// "workspace.json".
  /// </summary>
  public sealed class ZippedJsonWorkspaceProcessor : IWorkspaceExporter
  {
    private readonly JsonWorkspaceIndexSerializer mySerializer = new JsonWorkspaceIndexSerializer();
    private readonly bool myCompress;

    /// <param name="compress">Whether the zip entries are compressed or only stored.</param>
    public ZippedJsonWorkspaceProcessor(bool compress)
    {
      myCompress = compress;
    }

    public void WriteIndexAndData(IWorkspaceIndex index, FileSystemPath workspaceFolder, FileSystemPath workspaceFile, IExecutionController executionController)
    {
      if (index == null)
        throw new ArgumentNullException(nameof(index));
      if (executionController == null)
        throw new ArgumentNullException(nameof(executionController));

      // The index is serialized ahead of the zip so its bytes are ready for the entry update
      // below.
      var indexStream = new MemoryStream();
      mySerializer.Serialize(index, indexStream);
      using (var zip = new ZipFile())
      {
        // With compression off, the entries are stored as they are.
        zip.CompressionLevel = myCompress ? CompressionLevel.Default : CompressionLevel.None;
        zip.AddDirectory(workspaceFolder.FullPath);
        // The root's WorkspaceDotJson() is just "workspace.json", the name of the folder's own
        // copy at the zip root. UpdateEntry overwrites that copy or adds the entry if it is
        // missing.
        zip.UpdateEntry((string) WorkspaceStructure.Root().WorkspaceDotJson(), indexStream.ToArray());
        // Cancelling here, before Save, means the target file is not written at all.
        if (executionController.IsCancelled)
          throw new OperationCanceledException();
        zip.Save(workspaceFile.FullPath);
      }
    }
  }
}
