/*
 * Attaches the profiler to processes that are already running, chosen by the process options. Run
 * first checks that the process and control options are compatible. It then lists the matching
 * processes and starts one profiling launch per attachable process. A failure on one process is
 * recorded and does not stop the others. ControlSupport then waits while any launch is still
 * running, and all errors are rethrown together at the end. OnConnect gives each connected launch
 * a snapshot getter and, for in-app control, prints service-message hints.
 */
using System;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.dotMemory.Core;
using JetBrains.dotMemory.Profiling.v2;
using JetBrains.Lifetimes;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Model.Interface.Workspace;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Configuration.Options;


namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  [UsedImplicitly]
  public sealed class AttachCommand : ProfilingCommand
  {
    [NotNull] private readonly IConsole myConsole;
    [NotNull] private readonly UserInterface myUserInterface;
    [NotNull] private readonly ProcessSupport myProcessSupport;
    [NotNull] private readonly ControlSupport myControlSupport;
    [NotNull] private readonly AttachOptions myOptions;

    public AttachCommand(
      Lifetime lifetime,
      [NotNull] IConsole console,
      [NotNull] UserInterface userInterface,
      [NotNull] IProfilingLauncher launcher,
      [NotNull] IWorkspaceBuilder workspaceBuilder,
      [NotNull] ProcessSupport processSupport,
      [NotNull] ControlSupport controlSupport,
      [NotNull] AttachOptions options)
      : base(lifetime, launcher, workspaceBuilder)
    {
      myUserInterface = userInterface ?? throw new ArgumentNullException(nameof(userInterface));
      myConsole = console ?? throw new ArgumentNullException(nameof(console));
      myProcessSupport = processSupport ?? throw new ArgumentNullException(nameof(processSupport));
      myControlSupport = controlSupport ?? throw new ArgumentNullException(nameof(controlSupport));
      myOptions = options ?? throw new ArgumentNullException(nameof(options));
    }

    public override void Run()
    {
      myProcessSupport.EnsureCompatibility(myOptions.ProcessOptions);
      // Control compatibility depends on whether elevation to admin was requested, so the process
      // options must be checked and read first.
      myControlSupport.EnsureCompatibility(myOptions.ControlOptions, myOptions.ProcessOptions.ElevationOptions.IsElevateToAdmin);

      var processInfos = myProcessSupport.GetProcesses(myOptions.ProcessOptions);
      myUserInterface.WriteProcessesInfo(processInfos);

      var launches = new System.Collections.Generic.List<IProfilingLaunch>();
      var attachables = myProcessSupport.GetAttachables(processInfos);

      // Each collected error is also echoed right away to the console as an indented line.
      var exceptionAggregator = new ExceptionAggregator(e => myConsole.Error($"  {e.Message}"));

      foreach ( var attachable in attachables )
      {
        // Try records the exception and moves on, so one failed attach leaves the other
        // attachables to be attempted.
        exceptionAggregator.Try(() => {
          var configuration = myProcessSupport.GetConfiguration(attachable);
          myOptions.ApplyTo(configuration);
          // No cancellation token is passed, so a launch once started ends only by finishing or
          // through Close.
          var launch = RunProfiler(CancellationToken.None, configuration);
          launches.Add(launch);
        });
      }

      // IsRunning is the wait condition and also prunes the list. Close is passed as the shutdown
      // action for the launches still in the list.
      myControlSupport.Await(myOptions.ControlOptions, () => IsRunning(launches, exceptionAggregator), () => Close(launches));
      // This runs after waiting, so errors from both starting and running are reported together.
      exceptionAggregator.ThrowIfAny();
    }

    protected override IProfilingClient OnConnect(IProfilerCore core, IProfilingLaunch launch, ProfileConfiguration configuration)
    {
      // Hints are printed only when the profiler is controlled from inside the app. They show the
      // process id and the "force-gc" and "get-snapshot" commands.
      if (configuration.CoreOptions.ControlKind == ControlKind.EmbeddedInApp)
      {
        new Internals.ServiceMessageHints(core.ProcessId)
          .Add("force-gc", "to force garbage collection")
          .Add("get-snapshot", "to get a memory snapshot")
          .WriteTo(myConsole);
      }

      return myControlSupport.CreateSnapshotGetter(myOptions.ControlOptions, core, launch);
    }


    /// <summary>
    /// Removes finished launches and passes their exceptions to the aggregator. It returns true
    /// while at least one launch is still running.
    /// </summary>
    private static bool IsRunning(
      System.Collections.Generic.IList<IProfilingLaunch> launches,
      ExceptionAggregator exceptionAggregator)
    {
      // The loop walks backwards so that RemoveAt does not shift entries not yet visited. With
      // three launches where index 1 has finished, indices 2, 1 and 0 are checked and only index 1
      // is removed.
      for (var i = launches.Count - 1; i >= 0; --i)
      {
        var launch = launches[i];
        if (launch.IsFinished)
        {
          if (launch.Exception != null)
            exceptionAggregator.Catch(launch.Exception);
          launches.RemoveAt(i);
        }
      }

      return launches.Count > 0;
    }


    /// <summary>
    /// Closes only the launches IsRunning has not yet removed, that is, the ones still unfinished.
    /// </summary>
    private static void Close(System.Collections.Generic.IEnumerable<IProfilingLaunch> launches)
    {
      foreach (var launch in launches)
      {
        launch.Close();
      }
    }
  }
}
