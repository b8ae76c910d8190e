namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  /// <summary>
  /// Provide logic for attaching  console command to general command infrastructure.
  /// </summary>
  public interface IConsoleCommandMixin
  {
    /// <summary>
    /// Called before actual command execution.
    /// </summary>
    void PreRun();

    /// <summary>
    /// Called after actual command execution.
    /// </summary>
    void PostRun();
  }
}
