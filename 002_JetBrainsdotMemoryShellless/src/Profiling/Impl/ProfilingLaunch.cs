/*
 * Tracks one profiling launch: a count of running co-workers, the errors reported by them and by
 * other callers, and the profiling clients keyed by core identity. The launch is finished when the
 * count drops to zero; its lifetime is then terminated through the dispatcher captured when the
 * launch was created. Success and the aggregated exception may be read only after that, and
 * reading them earlier throws. Started and Finished bracket the host profile as one co-worker, and
 * Close shuts down all cores and notifies every client.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Common.Util.Tasks;
using JetBrains.Lifetimes;
using JetBrains.dotMemory.Core;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Profile;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory.Profiling.v2.Impl
{
  public sealed class ProfilingLaunch : IProfilingLaunch
  {
    private static readonly ILogger ourLogger = Logger.GetLogger(typeof(ProfilingLaunch));

    private readonly LifetimeDefinition myLifetimeDef;
    private readonly ExceptionAggregator myExceptionAggregator = new ExceptionAggregator();
    private readonly IDictionary<CoreIdentity, IProfilingClient> myClients = new Dictionary<CoreIdentity, IProfilingClient>();
    private readonly IStaThreadDispatcher myStaDispatcher = StaThreadDispatcher.GetCurrent();

    private IHostProfile myHostProfile;
    private int myCoWorkersCount;
    private readonly object myMutex = new object();

    public ProfilingLaunch(CoreCloseWay closeWay, Lifetime lifetime)
    {
      CloseWay = closeWay;
      myLifetimeDef = Lifetime.Define(lifetime, "ProfilingLaunch");
    }

    public bool IsFinished
    {
      get
      {
        // Waits at most 50 ms for the lock and reports "not finished" if the lock stays busy, so a
        // poller never blocks for long.
        if (!Monitor.TryEnter(myMutex, 50))
          return false;

        try
        {
          return myCoWorkersCount == 0;
        }
        finally
        {
          Monitor.Exit(myMutex);
        }
      }
    }

    public bool IsSucceeded
    {
      get
      {
        lock (myMutex)
        {
          EnsureFinished();
          return myExceptionAggregator.IsEmpty;
        }
      }
    }

    public Lifetime Lifetime
    {
      get { return myLifetimeDef.Lifetime; }
    }

    public AggregateException Exception
    {
      get
      {
        lock (myMutex)
        {
          EnsureFinished();
          return myExceptionAggregator.ToException();
        }
      }
    }

    internal CoreCloseWay CloseWay { get; private set; }

    public void CoWorkerStarted()
    {
      ourLogger.Info("CoWorker started.");

      lock (myMutex)
        ++myCoWorkersCount;
    }

    public void CoWorkerExited(Exception exception)
    {
      ourLogger.Info("CoWorker exited.");

      lock (myMutex)
      {
        if (exception != null)
          myExceptionAggregator.Catch(exception);

        // Ignores extra exits once the count is already zero, so the count never goes negative;
        // the exception above is still recorded.
        if (myCoWorkersCount == 0)
          return;
        
        if (--myCoWorkersCount == 0)
        {
          ourLogger.Info("Launch finished.");

          if (myStaDispatcher.CheckAccess())
            myLifetimeDef.Terminate();
          else
          {
            // Off the dispatcher thread, the count is raised back to one until the posted callback
            // runs. This keeps IsFinished false, and IsSucceeded throwing, until the lifetime is
            // actually terminated.
            myCoWorkersCount++;
            myStaDispatcher.BeginInvoke(() => // Invoke breaks Unit Tests
              {
                lock (myMutex)
                {
                  --myCoWorkersCount;
                  myLifetimeDef.Terminate();
                }
              });
          }
        }
      }
    }

    public void Close()
    {
      lock (myMutex)
      {
        // There is nothing to close before Started has supplied the host profile.
        if (myHostProfile == null)
          return;

        myHostProfile.CloseAll();

        var sb = new StringBuilder();
        // Each client is notified even if an earlier one throws; failures are collected as one
        // line per client, e.g. "[PID:42] message".
        foreach (var client in myClients.Values)
          try
          {
            client.OnClose();
          }
          catch (Exception e)
          {
            sb.AppendFormat("[PID:{0}] {1}", client.ProcessId, e.Message).AppendLine();
          }

        if (sb.Length <= 0)
          return;
        
        // The combined error is both recorded for the Exception property and thrown to the caller.
        var exc = new InvalidOperationException(sb.ToString());
        myExceptionAggregator.Catch(exc);
        throw exc;
      }
    }
    
    internal void Started(IHostProfile hostProfile)
    {
      myHostProfile = hostProfile;
      // The host profile itself counts as one co-worker, which Finished ends.
      CoWorkerStarted();
    }

    internal void Finished()
    {
      CoWorkerExited(null);
    }

    [NotNull]
    internal IProfilingClient GetClient([NotNull] CoreIdentity coreIdentity)
    {
      if (coreIdentity == null)
        throw new ArgumentNullException("coreIdentity");

      lock (myMutex)
        return myClients[coreIdentity];
    }

    internal void AddClient(
      [NotNull] CoreIdentity coreIdentity,
      [NotNull, InstantHandle] Func<IProfilingLaunch, IProfilingClient> clientFactory)
    {
      if (coreIdentity == null)
        throw new ArgumentNullException("coreIdentity");
      if (clientFactory == null)
        throw new ArgumentNullException("clientFactory");

      lock (myMutex)
        try
        {
          // The factory runs under the lock. Dictionary.Add throws ArgumentException for a core
          // that is already registered, and any failure is recorded and then rethrown.
          myClients.Add(coreIdentity, clientFactory(this));
        }
        catch (Exception e)
        {
          myExceptionAggregator.Catch(e);
          throw;
        }
    }

    internal void RemoveClient([NotNull] CoreIdentity coreIdentity)
    {
      if (coreIdentity == null)
        throw new ArgumentNullException("coreIdentity");

      lock (myMutex)
        myClients.Remove(coreIdentity);
    }

    internal void CatchError(Exception exception)
    {
      lock (myMutex)
        myExceptionAggregator.Catch(exception);

    }

    private void EnsureFinished()
    {
      if (myCoWorkersCount > 0)
        throw new InvalidOperationException("Launch isn't finished yet.");
    }
  }
}
