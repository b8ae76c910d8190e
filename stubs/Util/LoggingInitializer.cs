// Replaces the platform's logging set-up (JetBrains.Common.Util.Logging.LoggingInitializer): the log file and level take effect for a lifetime.
using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Common.Util.Logging
{
  public static class LoggingInitializer
  {
    /// <summary>
    /// Sends the log to the file at the level until the lifetime ends, then turns logging off. A
    /// null file means no file log. Without append an earlier file is started afresh; the verbose
    /// categories (null: all) are those whose VERBOSE and TRACE lines are written; the header,
    /// when given, is the first line written.
    /// </summary>
    public static void Initialize([NotNull] Lifetime lifetime, [CanBeNull] FileSystemPath logFile, LoggingLevel level, bool append,
      [CanBeNull] string[] verboseCategories, [CanBeNull] string header)
    {
      if (lifetime == null)
        throw new ArgumentNullException(nameof(lifetime));
      if (!append && !logFile.IsNullOrEmpty() && File.Exists(logFile.FullPath))
        File.Delete(logFile.FullPath);

      lifetime.Bracket(() =>
      {
        Logger.VerboseCategories = verboseCategories;
        Logger.Configure(logFile, level);
      }, () =>
      {
        Logger.Configure(null, LoggingLevel.OFF);
        Logger.VerboseCategories = null;
      });
      if (header != null)
        Logger.GetLogger(typeof(LoggingInitializer)).Info(header);
    }
  }
}
