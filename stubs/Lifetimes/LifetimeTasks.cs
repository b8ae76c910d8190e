// Replaces the lifetime library's nesting and async helpers (AsyncLifetime, CreateSubLifetime, ExecuteAsync).
using System;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Lifetimes;

namespace JetBrains.Lifetimes
{
  public static class LifetimeNestingEx
  {
    /// <summary>
    /// A lifetime that ends when the parent ends.
    /// </summary>
    [NotNull]
    public static Lifetime CreateSubLifetime([NotNull] this Lifetime lifetime, [CanBeNull] string id)
    {
      return Lifetime.Define(lifetime ?? throw new ArgumentNullException(nameof(lifetime)), id).Lifetime;
    }

    /// <summary>
    /// Starts the job while the lifetime lasts; on an ended lifetime the job is not started and
    /// the task is cancelled.
    /// </summary>
    [NotNull]
    public static Task ExecuteAsync([NotNull] this Lifetime lifetime, [NotNull] Func<Task> job)
    {
      if (job == null)
        throw new ArgumentNullException(nameof(job));
      return lifetime.IsAlive ? job() : Task.FromCanceled(new System.Threading.CancellationToken(true));
    }
  }
}

namespace JetBrains.Common.Util.Tasks
{
  /// <summary>
  /// A lifetime for asynchronous work, nested in its parent: it ends when the parent ends.
  /// </summary>
  public sealed class AsyncLifetime
  {
    public AsyncLifetime([NotNull] Lifetime parent, [CanBeNull] string id)
    {
      Lifetime = parent.CreateSubLifetime(id);
    }

    [NotNull]
    public Lifetime Lifetime { get; }

    public static implicit operator Lifetime(AsyncLifetime lifetime) => lifetime.Lifetime;
  }
}
