/*
 * Registers the factory in its own injector as T, so resolving T returns this instance.
 */
using JetBrains.JetInjector;
using JetBrains.Annotations;

namespace JetBrains.dotMemory.DependencyInjection
{
  public class StandardFactory<T> : StandardFactory
  {
    public StandardFactory([CanBeNull] Injector parentInjector = null) : base(parentInjector) {
      Injector.Treat<T>().AsInstance((T) (object) this);
    }
  }
}
