namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  /// <summary>
  /// Provides ability to save snapshot as raw.
  /// </summary>
  public interface ISupportSaveRaw
  {
    /// <summary>
    /// True when the snapshot should be saved raw instead of in the processed form.
    /// </summary>
    bool IsSaveAsRaw();
  }
}
