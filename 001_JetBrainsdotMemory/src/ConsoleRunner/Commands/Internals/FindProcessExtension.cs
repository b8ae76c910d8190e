/*
 * Filters the processes a profiler host reports as attachable: by exact id, by name with or
 * without extension under the file system's path comparison, or by keeping only those near the
 * largest private memory. The id and name queries call GetProcessesToAttach(false) on each use,
 * while the memory filter reads live operating system data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Common.Util;
using JetBrains.Profiler.Host;
using JetBrains.Util;
using JetBrains.Util.Logging;


namespace JetBrains.dotMemory.ConsoleRunner.Commands.Internals
{
  public static class FindProcessExtension
  {
    private static readonly ILogger ourLogger = Logger.GetLogger(typeof(FindProcessExtension));

    public static IEnumerable<ProcessInfo> FindProcessByPid(this IHost host, int processId)
    {
      var process = host.GetProcessesToAttach(false).FirstOrDefault(x => x.ProcessId == processId);
      // Returns zero or one item instead of null, so callers can enumerate either way.
      return process == null ? Empty.Enumerable<ProcessInfo>() : new[] {process};
    }


    public static IEnumerable<ProcessInfo> FindProcessesByName(this IHost host, string processName)
    {
      var comparer = FileSystemDefinition.PathStringEquality;
      return host.GetProcessesToAttach(false).Where(process =>
      {
        var parsedProcessName = RelativePath.Parse(process.Name);
        // Checking both forms lets "app" and "app.exe" each match "app.exe".
        return comparer.Equals(parsedProcessName.Name, processName) ||
               comparer.Equals(parsedProcessName.NameWithoutExtension, processName);
      });
    }


    public static IEnumerable<ProcessInfo> WithMaxMemory(this IEnumerable<ProcessInfo> processes)
    {
      var processWithMemoryList = new List<Tuple<ProcessInfo, long>>();
      var maxPrivateMemorySize = 0L;

      foreach (var processInfo in processes)
      {
        System.Diagnostics.Process process = null;

        try
        {
          process = ProcessUtil.GetProcessById((uint) processInfo.ProcessId);
          var memory = process.PrivateMemorySize64;
          if (memory > maxPrivateMemorySize)
            maxPrivateMemorySize = memory;

          processWithMemoryList.Add(Tuple.Create(processInfo, memory));
        }
        catch (System.Exception e)
        {
          // Processes that exit or deny access are logged and left out of the result.
          ourLogger.Warn(e, "Unable to get process private bytes.");
        }
        finally
        {
          process?.Dispose();
        }
      }
      
      // With a maximum of 1000 MB the threshold is 900, so 950 is kept and 800 is dropped.
      double threshold = maxPrivateMemorySize * 0.9;
      return processWithMemoryList.Where(x => x.Item2 >= threshold).Select(x => x.Item1);
    }
  }
}
