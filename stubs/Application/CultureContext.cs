// Replaces the platform's culture context of a standalone program (JetBrains.Application.I18n.StandaloneCultureContextComponent).
using System;
using System.Globalization;
using JetBrains.Annotations;
using JetBrains.Lifetimes;

namespace JetBrains.Application.I18n
{
  public static class StandaloneCultureContextComponent
  {
    /// <summary>
    /// Makes the calling thread's UI culture, in which the program's texts are written, the
    /// culture of every thread of the process until the lifetime ends.
    /// </summary>
    public static void Ensure([NotNull] Lifetime lifetime)
    {
      if (lifetime == null)
        throw new ArgumentNullException(nameof(lifetime));
      var previous = CultureInfo.DefaultThreadCurrentUICulture;
      lifetime.Bracket(
        () => CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture,
        () => CultureInfo.DefaultThreadCurrentUICulture = previous);
    }
  }
}
