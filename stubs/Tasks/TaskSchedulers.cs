// Replaces the platform's task schedulers (JetBrains.Common.Util.Tasks): a thread-pool scheduler and its one-at-a-time queues.
using System;
using System.Collections.Generic;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Common.Util.Tasks;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.Common.Util.Tasks
{
  public interface ICanScheduleTaskInternal
  {
    /// <summary>
    /// A queue that runs its jobs one at a time, in the order given, while the lifetime lasts.
    /// </summary>
    [NotNull]
    ISequentialTaskScheduler ToSequential([NotNull] Lifetime lifetime);
  }

  public interface ISequentialTaskScheduler
  {
    /// <summary>
    /// Queues the job; the controller it gets says cancelled once the queue's lifetime has ended,
    /// and the end of that lifetime waits until the jobs queued before it have run.
    /// </summary>
    void Schedule([NotNull] Action<IExecutionController> action);
  }
}

namespace JetBrains.Common.Util.Tasks.Impl
{
  public sealed class ThreadPoolTaskScheduler : ICanScheduleTaskInternal
  {
    public static readonly ThreadPoolTaskScheduler Instance = new ThreadPoolTaskScheduler();

    private ThreadPoolTaskScheduler()
    {
    }

    public ISequentialTaskScheduler ToSequential(Lifetime lifetime)
    {
      return new SequentialScheduler(lifetime ?? throw new ArgumentNullException(nameof(lifetime)));
    }

    /// <summary>
    /// One thread-pool work item at a time drains the queue; the end of the lifetime waits for the
    /// queue to drain, and nothing is queued after it.
    /// </summary>
    private sealed class SequentialScheduler : ISequentialTaskScheduler, IExecutionController
    {
      private static readonly ILogger ourLogger = Logger.GetLogger(typeof(ThreadPoolTaskScheduler));
      private readonly Queue<Action<IExecutionController>> myQueue = new Queue<Action<IExecutionController>>();
      private readonly Lifetime myLifetime;
      private readonly ManualResetEventSlim myDrained = new ManualResetEventSlim(true);
      private bool myIsRunning;

      public SequentialScheduler(Lifetime lifetime)
      {
        myLifetime = lifetime;
        lifetime.OnTermination(() => myDrained.Wait());
      }

      public bool IsCancelled => myLifetime.IsNotAlive;

      public void Schedule(Action<IExecutionController> action)
      {
        if (action == null)
          throw new ArgumentNullException(nameof(action));
        lock (myQueue)
        {
          if (myLifetime.IsNotAlive)
          {
            ourLogger.Warn("A job was not scheduled: {0} has ended", myLifetime);
            return;
          }

          myQueue.Enqueue(action);
          if (myIsRunning)
            return;
          myIsRunning = true;
          myDrained.Reset();
        }

        ThreadPool.QueueUserWorkItem(_ => RunQueued());
      }

      private void RunQueued()
      {
        while (true)
        {
          Action<IExecutionController> action;
          lock (myQueue)
          {
            if (myQueue.Count == 0)
            {
              myIsRunning = false;
              myDrained.Set();
              return;
            }

            action = myQueue.Dequeue();
          }

          ourLogger.Catch(() => action(this));
        }
      }
    }
  }
}
