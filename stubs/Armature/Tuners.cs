// Replaces the registration syntax of the dependency builder Armature (Armature): how a registration builds its value, with which arguments, how often.
using System;
using Armature.Core;
using JetBrains.Annotations;
using JetBrains.Lifetimes;

namespace Armature
{
  public sealed class ArmatureException : Exception
  {
    public ArmatureException(string message) : base(message)
    {
    }
  }

  /// <summary>
  /// Says how a registered T is built.
  /// </summary>
  public sealed class TreatingTuner<T>
  {
    private readonly Registration myRegistration;

    internal TreatingTuner(Registration registration)
    {
      myRegistration = registration;
    }

    /// <summary>
    /// The given value (null too) is the answer.
    /// </summary>
    public SingletonTuner AsInstance([CanBeNull] T instance)
    {
      myRegistration.Source = () => instance;
      myRegistration.ProducedType = instance?.GetType();
      return new SingletonTuner(myRegistration);
    }

    public CreationTuner AsCreated<TImpl>() where TImpl : T => Creating(typeof(TImpl));

    public CreationTuner AsIs() => Creating(typeof(T));

    /// <summary>
    /// The factory's parameters are built by their types.
    /// </summary>
    public SingletonTuner AsCreatedWith([NotNull] Func<T> factory) => CreatedWith(factory, () => factory());

    public SingletonTuner AsCreatedWith<T1>([NotNull] Func<T1, T> factory) =>
      CreatedWith(factory, () => factory(Get<T1>()));

    public SingletonTuner AsCreatedWith<T1, T2>([NotNull] Func<T1, T2, T> factory) =>
      CreatedWith(factory, () => factory(Get<T1>(), Get<T2>()));

    public SingletonTuner AsCreatedWith<T1, T2, T3>([NotNull] Func<T1, T2, T3, T> factory) =>
      CreatedWith(factory, () => factory(Get<T1>(), Get<T2>(), Get<T3>()));

    private TArg Get<TArg>() => (TArg) myRegistration.Owner.Build(typeof(TArg), null);

    private SingletonTuner CreatedWith(Delegate factory, Func<T> build)
    {
      if (factory == null)
        throw new ArgumentNullException(nameof(factory));
      myRegistration.Source = () => build();
      return new SingletonTuner(myRegistration);
    }

    private CreationTuner Creating(Type type)
    {
      var registration = myRegistration;
      registration.ProducedType = type;
      registration.Source = () => registration.Owner.Create(type, registration.Arguments);
      return new CreationTuner(registration);
    }
  }

  public class SingletonTuner
  {
    private protected readonly Registration Registration;

    internal SingletonTuner(Registration registration)
    {
      Registration = registration;
    }

    /// <summary>
    /// The registration builds its value once and gives that one every time.
    /// </summary>
    public SingletonTuner AsSingleton()
    {
      Registration.IsSingleton = true;
      return this;
    }

    /// <summary>
    /// As AsSingleton(); a value that is IDisposable is disposed when the lifetime ends.
    /// </summary>
    public SingletonTuner AsSingleton([NotNull] Lifetime lifetime)
    {
      Registration.SingletonLifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));
      return AsSingleton();
    }
  }

  public sealed class CreationTuner : SingletonTuner
  {
    internal CreationTuner(Registration registration) : base(registration)
    {
    }

    /// <summary>
    /// Values for the constructor: a ForParameter value goes to every parameter of its type; a
    /// plain value goes to the first parameter, not yet given one, whose type it fits.
    /// </summary>
    public SingletonTuner UsingArguments([NotNull] params object[] arguments)
    {
      Registration.Arguments = arguments ?? throw new ArgumentNullException(nameof(arguments));
      return this;
    }
  }

  public static class ForParameter
  {
    public static ParameterOfType<T> OfType<T>() => new ParameterOfType<T>();

    public static ParameterNamed Named([NotNull] string name) => new ParameterNamed(name);
  }

  public readonly struct ParameterNamed
  {
    private readonly string myName;

    internal ParameterNamed(string name)
    {
      myName = name;
    }

    /// <summary>
    /// The parameter of this name gets what the builder builds under the tag.
    /// </summary>
    public object UseTag([NotNull] object tag) => new ParameterTag(myName, tag);
  }

  internal sealed class ParameterTag
  {
    public ParameterTag(string name, object tag)
    {
      Name = name;
      Tag = tag;
    }

    public string Name { get; }

    public object Tag { get; }
  }

  public readonly struct ParameterOfType<T>
  {
    public object UseValue([CanBeNull] T value) => new ParameterValue(typeof(T), value);
  }

  /// <summary>
  /// A value for the constructor parameters of one type.
  /// </summary>
  internal sealed class ParameterValue
  {
    public ParameterValue(Type type, object value)
    {
      Type = type;
      Value = value;
    }

    public Type Type { get; }

    public object Value { get; }
  }
}
