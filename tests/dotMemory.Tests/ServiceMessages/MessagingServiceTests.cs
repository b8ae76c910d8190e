/*
 * Tests MessagingService by itself, without a profiler. Start writes the given lines to a temp
 * file that serves as service input and deletes it when the lifetime ends; the flag decides
 * whether outbound messages are written. After BeginReceive, inbound lines are read in the
 * background and each ##dotMemory line raises the event for its kind, while the console records
 * warnings for messages nobody handled or that failed to parse. Outbound, Send writes one line per
 * message through the console's standard output. Because receiving runs in the background, the
 * inbound tests poll with WaitUntil instead of asserting at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using JetBrains.CommandLine.Interop.ServiceMessages;
using JetBrains.dotMemory.ConsoleRunner.ServiceMessages;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.Lifetimes;
using Xunit;

namespace JetBrains.dotMemory.Tests.ServiceMessages
{
  public sealed class MessagingServiceTests : IDisposable
  {
    /// <summary>
    /// Terminating it in Dispose runs the temp-file deletion registered in Start.
    /// </summary>
    private readonly LifetimeDefinition myLifetime = new LifetimeDefinition();
    private readonly RecordingConsole myConsole = new RecordingConsole();

    public void Dispose() => myLifetime.Terminate();

    private MessagingService Start(bool isServiceOutput, params string[] inputLines)
    {
      var input = Path.GetTempFileName();
      File.WriteAllLines(input, inputLines);
      myLifetime.Lifetime.OnTermination(() => File.Delete(input));
      return new MessagingService(myConsole, myLifetime.Lifetime, new ServiceMessagingOptions(isServiceOutput, ServiceInput.Parse(input)));
    }

    /// <summary>
    /// The handler marks the message handled; the unhandled force-gc in the next test shows that a
    /// message left unmarked ends in a warning.
    /// </summary>
    private static Action<Event<T>> Record<T>(ConcurrentQueue<string> received) where T : AbstractServiceMessage
    {
      return e =>
      {
        received.Enqueue(e.Message.ToString());
        e.MarkHandled();
      };
    }

    /// <summary>
    /// Polls every 20 ms and fails the test after 10 seconds.
    /// </summary>
    private static void WaitUntil(Func<bool> condition)
    {
      var stopwatch = Stopwatch.StartNew();
      while (!condition())
      {
        Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(10), "timed out");
        Thread.Sleep(20);
      }
    }

    [Fact]
    public void EachInboundMessageReachesItsEvent()
    {
      // One line per inbound kind, some with arguments and some without.
      var service = Start(false,
        "##dotMemory[\"disconnect\"]",
        "##dotMemory[\"confirm-save\"]",
        "##dotMemory[\"get-snapshot\", {pid:1234, name:'x'}]",
        "##dotMemory[\"get-snapshot\"]",
        "##dotMemory[\"force-gc\", {pid:1234}]",
        "##dotMemory[\"collect-allocations-on\", {pid:1234}]",
        "##dotMemory[\"collect-allocations-off\"]",
        "##dotMemory[\"add-mark\", {id:1, mark:'#<load'}]");
      var received = new ConcurrentQueue<string>();
      service.OnStop += Record<DisconnectServiceMessage>(received);
      service.OnConfirmSave += Record<ConfirmSaveServiceMessage>(received);
      service.OnGetSnapshot += Record<GetSnapshotServiceMessage>(received);
      service.OnForceGc += Record<ForceGcServiceMessage>(received);
      service.OnEnableAllocations += Record<EnableAllocationsServiceMessage>(received);
      service.OnDisableAllocations += Record<DisableAllocationsServiceMessage>(received);
      service.OnAddMark += Record<AddMarkServiceMessage>(received);

      service.BeginReceive();
      // Receiving runs in the background, so the assert waits until all eight messages are
      // recorded.
      WaitUntil(() => received.Count == 8);

      // ToString drops the prefix and rewrites the arguments as strict JSON: {pid:1234, name:'x'}
      // becomes {"pid":1234,"name":"x"}, while the text #<load is kept as is, and input order is
      // preserved.
      Assert.Equal(new[]
      {
        "[\"disconnect\"]",
        "[\"confirm-save\"]",
        "[\"get-snapshot\", {\"pid\":1234,\"name\":\"x\"}]",
        "[\"get-snapshot\"]",
        "[\"force-gc\", {\"pid\":1234}]",
        "[\"collect-allocations-on\", {\"pid\":1234}]",
        "[\"collect-allocations-off\"]",
        "[\"add-mark\", {\"id\":1,\"mark\":\"#<load\"}]"
      }, received);
      // No warnings, since every message had a handler that marked it.
      Assert.Empty(myConsole.Warnings);
    }

    [Fact]
    public void UnhandledAndUnparsedMessagesWarnOtherLinesAreIgnored()
    {
      // "hello" has no prefix and is ignored; force-gc has no handler and warns; {pid:} fails to
      // parse and warns.
      var service = Start(false, "hello", "##dotMemory[\"force-gc\", {pid:7}]", "##dotMemory[\"get-snapshot\", {pid:}]");

      service.BeginReceive();
      WaitUntil(() => myConsole.Warnings.Count == 2);

      // The unhandled warning quotes the message in its strict-JSON form.
      Assert.Equal(new[]
      {
        "Unable to process '##dotMemory[\"force-gc\", {\"pid\":7}]': Make sure the specified PID is valid",
        "Unable to parse the message: Make sure there are no syntax errors"
      }, myConsole.Warnings);
    }

    [Fact]
    public void OutboundMessagesAreWrittenAsOneLineEach()
    {
      // Service output on, with empty input.
      var service = Start(true);

      service.Send(new ConnectedServiceMessage(1234, "my-app"));
      service.Send(new SnapshotSavedServiceMessage(1234, 2));
      service.Send(new WorkspaceSavedServiceMessage("/tmp/w.dmw"));
      service.Send(new WorkspaceNotSavedServiceMessage("postponed"));
      service.Send(new ReadyServiceMessage());
      // The timestamp is written in TimeSpan's default format: 1.5 seconds gives
      // "00:00:01.5000000".
      service.Send(new MarkedServiceMessage(3, TimeSpan.FromSeconds(1.5)));

      // Splitting on NewLine with empty entries removed checks that each message is exactly one
      // line.
      Assert.Equal(new[]
      {
        "##dotMemory[\"connected\", {\"pid\":1234,\"name\":\"my-app\"}]",
        "##dotMemory[\"snapshot-saved\", {\"pid\":1234,\"ordinal\":2}]",
        "##dotMemory[\"workspace-saved\", {\"path\":\"/tmp/w.dmw\"}]",
        "##dotMemory[\"workspace-not-saved\", {\"saving-mode\":\"postponed\"}]",
        "##dotMemory[\"ready\"]",
        "##dotMemory[\"marked\", {\"id\":3,\"timestamp\":\"00:00:01.5000000\"}]"
      }, myConsole.Output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void NothingIsWrittenWithoutServiceOutput()
    {
      // With service output off, Send writes nothing at all.
      Start(false).Send(new ReadyServiceMessage());

      Assert.Equal("", myConsole.Output.ToString());
    }

    private sealed class RecordingConsole : IConsole
    {
      public readonly StringBuilder Output = new StringBuilder();
      private readonly List<string> myWarnings = new List<string>();

      public IReadOnlyList<string> Warnings
      {
        get
        {
          // Returns a copy under the lock, since warnings are added from the receiving thread.
          lock (myWarnings)
            return myWarnings.ToArray();
        }
      }

      public void Info(string message)
      {
      }

      public void Warn(string message)
      {
        lock (myWarnings)
          myWarnings.Add(message);
      }

      /// <summary>
      /// Errors are kept as warnings, so both show up in Warnings.
      /// </summary>
      public void Error(string message) => Warn(message);

      public void Progress(string message)
      {
      }

      public TextReader OpenStandardInput() => TextReader.Null;

      /// <summary>
      /// Every writer returned wraps Output, so all service output collects in that one builder.
      /// </summary>
      public TextWriter OpenStandardOutput() => new StringWriter(Output);

      public event ConsoleCancelEventHandler CancelKeyPress
      {
        add { }
        remove { }
      }
    }
  }
}
