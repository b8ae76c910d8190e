using System;
using System.IO;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory.Shellless.ConsoleUtils
{
  /// <summary>
  /// Writes to the real console and to the log; the lock keeps a line and its colour together when
  /// threads write at once.
  /// </summary>
  public sealed class StandardConsole : IConsole
  {
    private static readonly ILogger ourLogger = Logger.GetLogger(typeof(StandardConsole));
    private readonly object myMutex = new object();
    
    public void Info(string message)
    {
      ourLogger.Info(message);
      lock (myMutex)
        Console.WriteLine(message);
    }

    public void Warn(string message)
    {
      ourLogger.Warn(message);
      lock (myMutex)
        using (ConsoleDecoration.ForegroundColor(ConsoleColor.Yellow))
          Console.WriteLine(message);
    }

    public void Error(string message)
    {
      ourLogger.Error(message);
      // Errors go to standard error, not standard output.
      lock (myMutex)
        using (ConsoleDecoration.ForegroundColor(ConsoleColor.Red))
          Console.Error.WriteLine(message);
    }

    public TextReader OpenStandardInput()
    {
      ourLogger.Verbose("OpenStandardInput: encoding = {0}", Console.InputEncoding.EncodingName);
      return new StreamReader(Console.OpenStandardInput(), Console.InputEncoding);
    }

    public TextWriter OpenStandardOutput()
    {
      return new StreamWriter(Console.OpenStandardOutput(), Console.OutputEncoding);
    }

    public event ConsoleCancelEventHandler CancelKeyPress
    {
      add { Console.CancelKeyPress += value; }
      remove { Console.CancelKeyPress -= value; }
    }
  }
}
