using System.Globalization;
using JetBrains.Annotations;
using JetBrains.dotMemory.Core.Structure;
using JetBrains.Util;

namespace JetBrains.dotMemory.Dal.Interface.Workspace.Structure
{
  /// <summary>
  /// The folder of one profiling session, holding its snapshot folders.
  /// </summary>
  public sealed class ProfilingSessionFolder : StructureItem
  {
    public ProfilingSessionFolder([NotNull] RelativePath relativePath, [CanBeNull] RelativePath streamingFile) : base(relativePath)
    {
      StreamingFile = streamingFile;
    }

    /// <summary>
    /// The session's streaming storage, relative to the workspace root; null when there is none.
    /// </summary>
    [CanBeNull]
    public RelativePath StreamingFile { get; }

    /// <summary>
    /// The folder is named after the snapshot's index in the session.
    /// </summary>
    [NotNull]
    public SnapshotFolder SnapshotFolder(int index)
    {
      return new SnapshotFolder(RelativePath / index.ToString(CultureInfo.InvariantCulture));
    }
  }
}
