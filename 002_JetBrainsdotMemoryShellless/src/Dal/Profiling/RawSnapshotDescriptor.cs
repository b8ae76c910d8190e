using System;
using JetBrains.Annotations;
using JetBrains.dotMemory.Dal.Interface;
using JetBrains.Util;

namespace JetBrains.dotMemory.Dal.Profiling
{
  /// <summary>
  /// A snapshot as the profiler saved it, before conversion: its order in the session, its id and its index file.
  /// </summary>
  public sealed class RawSnapshotDescriptor
  {
    public RawSnapshotDescriptor(int snapshotOrderNumber, [NotNull] SnapshotId snapshotId, [NotNull] FileSystemPath indexFile)
    {
      SnapshotOrderNumber = snapshotOrderNumber;
      SnapshotId = snapshotId ?? throw new ArgumentNullException(nameof(snapshotId));
      IndexFile = indexFile ?? throw new ArgumentNullException(nameof(indexFile));
    }

    /// <summary>
    /// Counts from 0 within the session.
    /// </summary>
    public int SnapshotOrderNumber { get; }

    [NotNull]
    public SnapshotId SnapshotId { get; }

    [NotNull]
    public FileSystemPath IndexFile { get; }
  }
}
