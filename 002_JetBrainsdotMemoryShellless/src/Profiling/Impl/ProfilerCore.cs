/*
 * Wraps a memory-profiler core and runs its control commands (dump, forced GC, allocation
 * switching, detach) on a dedicated thread. Callers enqueue commands through the TryEnqueue
 * methods, which drop duplicates and wake the pump. The pump executes the command at the head of
 * the queue only while the core reports ProfilingEnabled, and it retries a failing command on
 * later wake-ups. The thread starts with the lifetime passed in and is cancelled and joined when
 * that lifetime ends; the loop also stops once the core is closed. An abnormal close triggers the
 * configured close way and, if that fails, a kill and an OnError notification.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Common.MemoryMappedStorage;
using JetBrains.Common.Util;
using JetBrains.dotMemory.Dal.Interface;
using JetBrains.dotMemory.Dal.Profiling;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Profile;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory.Profiling.v2.Impl
{
  public sealed class ProfilerCore : IProfilerCore
  {
    private static readonly ILogger ourLogger = Logger.GetLogger<ProfilerCore>();

    private readonly IMemoryCoreHostProfile myCore;
    private readonly CoreCloseWay myCloseWay;
    /// <summary>
    /// Pending commands shared between callers and the pump thread; guarded by myMutex, and each
    /// command appears at most once.
    /// </summary>
    private readonly Queue<PendingCommand> myCommandsQueue = new Queue<PendingCommand>();
    /// <summary>
    /// Auto-reset event that wakes the pump early; without it the pump still polls every 200 ms.
    /// </summary>
    private readonly EventWaitHandle myAwakeEvent = new AutoResetEvent(false);
    private readonly object myMutex = new object();

    public ProfilerCore(
      [NotNull] IMemoryCoreHostProfile core,
      Lifetime lifetime,
      CoreCloseWay closeWay)
    {
      if (core == null)
        throw new ArgumentNullException("core");
      
      myCore = core;
      Lifetime = lifetime;
      myCloseWay = closeWay;
      ProfilingSessionId = new ProfilingSessionId(myCore.CoreIdentity.CoreGuid);


      var cancellationTokenSource = new CancellationTokenSource();
      var thread = new Thread(PumpCommands);
      // When the lifetime ends, cancellation is signalled and the event is set so the pump leaves
      // its wait at once, and Join blocks until the thread has exited.
      Lifetime.Bracket(
        () => thread.Start(cancellationTokenSource.Token),
        () =>
          {
            cancellationTokenSource.Cancel();
            myAwakeEvent.Set();
            thread.Join();
          });

      myCore.MemoryState.Change.Advise(
        Lifetime,
        args =>
          {
            // Wakes the pump on each real state change, so a command waiting for ProfilingEnabled,
            // or a close, is noticed without waiting for the timeout.
            if (args.HasNew && args.New != CoreHostProfileStates.Created && args.New != CoreHostProfileStates.Initialized)
              myAwakeEvent.Set();
          });
    }

    public void OpenStreaming(Lifetime launchLifetime, FileSystemPath workspaceRootFolder)
    {
      var streamResult = myCore.TakeStreaming();
      if (streamResult == null)
        throw new InvalidOperationException("Internal inconsistency: streaming unavailable.");


      // The handle from the core is needed only to open the storage and is disposed right after;
      // the storage itself is bound to launchLifetime.
      using (var streamHandle = streamResult.Item1)
        Streaming = MemoryMappedStorageFactory.OpenRead(launchLifetime, streamHandle, 0L);

      StreamingPath = streamResult.Item2;
      // Relative to the workspace root; for example, root C:\ws and stream C:\ws\s\a.dat give
      // s\a.dat.
      StreamingFile = StreamingPath.MakeRelativeTo(workspaceRootFolder);
    }

    public Lifetime Lifetime { get; }

    public int ProcessId
    {
      get { return myCore.ProfileeProcessInfo.ProcessId; }
    }

    public RuntimeInfo Runtime
    {
      get { return myCore.ProfileeProcessInfo.Runtime; }
    }

    public string Executable
    {
      get { return myCore.ProfileeProcessInfo.Executable; }
    }

    public string CommandLine
    {
      get { return myCore.ProfileeProcessInfo.CommandLine; }
    }

    public IReadonlyMemoryMappedStorage Streaming { get; private set; }

    public FileSystemPath StreamingPath { get; private set; }

    public RelativePath StreamingFile { get; private set; }

    public ProfilingSessionId ProfilingSessionId { get; }

    public bool IsAllocationsSupported
    {
      // Only the pre-emptive NotSupported state rules allocations out; any other state counts as
      // supported.
      get { return myCore.AllocationsState.Value != SwitchCoreHostProfileStates.NotSupportedPreEmptive; }
    }

    public bool TryEnqueueDump()
    {
      return TryEnqueue(PendingCommand.Dump);
    }

    public bool TryEnqueueForceGc()
    {
      return TryEnqueue(PendingCommand.ForceGc);
    }

    public bool TryEnqueueEnableAllocations()
    {
      return TryEnqueue(PendingCommand.EnableAllocations);
    }

    public bool TryEnqueueDisableAllocations()
    {
      return TryEnqueue(PendingCommand.DisableAllocations);
    }

    private bool TryEnqueue(PendingCommand command)
    {
      EnsureSupported();

      lock (myMutex)
      {
        // Duplicate check: a Dump request while a Dump is still queued returns false and adds
        // nothing.
        if (myCommandsQueue.Contains(command))
        {
          ourLogger.Verbose("{0}: already in queue, skipped", command);
          return false;
        }

        ourLogger.Verbose("{0}: enqueued", command);
        myCommandsQueue.Enqueue(command);
        myAwakeEvent.Set();
        return true;
      }
    }

    public void Close()
    {
      // Non-detach close ways close the core at once. A detach goes through the queue, so it runs
      // on the pump thread after earlier commands and only while profiling is enabled. Because
      // TryEnqueue first runs EnsureSupported, a detach throws NotSupportedException when
      // profiling is disabled.
      if (myCloseWay != CoreCloseWay.Detach)
        myCore.Close(myCloseWay);
      else
        TryEnqueue(PendingCommand.Detach);
    }

    public event Action<Exception> OnError;

    private enum PendingCommand
    {
      Dump,
      ForceGc,
      Detach,
      EnableAllocations,
      DisableAllocations
    }

    private void EnsureSupported()
    {
      if (myCore.MemoryState.Value == CoreHostProfileStates.ProfilingDisabled)
        throw new NotSupportedException("Operation not supported. Probably, profiler controlled via API.");
    }

    private void PumpCommands(object obj)
    {
      ourLogger.Verbose("Commands loop started.");

      var cancellationToken = (CancellationToken)obj;
      var state = myCore.MemoryState.Value;
      // Runs until cancellation or until the core reaches a closed state, either normal or
      // abnormal.
      while (!cancellationToken.IsCancellationRequested && (state != CoreHostProfileStates.ClosedNormally && state != CoreHostProfileStates.ClosedAbnormally))
      {
        lock (myMutex)
        {
          if (state == CoreHostProfileStates.ProfilingEnabled && myCommandsQueue.Count > 0)
          {
            try
            {
              // Peek rather than Dequeue: the command leaves the queue only after it ran without
              // throwing, so a failure leaves it at the head for the next pass.
              var command = myCommandsQueue.Peek();
              ourLogger.Verbose("Trying to execute command `{0}`...", command);
              switch (command)
              {
              case PendingCommand.Dump:
                  myCore.Dump();
                  break;
              case PendingCommand.ForceGc:
                  myCore.ForceGc();
                  break;
              case PendingCommand.Detach:
                  myCore.Close(myCloseWay);
                  break;
              case PendingCommand.EnableAllocations:
                // NOTE: Allocations state MUST be taken right before enabling.
                  if (myCore.AllocationsState.Value != SwitchCoreHostProfileStates.Enabled)
                    myCore.EnableAllocations();
                  break;
              case PendingCommand.DisableAllocations:
                // NOTE: Allocations state MUST be taken right before disabling.
                  if (myCore.AllocationsState.Value != SwitchCoreHostProfileStates.Disabled)
                    myCore.DisableAllocations();
                  break;
              }

              myCommandsQueue.Dequeue();
              ourLogger.Verbose("...successfully. Command removed from queue.");
            }
            catch (Exception ex)
            {
              ourLogger.Verbose("...failed. Command stay in queue. {0}", ex.Message);
            }
          }
        }

        // Waits for an enqueue, a state change or the end of the lifetime, but at most 200 ms,
        // then re-reads the state for the loop test.
        myAwakeEvent.WaitOne(TimeSpan.FromMilliseconds(200));
        state = myCore.MemoryState.Value;
      }

      ourLogger.Verbose("Commands loop finished with last state = {0}", state);

      // A normal close, or a stop by cancellation, needs no recovery.
      if (state != CoreHostProfileStates.ClosedAbnormally)
        return;

      try
      {
        ourLogger.Warn("Profiler fell into error state. Trying close way '{0}'...", myCloseWay);
        // First tries the configured close way, and success ends here. Otherwise the process is
        // killed and subscribers are told that the profiler could not detach.
        if (myCore.CanClose(myCloseWay) && myCore.Close(myCloseWay))
          return;

        ourLogger.Warn("...unsuccessful. Trying the last way '{0}'...", CoreCloseWay.Kill);
        myCore.Close(CoreCloseWay.Kill);
        OnError.Raise(new InvalidOperationException("Unable to detach profiler gracefully. To be able to profile this application again you must restart it."));
      }
      catch (Exception e)
      {
        ourLogger.Error(e, "Unable to close profiler core.");
      }
    }
  }
}
