// Replaces the platform's data-flow library (JetBrains.DataFlow): signals and properties that handlers advise for a lifetime.
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Lifetimes;

namespace JetBrains.DataFlow
{
  public interface ISignal<T>
  {
    /// <summary>
    /// The handler gets every value fired until the lifetime ends.
    /// </summary>
    void Advise(Lifetime lifetime, [NotNull] Action<T> handler);
  }

  /// <summary>
  /// A signal whose values each come with the lifetime they live for.
  /// </summary>
  public interface ILifetimedSignal<T>
  {
    void Advise(Lifetime lifetime, [NotNull] Action<Lifetime, T> handler);
  }

  /// <summary>
  /// Handlers run on the firing thread, in the order they were advised.
  /// </summary>
  public sealed class Signal<T> : ISignal<T>
  {
    private readonly object myMutex = new object();
    private readonly List<Action<T>> myHandlers = new List<Action<T>>();

    public void Advise(Lifetime lifetime, Action<T> handler)
    {
      if (handler == null)
        throw new ArgumentNullException(nameof(handler));
      lifetime.Bracket(
        () => { lock (myMutex) myHandlers.Add(handler); },
        () => { lock (myMutex) myHandlers.Remove(handler); });
    }

    public void Fire(T value)
    {
      Action<T>[] handlers;
      lock (myMutex)
        handlers = myHandlers.ToArray();
      foreach (var handler in handlers)
        handler(value);
    }
  }

  public sealed class LifetimedSignal<T> : ILifetimedSignal<T>
  {
    private readonly Signal<Tuple<Lifetime, T>> mySignal = new Signal<Tuple<Lifetime, T>>();

    public void Advise(Lifetime lifetime, Action<Lifetime, T> handler)
    {
      if (handler == null)
        throw new ArgumentNullException(nameof(handler));
      mySignal.Advise(lifetime, x => handler(x.Item1, x.Item2));
    }

    public void Fire(Lifetime valueLifetime, T value)
    {
      mySignal.Fire(Tuple.Create(valueLifetime, value));
    }
  }

  public sealed class PropertyChangedEventArgs<T>
  {
    public PropertyChangedEventArgs(T old, T @new)
    {
      Old = old;
      New = @new;
    }

    /// <summary>
    /// A change here always comes from setting a value, so it always has one.
    /// </summary>
    public bool HasNew => true;
    public T Old { get; }
    public T New { get; }
  }

  public interface IProperty<T>
  {
    T Value { get; }

    /// <summary>
    /// Fires after each change of Value, never for a value set again.
    /// </summary>
    [NotNull] ISignal<PropertyChangedEventArgs<T>> Change { get; }
  }

  public sealed class Property<T> : IProperty<T>
  {
    private readonly object myMutex = new object();
    private readonly Signal<PropertyChangedEventArgs<T>> myChange = new Signal<PropertyChangedEventArgs<T>>();
    private T myValue;

    public Property(T value)
    {
      myValue = value;
    }

    public T Value
    {
      get { lock (myMutex) return myValue; }
      set
      {
        T old;
        lock (myMutex)
        {
          old = myValue;
          if (EqualityComparer<T>.Default.Equals(old, value))
            return;
          myValue = value;
        }

        myChange.Fire(new PropertyChangedEventArgs<T>(old, value));
      }
    }

    public ISignal<PropertyChangedEventArgs<T>> Change => myChange;
  }

  /// <summary>
  /// Event data that exactly one handler takes, and with it the duty to deal with it.
  /// </summary>
  public sealed class ResponsibilityEventArgs<T>
  {
    private readonly T myValue;
    private int myTaken;

    public ResponsibilityEventArgs(T value)
    {
      myValue = value;
    }

    public T Take()
    {
      if (System.Threading.Interlocked.Exchange(ref myTaken, 1) != 0)
        throw new InvalidOperationException("The event data has been taken already.");
      return myValue;
    }
  }
}
