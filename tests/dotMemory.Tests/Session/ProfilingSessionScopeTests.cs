/*
 * Attaches the profiler core to a freshly started Profilee process and checks how a
 * ProfilingSessionScope built on that core runs triggers and user marks. The constructor starts
 * the process and waits for its first output line. It then launches the attach, waits for the
 * core, and registers the console, the Messaging recorder and the workspace root in a parent
 * Builder that the scope resolves from. Each test creates its services from the scope and waits
 * with JetDispatcher.Run for the outcome. Dispose stops the process and waits for the core
 * lifetime to end before deleting the workspace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Armature.Core;
using JetBrains.Application.Threading;
using JetBrains.CommandLine.Interop.ServiceMessages;
using JetBrains.Common.Util;
using JetBrains.dotMemory.ConsoleRunner.Assembler;
using JetBrains.dotMemory.ConsoleRunner.Commands;
using JetBrains.dotMemory.ConsoleRunner.ServiceMessages;
using JetBrains.dotMemory.Core.Structure;
using JetBrains.dotMemory.Dal.Interface.Workspace.Structure;
using JetBrains.dotMemory.Dal.Profiling;
using JetBrains.dotMemory.Profiling.Triggers;
using JetBrains.dotMemory.Profiling.Triggers.Impl;
using JetBrains.dotMemory.Profiling.v2;
using JetBrains.dotMemory.Profiling.v2.Impl;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.Profiler;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.HostParameters;
using JetBrains.Profiler.Windows.Impl;
using JetBrains.Profiler.Windows.Info;
using JetBrains.Profiler.Windows.Options;
using JetBrains.Threading;
using JetBrains.Util;
using Xunit;

namespace JetBrains.dotMemory.Tests.Session
{
  /// <summary>
  /// The session scope's triggers and user marks on a stand-in core attached to a running Profilee.
  /// </summary>
  public sealed class ProfilingSessionScopeTests : IDisposable
  {
    private static readonly string ourProfileeFolder = EndToEnd.EndToEndTest.Folder("ProfileeFolder");
    /// <summary>
    /// Upper bound for each JetDispatcher.Run wait here, so a core that never answers ends the wait
    /// instead of blocking the test run.
    /// </summary>
    private static readonly TimeSpan ourWait = TimeSpan.FromSeconds(20);

    private readonly TransientLifetime myLifetime = new TransientLifetime("Test");
    private readonly FileSystemPath myWorkspace = FileSystemDefinition.CreateTemporaryDirectory();
    private readonly Messaging myMessaging = new Messaging();
    private readonly Process myProfilee;
    private readonly IProfilerCore myCore;
    private readonly ProfilingSessionScope myScope;

    public ProfilingSessionScopeTests()
    {
      // The argument 60 is passed as is to Profilee.dll; stdout is redirected so the next line can
      // read the process's output.
      myProfilee = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(ourProfileeFolder, "Profilee.dll") + " 60")
      {
        RedirectStandardInput = true,
        RedirectStandardOutput = true
      });
      // Blocks until the process writes its first line, so the attach below starts only once the
      // Profilee is running.
      myProfilee.StandardOutput.ReadLine();

      IProfilerCore core = null;
      var configuration = new ProfileConfiguration
      {
        HostParameters = new LocalHostParameters(),
        HostOptions = new HostOptions(),
        CoreOptions = new CoreOptions { CoreTempPath = myWorkspace.FullPath },
        Info = new MemoryInfo(),
        Argument = new AttachArgument { ProcessId = myProfilee.Id }
      };
      // The launcher hands the core to the callback, which keeps it and returns a Client whose
      // handlers do nothing.
      new ProfilingLauncher(new StandardConsole(), new WindowsHostManager(myLifetime, new Invocator(myLifetime)), new CoreLogs())
        .Launch(myLifetime, CancellationToken.None, configuration, myWorkspace, (c, _) =>
        {
          core = c;
          return new Client();
        });
      // The callback may run later than Launch returns, so this waits up to ourWait for core to be
      // set; if it never is, myCore stays null.
      JetDispatcher.Run(() => core == null, ourWait);
      myCore = core;

      // The scope resolves these from its parent: a console, the Messaging recorder the tests
      // inspect, and the workspace root on the temporary directory.
      var parent = new Builder("Test");
      parent.Treat<IConsole>().AsInstance(new StandardConsole());
      parent.Treat<IMessagingService>().AsInstance(myMessaging);
      parent.Treat<Rooted<WorkspaceFolder>>().AsInstance(WorkspaceStructure.Root(myWorkspace));
      myScope = new ProfilingSessionScope(parent, myCore.Lifetime, myCore);
    }

    public void Dispose()
    {
      // The process is killed first so that the core's lifetime can end.
      myProfilee.Kill();
      myProfilee.WaitForExit();
      // Waits up to ourWait for the core lifetime to end; the workspace is deleted last because
      // CoreTempPath points into it.
      JetDispatcher.Run(() => myCore.Lifetime.IsAlive, ourWait);
      myLifetime.Dispose();
      myWorkspace.DeleteDirectory();
    }

    [Fact]
    public void TimerTriggerFiresUpToItsLimitAndRefusedFiresDoNotCount()
    {
      // Fires limit 2 with a callback that refuses its first call gives this trace: call 1
      // computes 1 > 1, false, so it is refused and not counted; calls 2 and 3 return true and
      // count; after call 3 the state becomes LimitReached.
      var builder = myScope.Create<TriggerBuilder>();
      builder.BeginConstruction();
      builder.OnTimer(TimeSpan.FromMilliseconds(100));
      builder.WithFiresLimit(2);
      var calls = 0;
      var trigger = builder.EndConstruction(myCore.Lifetime, () => Interlocked.Increment(ref calls) > 1);
      var limitReached = false;
      trigger.State.Subscribe(myCore.Lifetime, x => x == TriggerState.LimitReached, _ => limitReached = true);

      trigger.Activate();
      JetDispatcher.Run(() => !limitReached, ourWait);
      // Leaves the 100 ms timer three more periods; a count above 3 would mean it went on firing
      // past the limit.
      Thread.Sleep(300);

      Assert.Equal(3, calls);
    }

    [Fact]
    public void MemoryLimitTriggerFiresOnlyBelowPrivateBytes()
    {
      var builder = myScope.Create<TriggerBuilder>();
      var belowFired = false;
      var aboveFired = false;
      // 1 << 20 is 1 MiB, which the Profilee's private bytes exceed, so this trigger should fire;
      // 1L << 40 is 1 TiB, which they do not reach.
      LimitTrigger(builder, 1 << 20, () => belowFired = true).Activate();
      LimitTrigger(builder, 1L << 40, () => aboveFired = true).Activate();

      JetDispatcher.Run(() => !belowFired, ourWait);
      // After the low trigger has fired, waits longer so the high one has time to fire if it
      // wrongly would.
      Thread.Sleep(600);

      Assert.False(aboveFired);
    }

    [Fact]
    public void AddMarkWaitsForForcedGcAndAnswersWithItsEnd()
    {
      // The session folder must exist, since the user.marks file is read from it below.
      var sessionFolder = myScope.Create<Rooted<ProfilingSessionFolder>>().ToAbsolutePath();
      sessionFolder.CreateDirectory();
      // Creating UserMarksSupport in the scope is what hooks it to OnAddMark; the instance is not
      // kept.
      myScope.Create<UserMarksSupport>();

      var evt = new Event<AddMarkServiceMessage>(new AddMarkServiceMessage(7, "checkout") { ProcessId = myCore.ProcessId });
      myMessaging.RaiseAddMark(evt);
      // Waits until a reply lands in Sent; the assertions below require its timestamp to equal the
      // end time of a GC recorded in the streaming file.
      JetDispatcher.Run(() => myMessaging.Sent.Count == 0, ourWait);

      var marked = Assert.IsType<MarkedServiceMessage>(myMessaging.Sent.Single());
      Assert.True(evt.IsHandled);
      Assert.Equal(7, marked.Id);
      Assert.Contains(marked.Timestamp.Ticks, GcEndTicks());
      // user.marks starts with the timestamp as an Int64, followed by the name as a BinaryReader
      // length-prefixed string.
      using var marks = new BinaryReader((sessionFolder / "user.marks").OpenFileForReading());
      Assert.Equal(marked.Timestamp.Ticks, marks.ReadInt64());
      Assert.Equal("checkout", marks.ReadString());
    }

    /// <summary>
    /// Builds a memory-limit trigger allowed to fire once, whose callback records the fire and
    /// returns true so that the fire counts.
    /// </summary>
    private Trigger LimitTrigger(TriggerBuilder builder, long bytes, Action onFire)
    {
      builder.BeginConstruction();
      builder.OnMemoryLimitExceeded(bytes);
      builder.WithFiresLimit(1);
      return builder.EndConstruction(myCore.Lifetime, () =>
      {
        onFire();
        return true;
      });
    }

    /// <summary>
    /// The times of the GC end records in the streaming file.
    /// </summary>
    private IEnumerable<long> GcEndTicks()
    {
      // Walks the file as back-to-back 17-byte records: a one-byte kind, then an Int64 at offset +
      // 1; records of kind 3 yield that Int64, and the remaining bytes of each record are not
      // read. A trailing fragment shorter than 17 bytes is skipped by the loop bound.
      var bytes = File.ReadAllBytes((myWorkspace / myCore.StreamingFile).FullPath);
      for (var offset = 0; offset + 17 <= bytes.Length; offset += 17)
      {
        if (bytes[offset] == 3)
          yield return BitConverter.ToInt64(bytes, offset + 1);
      }
    }

    /// <summary>
    /// Records outgoing messages in Sent and lets a test raise OnAddMark directly; BeginReceive
    /// does nothing.
    /// </summary>
    private sealed class Messaging : IMessagingService
    {
      public readonly List<AbstractServiceMessage> Sent = new List<AbstractServiceMessage>();

      public void Send(AbstractServiceMessage serviceMessage)
      {
        // The lock guards the list against Send calls that overlap.
        lock (Sent)
          Sent.Add(serviceMessage);
      }

      public void BeginReceive()
      {
      }

      /// <summary>
      /// Does nothing when no handler has subscribed, for example if UserMarksSupport was never
      /// created.
      /// </summary>
      public void RaiseAddMark(Event<AddMarkServiceMessage> evt) => OnAddMark?.Invoke(evt);

#pragma warning disable CS0067 // only OnAddMark is raised here
      public event Action<Event<DisconnectServiceMessage>> OnStop;
      public event Action<Event<ConfirmSaveServiceMessage>> OnConfirmSave;
      public event Action<Event<GetSnapshotServiceMessage>> OnGetSnapshot;
      public event Action<Event<ForceGcServiceMessage>> OnForceGc;
      public event Action<Event<EnableAllocationsServiceMessage>> OnEnableAllocations;
      public event Action<Event<DisableAllocationsServiceMessage>> OnDisableAllocations;
      public event Action<Event<AddMarkServiceMessage>> OnAddMark;
#pragma warning restore CS0067
    }

    private sealed class Client : IProfilingClient
    {
      /// <summary>
      /// Reports 0; the test takes the process id from the core instead.
      /// </summary>
      public int ProcessId => 0;

      public void OnSnapshotSaved(RawSnapshotDescriptor snapshotDescriptor)
      {
      }

      public void OnClose()
      {
      }
    }

    private sealed class CoreLogs : ICoreLogsHandler
    {
      public void HandleLog(int processId, string line)
      {
      }
    }
  }
}
