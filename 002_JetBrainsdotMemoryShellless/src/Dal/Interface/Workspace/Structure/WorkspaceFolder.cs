using JetBrains.Annotations;
using JetBrains.dotMemory.Core.Structure;
using JetBrains.Util;

namespace JetBrains.dotMemory.Dal.Interface.Workspace.Structure
{
  /// <summary>
  /// The workspace root itself; its relative path is empty.
  /// </summary>
  public sealed class WorkspaceFolder : StructureItem
  {
    public WorkspaceFolder() : base(RelativePath.Empty)
    {
    }

    [NotNull]
    public RelativePath WorkspaceDotJson()
    {
      return RelativePath / "workspace.json";
    }

    /// <summary>
    /// The folder is named after the session id.
    /// </summary>
    [NotNull]
    public ProfilingSessionFolder ProfilingSessionFolder([NotNull] ProfilingSessionId id)
    {
      return ProfilingSessionFolder(id, null);
    }

    [NotNull]
    public ProfilingSessionFolder ProfilingSessionFolder([NotNull] ProfilingSessionId id, [CanBeNull] RelativePath streamingFile)
    {
      return new ProfilingSessionFolder(RelativePath / id.ToString(), streamingFile);
    }
  }
}
