/*
 * Wraps a Guid as a snapshot identity compared by value, with the Guid's hash and hyphenated "D"
 * text. There is no factory here, so callers supply the Guid.
 */
using System;

namespace JetBrains.dotMemory.Dal.Interface
{
  /// <summary>
  /// Identifies one snapshot in a workspace.
  /// </summary>
  public sealed class SnapshotId : IEquatable<SnapshotId>
  {
    public SnapshotId(Guid value)
    {
      Value = value;
    }

    public Guid Value { get; }

    public bool Equals(SnapshotId other) => other != null && other.Value == Value;

    public override bool Equals(object obj) => Equals(obj as SnapshotId);

    public override int GetHashCode() => Value.GetHashCode();

    public override string ToString() => Value.ToString("D");
  }
}
