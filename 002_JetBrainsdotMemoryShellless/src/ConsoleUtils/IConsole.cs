using System;
using System.IO;
using JetBrains.Annotations;

namespace JetBrains.dotMemory.Shellless.ConsoleUtils
{
  /// <summary>
  /// Console output and input the tool uses, so it can be replaced outside a real console.
  /// </summary>
  public interface IConsole
  {
    void Info([NotNull] string message);
    void Warn([NotNull] string message);
    void Error([NotNull] string message);
    /// <summary>
    /// Shows the message on one line that the next progress message overwrites.
    /// </summary>
    void Progress([NotNull] string message);
    [NotNull]
    TextReader OpenStandardInput();
    [NotNull]
    TextWriter OpenStandardOutput();

    event ConsoleCancelEventHandler CancelKeyPress;
  }
}
