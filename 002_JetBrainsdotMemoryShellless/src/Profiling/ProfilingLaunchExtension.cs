using JetBrains.Annotations;
using JetBrains.dotMemory.Dal.Interface;

namespace JetBrains.dotMemory.Profiling.v2
{
  public static class ProfilingLaunchExtension
  {
    public static void CoWorkerExited([NotNull] this IProfilingLaunch launch)
    {
      // Passes null for the argument.
      launch.CoWorkerExited(null);
    }
  }
}
