// Replaces the platform's threading helpers: the per-thread dispatcher queue and the wait that pumps it (JetBrains.Common.Util.Tasks, JetBrains.Threading) and the background invocator (JetBrains.Application.Threading).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Common.Util.Tasks;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Common.Util.Tasks
{
  public interface IStaThreadDispatcher
  {
    /// <summary>
    /// True on the thread the dispatcher belongs to.
    /// </summary>
    bool CheckAccess();

    /// <summary>
    /// Queues the action; it runs on the dispatcher's thread when that thread pumps (JetDispatcher.Run).
    /// </summary>
    void BeginInvoke([NotNull] Action action);
  }

  public sealed class StaThreadDispatcher : IStaThreadDispatcher
  {
    [ThreadStatic] private static StaThreadDispatcher ourCurrent;

    private readonly Thread myThread = Thread.CurrentThread;
    private readonly ConcurrentQueue<Action> myQueue = new ConcurrentQueue<Action>();
    private readonly AutoResetEvent myPosted = new AutoResetEvent(false);

    private StaThreadDispatcher()
    {
    }

    /// <summary>
    /// The calling thread's dispatcher, made on first use.
    /// </summary>
    [NotNull]
    public static IStaThreadDispatcher GetCurrent() => Current;

    internal static StaThreadDispatcher Current => ourCurrent ??= new StaThreadDispatcher();

    public bool CheckAccess() => Thread.CurrentThread == myThread;

    public void BeginInvoke(Action action)
    {
      if (action == null)
        throw new ArgumentNullException(nameof(action));
      myQueue.Enqueue(action);
      myPosted.Set();
    }

    internal void RunPosted()
    {
      while (myQueue.TryDequeue(out var action))
        action();
    }

    internal void WaitPosted(TimeSpan timeout) => myPosted.WaitOne(timeout);
  }
}

namespace JetBrains.Threading
{
  public static class JetDispatcher
  {
    private static readonly TimeSpan ourRecheck = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Runs what is posted to this thread's dispatcher while the condition holds, for at most the
    /// timeout (TimeSpan.MaxValue: no limit). The condition is checked after each posted batch and
    /// at least every 50 ms.
    /// </summary>
    public static void Run([NotNull] Func<bool> condition, TimeSpan timeout)
    {
      if (condition == null)
        throw new ArgumentNullException(nameof(condition));

      var dispatcher = StaThreadDispatcher.Current;
      var stopwatch = Stopwatch.StartNew();
      while (true)
      {
        dispatcher.RunPosted();
        if (!condition())
          return;
        var left = timeout == TimeSpan.MaxValue ? ourRecheck : timeout - stopwatch.Elapsed;
        if (left <= TimeSpan.Zero)
          return;
        dispatcher.WaitPosted(left < ourRecheck ? left : ourRecheck);
      }
    }
  }
}

namespace JetBrains.Application.Threading
{
  public interface IThreading
  {
    /// <summary>
    /// Calls the action on a background thread of its own, then again after each period, until it
    /// returns false or the lifetime or the threading ends.
    /// </summary>
    void Repeat([NotNull] string name, Lifetime lifetime, TimeSpan period, [NotNull] Func<bool> action);
  }

  /// <summary>
  /// Runs repeated background work; all of it stops when the invocator's lifetime ends.
  /// </summary>
  public sealed class Invocator : IThreading
  {
    private static readonly ILogger ourLogger = Logger.GetLogger<Invocator>();
    private readonly Lifetime myLifetime;

    public Invocator(Lifetime lifetime)
    {
      myLifetime = lifetime;
    }

    public void Repeat(string name, Lifetime lifetime, TimeSpan period, Func<bool> action)
    {
      if (name == null)
        throw new ArgumentNullException(nameof(name));
      if (action == null)
        throw new ArgumentNullException(nameof(action));

      var stop = new ManualResetEventSlim(false);
      myLifetime.OnTermination(stop.Set);
      lifetime.OnTermination(stop.Set);
      var thread = new Thread(() =>
        {
          while (!stop.IsSet && Call(name, action))
            stop.Wait(period);
        }) { IsBackground = true, Name = name };
      thread.Start();
    }

    /// <summary>
    /// A failed call is logged and counts as "go on".
    /// </summary>
    private static bool Call(string name, Func<bool> action)
    {
      try
      {
        return action();
      }
      catch (Exception e)
      {
        ourLogger.Error(e, "{0} failed.", name);
        return true;
      }
    }
  }
}
