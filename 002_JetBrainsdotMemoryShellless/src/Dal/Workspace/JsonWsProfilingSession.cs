using System.Collections.Generic;
using System.Text.Json.Serialization;
using JetBrains.Annotations;
using JetBrains.dotMemory.Dal.Interface;

namespace JetBrains.dotMemory.Dal.Workspace
{
  /// <summary>
  /// One profiling session, that is one profiled process, and its committed snapshots.
  /// </summary>
  public class JsonWsProfilingSession
  {
    [JsonConstructor]
    public JsonWsProfilingSession([NotNull] ProfilingSessionId id, [NotNull] string processName, int processId, [CanBeNull] string streamingStoragePath)
    {
      Id = id;
      ProcessName = processName;
      ProcessId = processId;
      StreamingStoragePath = streamingStoragePath;
    }

    [NotNull]
    public ProfilingSessionId Id { get; }

    public int ProcessId { get; set; }

    public string ProcessName { get; set; }

    [CanBeNull]
    public string CommandLine { get; set; }

    /// <summary>
    /// Relative to the workspace root; null when the session has no streaming storage.
    /// </summary>
    [CanBeNull]
    public string StreamingStoragePath { get; set; }

    public List<JsonWsSnapshot> Snapshots { get; set; } = new List<JsonWsSnapshot>();

    /// <summary>
    /// A snapshot already listed is not listed twice.
    /// </summary>
    public void AddSnapshot([NotNull] JsonWsSnapshot snapshot)
    {
      if (!Snapshots.Contains(snapshot))
        Snapshots.Add(snapshot);
    }
  }
}
