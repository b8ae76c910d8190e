// Replaces the platform's thread-apartment helper (JetBrains.Util.Concurrency.JetThreadApartment).
using System;
using System.Threading;
using JetBrains.Util.Logging;

namespace JetBrains.Util.Concurrency
{
  public static class JetThreadApartment
  {
    /// <summary>
    /// Makes the calling thread single-threaded apartment where apartments exist (Windows); a
    /// thread already running in another apartment stays so, which is logged.
    /// </summary>
    public static void STAThread()
    {
      if (!OperatingSystem.IsWindows())
        return;
      var thread = Thread.CurrentThread;
      if (thread.GetApartmentState() != ApartmentState.STA && !thread.TrySetApartmentState(ApartmentState.STA))
        Logger.GetLogger(typeof(JetThreadApartment)).Warn("Thread {0} stays in the {1} apartment", thread.ManagedThreadId, thread.GetApartmentState());
    }
  }
}
