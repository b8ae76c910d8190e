using JetBrains.Profiler;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory.Profiling.v2.Impl
{
  /// <summary>
  /// Writes the log lines of the profiler cores into the program's log.
  /// </summary>
  public sealed class CoreLogsRedirectHandler : ICoreLogsHandler
  {
    private static readonly ILogger ourLogger = Logger.GetLogger<CoreLogsRedirectHandler>();

    public void HandleLog(int processId, string line)
    {
      ourLogger.Info("[PID:{0}] {1}", processId, line);
    }
  }
}
