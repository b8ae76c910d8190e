namespace JetBrains.dotMemory.Logging
{
  /// <summary>
  /// The log categories (prefixes of logger names) that write their verbose lines: the program's
  /// own and the profiler's.
  /// </summary>
  public static class LoggingCategories
  {
    public static readonly string[] VerboseCategories = {"JetBrains.dotMemory.", "JetBrains.Profiler."};
  }
}
