namespace JetBrains.dotMemory.Model.Interface.Workspace
{
  /// <summary>
  /// When the workspace is saved at the end of a run (see <see cref="IWorkspaceBuilder.IsSaveNeeded" />).
  /// </summary>
  public enum SavingMode
  {
    Always,
    HasSnapshot,
    Postponed,
    /// <summary>
    /// Set when saving was confirmed: saves like Always.
    /// </summary>
    Silent
  }
}
