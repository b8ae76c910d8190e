// Replaces the command-line tools' logging options (JetBrains.CommandLine.Interop.Logging.LoggingOptions): the log file and level keys.
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper.Attributes;

namespace JetBrains.CommandLine.Interop.Logging
{
  public sealed class LoggingOptions
  {
    /// <summary>
    /// Null when no log file is asked for.
    /// </summary>
    [FileOption("log-file", HelpText = "Write the log to this file")]
    public readonly FileSystemPath LogFile;

    [Option("log-level", "off|fatal|error|warn|info|verbose|trace", HelpText = "Log level (info by default)")]
    public readonly LoggingLevel LogLevel = LoggingLevel.INFO;
  }
}
