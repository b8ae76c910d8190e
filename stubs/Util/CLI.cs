// Replaces the command-line mapper's entry class (JetBrains.Util.CommandLineMapper.CLI): the exit codes.
namespace JetBrains.Util.CommandLineMapper
{
  public static partial class CLI
  {
    public static class ExitCode
    {
      public const int Success = 0;
      public const int Failure = 1;
    }
  }
}
