/*
 * An exception that carries only the given message, with no inner exception.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.dotMemory
{
  internal class BindingException : Exception
  {
    public BindingException([NotNull] string message) : base (message)
    {
    }
  }
}
