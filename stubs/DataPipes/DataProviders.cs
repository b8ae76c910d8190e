// Replaces the platform's data pipes (JetBrains.Common.Util.DataPipes): values that handlers follow for a lifetime.
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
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
  /// A value that can be set, kept in a data-flow property; handlers run on the setting thread after each change.
  /// </summary>
  public sealed class DataProperty<T> : IDataProvider<T>
  {
    private readonly Property<T> myProperty;

    public DataProperty(T value)
    {
      myProperty = new Property<T>(value);
    }

    public T Value
    {
      get { return myProperty.Value; }
      set { myProperty.Value = value; }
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
      myProperty.Change.Advise(lifetime, args => filtered(args.New));
      if (lifetime.IsAlive)
        filtered(myProperty.Value);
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
