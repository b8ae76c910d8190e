/*
 * Attaches to one or more running processes in turn and takes a snapshot of each. Run resolves the
 * target processes from the process options and prints them. For each attachable runtime it builds
 * a profile configuration, applies the command's options and starts the profiler through the base
 * command. OnConnect supplies an AutoSnapshotGetter as the client for a connected core. Failures
 * are collected per process and rethrown together at the end, so one failing process does not stop
 * the rest from being profiled.
 */
using System;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.dotMemory.Core;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.ConsoleRunner.ServiceMessages;
using JetBrains.dotMemory.Model.Interface.Conversion.Profiler;
using JetBrains.dotMemory.Model.Interface.Workspace;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.dotMemory.Profiling.v2;
using JetBrains.dotMemory.ConsoleRunner.Commands.Internals;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Configuration;
using JetBrains.Threading;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  public sealed class GetSnapshotCommand : ProfilingCommand
  {
    private readonly IConsole myConsole;
    private readonly UserInterface myUserInterface;
    private readonly IMessagingService myMessagingService;
    private readonly Func < ISnapshotConverter > myConverterFactory;
    private readonly ProcessSupport myProcessSupport;
    private readonly GetSnapshotOptions myOptions;

    public GetSnapshotCommand(Lifetime lifetime,
                              [NotNull] IConsole console,
                              [NotNull] UserInterface userInterface,
                              [NotNull] IProfilingLauncher launcher,
                              [NotNull] IWorkspaceBuilder workspaceBuilder,
                              [NotNull] IMessagingService messagingService,
                              [NotNull] Func < ISnapshotConverter > converterFactory,
                              [NotNull] ProcessSupport processSupport,
                              [NotNull] GetSnapshotOptions options)
      : base(lifetime, launcher, workspaceBuilder)
    {
      myConsole = console ?? throw new ArgumentNullException(nameof(console));
      myMessagingService = messagingService ?? throw new ArgumentNullException(nameof(messagingService));
      myConverterFactory = converterFactory ?? throw new ArgumentNullException(nameof(converterFactory));
      myProcessSupport = processSupport ?? throw new ArgumentNullException(nameof(processSupport));
      myOptions = options ?? throw new ArgumentNullException(nameof(options));
      myUserInterface = userInterface ?? throw new ArgumentNullException(nameof(userInterface));
    }

    public override void Run()
    {
      myProcessSupport.EnsureCompatibility(myOptions.ProcessOptions);

      var processInfos = myProcessSupport.GetProcesses(myOptions.ProcessOptions);
      myUserInterface.WriteProcessesInfo(processInfos);
      var attachables = myProcessSupport.GetAttachables(processInfos);

      // Set by Ctrl-C while a process is being profiled. The current launch still runs to
      // completion, and the loop stops before attaching to the next process; after the last
      // process the flag has no visible effect.
      bool cancelled = false;
      // Each caught error is printed at once, indented by two spaces; ThrowIfAny at the end
      // rethrows whatever was collected.
      ExceptionAggregator exceptionAggregator = new ExceptionAggregator(e => myConsole.Error("  {0}", e.Message));

      foreach (var attachable in attachables)
      {
        if (cancelled)
        {
          myConsole.Info("Cancelled.");
          break;
        }

        myConsole.Info("Attaching to [{0}] {1} runtime...", attachable.ProcessId, attachable.ProcessName);

        // An error thrown anywhere in this block is collected instead of aborting the loop over
        // attachables.
        exceptionAggregator.Try(() =>
                                {
                                  ProfileConfiguration configuration = myProcessSupport.GetConfiguration(attachable);
                                  myOptions.ApplyTo(configuration);

                                  IProfilingLaunch launch = RunProfiler(CancellationToken.None, configuration);

                                  ConsoleCancelEventHandler cancelHandler = (_, __) => cancelled = true;

                                  myConsole.CancelKeyPress += cancelHandler;
                                  // Pumps the dispatcher with no time limit until the launch
                                  // reports that it has finished.
                                  JetDispatcher.Run(() => !launch.IsFinished, TimeSpan.MaxValue);

                                  // A launch can finish with a stored exception instead of
                                  // throwing one; that exception is collected the same way as a
                                  // thrown one.
                                  if (launch.Exception != null)
                                    exceptionAggregator.Catch(launch.Exception);

                                  myConsole.CancelKeyPress -= cancelHandler;
                                });
        myConsole.Info("");
      }

      exceptionAggregator.ThrowIfAny();
    }

    /// <summary>
    /// Builds the client for a connected profiler core. Each call takes a new converter from the
    /// factory; the configuration argument is ignored.
    /// </summary>
    protected override IProfilingClient OnConnect(IProfilerCore core,
                                                  IProfilingLaunch launch,
                                                  ProfileConfiguration _)
    {
      return new AutoSnapshotGetter(
                                    myConsole,
                                    WorkspaceBuilder,
                                    myMessagingService,
                                    myConverterFactory(),
                                    core,
                                    launch);
    }
  }
}
