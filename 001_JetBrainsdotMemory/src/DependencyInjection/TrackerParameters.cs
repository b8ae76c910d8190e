/*
 * Value type carrying a sessions count and first, last and current visit times.
 */
using System;

namespace JetBrains.dotMemory.DependencyInjection
{
  public struct TrackerParameters
  {
    public int SessionsCount;
    public DateTime FirstVisitTime;
    public DateTime LastVisitTime;
    public DateTime CurrnetVisitTime;
  }
}
