/*
 * Logs every message, then writes it to the console under a single lock. Warnings appear in
 * yellow, and errors appear in red on standard error. Progress messages are rewritten in place on
 * one line, and any other message first ends an open progress line so that it starts on a fresh
 * line.
 */
using System;
using System.IO;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory.Shellless.ConsoleUtils
{
  public sealed class StandardConsole : IConsole
  {
    private static readonly ILogger ourLogger = Logger.GetLogger(typeof(StandardConsole));
    private readonly object myMutex = new object();
    /// <summary>
    /// Length of the progress text currently shown; zero means no progress line is open.
    /// </summary>
    private int myProgressLength;
    
    public void Info(string message)
    {
      ourLogger.Info(message);
      lock (myMutex)
      {
        EndProgress();
        Console.WriteLine(message);
      }
    }

    public void Warn(string message)
    {
      ourLogger.Warn(message);
      lock (myMutex)
        using (ConsoleDecoration.ForegroundColor(ConsoleColor.Yellow))
        {
          EndProgress();
          Console.WriteLine(message);
        }
    }

    public void Error(string message)
    {
      ourLogger.Error(message);
      lock (myMutex)
        using (ConsoleDecoration.ForegroundColor(ConsoleColor.Red))
        {
          EndProgress();
          // Errors go to standard error, while the progress line is written to standard output.
          Console.Error.WriteLine(message);
        }
    }

    public void Progress(string message)
    {
      ourLogger.Verbose(message);
      // Carriage return and padding overwrite the previous progress line in place.
      lock (myMutex)
      {
        Console.Write("\r" + message.PadRight(myProgressLength));
        // For example, after "Loading 100%" (12 characters), the next message "Done" is padded to
        // 12 characters so the leftover text is blanked out.
        myProgressLength = message.Length;
      }
    }

    /// <summary>
    /// Moves past a progress line, so a line that follows does not run into it.
    /// </summary>
    private void EndProgress()
    {
      if (myProgressLength == 0)
        return;
      Console.WriteLine();
      myProgressLength = 0;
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
