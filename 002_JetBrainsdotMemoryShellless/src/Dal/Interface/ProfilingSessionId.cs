/*
 * Wraps a Guid as a session identity with value equality: two instances are equal when their Guids
 * are, the hash follows the Guid, and the text is the hyphenated "D" form. NewId makes a random
 * one.
 */
using System;

namespace JetBrains.dotMemory.Dal.Interface
{
  /// <summary>
  /// Identifies one profiling session, that is one profiled process, in a workspace.
  /// </summary>
  public sealed class ProfilingSessionId : IEquatable<ProfilingSessionId>
  {
    public ProfilingSessionId(Guid value)
    {
      Value = value;
    }

    public Guid Value { get; }

    public static ProfilingSessionId NewId()
    {
      return new ProfilingSessionId(Guid.NewGuid());
    }

    public bool Equals(ProfilingSessionId other) => other != null && other.Value == Value;

    public override bool Equals(object obj) => Equals(obj as ProfilingSessionId);

    public override int GetHashCode() => Value.GetHashCode();

    public override string ToString() => Value.ToString("D");
  }
}
