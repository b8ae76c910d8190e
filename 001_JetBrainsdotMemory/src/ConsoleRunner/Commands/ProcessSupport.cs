/*
 * Finds the local processes a profiling command should attach to and builds the attach
 * configuration for them. Callers check options with EnsureCompatibility, then resolve ProcessInfo
 * entries with GetProcesses. GetAttachables expands those into one Attachable per runtime,
 * GetConfiguration turns each into a ProfileConfiguration, and GenerateWorkspaceName names the
 * result. Processes without a detected runtime are dropped with a warning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.dotMemory.Resources;
using JetBrains.Profiler;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Configuration.HostParameters;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Windows;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.HostParameters;
using JetBrains.Profiler.Windows.Info;
using JetBrains.Profiler.Windows.Options;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  public sealed class ProcessSupport
  {
    private readonly IConsole myConsole;
    private readonly IHostManager myHostManager;
    private readonly IOptionFormatter myOptionFormatter;
    /// <summary>
    /// Captured once at construction and passed to every name lookup.
    /// </summary>
    private readonly int myThisProcessPid;

    public ProcessSupport([NotNull] IConsole console, [NotNull] IHostManager hostManager, [NotNull] IOptionFormatter optionFormatter)
    {
      myConsole = console ?? throw new ArgumentNullException(nameof(console));
      myHostManager = hostManager ?? throw new ArgumentNullException(nameof(hostManager));
      myOptionFormatter = optionFormatter ?? throw new ArgumentNullException(nameof(optionFormatter));

      myThisProcessPid = Process.GetCurrentProcess().Id;
    }

    /// <summary>
    /// Throws a not-supported error only when all three conditions hold: elevation to admin is
    /// requested, this process is not privileged, and a name spec asks for the max-memory process.
    /// Otherwise it returns silently.
    /// </summary>
    public void EnsureCompatibility([NotNull] ProcessOptions options)
    {
      if (options.ElevationOptions.IsElevateToAdmin && !Environment.IsPrivilegedProcess)
      {
        var nameProcessSpec = options.ProcessSpec as NameProcessSpec;
        if (nameProcessSpec != null && nameProcessSpec.WithMaxMemory)
        {
          throw DotMemoryExitCode.NotSupportedException(string.Format(
            "The option {0} does not work with {1}. To use {0}, run dotMemory.exe under administrator.",
            myOptionFormatter.FormatName<NameProcessSpec, bool>(x => x.WithMaxMemory),
            myOptionFormatter.FormatName<ProcessOptions, bool>(x => x.ElevationOptions.IsElevateToAdmin)));
        }
      }
    }


    /// <summary>
    /// Builds an attach configuration with default host, core and host options, with finalizer
    /// collection on. The target's pid, runtime type and runtime version come from the Attachable.
    /// </summary>
    [NotNull]
    public ProfileConfiguration GetConfiguration([NotNull] Attachable attachable)
    {
      return new ProfileConfiguration
      {
        HostParameters = new LocalHostParameters(),
        HostOptions = new HostOptions(),
        CoreOptions = new CoreOptions(),
        Info = new MemoryInfo
        {
          CollectFinalizers = true
        },
        Argument = new AttachArgument
        {
          ProcessId = attachable.ProcessId,
          RuntimeType = attachable.Runtime.Type,
          RuntimeVersion = attachable.Runtime.Version
        },
      };
    }

    [NotNull]
    public IReadOnlyList<ProcessInfo> GetProcesses([NotNull] ProcessOptions processOptions)
    {
      // The host lives only as long as this lifetime. ToArray below must therefore force the lazy
      // lookup and filtering before the using block disposes it.
      using (var transientLifetime = new TransientLifetime(nameof(GetProcesses)))
      {
        var host = HostUtil.CreateHost(
          new LocalHostParameters
          {
            RequestedElevationLevel = processOptions.ElevationOptions.IsElevateToAdmin
              ? RequestedElevationLevel.HighestAvailable
              : RequestedElevationLevel.AsInvoker
          },
          transientLifetime,
          myHostManager);

        // The dynamic cast makes overload resolution happen at run time on the spec's actual type.
        // It picks the PidProcessSpec or the NameProcessSpecWithAllFlag overload, and a spec of
        // any other type fails in the runtime binder.
        var processes = EnsureAttachable((IEnumerable<ProcessInfo>)FindProcessBySpec(host, (dynamic)processOptions.ProcessSpec)).ToArray();
        // An empty result also covers processes that were found but all rejected by
        // EnsureAttachable. The user then sees their warnings before the no-such-process error.
        if (processes.Length == 0)
        {
          throw DotMemoryExitCode.NoSuchProcessException(processOptions.ProcessSpec.GetIdentity());
        }

        return processes;
      }
    }

    /// <summary>
    /// Produces one Attachable per process and runtime pair, so a process hosting two runtimes
    /// yields two entries.
    /// </summary>
    [NotNull]
    public IEnumerable<Attachable> GetAttachables([NotNull] IReadOnlyList<ProcessInfo> processes)
    {
      return processes.SelectMany(p => p.Runtimes, (p, runtime) => new Attachable(p.ProcessId, p.ExecutableName, runtime));
    }

    /// <summary>
    /// Expects a non-empty list, which GetProcesses guarantees. A single process with pid 1234
    /// named app.exe gives "[1234]-app.exe", while several processes give only the first one's
    /// executable name.
    /// </summary>
    [NotNull]
    public string GenerateWorkspaceName([NotNull] IReadOnlyList<ProcessInfo> processes)
    {
      return (processes.Count == 1)
        ? string.Format("[{0}]-{1}", processes[0].ProcessId, processes[0].ExecutableName)
        : processes[0].ExecutableName;
    }


    [UsedImplicitly]
    private IEnumerable<ProcessInfo> FindProcessBySpec(IHost host, PidProcessSpec pidSpec)
    {
      var process = pidSpec.FindProcessByPid(host);
      if (process != null)
      {
        yield return process;
      }
    }

    [UsedImplicitly]
    private IEnumerable<ProcessInfo> FindProcessBySpec(IHost host, NameProcessSpecWithAllFlag nameSpec)
    {
      var processes = nameSpec.FindProcessesByName(host, myThisProcessPid).ToArray();
      // Several matches are an error unless the user asked for all of them or for the max-memory
      // one. The message lists the PIDs and the flags that resolve the ambiguity.
      if (processes.Length > 1 && !nameSpec.IsAll && !nameSpec.WithMaxMemory)
      {
        var message = new StringBuilder()
          .AppendFormat("There are several running processes with the name '{0}'. PIDs: ", nameSpec.ProcessName)
          .Append(string.Join(", ", processes.Select(x => x.ProcessId.ToString())))
          .AppendLine()
          .AppendLine("To resolve ambiguity:")
          .AppendLine("  use pid instead of name")
          .AppendFormat("  specify additional option {0}", myOptionFormatter.FormatName<NameProcessSpecWithAllFlag, bool>(x => x.IsAll));

        // The max-memory flag is suggested only when the formatter can name it, because
        // TryFormatName may return null.
        var maxMemoryFlag = myOptionFormatter.TryFormatName<NameProcessSpec, bool>(x => x.WithMaxMemory);
        if (maxMemoryFlag != null)
        {
          message.AppendFormat(" or {0}", maxMemoryFlag);
        }
        message.AppendLine();

        throw DotMemoryExitCode.AmbiguousChoiceException(message.ToString());
      }

      return processes;
    }

    /// <summary>
    /// This is a lazy filter, so each warning is printed during enumeration rather than when the
    /// method is called.
    /// </summary>
    private IEnumerable<ProcessInfo> EnsureAttachable(IEnumerable<ProcessInfo> processes)
    {
      foreach (var process in processes)
      {
        if (process.Runtimes.Length == 0)
        {
          myConsole.Warn("[{0}] {1}: isn't attachable process", process.ProcessId, process.ExecutableName);
        }
        else
        {
          yield return process;
        }
      }
    }


    public sealed class Attachable
    {
      public readonly int ProcessId;
      public readonly string ProcessName;
      public readonly RuntimeInfo Runtime;

      public Attachable(int processId, string processName, [NotNull] RuntimeInfo runtime)
      {
        ProcessId = processId;
        ProcessName = processName;
        Runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
      }
    }
  }
}
