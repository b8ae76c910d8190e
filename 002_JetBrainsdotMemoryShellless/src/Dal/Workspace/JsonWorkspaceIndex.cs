using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.dotMemory.Dal.Interface.Workspace;

namespace JetBrains.dotMemory.Dal.Workspace
{
  /// <summary>
  /// The workspace index as "workspace.json" holds it: its name and its profiling sessions.
  /// </summary>
  public sealed class JsonWorkspaceIndex : IWorkspaceIndex
  {
    public JsonWorkspaceIndex()
    {
    }

    public JsonWorkspaceIndex([NotNull] string name, [NotNull] IEnumerable<JsonWsProfilingSession> sessions)
    {
      Name = name;
      Sessions = sessions.ToList();
    }

    public int Version { get; set; } = WorkspaceVersion.Current;

    public string Name { get; set; }

    public List<JsonWsProfilingSession> Sessions { get; set; } = new List<JsonWsProfilingSession>();
  }
}
