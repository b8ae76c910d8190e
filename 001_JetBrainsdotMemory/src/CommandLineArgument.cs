/*
 * Holds the constant for the "dev" command-line argument.
 */
namespace JetBrains.dotMemory
{
  public static class CommandLineArgument
  {
    public const string DevKey = "dev";
  }
}
