/*
 * Turns the control and trigger switches of a command into specs and profiler settings.
 * ControlOptions chooses between API control and trigger control through ControlSpec, and its
 * ApplyTo sets the control kind; ControlWithAllocOptions adds the full-allocation switch, applied
 * after the base. TriggersOptions turns its trigger switches into a list of trigger specs, giving
 * a memory-increase trigger a zero baseline when none is given. Memory values arrive as
 * MemoryThreshold objects parsed from text such as "50%" or "100MB".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using JetBrains.Annotations;
using JetBrains.dotMemory.Core.CommandLine;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Configuration.Options;
using JetBrains.Profiler.Windows.Info;
using JetBrains.Util.CommandLineMapper.Attributes;

namespace JetBrains.dotMemory.Profiling.CommandLine
{
  /// <summary>
  /// Who takes the snapshots (the application through the API, or triggers and service messages) and
  /// how long profiling may last.
  /// </summary>
  public class ControlOptions
  {
    public abstract class AbstractControlSpec
    {
    }

    public sealed class ApiControlSpec : AbstractControlSpec
    {
    }

    public sealed class TriggerControlSpec : AbstractControlSpec
    {
      [NotNull] public readonly TriggersOptions Triggers;

      public TriggerControlSpec([NotNull] TriggersOptions triggers)
      {
        // A null Triggers is rejected here, so ControlSpec throws ArgumentNullException whenever
        // use-api is off and Triggers was never set.
        Triggers = triggers ?? throw new ArgumentNullException(nameof(triggers));
      }
    }

    [BoolOption("use-api", HelpText = "The profiled application takes the snapshots itself through the profiling API")]
    private readonly bool myIsUseApi;

    [SubOptions] public readonly TriggersOptions Triggers;

    [Option("timeout", "<time-span>", HelpText = "Stop profiling after this time, for example 0:10:00")]
    public readonly TimeSpan? Timeout;

    /// <summary>
    /// Leaves every field at its default: use-api off, Triggers null and Timeout null.
    /// </summary>
    public ControlOptions()
    {
    }

    protected ControlOptions([NotNull] TriggersOptions triggers)
    {
      Triggers = triggers;
    }

    /// <summary>
    /// Builds a new spec on each access: use-api wins and ignores any trigger switches; otherwise
    /// the triggers, even with none switched on, go into a TriggerControlSpec.
    /// </summary>
    [NotNull]
    public AbstractControlSpec ControlSpec => myIsUseApi ? new ApiControlSpec() : new TriggerControlSpec(Triggers);

    public virtual void ApplyTo([NotNull] ProfileConfiguration configuration)
    {
      // Anything but use-api sets ControlKind.None, whatever triggers are given.
      configuration.CoreOptions.ControlKind = myIsUseApi ? ControlKind.EmbeddedInApp : ControlKind.None;
    }
  }

  /// <summary>
  /// Control of a started application, which can collect every allocation.
  /// </summary>
  public sealed class ControlWithAllocOptions : ControlOptions
  {
    [BoolOption("collect-alloc", HelpText = "Collect full memory allocation data (sampled by default)")]
    private readonly bool myIsCollectAllocations;

    public ControlWithAllocOptions()
    {
    }

    private ControlWithAllocOptions([NotNull] TriggersOptions triggers)
      : base(triggers)
    {
    }

    /// <summary>
    /// A snapshot each time the interval ("0:0:30" is 30 seconds) passes.
    /// </summary>
    [NotNull]
    public static ControlWithAllocOptions TriggerTimer([NotNull] string interval)
    {
      // TimeSpan.Parse with the invariant culture, so "0:0:30" gives 30 seconds on any locale and
      // an unparsable string throws FormatException; use-api stays off, so ControlSpec of the
      // result is a TriggerControlSpec holding just this timer.
      return new ControlWithAllocOptions(new TriggersOptions(TimeSpan.Parse(interval, CultureInfo.InvariantCulture)));
    }

    public override void ApplyTo(ProfileConfiguration configuration)
    {
      // The base runs first, so the control kind is set before the allocation mode; without
      // collect-alloc the allocation setting is left as it was.
      base.ApplyTo(configuration);
      if (myIsCollectAllocations)
        ((MemoryInfo) configuration.Info).CollectAllocations = Collect.Full;
    }
  }

  /// <summary>
  /// The triggers that take snapshots, at most MaxSnapshots of them, starting after Delay.
  /// </summary>
  public sealed class TriggersOptions
  {
    public abstract class TriggerSpec
    {
    }

    public sealed class OnActivationTriggerSpec : TriggerSpec
    {
    }

    public sealed class TimerTriggerSpec : TriggerSpec
    {
      public readonly TimeSpan Interval;

      public TimerTriggerSpec(TimeSpan interval)
      {
        Interval = interval;
      }
    }

    public sealed class MemoryIncreaseTriggerSpec : TriggerSpec
    {
      [NotNull] public readonly MemoryThreshold Threshold;
      /// <summary>
      /// Zero bytes when the increase counts from the memory at activation.
      /// </summary>
      [NotNull] public readonly MemoryThreshold Baseline;

      public MemoryIncreaseTriggerSpec([NotNull] MemoryThreshold threshold, [NotNull] MemoryThreshold baseline)
      {
        Threshold = threshold;
        Baseline = baseline;
      }
    }

    public sealed class MemoryLimitTriggerSpec : TriggerSpec
    {
      [NotNull] public readonly MemoryThreshold Limit;

      public MemoryLimitTriggerSpec([NotNull] MemoryThreshold limit)
      {
        Limit = limit;
      }
    }

    [BoolOption("trigger-on-activation", HelpText = "Take a snapshot as soon as profiling starts")]
    private readonly bool myIsOnActivation;

    [Option("trigger-timer", "<time-span>", HelpText = "Take a snapshot each time this interval passes, for example 0:0:30")]
    private readonly TimeSpan? myTimer;

    [Option("trigger-mem-inc", "<N>%|<N>MB", HelpText = "Take a snapshot when memory consumption grows by this much, for example 50% or 100MB")]
    private readonly MemoryThreshold myMemoryIncrease;

    [Option("trigger-mem-inc-baseline", "<N>MB", HelpText = "Count the growth from this memory consumption (by default from that at activation)")]
    private readonly MemoryThreshold myMemoryIncreaseBaseline;

    [Option("trigger-mem-limit", "<N>MB", HelpText = "Take a snapshot when memory consumption exceeds this limit")]
    private readonly MemoryThreshold myMemoryLimit;

    [Option("trigger-max-snapshots", "<N>", HelpText = "Triggers take at most this many snapshots (5 by default)")]
    public readonly int MaxSnapshots = 5;

    [Option("trigger-delay", "<time-span>", HelpText = "Activate the triggers after this delay")]
    public readonly TimeSpan Delay;

    private TriggersOptions()
    {
    }

    /// <summary>
    /// Only the timer is set; every other trigger stays off, MaxSnapshots keeps 5 and Delay is
    /// zero.
    /// </summary>
    public TriggersOptions(TimeSpan timer)
    {
      myTimer = timer;
    }

    [NotNull, ItemNotNull]
    public IReadOnlyList<TriggerSpec> TriggerSpecs
    {
      get
      {
        // A new list on each access, always in the order activation, timer, memory increase,
        // memory limit; with no trigger switches it is empty.
        var specs = new List<TriggerSpec>();
        if (myIsOnActivation)
          specs.Add(new OnActivationTriggerSpec());
        if (myTimer != null)
          specs.Add(new TimerTriggerSpec(myTimer.Value));
        if (myMemoryIncrease != null)
          specs.Add(new MemoryIncreaseTriggerSpec(myMemoryIncrease, myMemoryIncreaseBaseline ?? new MemoryThreshold(0, MemoryThreshold.MeasureUnits.MB)));
        if (myMemoryLimit != null)
          specs.Add(new MemoryLimitTriggerSpec(myMemoryLimit));
        return specs;
      }
    }
  }
}
