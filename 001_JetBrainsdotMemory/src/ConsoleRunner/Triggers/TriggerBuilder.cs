/*
 * Builds triggers from condition actions collected between BeginConstruction and EndConstruction.
 * When the trigger activates, each action receives the active lifetime and a try-fire function.
 * Memory conditions subscribe to the private-bytes model and skip samples of zero or less. The
 * timer condition hands its Timer to the lifetime for disposal. EndConstruction copies the list,
 * so the builder can be reset and reused for the next trigger.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.dotMemory.Model.Interface.Timeline;
using JetBrains.Lifetimes;

namespace JetBrains.dotMemory.Profiling.Triggers.Impl
{
  /// <summary>
  /// Collects the conditions of one trigger between BeginConstruction and EndConstruction.
  /// </summary>
  public sealed class TriggerBuilder
  {
    private readonly IPrivateBytesModel myPrivateBytesModel;
    private readonly List<Action<Lifetime, Func<bool>>> myConditions = new List<Action<Lifetime, Func<bool>>>();
    private int myFiresLimit;

    public TriggerBuilder([NotNull] IPrivateBytesModel privateBytesModel)
    {
      myPrivateBytesModel = privateBytesModel ?? throw new ArgumentNullException(nameof(privateBytesModel));
    }

    public void BeginConstruction()
    {
      myConditions.Clear();
      // Without WithFiresLimit the limit is int.MaxValue, in effect unlimited; a limit of zero or
      // less sends the trigger straight to LimitReached on activation.
      myFiresLimit = int.MaxValue;
    }

    public void OnActivation()
    {
      myConditions.Add((lifetime, tryFire) => tryFire());
    }

    public void OnTimer(TimeSpan interval)
    {
      myConditions.Add((lifetime, tryFire) => lifetime.OnTermination(new Timer(_ => tryFire(), null, interval, interval)));
    }

    public void OnMemoryIncreasedPercents(long percents, long baselineBytes)
    {
      // The percent rise is tested with integers: with a baseline of 200 and 10 percent, a value
      // of 220 fires, since (220-200)*100 = 2000 >= 200*10 = 2000.
      OnMemoryIncreased((value, baseline) => (value - baseline) * 100 >= baseline * percents, baselineBytes);
    }

    public void OnMemoryIncreasedAbsolute(long bytes, long baselineBytes)
    {
      OnMemoryIncreased((value, baseline) => value - baseline >= bytes, baselineBytes);
    }

    /// <summary>
    /// Fires each time private bytes go from at most the limit to above it.
    /// </summary>
    public void OnMemoryLimitExceeded(long bytes)
    {
      myConditions.Add((lifetime, tryFire) =>
      {
        var mutex = new object();
        var isBelow = true;
        myPrivateBytesModel.PrivateBytes.Subscribe(lifetime, value => value > 0, value =>
        {
          lock (mutex)
          {
            // A value at or under the limit re-arms the condition. A refused fire leaves it armed,
            // so the next sample above the limit tries again.
            if (value <= bytes)
              isBelow = true;
            else if (isBelow && tryFire())
              isBelow = false;
          }
        });
      });
    }

    public void WithFiresLimit(int firesLimit)
    {
      myFiresLimit = firesLimit;
    }

    [NotNull]
    public Trigger EndConstruction(Lifetime lifetime, [NotNull] Func<bool> fire)
    {
      return new Trigger(lifetime, fire, myFiresLimit, myConditions.ToArray());
    }

    /// <summary>
    /// The baseline is the given one when positive, else the first sample from activation on; after
    /// each counted fire it is the value that fired.
    /// </summary>
    private void OnMemoryIncreased(Func<long, long, bool> isIncreased, long baselineBytes)
    {
      myConditions.Add((lifetime, tryFire) =>
      {
        var mutex = new object();
        var baseline = baselineBytes;
        myPrivateBytesModel.PrivateBytes.Subscribe(lifetime, value => value > 0, value =>
        {
          lock (mutex)
          {
            if (baseline <= 0)
              baseline = value;
            else if (isIncreased(value, baseline) && tryFire())
              baseline = value;
          }
        });
      });
    }
  }
}
