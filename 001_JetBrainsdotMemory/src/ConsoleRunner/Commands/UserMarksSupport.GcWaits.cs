using System;
using System.Threading;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  public sealed partial class UserMarksSupport
  {
    private static readonly TimeSpan ourWaitStep = TimeSpan.FromMilliseconds(10);

    /// <summary>
    /// Waits until a GC starts after the startsLength sampled ones and gives its index.
    /// </summary>
    private long WaitForGcStart(long startsLength)
    {
      WaitUntil(() => myGcStarts.Length > startsLength);
      return startsLength;
    }

    /// <summary>
    /// Waits until the GC of the index ends and gives the time of its end since the core connected.
    /// </summary>
    private TimeSpan WaitForGcEnd(long index)
    {
      WaitUntil(() => myGcEnds.Length > index);
      return myGcEnds[index];
    }

    /// <summary>
    /// Throws OperationCanceledException when the lifetime ends first.
    /// </summary>
    private void WaitUntil(Func<bool> condition)
    {
      while (!condition())
      {
        if (myLifetime.IsNotAlive)
          throw new OperationCanceledException("The profiling session ended while waiting for a GC.");
        Thread.Sleep(ourWaitStep);
      }
    }
  }
}
