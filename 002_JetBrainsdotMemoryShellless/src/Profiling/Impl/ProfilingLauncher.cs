/*
 * Starts a profiling session from a configuration and wires the host's events to a ProfilingLaunch
 * and to the console. Launch runs the profiler, marks the launch as started and ties its finish to
 * the host profile's lifetime. Subscribe reacts to each core that attaches: it wraps the core in
 * ProfilerCore, opens its streaming, prints connect and disconnect lines and registers the client
 * built by onConnected. Alerts are printed with their detail lines removed, and error alerts are
 * recorded on the launch. Saved snapshots are routed to the client of the core that produced them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Lifetimes;
using JetBrains.dotMemory.Dal.Interface;
using JetBrains.dotMemory.Dal.Profiling;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.DataFlow;
using JetBrains.Profiler;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Launcher;
using JetBrains.Profiler.Profile;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory.Profiling.v2.Impl
{
  public sealed class ProfilingLauncher : IProfilingLauncher
  {
    private static readonly ILogger ourLogger = Logger.GetLogger<ProfilingLauncher>();
    
    private readonly IConsole myConsole;
    private readonly IHostManager myHostManager;
    private readonly ICoreLogsHandler myCoreLogsHandler;

    public ProfilingLauncher(
      [NotNull] IConsole console,
      [NotNull] IHostManager hostManager,
      [NotNull] ICoreLogsHandler coreLogsHandler)
    {
      if (console == null)
        throw new ArgumentNullException("console");
      if (hostManager == null)
        throw new ArgumentNullException("hostManager");
      if (coreLogsHandler == null)
        throw new ArgumentNullException("coreLogsHandler");
      
      myConsole = console;
      myHostManager = hostManager;
      myCoreLogsHandler = coreLogsHandler;
    }

    public IProfilingLaunch Launch(
      Lifetime lifetime,
      CancellationToken cancellationToken,
      ProfileConfiguration configuration,
      FileSystemPath workspaceRootFolder,
      Func<IProfilerCore, IProfilingLaunch, IProfilingClient> onConnected)
    {
      if (configuration == null)
        throw new ArgumentNullException("configuration");
      if (workspaceRootFolder == null)
        throw new ArgumentNullException("workspaceRootFolder");
      if (onConnected == null)
        throw new ArgumentNullException("onConnected");

      // Attached processes, and new processes that are picked up, are detached so they keep running; launched ones are terminated.
      var closeWay = (configuration.Argument is Profiler.Windows.Argument.AttachArgument || configuration.Argument is Profiler.Windows.Argument.AnyNetProcessArgument) 
        ? CoreCloseWay.Detach
        : CoreCloseWay.Terminate;
      var launch = new ProfilingLaunch(closeWay, lifetime);


      // Cancellation while the profiler is starting closes the launch; the registration is
      // disposed after this block, so later cancellation no longer does.
      using (cancellationToken.Register(launch.Close))
      {
        var hostProfile = LauncherController.RunProfiler(
          configuration, lifetime, myHostManager, NullProgressIndicator.Create(),
          subscription => Subscribe(subscription, launch, workspaceRootFolder, onConnected));
        launch.Started(hostProfile);
        // Finished drops the co-worker counted by Started once the host profile's lifetime ends.
        hostProfile.Lifetime.OnTermination(launch.Finished);
      }

      return launch;
    }

    private Pair<IProgressIndicator, IHostUI> Subscribe(
      IHostProfileSubscription subscription,
      ProfilingLaunch launch,
      FileSystemPath workspaceRootFolder,
      Func<IProfilerCore, IProfilingLaunch, IProfilingClient> onConnected
      )
    {
      subscription.StreamingFolder = workspaceRootFolder;
      subscription.CoreLogsHandler = myCoreLogsHandler;
      subscription.Alert.Advise(
        subscription.SubscriptionLifetime,
        args => OnAlert(launch, args));

      subscription.AttachedToCore.Advise(
        subscription.SubscriptionLifetime,
        delegate(Lifetime lifetime, ICoreHostProfile core)
        {
          // The core's own lifetime drives the ProfilerCore's command thread, while the launch's
          // close way decides how the core is closed.
          var wrappedCore = new ProfilerCore((IMemoryCoreHostProfile) core, lifetime, launch.CloseWay);
          wrappedCore.OnError += ex =>
            {
              myConsole.Error("  [PID:{0}] {1}", wrappedCore.ProcessId, ex.Message);
              launch.CatchError(ex);
            };
          
          // Registered once per attached core on the launch lifetime, so when the launch ends,
          // each core's streaming is checked for release.
          launch.Lifetime.OnTermination(() =>
            {
              try
              {
                ourLogger.Verbose("PID#{0}: Waiting for streaming to close...", wrappedCore.ProcessId);
                // Opening the file with FileShare.None succeeds only when no other handle holds
                // it, so this waits up to 5 seconds for the profiler to release the streaming.
                wrappedCore.StreamingPath.OpenStreamWithWaitingOnLock(FileMode.Open, FileAccess.Read, FileShare.None, TimeSpan.FromSeconds(5)).Dispose();
                ourLogger.Verbose("...OK: streaming has been closed.");
              }
              catch (Exception ex)
              {
                ourLogger.Verbose("...FAILED: streaming is still open");
                var exc =
                  new InvalidOperationException(
                    "The streaming wasn't closed in given time.\n  Probably, profiler's core stay in the process:\n   * to be able to profile this application again you must restart it;\n   * saved workspace (if any) might be corrupted.", ex);
                myConsole.Error("  [PID:{0}] {1}", wrappedCore.ProcessId, exc.Message);
                launch.CatchError(exc);
              }
            });
          
          wrappedCore.OpenStreaming(launch.Lifetime, workspaceRootFolder);

          core.Alert.Advise(lifetime, args => OnAlert(launch, wrappedCore, args));
          lifetime.Bracket(() =>
            {
              try
              {
                myConsole.Info("Profiler connected. PID:{0}, {1} runtime v{2}",
                               wrappedCore.ProcessId,
                               ourRuntimeNames[(int)wrappedCore.Runtime.Type],
                               wrappedCore.Runtime.Version);

                // A failure in printing or in the client factory is printed, and the core is then
                // closed; any error raised while closing is only logged.
                launch.AddClient(core.CoreIdentity, x => onConnected(wrappedCore, x));
              }
              catch (Exception ex)
              {
                myConsole.Error(ex.Message);
                Logger.CatchSilent(wrappedCore.Close);
              }
            },
          () =>
            {
              // Runs when the core's lifetime ends: the client is dropped, so GetClient no longer
              // finds it for that core.
              launch.RemoveClient(core.CoreIdentity);
              myConsole.Info("Profiler disconnected. PID:{0}", wrappedCore.ProcessId);
            });
        });

      subscription.SnapshotDone.Advise(
        subscription.SubscriptionLifetime,
        args => OnSnapshotSaved(launch, args));
      // The console progress display serves as the progress indicator, and no host UI is supplied.
      return new Pair<IProgressIndicator, IHostUI>(new ConsoleProgress(), null);
    }

    private void OnAlert(ProfilingLaunch launch, AlertEventArgs args)
    {
      switch (args.Severity)
      {
      case AlertSeverity.Warning:
        myConsole.Warn(StripDetails(args.Message));
        break;

      case AlertSeverity.Error:
        myConsole.Error(StripDetails(args.Message));
        // The recorded exception keeps the full message, including the detail lines stripped from
        // the console output.
        launch.CatchError(new Exception(args.Message));
        break;
      }
    }

    private void OnAlert(ProfilingLaunch launch, IProfilerCore profilerCore, AlertEventArgs args)
    {
      switch (args.Severity)
      {
      // Warnings are only printed; the launch records nothing for them.
      case AlertSeverity.Warning:
        myConsole.Warn("  [PID:{0}] {1}", profilerCore.ProcessId, StripDetails(args.Message));
        break;

      case AlertSeverity.Error:
        myConsole.Error("  [PID:{0}] {1}", profilerCore.ProcessId, StripDetails(args.Message));
        launch.CatchError(new Exception(args.Message));
        break;
      }
    }

    private static string StripDetails(string message)
    {
      // Drops lines whose text, after leading whitespace, starts with one of the three detail
      // tags, and keeps the other lines unchanged, indentation included. For example, "Attach
      // failed" followed by "  [location] x" becomes "Attach failed".
      var lines = from line in message.SplitByNewLine(int.MaxValue, StringSplitOptions.None)
                  let str = line.TrimStart()
                  where !(str.StartsWith("[location]") || str.StartsWith("[function]") || str.StartsWith("[HResult]"))
                  select line;

      return string.Join(Environment.NewLine, lines.ToArray());
    }

    /// <summary>
    /// Indexed by the integer value of the runtime type, so the entries must follow that enum's
    /// order; a value past the end throws IndexOutOfRangeException.
    /// </summary>
    private static readonly string[] ourRuntimeNames =
      {
        "Unknown",
        ".NET Framework",
        "Core CLR",
        "Silverlight",
        "Mono"
      };

    private static void OnSnapshotSaved(ProfilingLaunch launch, ResponsibilityEventArgs<SnapshotDoneEventArgs> args)
    {
      var snapshotDone = args.Take();
      var snapshotIdentity = snapshotDone.SnapshotIdentity;
      var descriptor = new RawSnapshotDescriptor(
        (int)snapshotIdentity.SequenceIndex,
        new SnapshotId(snapshotIdentity.SnapshotGuid),
        snapshotDone.IndexFile);

      // GetClient throws if the core has no registered client, e.g. after the core has
      // disconnected.
      launch.GetClient(snapshotIdentity.CoreIdentity).OnSnapshotSaved(descriptor);
    }
  }
}
