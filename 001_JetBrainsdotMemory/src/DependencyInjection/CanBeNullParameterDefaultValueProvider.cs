/*
 * Gives the injector a null default for parameters marked CanBeNull.
 */
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.JetInjector;

namespace JetBrains.dotMemory.DependencyInjection
{
  public class CanBeNullParameterDefaultValueProvider : IParameterDefaultValueProvider
  {
    public Maybe<object> GetValue(ParameterInfo parameterInfo)
    {
      var customAttributes = parameterInfo.GetCustomAttributes(typeof(CanBeNullAttribute), true);
      // Nothing means no default is offered; a Maybe holding null means null is the value to pass.
      return customAttributes.Length <= 0 ? Maybe<object>.Nothing : new Maybe<object>(null);
    }
  }
}
