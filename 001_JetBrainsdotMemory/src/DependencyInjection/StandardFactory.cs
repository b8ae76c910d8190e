/*
 * Creates the program's standard injector, as a child of another injector when one is given, and
 * hands it to the base factory.
 */
using JetBrains.Annotations;
using JetBrains.JetInjector;

namespace JetBrains.dotMemory.DependencyInjection
{
  public class StandardFactory : FactoryBase
  {
    public StandardFactory([CanBeNull] Injector parentInjector = null)
      : base(CreateStandardDotMemoryInjector(parentInjector)) { }


    private static Injector CreateStandardDotMemoryInjector([CanBeNull] Injector parentInjector = null)
    {
      var injector = new Injector(Stage.First, Stage.Last, Stage.First, Stage.Last << 1, registry: new Registry(), parentInjector: parentInjector);
      // Constructor selection and argument supply each get an attribute-driven provider, listed
      // before a general one; parameter defaults get a single provider.
      injector.AddDefaultService<IConstructorProvider>( new AttributedConstructorProvider(), new MostParametersConstructorProvider());
      injector.AddDefaultService<IBuildArgumentProvider>(new InjectAttributeBuildArgumentProvider(), new SimplestBuildArgumentProvider());
      injector.AddDefaultService<IParameterDefaultValueProvider>(new ParameterDefaultValueProivder());
      return injector;
    }
  }
}
