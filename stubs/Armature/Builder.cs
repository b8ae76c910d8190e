// Replaces the dependency builder Armature (Armature.Core): registrations by type and tag, found through a chain of parent builders, with constructor injection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Armature;
using JetBrains.Annotations;
using JetBrains.Lifetimes;

namespace Armature.Core
{
  /// <summary>
  /// Holds registrations by type and tag. A lookup asks this builder first, then its parents, so a
  /// child's registration wins over its parent's. What a registration creates gets its own
  /// dependencies from the builder that holds the registration.
  /// </summary>
  public sealed class Builder
  {
    private readonly object myMutex = new object();
    private readonly Dictionary<(Type, object), Registration> myRegistrations = new Dictionary<(Type, object), Registration>();
    private readonly List<Registration> myInheritorRegistrations = new List<Registration>();
    [CanBeNull] private readonly Builder myParent;

    public Builder([NotNull] string name, [CanBeNull] Builder parent = null)
    {
      Name = name ?? throw new ArgumentNullException(nameof(name));
      myParent = parent;
    }

    [NotNull]
    public string Name { get; }

    /// <summary>
    /// Registers how to build T (under the tag, if given); a later registration of the same type
    /// and tag in this builder replaces the earlier one.
    /// </summary>
    public TreatingTuner<T> Treat<T>([CanBeNull] object tag = null)
    {
      var registration = new Registration(this, typeof(T), false);
      lock (myMutex)
        myRegistrations[(typeof(T), tag)] = registration;
      return new TreatingTuner<T>(registration);
    }

    /// <summary>
    /// Registers what answers for T and for every type that derives from T and that the built
    /// value is.
    /// </summary>
    public TreatingTuner<T> TreatInheritorsOf<T>()
    {
      var registration = new Registration(this, typeof(T), true);
      lock (myMutex)
        myInheritorRegistrations.Add(registration);
      return new TreatingTuner<T>(registration);
    }

    public TaggedBuilder UsingTag([CanBeNull] object tag) => new TaggedBuilder(this, tag);

    public T Build<T>() => (T) Build(typeof(T), null);

    internal object Build(Type type, object tag)
    {
      var registration = Find(type, tag);
      if (registration == null)
        throw new ArmatureException($"Builder '{Name}' cannot build {Describe(type, tag)}: nothing is registered for it");
      return registration.Get();
    }

    [CanBeNull]
    private Registration Find(Type type, object tag)
    {
      for (var builder = this; builder != null; builder = builder.myParent)
      {
        lock (builder.myMutex)
        {
          if (builder.myRegistrations.TryGetValue((type, tag), out var registration))
            return registration;
          if (tag != null)
            continue;
          for (var i = builder.myInheritorRegistrations.Count - 1; i >= 0; i--)
          {
            if (builder.myInheritorRegistrations[i].AnswersFor(type))
              return builder.myInheritorRegistrations[i];
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Calls the public constructor with the most parameters that can all be given: from the
    /// arguments (a ForParameter value for its type, else an unused plain value of a fitting
    /// type), else from the registrations, else the parameter's default value, else null when the
    /// parameter may be null.
    /// </summary>
    internal object Create(Type type, object[] arguments)
    {
      ParameterInfo firstMissing = null;
      foreach (var constructor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
      {
        var sources = Plan(constructor.GetParameters(), arguments, out var missing);
        if (sources == null)
        {
          firstMissing ??= missing;
          continue;
        }

        var values = sources.Select(source => source()).ToArray();
        return constructor.Invoke(BindingFlags.DoNotWrapExceptions, null, values, null);
      }

      if (firstMissing == null)
        throw new ArmatureException($"Builder '{Name}' cannot create {type.FullName}: it has no public constructor");
      throw new ArmatureException($"Builder '{Name}' cannot create {type.FullName}: nothing provides its parameter '{firstMissing.Name}' of type {firstMissing.ParameterType.FullName}");
    }

    [CanBeNull]
    private Func<object>[] Plan(ParameterInfo[] parameters, object[] arguments, out ParameterInfo missing)
    {
      missing = null;
      var used = new bool[arguments.Length];
      var sources = new Func<object>[parameters.Length];
      for (var i = 0; i < parameters.Length; i++)
      {
        var parameter = parameters[i];
        var type = parameter.ParameterType;
        var index = FindArgument(type, arguments, used);
        var byTag = arguments.OfType<ParameterTag>().FirstOrDefault(x => x.Name == parameter.Name);
        Registration registration;
        if (byTag != null)
          sources[i] = () => Build(type, byTag.Tag);
        else if (index >= 0)
        {
          var value = arguments[index] is ParameterValue parameterValue ? parameterValue.Value : arguments[index];
          sources[i] = () => value;
        }
        else if ((registration = Find(type, null)) != null)
          sources[i] = registration.Get;
        else if (parameter.HasDefaultValue)
        {
          var value = parameter.DefaultValue;
          sources[i] = () => value;
        }
        else if (!type.IsValueType && parameter.IsDefined(typeof(CanBeNullAttribute)))
          sources[i] = () => null;
        else
        {
          missing = parameter;
          return null;
        }
      }

      return sources;
    }

    private static int FindArgument(Type type, object[] arguments, bool[] used)
    {
      for (var i = 0; i < arguments.Length; i++)
      {
        if (arguments[i] is ParameterValue parameterValue && parameterValue.Type == type)
          return i;
      }

      for (var i = 0; i < arguments.Length; i++)
      {
        if (!used[i] && !(arguments[i] is ParameterValue || arguments[i] is ParameterTag) && type.IsInstanceOfType(arguments[i]))
        {
          used[i] = true;
          return i;
        }
      }

      return -1;
    }

    private static string Describe(Type type, object tag) => tag == null ? type.FullName : $"{type.FullName} tagged '{tag}'";

    public override string ToString() => $"Builder '{Name}'";
  }

  /// <summary>
  /// Builds by the registrations made under one tag.
  /// </summary>
  public readonly struct TaggedBuilder
  {
    private readonly Builder myBuilder;
    private readonly object myTag;

    internal TaggedBuilder(Builder builder, object tag)
    {
      myBuilder = builder;
      myTag = tag;
    }

    public T Build<T>() => (T) myBuilder.Build(typeof(T), myTag);
  }

  /// <summary>
  /// One registration: how its value is made, with which arguments, and whether it is made once.
  /// </summary>
  internal sealed class Registration
  {
    private readonly object myMutex = new object();
    private readonly bool myForInheritors;
    private bool myIsCreated;
    private object mySingleton;

    public Registration(Builder owner, Type type, bool forInheritors)
    {
      Owner = owner;
      Type = type;
      myForInheritors = forInheritors;
    }

    public Builder Owner { get; }

    public Type Type { get; }

    public Func<object> Source { get; set; }

    /// <summary>
    /// The type of what the source gives, when it is known before building.
    /// </summary>
    public Type ProducedType { get; set; }

    public object[] Arguments { get; set; } = Array.Empty<object>();

    public bool IsSingleton { get; set; }

    public Lifetime SingletonLifetime { get; set; }

    public bool AnswersFor(Type requested)
    {
      if (requested == Type)
        return true;
      return myForInheritors && Type.IsAssignableFrom(requested) && ProducedType != null && requested.IsAssignableFrom(ProducedType);
    }

    public object Get()
    {
      if (Source == null)
        throw new ArmatureException($"{Owner} has {Type.FullName} registered without saying how to build it");
      if (!IsSingleton)
        return Source();
      lock (myMutex)
      {
        if (!myIsCreated)
        {
          mySingleton = Source();
          myIsCreated = true;
          if (SingletonLifetime != null && mySingleton is IDisposable disposable)
            SingletonLifetime.OnTermination(disposable);
        }

        return mySingleton;
      }
    }
  }
}
