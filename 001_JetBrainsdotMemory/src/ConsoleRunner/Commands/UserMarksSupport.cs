/*
 * Records user marks that arrive through the messaging service. A mark addressed to this process
 * forces a garbage collection. The resulting duration is written with the mark to a user.marks
 * file in the session folder and sent back as a MarkedServiceMessage. The constructor opens the
 * file and the writer and subscribes the handler, and ties all three to the lifetime so they are
 * released and unsubscribed when it ends. The handler runs each mark on its own task.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Core.Foundation;
using JetBrains.dotMemory.Core.Structure;
using JetBrains.dotMemory.ConsoleRunner.ServiceMessages;
using JetBrains.dotMemory.Model.Interface.Raw;
using JetBrains.dotMemory.Dal.Interface.Workspace.Structure;
using JetBrains.dotMemory.Profiling.v2;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  public sealed partial class UserMarksSupport
  {
    private static readonly ILogger ourLogger = Logger.GetLogger<UserMarksSupport>();
    private readonly Lifetime myLifetime;
    private readonly IConsole myConsole;
    private readonly IMessagingService myMessagingService;
    private readonly IProfilerCore myCore;
    private readonly RawGcStarts myGcStarts;
    private readonly RawGcEnds myGcEnds;

    private readonly BinaryWriter myMarksWriter;

    public UserMarksSupport(
      Lifetime lifetime,
      IConsole console,
      IMessagingService messagingService,
      IProfilerCore core,
      Rooted<ProfilingSessionFolder> sessionFolder,
      IEntityRef<RawGcStarts> gcStartsRef,
      IEntityRef<RawGcEnds> gcEndsRef)
    {
      myLifetime = lifetime;
      myConsole = console;
      myMessagingService = messagingService;
      myCore = core;

      // Resolved once here so that AddMark can read Length from the GC start data for every mark.
      myGcStarts = gcStartsRef.GetEntitySync(lifetime);
      myGcEnds = gcEndsRef.GetEntitySync(lifetime);

      var fileStream = (sessionFolder.ToAbsolutePath() / "user.marks").OpenFileForWriting();
      lifetime.OnTermination(fileStream);

      myMarksWriter = new BinaryWriter(fileStream);
      lifetime.OnTermination(myMarksWriter);

      // Bracket subscribes now and unsubscribes when the lifetime terminates.
      lifetime.Bracket(() => { messagingService.OnAddMark += AddMarkAsync; },
        () => { messagingService.OnAddMark -= AddMarkAsync; });
    }

    private void AddMarkAsync(Event<AddMarkServiceMessage> evt)
    {
      // Logger.Catch wraps the handler so an exception here is handled by the logger rather than
      // thrown back into the messaging service.
      ourLogger.Catch(() =>
      {
        // The message is marked handled before the process check, so a mark addressed to another
        // process is still consumed here.
        evt.MarkHandled();
        // A mark without a ProcessId applies to whichever process this core profiles; a mark with
        // one is ignored unless it matches.
        if (evt.Message.ProcessId != null && evt.Message.ProcessId != myCore.ProcessId)
          return;
        myConsole.Info("MESSAGE RECEIVED: {0} {1}", evt.Message, evt.Message.Mark);
        // AddMark sleeps and waits for a collection, so it runs on a pool task tied to the
        // lifetime instead of blocking the messaging thread.
        myLifetime.ExecuteAsync(() => Task.Run(() => { AddMark(evt.Message); }));
      });
    }

    private void AddMark(AddMarkServiceMessage msg)
    {
      // The length is captured before the forced GC is queued, so the wait looks for a start
      // record beyond it. It is re-read after each failed attempt so that a collection that began
      // meanwhile is not taken for the forced one.
      var startsLength = myGcStarts.Length;

      // try enqueue until success
      while (!myCore.TryEnqueueForceGc())
      {
        Thread.Sleep(50);
        startsLength = myGcStarts.Length;
      }

      long index = WaitForGcStart(startsLength);
      var duration = WaitForGcEnd(index);

      // Each record is the duration in ticks followed by the mark. Flushing after every mark keeps
      // the file complete up to the last answered mark. Marks are answered on their own tasks, so
      // the writer is locked to keep each record whole.
      lock (myMarksWriter)
      {
        myMarksWriter.Write(duration.Ticks);
        myMarksWriter.Write(msg.Mark);
        myMarksWriter.Flush();
      }

      // The reply carries the request's Id so the sender can match it to its mark.
      myMessagingService.Send(new MarkedServiceMessage(msg.Id, duration));
    }
  }
}
