/*
 * Holds a shared memory cache timeout of twenty seconds.
 */
using System;

namespace JetBrains.dotMemory.DependencyInjection
{
  public static class RegistrationConstants
  {
    public static readonly TimeSpan MemoryCacheTimeout = TimeSpan.FromSeconds(20);
  }
}
