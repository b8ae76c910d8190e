/*
 * Runs the console side of a controlled profiling session: it builds the profiling client that
 * takes snapshots, then blocks until the profiled work ends. CreateSnapshotGetter picks an
 * API-driven or a trigger-driven getter from the control spec. Both kinds share the console, the
 * workspace builder and the messaging service, and each gets a fresh converter from the factory.
 * Await pumps the dispatcher while isRunning holds, and turns a stop service message, a Ctrl-C
 * press or an expired timeout into a call to onDisconnect. A confirm-save message switches the
 * shared workspace builder to silent saving, so it changes how the workspace is saved later, not
 * the profiling itself.
 */
using System;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.dotMemory.Core;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.ConsoleRunner.Assembler;
using JetBrains.dotMemory.ConsoleRunner.ServiceMessages;
using JetBrains.dotMemory.Model.Interface.Conversion.Profiler;
using JetBrains.dotMemory.Model.Interface.Workspace;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.dotMemory.Profiling.v2;
using JetBrains.dotMemory.ConsoleRunner.Commands.Internals;
using JetBrains.dotMemory.Profiling.Triggers.Impl;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  public sealed class ControlSupport
  {
    private static readonly ILogger ourLogger = Logger.GetLogger < ControlSupport > ();

    private readonly IConsole myConsole;
    private readonly IWorkspaceBuilder myWorkspaceBuilder;
    private readonly IMessagingService myMessagingService;
    /// <summary>
    /// Invoked once for each getter that is created, so every getter receives its own converter
    /// instance.
    /// </summary>
    private readonly Func<ISnapshotConverter> myConverterFactory;
    private readonly IOptionFormatter myOptionFormatter;
    /// <summary>
    /// Maps a profiler core to a session scope; used to create UserMarksSupport and TriggerBuilder
    /// instances for that core.
    /// </summary>
    private readonly Func<IProfilerCore, ProfilingSessionScope> mySessionScopeFactory;

    public ControlSupport([NotNull] IConsole console,
                          [NotNull] IWorkspaceBuilder workspaceBuilder,
                          [NotNull] IMessagingService messagingService,
                          [NotNull] IOptionFormatter optionFormatter,
                          [NotNull] Func < ISnapshotConverter > converterFactory,
                          [NotNull] Func < IProfilerCore, ProfilingSessionScope > sessionScopeFactory)
    {
      myConsole = console ?? throw new ArgumentNullException(nameof(console));
      myWorkspaceBuilder = workspaceBuilder ?? throw new ArgumentNullException(nameof(workspaceBuilder));
      myMessagingService = messagingService ?? throw new ArgumentNullException(nameof(messagingService));
      myOptionFormatter = optionFormatter ?? throw new ArgumentNullException(nameof(optionFormatter));
      mySessionScopeFactory = sessionScopeFactory ?? throw new ArgumentNullException(nameof(sessionScopeFactory));
      myConverterFactory = converterFactory ?? throw new ArgumentNullException(nameof(converterFactory));
    }

    public void EnsureCompatibility([NotNull] ControlOptions options, bool isElevateToAdmin = false)
    {
    }

    /// <summary>
    /// Blocks until isRunning returns false. The service-message and Ctrl-C handlers are attached
    /// only for the first wait. After a timeout, the disconnect is requested directly, and the
    /// second wait runs with none of those handlers attached.
    /// </summary>
    public void Await([NotNull] ControlOptions controlOptions, [NotNull] Func < bool > isRunning, [NotNull] Action onDisconnect)
    {
      // When the session has already ended there is nothing to wait for: no handlers are
      // registered and nothing is printed.
      if (!isRunning())
        return;

      // Disposing this lifetime runs the unsubscribe half of each bracket below, so every handler
      // is detached before the timeout path further down runs.
      using (var lifetime = new TransientLifetime("Await"))
      {
        // Stop message: exceptions raised inside go through the logger's Catch, so they do not
        // propagate out of the handler. The event is marked handled after the disconnect attempt.
        Action<Event<DisconnectServiceMessage>> onStop = evt =>
                                                         {
                                                           ourLogger.Catch(() =>
                                                                           {
                                                                             myConsole.Info(
                                                                               "MESSAGE RECEIVED: {0}. Stopping profiling...",
                                                                               evt.Message);
                                                                             TryDisconnect(onDisconnect);
                                                                             evt.MarkHandled();
                                                                           });
                                                         };

        // Confirm-save message: only the saving mode changes, and profiling keeps running.
        Action<Event<ConfirmSaveServiceMessage>> onConfirmSave = evt =>
                                                                 ourLogger.Catch(() =>
                                                                                 {
                                                                                   myConsole.Info(
                                                                                     "MESSAGE RECEIVED: {0}. Workspace will be saved on exit.",
                                                                                     evt.Message);
                                                                                   myWorkspaceBuilder.SavingMode =
                                                                                     SavingMode.Silent;
                                                                                   evt.MarkHandled();
                                                                                 });

        if (myMessagingService != null)
        {
          // Subscribes immediately; the unsubscribe action removes the handlers in reverse order
          // when the lifetime ends.
          lifetime.Instance.Bracket(() =>
                                    {
                                      myMessagingService.OnStop += onStop;
                                      myMessagingService.OnConfirmSave += onConfirmSave;
                                    },
                                    () =>
                                    {
                                      myMessagingService.OnConfirmSave -= onConfirmSave;
                                      myMessagingService.OnStop -= onStop;
                                    });

          // Receiving starts only after both handlers are attached, so they are in place before
          // any message is processed.
          myMessagingService.BeginReceive();
        }

        // Ctrl-C goes through TryDisconnect, so a failing disconnect prints an error instead of
        // throwing from the console event.
        ConsoleCancelEventHandler cancelHandler = (_, __) =>
                                                  {
                                                    myConsole.Info("");
                                                    myConsole.Info("Ctrl-C pressed. Stopping profiling...");
                                                    TryDisconnect(onDisconnect);
                                                  };

        lifetime.Instance.Bracket(
                                  () => myConsole.CancelKeyPress += cancelHandler,
                                  () => myConsole.CancelKeyPress -= cancelHandler);

        myConsole.Info("");

        if (controlOptions.Timeout != null)
          myConsole.Info("Profiling timeout: {0}", controlOptions.Timeout);

        myConsole.Info("Press Ctrl-C to stop profiling");
        myConsole.Info("");

        // A null timeout becomes TimeSpan.MaxValue, which means waiting until isRunning turns
        // false.
        JetDispatcher.Run(isRunning, controlOptions.Timeout ?? TimeSpan.MaxValue);
      }

      // If the session is still running once the dispatcher returns, the timeout has elapsed.
      // Otherwise the session ended on its own or through a disconnect.
      if (!isRunning())
        return;

      myConsole.Info("Profiling time {0} expired. Stopping profiling...", controlOptions.Timeout);
      // Called directly rather than through TryDisconnect, so a failure here propagates to the
      // caller.
      onDisconnect();
      // After the disconnect request, waits with no time limit for the session to actually finish.
      JetDispatcher.Run(isRunning, TimeSpan.MaxValue);
    }

    /// <summary>
    /// Creates the user-marks support in the core's session scope before the getter is chosen; the
    /// returned instance is not kept. Any control spec other than API or trigger throws
    /// NotSupportedException.
    /// </summary>
    public IProfilingClient CreateSnapshotGetter([NotNull] ControlOptions controlOptions,
                                                 [NotNull] IProfilerCore core,
                                                 [NotNull] IProfilingLaunch launch)
    {
      mySessionScopeFactory(core).Create<UserMarksSupport>();

      switch (controlOptions.ControlSpec)
      {
      case ControlOptions.ApiControlSpec _:
        return CreateSnapshotGetterBySpec(core, launch);

      case ControlOptions.TriggerControlSpec triggerCtrl:
        return CreateSnapshotGetterBySpec(triggerCtrl, core, launch);

      default:
        throw new NotSupportedException();
      }
    }

    private IProfilingClient CreateSnapshotGetterBySpec(IProfilerCore core, IProfilingLaunch launch)
    {
      return new ApiSnapshotGetter(
                                   myConsole,
                                   myWorkspaceBuilder,
                                   myMessagingService,
                                   myConverterFactory(),
                                   core,
                                   launch);
    }

    /// <summary>
    /// Besides the shared services, the trigger getter receives a TriggerBuilder from the core's
    /// session scope, the configured triggers and the option formatter.
    /// </summary>
    private IProfilingClient CreateSnapshotGetterBySpec(ControlOptions.TriggerControlSpec triggerCtrl,
                                                        IProfilerCore core,
                                                        IProfilingLaunch launch)
    {
      return new TriggerSnapshotGetter(
                                       myConsole,
                                       myWorkspaceBuilder,
                                       myMessagingService,
                                       myConverterFactory(),
                                       core,
                                       launch,
                                       mySessionScopeFactory(core).Create<TriggerBuilder>(),
                                       triggerCtrl.Triggers,
                                       myOptionFormatter);
    }

    /// <summary>
    /// Swallows any exception from onDisconnect after printing its message as a console error, so
    /// the stop-message and Ctrl-C handlers do not throw.
    /// </summary>
    private void TryDisconnect(Action onDisconnect)
    {
      try
      {
        onDisconnect();
      }
      catch (Exception e)
      {
        myConsole.Error(e.Message);
      }
    }
  }
}
