using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Lifetimes;

namespace JetBrains.dotMemory.Profiling.Triggers
{
  public enum TriggerState
  {
    Inactive,
    Active,
    LimitReached
  }

  /// <summary>
  /// Once activated, calls its fire callback whenever one of its conditions comes true; a fire the
  /// callback refuses (returns false) does not count. After the fires limit nothing fires.
  /// </summary>
  public sealed class Trigger
  {
    private readonly object myMutex = new object();
    private readonly DataProperty<TriggerState> myState = new DataProperty<TriggerState>(TriggerState.Inactive);
    private readonly Lifetime myLifetime;
    private readonly Func<bool> myFire;
    private readonly int myFiresLimit;
    private readonly IReadOnlyList<Action<Lifetime, Func<bool>>> myConditions;
    private LifetimeDefinition myActive;
    private int myFires;

    /// <summary>
    /// Each condition starts watching when the trigger activates and stops when the given lifetime
    /// ends; it calls the given function when it comes true, which tells whether the fire counted.
    /// </summary>
    internal Trigger(Lifetime lifetime, [NotNull] Func<bool> fire, int firesLimit, [NotNull] IReadOnlyList<Action<Lifetime, Func<bool>>> conditions)
    {
      myLifetime = lifetime;
      myFire = fire ?? throw new ArgumentNullException(nameof(fire));
      myFiresLimit = firesLimit;
      myConditions = conditions;
    }

    [NotNull]
    public IDataProvider<TriggerState> State => myState;

    public void Activate()
    {
      lock (myMutex)
      {
        if (myActive != null)
          return;
        myActive = Lifetime.Define(myLifetime, "Trigger");
      }

      if (myFiresLimit <= 0)
      {
        LimitReached();
        return;
      }

      myState.Value = TriggerState.Active;
      foreach (var condition in myConditions)
        condition(myActive.Lifetime, TryFire);
    }

    private bool TryFire()
    {
      lock (myMutex)
      {
        if (myFires >= myFiresLimit || !myFire())
          return false;
        if (++myFires < myFiresLimit)
          return true;
      }

      LimitReached();
      return true;
    }

    private void LimitReached()
    {
      myState.Value = TriggerState.LimitReached;
      myActive.Terminate();
    }
  }
}
