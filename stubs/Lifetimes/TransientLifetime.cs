// Replaces the platform's disposable lifetime (JetBrains.Common.Util.TransientLifetime): a lifetime ended by Dispose.
using System;
using JetBrains.Lifetimes;

namespace JetBrains.Common.Util
{
  public sealed class TransientLifetime : IDisposable
  {
    private readonly LifetimeDefinition myDefinition;

    public TransientLifetime(string id)
    {
      myDefinition = new LifetimeDefinition(id);
    }

    public Lifetime Instance => myDefinition.Lifetime;

    public static implicit operator Lifetime(TransientLifetime lifetime) => lifetime.Instance;

    public void Dispose()
    {
      myDefinition.Terminate();
    }
  }
}
