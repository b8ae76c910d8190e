/*
 * An exception that carries a process exit code alongside its message. Wrap passes an existing
 * ConsoleException through unchanged and wraps any other exception with the failure exit code and
 * that exception's message.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;

namespace JetBrains.dotMemory.Shellless.ConsoleUtils
{
  public class ConsoleException : Exception
  {
    public ConsoleException(int exitCode, [NotNull] string message)
      : base(message)
    {
      ExitCode = exitCode;
    }

    public ConsoleException(int exitCode, [NotNull] string message, [CanBeNull] Exception innerException)
      : base(message, innerException)
    {
      ExitCode = exitCode;
    }

    /// <summary>
    /// Reuses the inner exception's message, so wrapping keeps the original text and attaches it as
    /// InnerException.
    /// </summary>
    public ConsoleException(int exitCode, [NotNull] Exception innerException)
      : base(innerException.Message, innerException)
    {
      ExitCode = exitCode;
    }

    public int ExitCode { get; private set; }

    public static ConsoleException Wrap([NotNull] Exception exception)
    {
      return (exception as ConsoleException) ?? new ConsoleException(CLI.ExitCode.Failure, exception);
    }
  }
}
