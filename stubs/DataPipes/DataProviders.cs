// Replaces the platform's data pipes (JetBrains.Common.Util.DataPipes): values that handlers follow for a lifetime.
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Lifetimes;

namespace JetBrains.Common.Util.DataPipes
{
  public interface IDataProvider<T>
  {
    T Value { get; }

    /// <summary>
    /// Until the lifetime ends, the handler gets the current value and then every new one that the
    /// predicate accepts.
    /// </summary>
    void Subscribe(Lifetime lifetime, [NotNull] Func<T, bool> predicate, [NotNull] Action<T> handler);
  }

  /// <summary>
  /// A value that can be set; handlers run on the setting thread after each change.
  /// </summary>
  public sealed class DataProperty<T> : IDataProvider<T>
  {
    private readonly object myMutex = new object();
    private readonly List<Action<T>> myHandlers = new List<Action<T>>();
    private T myValue;

    public DataProperty(T value)
    {
      myValue = value;
    }

    public T Value
    {
      get { lock (myMutex) return myValue; }
      set
      {
        Action<T>[] handlers;
        lock (myMutex)
        {
          if (EqualityComparer<T>.Default.Equals(myValue, value))
            return;
          myValue = value;
          handlers = myHandlers.ToArray();
        }

        foreach (var handler in handlers)
          handler(value);
      }
    }

    public void Subscribe(Lifetime lifetime, Func<T, bool> predicate, Action<T> handler)
    {
      if (predicate == null)
        throw new ArgumentNullException(nameof(predicate));
      if (handler == null)
        throw new ArgumentNullException(nameof(handler));
      Action<T> filtered = value =>
      {
        if (predicate(value))
          handler(value);
      };
      T current = default;
      lifetime.Bracket(
        () =>
        {
          lock (myMutex)
          {
            myHandlers.Add(filtered);
            current = myValue;
          }
        },
        () => { lock (myMutex) myHandlers.Remove(filtered); });
      if (lifetime.IsAlive)
        filtered(current);
    }
  }

  public static class DataProviders
  {
    /// <summary>
    /// Always says true.
    /// </summary>
    [NotNull]
    public static readonly IDataProvider<bool> True = new DataProperty<bool>(true);
  }
}
