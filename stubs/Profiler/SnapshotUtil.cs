// Replaces the profiler's snapshot storage helper (JetBrains.Profiler.Snapshot.Storage.SnapshotUtil): moves a snapshot's files.
using System;
using System.Linq;
using JetBrains.Application.Progress;
using JetBrains.Util;

namespace JetBrains.Profiler.Snapshot.Storage
{
  public static class SnapshotUtil
  {
    /// <summary>
    /// Moves the index file to the target, and each sibling file named "&lt;index name&gt;.*" beside the
    /// target with the target's name and its own suffix (e.g. "0.dmrs", "0.data" to "s.dms", "s.data").
    /// </summary>
    public static void Move(IProgressIndicator progress, FileSystemPath indexFile, FileSystemPath targetIndexFile)
    {
      if (progress == null)
        throw new ArgumentNullException(nameof(progress));
      var name = indexFile.NameWithoutExtension;
      var siblings = indexFile.Directory.GetChildFiles(name + ".*").Where(x => !x.Equals(indexFile)).ToList();
      progress.Start(siblings.Count + 1);
      targetIndexFile.Directory.CreateDirectory();
      indexFile.MoveFile(targetIndexFile);
      progress.Advance();
      foreach (var sibling in siblings)
      {
        sibling.MoveFile(targetIndexFile.Directory / (targetIndexFile.NameWithoutExtension + sibling.Name.Substring(name.Length)));
        progress.Advance();
      }

      progress.Stop();
    }
  }
}
