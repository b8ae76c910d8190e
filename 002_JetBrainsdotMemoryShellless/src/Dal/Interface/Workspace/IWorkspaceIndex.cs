namespace JetBrains.dotMemory.Dal.Interface.Workspace
{
  /// <summary>
  /// The index of a workspace: what it holds, written as its "workspace.json".
  /// </summary>
  public interface IWorkspaceIndex
  {
    int Version { get; }
  }
}
