/*
 * Shared base for every "start" profiling command: it builds a profile configuration, announces
 * the command, launches the profiler and then waits until the launch ends. Run calls the virtual
 * steps in a fixed order: GetConfiguration, then FormatTitle, then the profiler run, then
 * ControlSupport.Await. Derived commands rely on that order, for example by caching lookups in
 * GetConfiguration that FormatTitle reuses. OnReady and OnConnect are overrides that
 * ProfilingCommand invokes during the launch. OnConnect either prints service-message hints or
 * leaves control to the configured control options.
 */
using System;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.dotMemory.ConsoleRunner.Commands.Internals;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Model.Interface.Workspace;
using JetBrains.dotMemory.Profiling;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.dotMemory.Profiling.v2;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Windows.HostParameters;
using JetBrains.Profiler.Windows.Info;
using JetBrains.Profiler.Windows.Options;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  public abstract class StartCommandBase<TOptions> : ProfilingCommand where TOptions : StartAnyOptions
  {
    protected readonly ILogger Logger;
    protected readonly IConsole Console;
    protected readonly TOptions Options;

    [NotNull] private readonly ControlSupport myControlSupport;

    protected abstract string FormatTitle();

    protected StartCommandBase(Lifetime lifetime, [NotNull] IConsole console, [NotNull] IProfilingLauncher launcher,
      [NotNull] IWorkspaceBuilder workspaceBuilder, [NotNull] ControlSupport controlSupport, [NotNull] TOptions options)
      : base(lifetime, launcher, workspaceBuilder)
    {
      Logger = JetBrains.Util.Logging.Logger.GetLogger(GetType());

      Console = console ?? throw new ArgumentNullException(nameof(console));
      myControlSupport = controlSupport ?? throw new ArgumentNullException(nameof(controlSupport));
      if (options == null) throw new ArgumentNullException(nameof(options));
      Options = options;
    }

    public override void Run()
    {
      // The configuration is built before the title is printed, so a failing lookup in a derived
      // override aborts the command before anything is announced.
      var configuration = GetConfiguration();

      Console.Info(FormatTitle());

      var cancellationSource = new CancellationTokenSource();
      // Ctrl+C only requests cancellation through the token passed to RunProfiler. It does not end
      // this process directly.
      void OnCancelKeyPress(object _, ConsoleCancelEventArgs __)
      {
        Console.Info("Cancelling...");
        cancellationSource.Cancel();
      }

      IProfilingLaunch launch;
      Console.CancelKeyPress += OnCancelKeyPress;
      try
      {
        launch = RunProfiler(cancellationSource.Token, configuration);
      }
      finally
      {
        // The handler is detached as soon as RunProfiler returns or throws. After that, Ctrl+C no
        // longer goes to this handler.
        Console.CancelKeyPress -= OnCancelKeyPress;
      }

      // Blocks according to the control options while the launch is unfinished. The close callback
      // lets the control mode end the launch itself.
      myControlSupport.Await(Options.ControlOptions, () => !launch.IsFinished, () => launch.Close());

      // A failure recorded on the launch surfaces only after waiting is over, as the exception of
      // Run.
      if (launch.Exception != null)
        throw launch.Exception;
    }

    protected override void OnReady()
    {
      Console.Info("");
      Console.Info("The profiler is running.");
    }

    protected override IProfilingClient OnConnect(IProfilerCore core, IProfilingLaunch launch, ProfileConfiguration configuration)
    {
      if (configuration.CoreOptions.ControlKind == JetBrains.Profiler.Configuration.Options.ControlKind.None)
      {
        // With no control channel, the user drives the session through service messages, so the
        // commands are printed together with the process id.
        var hints = new ServiceMessageHints(core.ProcessId)
          .Add("force-gc", "to force garbage collection")
          .Add("get-snapshot", "to get a memory snapshot");
        // The cast holds because GetConfiguration seeds Info with a MemoryInfo. The allocation
        // toggles are offered only when allocation collection is enabled at all.
        if (((MemoryInfo) configuration.Info).CollectAllocations != Collect.Nothing)
        {
          hints
            .Add("collect-allocations-on", "to collect full memory allocation data (instead of sampled data)")
            .Add("collect-allocations-off", "to collect sampled memory allocation data (instead of full data)");
        }

        hints.WriteTo(Console);
      }

      return myControlSupport.CreateSnapshotGetter(Options.ControlOptions, core, launch);
    }

    protected virtual ProfileConfiguration GetConfiguration()
    {
      // Defaults are set first so that Options.ApplyTo can override any of them, including
      // CollectFinalizers. Derived overrides cast configuration.Argument after this returns, so by
      // then it must already hold the matching argument type.
      var configuration = new ProfileConfiguration
      {
        HostParameters = new LocalHostParameters(),
        HostOptions = new HostOptions(),
        CoreOptions = new CoreOptions(),
        Info = new MemoryInfo
        {
          CollectFinalizers = true
        }
      };

      Options.ApplyTo(configuration);

      return configuration;
    }
  }
}
