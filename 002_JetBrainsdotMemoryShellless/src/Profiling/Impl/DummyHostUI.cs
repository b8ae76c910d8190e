/*
 * Answers every yes/no confirmation with yes, without asking anyone, and logs the message at info
 * level so the automatic choice is traceable.
 */
using JetBrains.Profiler.Profile;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory.Profiling.v2.Impl
{
  internal sealed class DummyHostUI : IHostUI
  {
    private static readonly ILogger ourLogger = Logger.GetLogger<DummyHostUI>();

    public bool ShowYesNo(string id, string message, bool defaultButton)
    {
      ourLogger.Info("CONFIRMATION: {0} YES", message);
      return true;
    }
  }
}
