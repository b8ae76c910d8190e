namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  /// <summary>
  /// One console command, created for the options the command line selects.
  /// </summary>
  public interface IConsoleCommand
  {
    void Run();
  }
}
