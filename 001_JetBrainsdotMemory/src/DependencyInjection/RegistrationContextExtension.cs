/*
 * Extends a registration so that it builds its target as a singleton. It only works when the
 * registry is an Injector. The given lifetime is passed as a parameter everywhere inside that
 * target type and token context.
 */
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.JetInjector;
using System;

namespace JetBrains.dotMemory.DependencyInjection
{
    public static class RegistrationContextExtension
    {
        public static RegistrationContext AsSingleton(
            [NotNull]this RegistrationContext registrationContext,
            [NotNull]Lifetime lifetime)
        {
            if (lifetime == null) throw new ArgumentNullException("lifetime");

            var injector = registrationContext.Registry as Injector;
            if (injector == null) throw new InvalidOperationException("Can be applied only to injector");

            registrationContext.Registry.Actions.Add(Stage.Build, new Singleton(), registrationContext.TargetType, registrationContext.Token);

            // This scopes the lifetime parameter to the registration's own type and token, so
            // other registrations do not receive it.
            injector.InContext(registrationContext.TargetType, registrationContext.Token).TreatAll()
                .UsingParameters(lifetime);

            return registrationContext;
        }
    }
}
