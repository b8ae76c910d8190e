using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.dotMemory.ConsoleRunner.Commands.Internals;
using JetBrains.Profiler.Host;

namespace JetBrains.dotMemory.Profiling.CommandLine
{
  /// <summary>
  /// Finds the processes a spec names among those the host can attach to.
  /// </summary>
  public static class ProcessSpecSearch
  {
    [CanBeNull]
    public static ProcessInfo FindProcessByPid([NotNull] this PidProcessSpec spec, [NotNull] IHost host)
    {
      return host.FindProcessByPid(spec.ProcessId).FirstOrDefault();
    }

    /// <summary>
    /// The processes with the name, except the excluded one; with WithMaxMemory only those near the
    /// largest memory use.
    /// </summary>
    [NotNull]
    public static IEnumerable<ProcessInfo> FindProcessesByName([NotNull] this NameProcessSpec spec, [NotNull] IHost host, int excludedProcessId)
    {
      var processes = host.FindProcessesByName(spec.ProcessName).Where(x => x.ProcessId != excludedProcessId);
      return spec.WithMaxMemory ? processes.WithMaxMemory() : processes;
    }
  }
}
