/*
 * Extension overloads that format a message with string.Format before handing it to the matching
 * IConsole method, plus an Error overload that reports an exception.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.dotMemory.Shellless.ConsoleUtils
{
  public static class ConsoleExtension
  {
    [StringFormatMethod("message")]
    public static void Info(this IConsole console, string message, params object[] args)
    {
      // string.Format throws FormatException when the message refers to an index past the supplied
      // arguments, e.g. "{1}" with one argument.
      console.Info(string.Format(message, args));
    }

    [StringFormatMethod("message")]
    public static void Warn(this IConsole console, string message, params object[] args)
    {
      console.Warn(string.Format(message, args));
    }

    [StringFormatMethod("message")]
    public static void Progress(this IConsole console, string message, params object[] args)
    {
      console.Progress(string.Format(message, args));
    }

    [StringFormatMethod("message")]
    public static void Error(this IConsole console, string message, params object[] args)
    {
      console.Error(string.Format(message, args));
    }
    
    public static void Error(this IConsole console, Exception exception)
    {
      // Writes the message and the stack trace as two separate Error calls.
      console.Error(exception.Message);
      console.Error(exception.StackTrace);
    }
  }
}
