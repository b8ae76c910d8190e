using System.Text.Json.Serialization;
using JetBrains.Annotations;
using JetBrains.dotMemory.Dal.Interface;

namespace JetBrains.dotMemory.Dal.Workspace
{
  /// <summary>
  /// One snapshot of a profiling session: its id, its index in the session and its name.
  /// </summary>
  public class JsonWsSnapshot
  {
    [JsonConstructor]
    public JsonWsSnapshot([NotNull] SnapshotId id, int index)
    {
      Id = id;
      Index = index;
    }

    [NotNull]
    public SnapshotId Id { get; }

    public int Index { get; }

    /// <summary>
    /// Null until a name is given.
    /// </summary>
    [CanBeNull]
    public string Name { get; set; }
  }
}
