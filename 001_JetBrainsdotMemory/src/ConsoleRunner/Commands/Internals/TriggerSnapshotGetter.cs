/*
 * Takes memory snapshots of a profiled process in two ways: when the triggers built from the
 * command-line options fire, and when service messages for this process arrive (get-snapshot,
 * force GC, enable or disable allocations). The constructor subscribes the message handlers for
 * the profiler core's lifetime, builds the triggers and activates them, then sends a connected
 * message. A snapshot request first asks the profiler core to queue a dump. Only if the core
 * accepts is a name added to a concurrent queue, so queued names stay in step with accepted dumps.
 * NextSnapshotName hands those names out in FIFO order.
 */
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Common.Util.DataPipes;
using JetBrains.CommandLine.Interop.ServiceMessages;
using JetBrains.dotMemory.Core.CommandLine;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Model.Interface.Workspace;
using JetBrains.dotMemory.ConsoleRunner.ServiceMessages;
using JetBrains.dotMemory.Model.Interface.Conversion.Profiler;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.dotMemory.Profiling.v2;
using JetBrains.dotMemory.Profiling.Triggers;
using JetBrains.dotMemory.Profiling.Triggers.Impl;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;
using JetBrains.Util.Logging;
using IConsole = JetBrains.dotMemory.Shellless.ConsoleUtils.IConsole;

namespace JetBrains.dotMemory.ConsoleRunner.Commands.Internals
{
  public sealed class TriggerSnapshotGetter : SnapshotGetterBase
  {
    [NotNull] private readonly IConsole myConsole;
    /// <summary>
    /// Holds one name per accepted dump. Trigger-fired snapshots get an empty string, and
    /// message-requested ones get the requested name, truncated if needed. Trigger callbacks, the
    /// delay timer and message handlers may run on different threads, hence the concurrent queue.
    /// </summary>
    [NotNull] private readonly ConcurrentQueue<string> mySnapshotNames = new();
    /// <summary>
    /// Longer names from get-snapshot messages are cut to this many characters.
    /// </summary>
    public const int MaxSnapshotNameLength = 50;

    public TriggerSnapshotGetter([NotNull] IConsole console,
      [NotNull] IWorkspaceBuilder workspaceBuilder,
      [NotNull] IMessagingService messagingService,
      [NotNull] ISnapshotConverter converter,
      [NotNull] IProfilerCore profilerCore,
      [NotNull] IProfilingLaunch profilingLaunch,
      [NotNull] TriggerBuilder triggerBuilder,
      [NotNull] TriggersOptions options, 
      [NotNull] IOptionFormatter optionFormatter) 
      : base(console, workspaceBuilder, messagingService, converter, profilerCore, profilingLaunch, false)
    {
      if (triggerBuilder == null)
        throw new ArgumentNullException(nameof(triggerBuilder));

      if (optionFormatter == null)
        throw new ArgumentNullException(nameof(optionFormatter));

      myConsole = console;

      // Bracket subscribes the handlers now and unsubscribes them when the profiler core's
      // lifetime terminates, so no handler runs after the session ends.
      profilerCore.Lifetime.Bracket(
        () => {
          messagingService.OnGetSnapshot += OnGetSnapshotMessage;
          messagingService.OnForceGc += OnForceGcMessage;
          messagingService.OnEnableAllocations += OnEnableAllocationsMessage;
          messagingService.OnDisableAllocations += OnDisableAllocationsMessage;
        },
        () => {
          messagingService.OnGetSnapshot -= OnGetSnapshotMessage;
          messagingService.OnForceGc -= OnForceGcMessage;
          messagingService.OnEnableAllocations -= OnEnableAllocationsMessage;
          messagingService.OnDisableAllocations -= OnDisableAllocationsMessage;
        });

      CreateTrigger(options, profilerCore, triggerBuilder, optionFormatter);

      messagingService.Send(new ConnectedServiceMessage(ProcessId, ProcessName));
    }

    private void CreateTrigger(TriggersOptions triggersOptions, IProfilerCore core, TriggerBuilder triggerBuilder, IOptionFormatter optionFormatter)
    {
      // With no trigger specs, no trigger is built, and snapshots come only from service messages.
      if (triggersOptions.TriggerSpecs.IsEmpty())
        return;

      myConsole.Info("Creating triggers...");

      triggerBuilder.BeginConstruction();

      // The dynamic cast makes overload resolution happen at run time on the spec's actual type. A
      // spec type with no matching CreateTriggerBySpec overload throws a runtime binder exception.
      foreach (var triggerSpec in triggersOptions.TriggerSpecs)
        CreateTriggerBySpec((dynamic)triggerSpec, triggerBuilder);

      // Caps how many times the trigger fires. On reaching the cap the trigger's state becomes
      // LimitReached, which the subscription below reports.
      triggerBuilder.WithFiresLimit(triggersOptions.MaxSnapshots);

      var format = "  [PID:{1}] Snapshots limit: {0}";
      // Placeholder {0} is the limit and {1} is the PID. For limit 5 and PID 1234 the message
      // reads "  [PID:1234] Snapshots limit: 5. Use <option name> to override."; any other limit
      // gets no hint.
      if (triggersOptions.MaxSnapshots == 5)
        format += ". Use " + optionFormatter.FormatName<TriggersOptions, int>(x => x.MaxSnapshots) + " to override.";
      myConsole.Info(format, triggersOptions.MaxSnapshots, core.ProcessId);

      // TryGetSnapshot is the callback each firing runs, and its result tells the trigger whether
      // the snapshot was actually started.
      var trigger = triggerBuilder.EndConstruction(core.Lifetime, TryGetSnapshot);
      trigger.State.Subscribe(
        core.Lifetime,
        s => s == TriggerState.LimitReached,
        OnSnapshotsLimitReached);

      // A zero delay activates at once. Otherwise a one-shot timer activates later: due time in
      // milliseconds (30 s gives 30000), period Infinite. The timer is registered with the
      // lifetime so it is released when the lifetime terminates.
      if (triggersOptions.Delay == TimeSpan.Zero)
      {
        trigger.Activate();
      }
      else
      {
        myConsole.Info("  ...triggers activate in {0}", triggersOptions.Delay);
        core.Lifetime.OnTermination(new Timer(_ => {
          trigger.Activate();
          myConsole.Info("  Triggers activated.");
        }, null, (long)triggersOptions.Delay.TotalMilliseconds, Timeout.Infinite));
      }
    }

    protected override string NextSnapshotName()
    {
      // Returns null when no name is queued.
      return mySnapshotNames.TryDequeue(out var name) ? name : null;
    }

    [UsedImplicitly]
    private void CreateTriggerBySpec(
      [NotNull] TriggersOptions.OnActivationTriggerSpec activationSpec, 
      [NotNull] TriggerBuilder triggerBuilder)
    {
      myConsole.Info("  TRIGGER: on profiler activation");
      triggerBuilder.OnActivation();
    }

    [UsedImplicitly]
    private void CreateTriggerBySpec(
      [NotNull] TriggersOptions.TimerTriggerSpec timerSpec, 
      [NotNull] TriggerBuilder triggerBuilder)
    {
      myConsole.Info("  TRIGGER: by timer in {0}", timerSpec.Interval);
      triggerBuilder.OnTimer(timerSpec.Interval);
    }

    [UsedImplicitly]
    private void CreateTriggerBySpec(
      [NotNull] TriggersOptions.MemoryIncreaseTriggerSpec memIncSpec, 
      [NotNull] TriggerBuilder triggerBuilder)
    {
      var threshold = memIncSpec.Threshold;
      var baseline = memIncSpec.Baseline;

      // Percent thresholds go to the percent overload, and KB, MB and GB thresholds all go to the
      // byte-based overload via threshold.Bytes. Any other unit throws, which stops trigger
      // construction.
      switch (threshold.Units)
      {
        case MemoryThreshold.MeasureUnits.Percent:
          triggerBuilder.OnMemoryIncreasedPercents((long)threshold.Value, baseline.Bytes);
          break;

        case MemoryThreshold.MeasureUnits.KB:
        case MemoryThreshold.MeasureUnits.MB:
        case MemoryThreshold.MeasureUnits.GB:
          triggerBuilder.OnMemoryIncreasedAbsolute(threshold.Bytes, baseline.Bytes);
          break;

        default:
          throw new NotSupportedException("Unsupported measure units: " + threshold.Units);
      }

      var builder = new System.Text.StringBuilder();
      builder.AppendFormat("  TRIGGER: when memory consumption increased on {0}", threshold);

      // The baseline is shown only when it is positive.
      if (baseline.Bytes > 0)
        builder.AppendFormat(", baseline {0}", baseline);

      myConsole.Info(builder.ToString());
    }

    [UsedImplicitly]
    private void CreateTriggerBySpec(
      [NotNull] TriggersOptions.MemoryLimitTriggerSpec memLimitSpec, 
      [NotNull] TriggerBuilder triggerBuilder)
    {
      var limit = memLimitSpec.Limit;
      triggerBuilder.OnMemoryLimitExceeded(limit.Bytes);
      myConsole.Info("  TRIGGER: when memory consumption exceeds limit {0}", limit);
    }

    /// <summary>
    /// The filter passes only the LimitReached state. Message handlers keep working after the
    /// trigger limit, so a manual get-snapshot still succeeds, as the message says.
    /// </summary>
    private void OnSnapshotsLimitReached(TriggerState newState)
    {
      Console.Info(
        "  [PID:{0}] Trigger snapshots limit is exceeded, but you still can get snapshot by writing ##dotMemory[\"get-snapshot\", {{pid:{0}}}] to stdin.",
        ProfilerCore.ProcessId);
    }

    private bool TryGetSnapshot()
    {
      // A false result means the core refused the dump because one is already running. Nothing is
      // enqueued, so the name queue stays aligned with real dumps.
      if (!ProfilerCore.TryEnqueueDump())
      {
        Console.Info("  [PID:{0}] TRIGGER SKIPPED: Previous snapshot is in progress...", ProfilerCore.ProcessId);
        return false;
      }

      Console.Info("  [PID:{0}] TRIGGER FIRED: Getting snapshot...", ProfilerCore.ProcessId);

      // Trigger-fired snapshots carry no user name.
      mySnapshotNames.Enqueue(String.Empty);

      return true;
    }

    private void OnGetSnapshotMessage([NotNull] Event<GetSnapshotServiceMessage> evt)
    {
      ourLogger.Catch(
        () => {
          // The check returns only when the message names a different process. A null ProcessId
          // makes the expression null, which is not equal to false, so a message without a PID is
          // handled by every getter that receives it.
          if (evt.Message.ProcessId?.Equals(ProfilerCore.ProcessId) == false)
            return;

          InfoMessageReceived(evt.Message);

          // Marking happens only after the PID check, so messages for other processes are left
          // unmarked.
          evt.MarkHandled();

          // A null name becomes empty, matching trigger-fired snapshots. A 60-character name is
          // cut to its first 50.
          var name = evt.Message.Name ?? String.Empty;
          if (name.Length > MaxSnapshotNameLength)
          {
            name = name.Substring(0, MaxSnapshotNameLength);
            Console.Info("  Specified snapshot name too long. Truncated to '{0}'", name);
          }

          // The name is enqueued only after the core accepts the dump.
          if (ProfilerCore.TryEnqueueDump())
          {
            mySnapshotNames.Enqueue(name);
            Console.Info("  [PID:{0}] Getting snapshot...", ProfilerCore.ProcessId);
          }
          else
            InfoOperationInProgress();
        });
    }

    private void OnForceGcMessage([NotNull] Event<ForceGcServiceMessage> evt)
    {
      ourLogger.Catch(
        () => {
          if (evt.Message.ProcessId?.Equals(ProfilerCore.ProcessId) == false)
            return;

          InfoMessageReceived(evt.Message);

          evt.MarkHandled();

          // A refused GC request is reported as skipped, the same as a busy snapshot.
          if (ProfilerCore.TryEnqueueForceGc())
            Console.Info("  [PID:{0}] GC Forced", ProfilerCore.ProcessId);
          else
            InfoOperationInProgress();
        });
    }

    private void OnEnableAllocationsMessage([NotNull] Event<EnableAllocationsServiceMessage> evt)
    {
      ourLogger.Catch(
        () => {
          if (evt.Message.ProcessId?.Equals(ProfilerCore.ProcessId) == false)
            return;

          InfoMessageReceived(evt.Message);

          evt.MarkHandled();

          // The message counts as handled even when allocation collection is unsupported, and only
          // a warning is printed.
          if (!ProfilerCore.IsAllocationsSupported)
          {
            WarnOperationNotSupported();
            return;
          }

          if (ProfilerCore.TryEnqueueEnableAllocations())
            Console.Info("  [PID:{0}] Collect Allocations Turned ON", ProfilerCore.ProcessId);
          else
            InfoOperationInProgress();
        });
    }

    private void OnDisableAllocationsMessage([NotNull] Event<DisableAllocationsServiceMessage> evt)
    {
      ourLogger.Catch(
        () => {
          if (evt.Message.ProcessId?.Equals(ProfilerCore.ProcessId) == false)
            return;

          InfoMessageReceived(evt.Message);

          evt.MarkHandled();

          // Same support check as enabling. An unsupported profiler gets a warning and no request
          // is sent.
          if (!ProfilerCore.IsAllocationsSupported)
          {
            WarnOperationNotSupported();
            return;
          }

          if (ProfilerCore.TryEnqueueDisableAllocations())
            Console.Info("  [PID:{0}] Collect Allocations Turned OFF", ProfilerCore.ProcessId);
          else
            InfoOperationInProgress();
        });
    }

    private void InfoMessageReceived([NotNull] AbstractServiceMessage message)
    {
      Console.Info("  [PID:{0}] MESSAGE RECEIVED: {1}", ProfilerCore.ProcessId, message);
    }

    private void InfoOperationInProgress()
    {
      Console.Info("  [PID:{0}] Message skipped. Previous operation is in progress...", ProfilerCore.ProcessId);
    }

    private void WarnOperationNotSupported()
    {
      Console.Warn("  [PID:{0}] Operation not supported", ProfilerCore.ProcessId);
    }

    /// <summary>
    /// Each handler body runs inside ourLogger.Catch, so an exception is logged rather than
    /// propagated back into the messaging service's event dispatch.
    /// </summary>
    private static readonly ILogger ourLogger = Logger.GetLogger<TriggerSnapshotGetter>();
  }
}
