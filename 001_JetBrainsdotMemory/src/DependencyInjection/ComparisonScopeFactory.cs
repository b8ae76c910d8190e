/*
 * Builds an injector scope for comparing two snapshot scopes. It checks its arguments, publishes
 * one ComparisonInfo under two service types, then registers model services and then presenters.
 * The numeric tracking session in this scope is derived from the parent session by linking it to
 * the comparison id, and the query services are singletons tied to the given lifetime. Presenters
 * for the traffic view get differently configured type-name and function-signature filters through
 * string tokens, and two presenter contexts each receive their own view-mode map.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.dotMemory.BL;
using JetBrains.dotMemory.Model.Comparison;
using JetBrains.dotMemory.Model.Interface;
using JetBrains.dotMemory.Model.Interface.Comarison;
using JetBrains.dotMemory.Model.Interface.Queries;
using JetBrains.dotMemory.Model.Queries;
using JetBrains.dotMemory.NumericValueTrackingService;
using JetBrains.dotMemory.Presentation;
using JetBrains.dotMemory.Presentation.Comparisons.AllObjects;
using JetBrains.dotMemory.Presentation.Filters;
using JetBrains.dotMemory.Presentation.Interface.Comparisons.AllObjects;
using JetBrains.dotMemory.Presentation.Interface.Filters;
using JetBrains.dotMemory.Presentation.Interface.Traffic;
using JetBrains.dotMemory.Presentation.Interface.ViewSwitching;
using JetBrains.dotMemory.Presentation.Interface.Properties;
using JetBrains.dotMemory.Presentation.Traffic;
using JetBrains.dotMemory.Presentation.ViewModeSwitching;
using JetBrains.JetInjector;

namespace JetBrains.dotMemory.DependencyInjection
{
  public class ComparisonScopeFactory : StandardFactory
  {
    /// <summary>
    /// These tokens keep the traffic types filter and the traffic functions filter apart from the
    /// untokened type-name filter.
    /// </summary>
    private const string TrafficTypesKey = "TrafficTypes";
    private const string TrafficFunctionsKey = "TrafficFunctions";

    /// <summary>
    /// The base constructor creates a new injector with parentInjector as its parent; all
    /// registrations below go into that new injector.
    /// </summary>
    public ComparisonScopeFactory([NotNull] Injector parentInjector, [NotNull] INumericTrackingSession parentSession, 
      [NotNull] ISnapshotScope snapshotScope1, [NotNull] ISnapshotScope snapshotScope2, [NotNull] Lifetime lifetime)
      : base(parentInjector)
    {
      if (parentInjector == null)
        throw new ArgumentNullException(nameof(parentInjector));
      if (parentSession == null)
        throw new ArgumentNullException(nameof(parentSession));
      if (snapshotScope1 == null)
        throw new ArgumentNullException(nameof(snapshotScope1));
      if (snapshotScope2 == null)
        throw new ArgumentNullException(nameof(snapshotScope2));
      if (lifetime == null)
        throw new ArgumentNullException(nameof(lifetime));

      // One ComparisonInfo is bound both as itself and as IComparisonDescription, so consumers of
      // either type share the same instance.
      var comparisonInfo = new ComparisonInfo(snapshotScope1, snapshotScope2);
      Injector.Treat<ComparisonInfo>().AsInstance(comparisonInfo);
      Injector.Treat<IComparisonDescription>().AsInstance(comparisonInfo);
      
      // The model step reads the comparison id from comparisonInfo; the view-model step needs only
      // the injector.
      RegisterModel(Injector, comparisonInfo, parentSession, lifetime);
      RegisterViewModel(Injector);
    }

    private static void RegisterModel([NotNull] Injector injector, IComparisonDescription comparisonDescription, INumericTrackingSession parentSession, Lifetime lifetime)
    {
      // The session registered here is the one returned by LinkSessionToComparison for this
      // comparison's id, not parentSession itself.
      injector.Treat<INumericTrackingSession>().AsInstance(parentSession.LinkSessionToComparison(comparisonDescription.ComparisonId));
      injector.Treat<INumericValueTrackingService>().As<NumericValueTracker>();

      // Only these two registrations are singletons, bound to the lifetime passed in; the others
      // have no AsSingleton call.
      injector.Treat<IQueryService>().As<QueryService>().AsSingleton(lifetime);
      injector.Treat<IQuerySyntaxSugar>().As<QuerySyntaxSugar>().AsSingleton(lifetime);
      // The object set generators are registered as concrete types, so they are resolved by their
      // class rather than through an interface.
      injector.Register<ObjectSetGeneratorSequence>();
      injector.Register<SurvivedObjectSetGenerator>();
      injector.Register<DeadObjectSetGenerator>();
      injector.Register<NewObjectSetGenerator>();

      injector.Treat<ISnapshotComparer>().As<SnapshotComparer>();
    }

    private static void RegisterViewModel([NotNull] Injector injector)
    {
      injector.Register<ComparisonTrafficThumbnail>();

      injector.Treat<IAllObjectsComparisonPresenter>().As<AllObjectsComparisonPresenter>();

      injector.Treat<IStringValueFilterPresenter>().As<StringValueFilterPresenter>();
      // The untokened type-name filter shows all parts of type names, but only the namespace part
      // of generic arguments.
      injector.Treat<ITypeNameFilterPresenter>().As<TypeNameFilterPresenter>()
        .UsingParameters(For.Parameter("DisplayParts").UseValue(TypeNamePart.All), For.Parameter("GenericArgumentDisplayParts").UseValue(TypeNamePart.InNamespace));

      injector.Treat<ITypeNameFilterPresenter>()
        .WithToken(TrafficTypesKey)
          .As<TypeNameFilterPresenter>()
        .UsingParameters(For.Parameter("DisplayParts").UseValue(TypeNamePart.All),
                         For.Parameter("GenericArgumentDisplayParts").UseValue(TypeNamePart.InNamespace));

      // The functions filter is registered under ITypeNameFilterPresenterModel and shows types as
      // forwarded plus namespace; the signature filter below is built from this tokened instance.
      injector.Treat<ITypeNameFilterPresenterModel>()
        .WithToken(TrafficFunctionsKey)
          .As<TypeNameFilterPresenter>()
            .UsingParameters(For.Parameter("DisplayParts").UseValue(TypeNamePart.AsForwardedType | TypeNamePart.InNamespace),
                             For.Parameter("GenericArgumentDisplayParts").UseValue(TypeNamePart.InNamespace));

      // UseToken makes the signature filter receive the TrafficFunctionsKey type-name model
      // instead of the untokened one.
      injector.Treat<IFunctionSignatureFilterPresenter>()
        .WithToken(TrafficFunctionsKey)
          .As<FunctionSignatureFilterPresenter>()
            .UsingParameters(For.Parameter<ITypeNameFilterPresenterModel>().UseToken(TrafficFunctionsKey), FunctionSignaturePart.All);

      // The traffic presenter receives an empty string as its parameter.
      injector.Treat<ITrafficPresenter>().As<ComparisonTrafficPresenter>().UsingParameters(string.Empty);
      injector.Treat<ITrafficByClassPresenter>().As<TrafficByClassPresenter>();
      // Each part presenter takes the filter registered under its own token, so the functions part
      // and the types part get separately configured filters.
      injector.Treat<ITrafficFunctionsPartPresenter>().As<TrafficFunctionsPartPresenter>().UsingParameters(For.Parameter<IFunctionSignatureFilterPresenter>().UseToken(TrafficFunctionsKey));
      injector.Treat<ITrafficTypesPartPresenter>().As<TrafficTypesPartPresenter>().UsingParameters(For.Parameter<ITypeNameFilterPresenter>().UseToken(TrafficTypesKey));
      injector.Treat<ITrafficByFunctionPresenter>().As<TrafficByFunctionPresenter>();

      // The IViewModeMap a presenter gets depends on which presenter asks: the all-objects
      // presenter gets four data modes, the traffic presenter gets two traffic modes.
      injector.InContext<IAllObjectsComparisonPresenter>().Treat<IViewModeMap>().As(BuildAllObjectsViewModeMap);
      injector.InContext<ITrafficPresenter>().Treat<IViewModeMap>().As(BuildTrafficViewModeMap);
    }

    private static IViewModeMap BuildTrafficViewModeMap()
    {
      var entries = new System.Collections.Generic.List<IViewModeEntry>
        {
          new ViewModeEntry(Resources.Traffic_ByClass, TrafficViewMode.ByClass),
          new ViewModeEntry(Resources.Traffic_ByFunction, TrafficViewMode.ByFunction)
        };
      // A new Guid is made on every call, so each map that is built has a distinct identifier.
      return new ViewModeMap("Traffic", Guid.NewGuid(), entries);
    }
    
    /// <summary>
    /// Lists the plain, by-interface, by-namespace and by-assembly views in that order; unlike the
    /// traffic builder, this method is public.
    /// </summary>
    public static IViewModeMap BuildAllObjectsViewModeMap()
    {
      var allObjectsViewModeEntries = new System.Collections.Generic.List<IViewModeEntry>
        {
          new ViewModeEntry(Resources.Comparison_AllObjects_Plain, DataViewMode.Plain),
          new ViewModeEntry(Resources.Comparison_AllObjects_ByInterface, DataViewMode.ByInterface),
          new ViewModeEntry(Resources.Comparison_AllObjects_ByNamespace, DataViewMode.ByNamespace),
          new ViewModeEntry(Resources.Comparison_AllObjects_ByAssembly, DataViewMode.ByAssembly)
        };
      return new ViewModeMap("ComparisonAllObjects", Guid.NewGuid(), allObjectsViewModeEntries);
    }
  }
}
