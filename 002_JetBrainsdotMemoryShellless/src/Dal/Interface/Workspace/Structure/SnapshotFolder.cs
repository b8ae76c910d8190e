using JetBrains.Annotations;
using JetBrains.dotMemory.Core.Structure;
using JetBrains.Util;

namespace JetBrains.dotMemory.Dal.Interface.Workspace.Structure
{
  /// <summary>
  /// The folder of one snapshot, holding its index file and the files named after it.
  /// </summary>
  public sealed class SnapshotFolder : StructureItem
  {
    public SnapshotFolder([NotNull] RelativePath relativePath) : base(relativePath)
    {
    }

    [NotNull]
    public RelativePath IndexFile([NotNull] string extWithDot)
    {
      return RelativePath / ("snapshot" + extWithDot);
    }
  }
}
