/*
 * Wraps an injector and resolves types through it. It registers itself as the IFactory, so objects
 * built by the injector can ask it for further instances.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.dotMemory.Model.Interface;
using JetBrains.JetInjector;
using JetBrains.Util;

namespace JetBrains.dotMemory.DependencyInjection
{
  public class FactoryBase : IFactory
  {
    public readonly Injector Injector;

    public FactoryBase([NotNull] Injector injector)
    {
      if (injector == null)
        throw new ArgumentNullException(nameof(injector));

      Injector = injector;
      // After this, resolving IFactory from the injector returns the factory that owns it.
      Injector.Treat<IFactory>().AsInstance<IFactory>(this);
    }

    public object Resolve(object token, [NotNull] Type typeToResolve, [CanBeNull] Registry sessionContext)
    {
      if (typeToResolve == null)
        throw new ArgumentNullException(nameof(typeToResolve));

      Maybe<object> resolvedObject = Injector.BuildUp(typeToResolve, sessionContext, token: token);
      // When the type can't be resolved, Resolve throws InvalidOperationException with the type
      // attached as data instead of returning null.
      if (!resolvedObject.HasValue)
      {
        throw new InvalidOperationException().AddDataUnsafe("Type", typeToResolve);
      }

      return resolvedObject.Value;
    }
  }
}
