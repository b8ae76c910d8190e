/*
 * Exchanges "##dotMemory" service messages with a controlling process. Send writes outgoing
 * messages to standard output, but only when service output is enabled. Incoming messages are read
 * on a dedicated thread, which starts only when BeginReceive is called and the service input is
 * not Null. Each message is handed under myMutex to the handlers for its type. Handlers are added
 * and removed under the same lock, so the handler list cannot change during a dispatch. When the
 * lifetime ends, the reader is cancelled and the thread gets up to two seconds to stop.
 */
using System;
using System.IO;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.CommandLine.Interop.ServiceMessages;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;


namespace JetBrains.dotMemory.ConsoleRunner.ServiceMessages
{
  public sealed class MessagingService : IMessagingService
  {
    [NotNull] private static readonly ILogger ourLogger = Logger.GetLogger<MessagingService>();

    [NotNull] private readonly IConsole myConsole;
    [NotNull] private readonly Thread myThread;
    [NotNull] private readonly ServiceMessaging myMessaging;
    [NotNull] private readonly ServiceMessagingOptions myOptions;
    /// <summary>
    /// Guards every handler delegate below, both for subscription and for dispatch from the reader
    /// thread.
    /// </summary>
    [NotNull] private readonly object myMutex = new object();

    private Action<Event<DisconnectServiceMessage>> myStopHandler;
    private Action<Event<ConfirmSaveServiceMessage>> myConfirmSaveHandler;

    private Action<Event<GetSnapshotServiceMessage>> myGetSnapshotHandler;
    private Action<Event<ForceGcServiceMessage>> myForceGcHandler;
    private Action<Event<EnableAllocationsServiceMessage>> myEnableAllocationsHandler;
    private Action<Event<DisableAllocationsServiceMessage>> myDisableAllocationsHandler;
    private Action<Event<AddMarkServiceMessage>> myAddMarkHandler;

    public MessagingService([NotNull] IConsole console, Lifetime lifetime, [NotNull] ServiceMessagingOptions options)
    {
      myConsole = console ?? throw new ArgumentNullException(nameof(console));
      myOptions = options ?? throw new ArgumentNullException(nameof(options));

      // Only these seven message types are recognized when reading. Any other message reaches the
      // default branch of the dispatch switch.
      myMessaging = new ServiceMessaging("##dotMemory",
        typeof(DisconnectServiceMessage),
        typeof(ConfirmSaveServiceMessage),
        typeof(GetSnapshotServiceMessage),
        typeof(ForceGcServiceMessage),
        typeof(EnableAllocationsServiceMessage),
        typeof(DisableAllocationsServiceMessage),
        typeof(AddMarkServiceMessage));

      var cancellationTokenSource = new CancellationTokenSource();

      // The thread is created here but started only in BeginReceive, so handlers can be subscribed
      // before any message arrives.
      myThread = new Thread(() => MessagingLoop(cancellationTokenSource.Token));
      lifetime.OnTermination(() =>
      {
        // The cancel-and-join runs only if the thread was started and is still alive. The join is
        // capped at two seconds, so termination cannot hang on a blocked reader.
        if (myThread.IsAlive)
        {
          cancellationTokenSource.Cancel();
          myThread.Join(TimeSpan.FromSeconds(2));
        }
      });

      ourLogger.Info("Initiated. Waiting for BeginReceive...");
    }

    public void Send(AbstractServiceMessage serviceMessage)
    {
      if (!myOptions.IsServiceOutput)
      {
        ourLogger.Info("Service output is disabled. Message skipped: {0}", serviceMessage);
      }
      else
      {
        // A writer is opened and disposed for each message, so every message is written whole
        // through its own writer.
        using (TextWriter output = myConsole.OpenStandardOutput())
        {
          myMessaging.Write(serviceMessage, output);
        }
      }
    }

    public void BeginReceive()
    {
      // With Null service input the thread never starts and incoming messages are never read.
      if (myOptions.ServiceInput != ServiceInput.Null)
        myThread.Start();
    }

    public event Action<Event<DisconnectServiceMessage>> OnStop
    {
      add { lock (myMutex) myStopHandler += value; }
      remove { lock (myMutex) myStopHandler -= value; }
    }

    public event Action<Event<ConfirmSaveServiceMessage>> OnConfirmSave
    {
      add { lock (myMutex) myConfirmSaveHandler += value; }
      remove { lock (myMutex) myConfirmSaveHandler -= value; }
    }


    public event Action<Event<GetSnapshotServiceMessage>> OnGetSnapshot
    {
      add { lock (myMutex) myGetSnapshotHandler += value; }
      remove { lock (myMutex) myGetSnapshotHandler -= value; }
    }

    public event Action<Event<ForceGcServiceMessage>> OnForceGc
    {
      add { lock (myMutex) myForceGcHandler += value; }
      remove { lock (myMutex) myForceGcHandler -= value; }
    }

    public event Action<Event<EnableAllocationsServiceMessage>> OnEnableAllocations
    {
      add { lock (myMutex) myEnableAllocationsHandler += value; }
      remove { lock (myMutex) myEnableAllocationsHandler -= value; }
    }

    public event Action<Event<DisableAllocationsServiceMessage>> OnDisableAllocations
    {
      add { lock (myMutex) myDisableAllocationsHandler += value; }
      remove { lock (myMutex) myDisableAllocationsHandler -= value; }
    }

    public event Action<Event<AddMarkServiceMessage>> OnAddMark
    {
      add { lock (myMutex) myAddMarkHandler += value; }
      remove { lock (myMutex) myAddMarkHandler -= value; }
    }

    /// <summary>
    /// Runs on the background thread. The loop has no normal exit: it stops only when an exception
    /// leaves it. Cancellation is logged as informational, and any other failure is logged as an
    /// error. Either way the thread ends.
    /// </summary>
    private void MessagingLoop(CancellationToken cancellationToken)
    {
      try
      {
        TextReader reader;

        try
        {
          // If the input cannot be opened, the error is printed and the thread ends without
          // reading.
          reader = myOptions.ServiceInput.Open();
        }
        catch (IOException e)
        {
          myConsole.Error($"Unable to open service messages input `{myOptions.ServiceInput}`: {e.Message}");
          return;
        }

        using (reader)
        {
          ourLogger.Info("Service message loop started.");

          while (true)
          {
            // Lines that cannot be parsed go to WarnNonParsed. A null result means no message, so
            // the loop waits 250 ms and polls again.
            AbstractServiceMessage message = myMessaging.Read(reader, cancellationToken, WarnNonParsed);
            if (message == null)
            {
              Thread.Sleep(250);
              continue;
            }

            ourLogger.Info("Incoming service message: {0}", message);

            // Handlers run while the lock is held, so a handler that blocks also blocks
            // subscribing and unsubscribing on other threads.
            lock (myMutex)
            {
              switch (message)
              {
                case DisconnectServiceMessage m:
                  HandleMessage(m);
                  break;

                case ConfirmSaveServiceMessage m:
                  HandleMessage(m);
                  break;

                case GetSnapshotServiceMessage m:
                  HandleMessage(m);
                  break;

                case ForceGcServiceMessage m:
                  HandleMessage(m);
                  break;

                case EnableAllocationsServiceMessage m:
                  HandleMessage(m);
                  break;

                case DisableAllocationsServiceMessage m:
                  HandleMessage(m);
                  break;

                case AddMarkServiceMessage m:
                  HandleMessage(m);
                  break;

                default:
                  ourLogger.Info("Service message wasn't recognized. Skipped.");
                  break;
              }
            }
          }
        }
      }
      catch (OperationCanceledException)
      {
        ourLogger.Info("Service message loop cancelled.");
      }
      catch (Exception e)
      {
        ourLogger.Error(e, "Service message loop failed.");
      }
    }

    /// <summary>
    /// Wraps the message in an event and raises it to the subscribed stop handlers. If none of them
    /// marks the event as handled, a warning is printed. The six overloads below follow the same
    /// pattern for their own message types.
    /// </summary>
    private void HandleMessage(DisconnectServiceMessage message)
    {
      var @event = new Event<DisconnectServiceMessage>(message);
      myStopHandler.Raise(@event);
      if (!@event.IsHandled)
        WarnUnhandled(message);
    }

    private void HandleMessage(ConfirmSaveServiceMessage message)
    {
      var @event = new Event<ConfirmSaveServiceMessage>(message);
      myConfirmSaveHandler.Raise(@event);
      if (!@event.IsHandled)
        WarnUnhandled(message);
    }

    private void HandleMessage(GetSnapshotServiceMessage message)
    {
      var @event = new Event<GetSnapshotServiceMessage>(message);
      myGetSnapshotHandler.Raise(@event);
      if (!@event.IsHandled)
        WarnUnhandled(message);
    }

    private void HandleMessage(ForceGcServiceMessage message)
    {
      var @event = new Event<ForceGcServiceMessage>(message);
      myForceGcHandler.Raise(@event);
      if (!@event.IsHandled)
        WarnUnhandled(message);
    }

    private void HandleMessage(EnableAllocationsServiceMessage message)
    {
      var @event = new Event<EnableAllocationsServiceMessage>(message);
      myEnableAllocationsHandler.Raise(@event);
      if (!@event.IsHandled)
        WarnUnhandled(message);
    }

    private void HandleMessage(DisableAllocationsServiceMessage message)
    {
      var @event = new Event<DisableAllocationsServiceMessage>(message);
      myDisableAllocationsHandler.Raise(@event);
      if (!@event.IsHandled)
        WarnUnhandled(message);
    }

    private void HandleMessage(AddMarkServiceMessage message)
    {
      var @event = new Event<AddMarkServiceMessage>(message);
      myAddMarkHandler.Raise(@event);
      if (!@event.IsHandled)
        WarnUnhandled(message);
    }

    private void WarnUnhandled(AbstractServiceMessage message)
    {
      // The warning suggests checking the PID, since an unhandled message usually means no
      // subscriber accepted the process it names.
      myConsole.Warn($"Unable to process '##dotMemory{message}': Make sure the specified PID is valid");
    }

    private void WarnNonParsed(string line)
    {
      // Lines without the prefix are treated as ordinary output and ignored silently. Only
      // malformed prefixed lines produce a warning.
      if (line.StartsWith("##dotMemory"))
        myConsole.Warn("Unable to parse the message: Make sure there are no syntax errors");
    }
  }
}
