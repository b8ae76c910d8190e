/*
 * Hands out sub-presenters for an object set by forwarding each request to the injected factory,
 * with one method per requested presenter interface. Every method except the references summary
 * passes the same three values, in the same order: the presenter states, the view mode entry and
 * the lifetime. Each method rejects a null state collection or lifetime before the call, and turns
 * a null result from the factory into InvalidOperationException. Callers therefore get a non-null
 * presenter or an exception. The class holds no state besides the factory, so its methods can be
 * called in any order.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.dotMemory.Model.Interface;
using JetBrains.dotMemory.Presentation;
using JetBrains.dotMemory.Presentation.Interface;
using JetBrains.dotMemory.Presentation.Interface.Instances;
using JetBrains.dotMemory.Presentation.Interface.ObjectSets.Allocations;
using JetBrains.dotMemory.Presentation.Interface.ObjectSets.ByClass;
using JetBrains.dotMemory.Presentation.Interface.ObjectSets.References;
using JetBrains.dotMemory.Presentation.Interface.ObjectSets.RootPaths;
using JetBrains.dotMemory.Presentation.Interface.PathToRootsGroup;
using JetBrains.dotMemory.Presentation.Interface.Snapshots.Heaps;
using JetBrains.dotMemory.Presentation.Interface.ViewSwitching;
using JetBrains.DataFlow;

namespace JetBrains.dotMemory.DependencyInjection
{
  [UsedImplicitly]
  public class ObjectSetSubPresentersFactory : IObjectSetSubPresentersFactory
  {
    /// <summary>
    /// Resolves every presenter; it is set once in the constructor and never replaced.
    /// </summary>
    readonly IFactory myFactory;


    public ObjectSetSubPresentersFactory([NotNull] IFactory factory)
    {
      // A null factory is rejected here, so the Create methods can use it without checking again.
      if (factory == null)
        throw new ArgumentNullException("factory");

      myFactory = factory;
    }


    [NotNull]
    public IReferencesSummaryPresenter CreateReferencesSummaryPresenter([NotNull] Lifetime lifetime)
    {
      // Only the lifetime is checked and passed on, because this presenter receives no presenter
      // states or view mode.
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      var result = myFactory.Create<IReferencesSummaryPresenter>(lifetime);

      // The result is checked rather than assumed, so the [NotNull] promise on the return holds
      // even if resolution yields null.
      if (result == null)
        throw new InvalidOperationException();

      return result;
    }

    [NotNull]
    public IObjectSetByClassPresenter
      CreateObjectSetByClassPresenter([NotNull] IEnumerable<IPresenterState> presentersState, IViewModeEntry viewMode,
                                      [NotNull] Lifetime lifetime)
    {
      // viewMode is never checked and may reach the factory as null.
      if (presentersState == null) throw new ArgumentNullException("presentersState");
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      // The argument order matches every other per-view method here: states, then view mode, then
      // lifetime.
      var result = myFactory.Create<IObjectSetByClassPresenter>(presentersState, viewMode, lifetime);

      if (result == null)
        throw new InvalidOperationException();

      return result;
    }

    [NotNull]
    public IHeapListPresenter
      CreateObjectSetByHeapPresenter([NotNull] IEnumerable<IPresenterState> presentersState, IViewModeEntry viewMode,
                                     [NotNull] Lifetime lifetime)
    {
      if (presentersState == null) throw new ArgumentNullException("presentersState");
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      var result = myFactory.Create<IHeapListPresenter>(presentersState, viewMode, lifetime);

      if (result == null)
        throw new InvalidOperationException();

      return result;
    }

    /// <summary>
    /// This method has no [NotNull] annotations but makes the same null checks as its neighbours,
    /// so it fails the same way on null input.
    /// </summary>
    public IAllObjectsFragmentationPresenter CreateObjectSetFragmentationPresenter(IEnumerable<IPresenterState> presentersState, IViewModeEntry viewMode, Lifetime lifetime)
    {
      if (presentersState == null) throw new ArgumentNullException("presentersState");
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      var result = myFactory.Create<IAllObjectsFragmentationPresenter>(presentersState, viewMode, lifetime);

      if (result == null)
        throw new InvalidOperationException();

      return result;
    }

    [NotNull]
    public IInstanceSetPresenter
      CreateInstanceSetPresenter([NotNull] IEnumerable<IPresenterState> presentersState, IViewModeEntry viewMode,
                                 [NotNull] Lifetime lifetime)
    {
      if (presentersState == null) throw new ArgumentNullException("presentersState");
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      var result = myFactory.Create<IInstanceSetPresenter>(presentersState, viewMode, lifetime);

      if (result == null)
        throw new InvalidOperationException();

      return result;
    }

    [NotNull]
    public IObjectSetRootPathsPresenter
      CreateObjectSetRootPathsPresenter([NotNull] IEnumerable<IPresenterState> presentersState, IViewModeEntry viewMode,
                                        [NotNull] Lifetime lifetime)
    {
      if (presentersState == null) throw new ArgumentNullException("presentersState");
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      var result = myFactory.Create<IObjectSetRootPathsPresenter>(presentersState, viewMode, lifetime);

      if (result == null)
        throw new InvalidOperationException();

      return result;
    }

    [NotNull]
    public IObjectSetDominatorTreePresenter
      CreateObjectSetDominatorTreePresenter([NotNull] IEnumerable<IPresenterState> presentersState,
                                            IViewModeEntry viewMode, Lifetime lifetime)
    {
      if (presentersState == null) throw new ArgumentNullException("presentersState");
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      var result = myFactory.Create<IObjectSetDominatorTreePresenter>(presentersState, viewMode, lifetime);

      if (result == null)
        throw new InvalidOperationException();

      return result;
    }

    [NotNull]
    public IObjectSetSimilarRetentionPresenter
      CreateSimilarRetentionPresenter([NotNull] IEnumerable<IPresenterState> presentersState, IViewModeEntry viewMode,
                                      Lifetime lifetime)
    {
      if (presentersState == null) throw new ArgumentNullException("presentersState");
      // The lifetime has no [NotNull] annotation here, yet a null one is still rejected.
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      var result = myFactory.Create<IObjectSetSimilarRetentionPresenter>(presentersState, viewMode, lifetime);

      if (result == null)
        throw new InvalidOperationException();

      return result;
    }

    public IAllocationsAnalyzerPresenter CreateObjectSetAllocationsPresenter([NotNull] IEnumerable<IPresenterState> presentersState, IViewModeEntry viewMode, Lifetime lifetime)
    {
      if (presentersState == null) throw new ArgumentNullException("presentersState");
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      var result = myFactory.Create<IAllocationsAnalyzerPresenter>(presentersState, viewMode, lifetime);

      if (result == null)
        throw new InvalidOperationException();

      return result;
    }

    /// <summary>
    /// The parameters are named presenterStates and entry here, and the ArgumentNullException names
    /// follow those names.
    /// </summary>
    public IPresenter CreateObjectSetPathsToRootsTransparentPresenter(IEnumerable<IPresenterState> presenterStates, IViewModeEntry entry, Lifetime lifetime)
    {
      if (presenterStates == null) throw new ArgumentNullException("presenterStates");
      if (lifetime == null) throw new ArgumentNullException("lifetime");


      // Requests the IPathsToRootsTransparentVM interface but returns it as a plain IPresenter, so
      // callers see only the general presenter contract.
      var result = myFactory.Create<IPathsToRootsTransparentVM>(presenterStates, entry, lifetime);
      if (result == null)
        throw new InvalidOperationException();

      return result;
    }
  }
}
