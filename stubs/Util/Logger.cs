// Replaces the platform's logging (JetBrains.Util.ILogger, JetBrains.Util.Logging.Logger): levelled lines into one log file.
using System;
using System.IO;
using System.Threading;
using JetBrains.Util.Logging;

namespace JetBrains.Util
{
  public enum LoggingLevel
  {
    OFF,
    FATAL,
    ERROR,
    WARN,
    INFO,
    VERBOSE,
    TRACE
  }

  public interface ILogger
  {
    string Category { get; }
    bool IsEnabled(LoggingLevel level);
    void Log(LoggingLevel level, string message, Exception exception = null);
  }

  public static class LoggerEx
  {
    public static void Verbose(this ILogger logger, string format, params object[] args) => Write(logger, LoggingLevel.VERBOSE, null, format, args);

    public static void Info(this ILogger logger, string format, params object[] args) => Write(logger, LoggingLevel.INFO, null, format, args);

    public static void Warn(this ILogger logger, string format, params object[] args) => Write(logger, LoggingLevel.WARN, null, format, args);

    public static void Warn(this ILogger logger, Exception exception, string format = null, params object[] args) => Write(logger, LoggingLevel.WARN, exception, format, args);

    public static void Error(this ILogger logger, string format, params object[] args) => Write(logger, LoggingLevel.ERROR, null, format, args);

    public static void Error(this ILogger logger, Exception exception, string format = null, params object[] args) => Write(logger, LoggingLevel.ERROR, exception, format, args);

    /// <summary>
    /// Runs the action and logs what it throws as an error instead of passing it on.
    /// </summary>
    public static void Catch(this ILogger logger, Action action)
    {
      try
      {
        action();
      }
      catch (Exception e)
      {
        logger.Error(e);
      }
    }

    private static void Write(ILogger logger, LoggingLevel level, Exception exception, string format, object[] args)
    {
      if (!logger.IsEnabled(level))
        return;
      var message = format == null ? exception?.Message ?? "" : args == null || args.Length == 0 ? format : string.Format(format, args);
      logger.Log(level, message, exception);
    }
  }
}

namespace JetBrains.Util.Logging
{
  public static class Logger
  {
    private static readonly object ourMutex = new object();
    private static TextWriter ourWriter;
    private static LoggingLevel ourLevel = LoggingLevel.OFF;

    /// <summary>
    /// The file the log goes to; null while nothing is written to a file.
    /// </summary>
    public static FileSystemPath LogFileName { get; private set; }

    /// <summary>
    /// Category prefixes whose VERBOSE and TRACE lines are written; other categories write up to
    /// INFO. Null lets every category write at the configured level.
    /// </summary>
    public static string[] VerboseCategories { get; set; }

    public static ILogger GetLogger(Type type) => new CategoryLogger(type.FullName);

    public static ILogger GetLogger<T>() => GetLogger(typeof(T));

    /// <summary>
    /// Sends the log to the file at the given level; a null file turns logging off.
    /// </summary>
    public static void Configure(FileSystemPath file, LoggingLevel level)
    {
      lock (ourMutex)
      {
        ourWriter?.Dispose();
        ourWriter = null;
        LogFileName = null;
        ourLevel = LoggingLevel.OFF;
        if (file.IsNullOrEmpty() || level == LoggingLevel.OFF)
          return;
        file.Directory.CreateDirectory();
        ourWriter = new StreamWriter(file.OpenStream(FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        LogFileName = file;
        ourLevel = level;
      }
    }

    /// <summary>
    /// Runs the action; what it throws is logged as an error and not passed on.
    /// </summary>
    public static void CatchSilent(Action action)
    {
      GetLogger(typeof(Logger)).Catch(action);
    }

    /// <summary>
    /// Runs the action; what it throws is dropped.
    /// </summary>
    public static void CatchIgnore(Action action)
    {
      try
      {
        action();
      }
      catch (Exception)
      {
      }
    }

    private sealed class CategoryLogger : ILogger
    {
      public CategoryLogger(string category)
      {
        Category = category;
      }

      public string Category { get; }

      public bool IsEnabled(LoggingLevel level) => level != LoggingLevel.OFF && level <= ourLevel &&
        (level <= LoggingLevel.INFO || VerboseCategories == null || Array.Exists(VerboseCategories, c => Category.StartsWith(c, StringComparison.Ordinal)));

      public void Log(LoggingLevel level, string message, Exception exception = null)
      {
        lock (ourMutex)
        {
          if (ourWriter == null || !IsEnabled(level))
            return;
          ourWriter.WriteLine("{0:HH:mm:ss.fff} |{1}| {2,-5} | {3} | {4}", DateTime.Now, Thread.CurrentThread.ManagedThreadId, level, Category, message);
          if (exception != null)
            ourWriter.WriteLine(exception);
        }
      }
    }
  }
}
