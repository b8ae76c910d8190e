using System;
using System.Collections.Generic;

namespace JetBrains.dotMemory.Model.Interface.Raw
{
  /// <summary>
  /// The times, since the core connected, of the GC events streamed so far, in their order.
  /// </summary>
  public abstract class RawGcEvents
  {
    private readonly List<TimeSpan> myTimes = new List<TimeSpan>();

    /// <summary>
    /// Grows as events arrive.
    /// </summary>
    public long Length
    {
      get { lock (myTimes) return myTimes.Count; }
    }

    public TimeSpan this[long index]
    {
      get { lock (myTimes) return myTimes[checked((int) index)]; }
    }

    internal void Add(TimeSpan time)
    {
      lock (myTimes)
        myTimes.Add(time);
    }
  }

  /// <summary>
  /// The starts of the GCs; the n-th start belongs to the n-th end.
  /// </summary>
  public sealed class RawGcStarts : RawGcEvents
  {
  }

  public sealed class RawGcEnds : RawGcEvents
  {
  }
}
