// Stand-in for the profiler launcher (JetBrains.Profiler, .Launcher, .Profile): starts or finds the processes to profile, connects a core to each and reports on the subscription.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Launcher;
using JetBrains.Profiler.Profile;
using JetBrains.Profiler.Util.IO;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.Info;
using JetBrains.Profiler.Windows.Options;
using JetBrains.Util;

namespace JetBrains.Profiler
{
  /// <summary>
  /// Takes the log lines of the cores.
  /// </summary>
  public interface ICoreLogsHandler
  {
    void HandleLog(int processId, [NotNull] string line);
  }
}

namespace JetBrains.Profiler.Profile
{
  public enum AlertSeverity
  {
    Warning,
    Error
  }

  public sealed class AlertEventArgs
  {
    public AlertEventArgs(AlertSeverity severity, [NotNull] string message)
    {
      Severity = severity;
      Message = message;
    }

    public AlertSeverity Severity { get; }
    [NotNull] public string Message { get; }
  }

  public sealed class SnapshotDoneEventArgs
  {
    public SnapshotDoneEventArgs([NotNull] SnapshotIdentity snapshotIdentity, [NotNull] FileSystemPath indexFile)
    {
      SnapshotIdentity = snapshotIdentity;
      IndexFile = indexFile;
    }

    [NotNull] public SnapshotIdentity SnapshotIdentity { get; }
    [NotNull] public FileSystemPath IndexFile { get; }
  }

  /// <summary>
  /// Asks the user; null where nobody can be asked.
  /// </summary>
  public interface IHostUI
  {
    bool ShowYesNo(string id, string message, bool defaultButton);
  }

  /// <summary>
  /// What a profiling run reports while SubscriptionLifetime lasts (that is, while the run lasts).
  /// </summary>
  public interface IHostProfileSubscription
  {
    Lifetime SubscriptionLifetime { get; }
    [NotNull] ISignal<AlertEventArgs> Alert { get; }

    /// <summary>
    /// Fires for each core that connects, with the lifetime that ends when the core closes.
    /// </summary>
    [NotNull] ILifetimedSignal<ICoreHostProfile> AttachedToCore { get; }

    [NotNull] ISignal<ResponsibilityEventArgs<SnapshotDoneEventArgs>> SnapshotDone { get; }

    /// <summary>
    /// Where the cores create their streaming files; the temp folder when null.
    /// </summary>
    [CanBeNull] FileSystemPath StreamingFolder { get; set; }

    /// <summary>
    /// Takes the cores' log lines; they are dropped when null.
    /// </summary>
    [CanBeNull] ICoreLogsHandler CoreLogsHandler { get; set; }
  }

  /// <summary>
  /// One profiling run; its Lifetime ends once every core has closed and no more can come.
  /// </summary>
  public interface IHostProfile
  {
    Lifetime Lifetime { get; }

    /// <summary>
    /// Closes every core (a started process is terminated, others are detached) and takes no new ones.
    /// </summary>
    void CloseAll();
  }

  internal sealed class HostProfileSubscription : IHostProfileSubscription
  {
    public HostProfileSubscription(Lifetime subscriptionLifetime)
    {
      SubscriptionLifetime = subscriptionLifetime;
    }

    public Lifetime SubscriptionLifetime { get; }
    public Signal<AlertEventArgs> Alert { get; } = new Signal<AlertEventArgs>();
    public LifetimedSignal<ICoreHostProfile> AttachedToCore { get; } = new LifetimedSignal<ICoreHostProfile>();
    public Signal<ResponsibilityEventArgs<SnapshotDoneEventArgs>> SnapshotDone { get; } = new Signal<ResponsibilityEventArgs<SnapshotDoneEventArgs>>();
    public FileSystemPath StreamingFolder { get; set; }
    public ICoreLogsHandler CoreLogsHandler { get; set; }

    ISignal<AlertEventArgs> IHostProfileSubscription.Alert => Alert;
    ILifetimedSignal<ICoreHostProfile> IHostProfileSubscription.AttachedToCore => AttachedToCore;
    ISignal<ResponsibilityEventArgs<SnapshotDoneEventArgs>> IHostProfileSubscription.SnapshotDone => SnapshotDone;
  }

  internal sealed class HostProfile : IHostProfile
  {
    private readonly LifetimeDefinition myDefinition = new LifetimeDefinition("HostProfile");
    private readonly List<MemoryCore> myCores = new List<MemoryCore>();
    private readonly HashSet<int> myConnectedIds = new HashSet<int>();
    private readonly SwitchCoreHostProfileStates myAllocationsState;
    private readonly object myMutex = new object();
    private bool myIsComplete;

    public HostProfile([NotNull] ProfileConfiguration configuration, [NotNull] IThreading threading, [NotNull] IProgressIndicator progress)
    {
      Threading = threading;
      Progress = progress;
      Subscription = new HostProfileSubscription(myDefinition.Lifetime);
      var coreTempPath = (configuration.CoreOptions as CoreOptions)?.CoreTempPath;
      SnapshotsFolder = coreTempPath.IsNullOrEmpty() ? TempUtil.TempPath : FileSystemPath.Parse(coreTempPath);
      var collect = (configuration.Info as MemoryInfo)?.CollectAllocations ?? Collect.Sampled;
      myAllocationsState = collect == Collect.Nothing ? SwitchCoreHostProfileStates.NotSupportedPreEmptive
        : collect == Collect.Full ? SwitchCoreHostProfileStates.Enabled
        : SwitchCoreHostProfileStates.Disabled;
    }

    public Lifetime Lifetime => myDefinition.Lifetime;
    internal HostProfileSubscription Subscription { get; }
    internal IThreading Threading { get; }
    internal FileSystemPath SnapshotsFolder { get; }

    /// <summary>
    /// The subscriber's progress, shown while raw snapshots are written.
    /// </summary>
    internal IProgressIndicator Progress { get; set; }

    public void CloseAll()
    {
      MemoryCore[] cores;
      lock (myMutex)
      {
        myIsComplete = true;
        cores = myCores.ToArray();
      }

      foreach (var core in cores)
        core.Close(core.OwnCloseWay);
      FinishIfDone();
    }

    /// <summary>
    /// No core comes after this call.
    /// </summary>
    internal void Complete()
    {
      lock (myMutex)
        myIsComplete = true;
      FinishIfDone();
    }

    internal void Connect([NotNull] Process process, [NotNull] string commandLine, CoreCloseWay ownCloseWay)
    {
      var core = new MemoryCore(this, process, commandLine, ownCloseWay, myAllocationsState);
      lock (myMutex)
      {
        if (myIsComplete)
        {
          process.Dispose();
          return;
        }

        myCores.Add(core);
        myConnectedIds.Add(process.Id);
      }

      core.Run();
    }

    internal void OnCoreFinished([NotNull] MemoryCore core)
    {
      lock (myMutex)
        myCores.Remove(core);
      FinishIfDone();
    }

    /// <summary>
    /// Every 500 ms connects a core to each .NET process started since this call, until the run completes.
    /// </summary>
    internal void WatchNewProcesses(CoreCloseWay ownCloseWay)
    {
      var since = DateTime.Now;
      Watch("New .NET processes", ownCloseWay, false, process => process.StartTime >= since);
    }

    /// <summary>
    /// Every 500 ms connects a core to each .NET process that descends from the started one (or
    /// from a profiled child) and whose executable's file name fits one of the include masks (any,
    /// when there are none) and none of the exclude masks; completes the run once no core is left.
    /// </summary>
    internal void WatchChildProcesses(int startedId, [CanBeNull] string[] includeMasks, [CanBeNull] string[] excludeMasks)
    {
      var include = ToRegexes(includeMasks);
      var exclude = ToRegexes(excludeMasks);
      Watch("Child processes of PID " + startedId, CoreCloseWay.Terminate, true, process =>
        {
          if (!DescendsFrom(process.Id, startedId))
            return false;
          var name = Path.GetFileName(process.MainModule?.FileName ?? process.ProcessName);
          return (include.Length == 0 || include.Any(x => x.IsMatch(name))) && !exclude.Any(x => x.IsMatch(name));
        });
    }

    private void Watch(string name, CoreCloseWay ownCloseWay, bool untilNoCore, Func<Process, bool> fits)
    {
      Threading.Repeat(name, Lifetime, TimeSpan.FromMilliseconds(500), () =>
        {
          bool isDone;
          lock (myMutex)
          {
            if (myIsComplete)
              return false;
            isDone = untilNoCore && myCores.Count == 0;
          }

          if (isDone)
          {
            Complete();
            return false;
          }

          try
          {
            foreach (var process in Process.GetProcesses())
              if (IsDotNetProcessThatFits(process, fits))
                Connect(process, LauncherController.ReadCommandLine(process), ownCloseWay);
              else
                process.Dispose();
          }
          catch (Exception e)
          {
            Subscription.Alert.Fire(new AlertEventArgs(AlertSeverity.Warning, e.Message));
          }

          return true;
        });
    }

    private bool IsDotNetProcessThatFits(Process process, Func<Process, bool> fits)
    {
      lock (myMutex)
        if (myConnectedIds.Contains(process.Id))
          return false;
      try
      {
        return fits(process) && LocalHost.FindRuntimes(process).Length > 0;
      }
      catch (Exception e) when (e is InvalidOperationException || e is Win32Exception)
      {
        // It has exited meanwhile, or belongs to another user.
        return false;
      }
    }

    /// <summary>
    /// Follows the parent chain of /proc/&lt;pid&gt;/stat up to the started process or a profiled one.
    /// </summary>
    private bool DescendsFrom(int processId, int startedId)
    {
      for (var id = ReadParentId(processId); id > 1; id = ReadParentId(id))
        lock (myMutex)
          if (id == startedId || myConnectedIds.Contains(id))
            return true;
      return false;
    }

    /// <summary>
    /// The fourth field of /proc/&lt;pid&gt;/stat, after the name in parentheses and the state; 0 when it cannot be read.
    /// </summary>
    private static int ReadParentId(int processId)
    {
      try
      {
        var stat = File.ReadAllText("/proc/" + processId + "/stat");
        var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
        return int.Parse(fields[1], CultureInfo.InvariantCulture);
      }
      catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException || e is IndexOutOfRangeException)
      {
        return 0;
      }
    }

    /// <summary>
    /// A mask fits a whole file name, case aside; `*` stands for any characters, `?` for one.
    /// </summary>
    private static Regex[] ToRegexes([CanBeNull] string[] masks)
    {
      return (masks ?? Array.Empty<string>())
        .Select(x => new Regex("^" + Regex.Escape(x).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase))
        .ToArray();
    }

    private void FinishIfDone()
    {
      bool isDone;
      lock (myMutex)
        isDone = myIsComplete && myCores.Count == 0;
      if (isDone)
        myDefinition.Terminate();
    }
  }
}

namespace JetBrains.Profiler.Launcher
{
  public sealed class LauncherException : Exception
  {
    public LauncherException(string message)
      : base(message)
    {
    }

    public LauncherException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }

  /// <summary>
  /// Shows each progress text on its own line of standard output.
  /// </summary>
  public sealed class ConsoleProgress : IProgressIndicator
  {
    private string myText;

    public void Start(int units)
    {
      myText = null;
    }

    public void Advance(double units = 1)
    {
    }

    public string CurrentItemText
    {
      get { return myText; }
      set
      {
        if (value == myText)
          return;
        myText = value;
        if (!string.IsNullOrEmpty(value))
          Console.WriteLine(value);
      }
    }

    public bool IsCanceled => false;

    public void Stop()
    {
      myText = null;
    }
  }

  public static class LauncherController
  {
    /// <summary>
    /// Calls subscribe once, then starts the executable (StandaloneArgument) or `dotnet app`
    /// (NetCoreArgument) and connects a core to it and, with HostOptions.ProfileChildProcesses, to
    /// its .NET child processes; or connects a core to the process of an AttachArgument; or
    /// (AnyNetProcessArgument, and the IIS, IIS Express, WCF host, store app and system service
    /// arguments, whose hosts the system starts) connects a core to each .NET process that starts
    /// from now on. Any other argument fails with LauncherException, as does a start that fails or
    /// a pid that is no process. The run closes when the lifetime or the host manager's ends.
    /// </summary>
    [NotNull]
    public static IHostProfile RunProfiler(
      [NotNull] ProfileConfiguration configuration,
      Lifetime lifetime,
      [NotNull] IHostManager hostManager,
      [NotNull] IProgressIndicator progress,
      [NotNull] Func<IHostProfileSubscription, Pair<IProgressIndicator, IHostUI>> subscribe)
    {
      if (configuration == null)
        throw new ArgumentNullException(nameof(configuration));
      if (hostManager == null)
        throw new ArgumentNullException(nameof(hostManager));
      if (progress == null)
        throw new ArgumentNullException(nameof(progress));
      if (subscribe == null)
        throw new ArgumentNullException(nameof(subscribe));

      // Fails for any host but the local one.
      HostUtil.CreateHost(configuration.HostParameters, lifetime, hostManager);
      var profile = new HostProfile(configuration, hostManager.Threading, progress);
      try
      {
        profile.Progress = subscribe(profile.Subscription)?.First ?? progress;
        switch (configuration.Argument)
        {
          case StandaloneArgument standalone:
            Start(profile, progress, configuration.HostOptions, standalone.Executable, standalone.Arguments, standalone.WorkingDirectory);
            break;
          case NetCoreArgument netCore:
            Start(profile, progress, configuration.HostOptions, "dotnet", Join(Quote(netCore.Application), netCore.Arguments), netCore.WorkingDirectory);
            break;
          case AttachArgument attach:
            Attach(profile, attach.ProcessId);
            break;
          case AnyNetProcessArgument _:
            profile.WatchNewProcesses(CoreCloseWay.Detach);
            break;
          case IISArgument _:
          case IISExpressArgument _:
          case WindowsServiceArgument _:
          case WcfHostArgument _:
          case MetroArgument _:
            // The system starts the server, service or app; its .NET processes are profiled as they come.
            profile.WatchNewProcesses(CoreCloseWay.Terminate);
            break;
          default:
            throw new LauncherException(string.Format("This host cannot start {0}: it starts executables and .NET applications, attaches by PID and profiles new .NET processes.",
              configuration.Argument?.GetType().Name ?? "nothing"));
        }
      }
      catch
      {
        profile.CloseAll();
        throw;
      }

      lifetime.OnTermination(profile.CloseAll);
      hostManager.Lifetime.OnTermination(profile.CloseAll);
      return profile;
    }

    private static void Start(HostProfile profile, IProgressIndicator progress, [CanBeNull] HostOptions hostOptions,
      string executable, string arguments, string workingDirectory)
    {
      var commandLine = Join(Quote(executable), arguments);
      progress.Start(1);
      progress.CurrentItemText = "Starting " + commandLine;
      Process process;
      try
      {
        process = Process.Start(new ProcessStartInfo(executable, arguments ?? "")
        {
          UseShellExecute = false,
          WorkingDirectory = workingDirectory ?? ""
        });
      }
      catch (Exception e) when (e is Win32Exception || e is InvalidOperationException)
      {
        throw new LauncherException(string.Format("Cannot start {0}: {1}", commandLine, e.Message), e);
      }

      progress.Advance();
      progress.Stop();
      var processId = process.Id;
      profile.Connect(process, commandLine, CoreCloseWay.Terminate);
      if (hostOptions?.ProfileChildProcesses == true)
        profile.WatchChildProcesses(processId, hostOptions.IncludeProcessMasks, hostOptions.ExcludeProcessMasks);
      else
        profile.Complete();
    }

    private static void Attach(HostProfile profile, int processId)
    {
      Process process;
      try
      {
        process = Process.GetProcessById(processId);
      }
      catch (ArgumentException e)
      {
        throw new LauncherException(string.Format("There is no process with PID {0}.", processId), e);
      }

      profile.Connect(process, ReadCommandLine(process), CoreCloseWay.Detach);
      profile.Complete();
    }

    /// <summary>
    /// From /proc/&lt;pid&gt;/cmdline where the system has it; else the executable.
    /// </summary>
    [NotNull]
    internal static string ReadCommandLine([NotNull] Process process)
    {
      var file = "/proc/" + process.Id + "/cmdline";
      var parts = File.Exists(file) ? File.ReadAllText(file).Split('\0', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();
      return parts.Length > 0 ? string.Join(" ", parts.Select(Quote)) : LocalHost.TryDescribe(process)?.Executable ?? process.Id.ToString();
    }

    private static string Join(string executable, [CanBeNull] string arguments)
    {
      return string.IsNullOrEmpty(arguments) ? executable : executable + " " + arguments;
    }

    private static string Quote(string argument)
    {
      return argument.Length > 0 && !argument.Any(c => char.IsWhiteSpace(c) || c == '"')
        ? argument
        : "\"" + argument.Replace("\"", "\\\"") + "\"";
    }
  }
}
