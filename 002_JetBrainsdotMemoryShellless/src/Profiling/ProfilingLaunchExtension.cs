using JetBrains.Annotations;
using JetBrains.dotMemory.Dal.Interface;

namespace JetBrains.dotMemory.Profiling.v2
{
  public static class ProfilingLaunchExtension
  {
    public static void CoWorkerExited([NotNull] this IProfilingLaunch launch)
    {
      // A null exception is a normal exit.
      launch.CoWorkerExited(null);
    }
  }
}
