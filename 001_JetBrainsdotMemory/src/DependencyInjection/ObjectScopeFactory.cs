/*
 * Builds a child dependency-injection scope for looking at one object: the constructor takes a
 * parent injector and registers, in order, a per-object data storage location, the object info
 * instance, model pagers and view-model presenters. Callers then get the root presenter through
 * CreateObjectPresenter, which resolves it from this scope. The storage location is keyed by the
 * object's Guid and bound to the persistence lifetime, while the probing storages and the view
 * mode map use the runtime lifetime. The "out" and "in" tokens pair each references presenter with
 * the pager for the same direction.
 */
using System;
using System.Collections.Generic;

using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.DataFlow;
using JetBrains.DataFlow.PropertyBinding;
using JetBrains.dotMemory.Dal;
using JetBrains.dotMemory.Model.Interface;
using JetBrains.dotMemory.Model.ObjectSets;
using JetBrains.dotMemory.Presentation;
using JetBrains.dotMemory.Presentation.Interface.Objects;
using JetBrains.dotMemory.Presentation.Interface.Objects.AllocationCallstack;
using JetBrains.dotMemory.Presentation.Interface.Objects.PathToRoot;
using JetBrains.dotMemory.Presentation.Interface.Objects.RetentionKeyPathes;
using JetBrains.dotMemory.Presentation.Interface.References;
using JetBrains.dotMemory.Presentation.Interface.ViewSwitching;
using JetBrains.dotMemory.Presentation.Objects;
using JetBrains.dotMemory.Presentation.Objects.AllocationCallstack;
using JetBrains.dotMemory.Presentation.Objects.PathToRoot;
using JetBrains.dotMemory.Presentation.Objects.RetentionScheme;
using JetBrains.dotMemory.Presentation.References;
using JetBrains.dotMemory.Presentation.ViewModeSwitching;
using JetBrains.JetInjector;
using JetBrains.Presentation.ViewModels;
using JetBrains.Util;

namespace JetBrains.dotMemory.DependencyInjection
{
  [UsedImplicitly]
  public class ObjectScopeFactory : StandardFactory<IObjectScopeFactory>, IObjectScopeFactory
  {
    /// <summary>
    /// Runtime part of the lifetime passed to the constructor; it bounds the probing storages and
    /// the view mode map singleton.
    /// </summary>
    private readonly Lifetime myLifetime;

    public ObjectScopeFactory([NotNull] Injector parentInjector, [NotNull] ObjectInfo objectInfo,
      [NotNull] IDataStorageLocationRoot dataStorageLocationRoot, [NotNull] FullLifetime fullLifetime) : base(parentInjector)
    {
      if (objectInfo == null) throw new ArgumentNullException("objectInfo");
      if (dataStorageLocationRoot == null) throw new ArgumentNullException("dataStorageLocationRoot");
      if (parentInjector == null) throw new ArgumentNullException("parentInjector");
      if (fullLifetime == null) throw new ArgumentNullException("fullLifetime");

      myLifetime = fullLifetime.RuntimeLifetime;

      // The location is named by the object's Guid string, so the same object maps to the same
      // location name, and it lives for the persistence lifetime rather than the runtime one.
      var objectLocation = dataStorageLocationRoot.CreateLocation(
        objectInfo.Guid.ToString(),
        fullLifetime.PersistenceLifetime);

      // Storages are registered before any presenter is resolved, so components created later in
      // this scope can depend on them.
      DataStoragesRegistrar.RegisterProbingScopeDataStorages(Injector, objectLocation, myLifetime);

      // Registered as an instance, so every component in this scope that asks for ObjectInfo gets
      // this exact object.
      Injector.Treat<ObjectInfo>().AsInstance(objectInfo);

      RegisterModel();
      RegisterViewModel();
    }

    private void RegisterModel()
    {
      Injector.Register<SingleObjectSet>();
      
      // Two ITreeNodePager registrations are told apart only by token; the tokens here must match
      // the ones requested further down, or a presenter would get the pager for the other
      // direction.
      Injector.Treat<ITreeNodePager>().WithToken("out").As<OutgoingNodePager>(true);
      Injector.Treat<ITreeNodePager>().WithToken("in").As<IncomingNodePager>(true);
    }

    private void RegisterViewModel()
    {
      Injector.Treat<IObjectPresenter>().As<ObjectPresenter>(true);
      Injector.Treat<IObjectSubPresentersFactory>().As<ObjectSubPresentersFactory>(true);
      // UsingParameters makes the outgoing presenter receive the "out" pager; the incoming one
      // below receives the "in" pager the same way.
      Injector.Treat<IObjectReferencesPresenter>().WithToken("out")
        .As<OutgoingReferencesPresenter>(true).UsingParameters(For.Parameter<ITreeNodePager>().UseToken("out"));
      Injector.Treat<IObjectReferencesPresenter>().WithToken("in")
        .As<IncomingReferencesPresenter>(true).UsingParameters(For.Parameter<ITreeNodePager>().UseToken("in"));
      Injector.Treat<IObjectMergedPathToRootsPresenterModel>().As<ObjectMergedPathToRootsPresenter>(true);
      Injector.Treat<IObjectPlainPathToRootsPresenterModel>().As<ObjectPlainPathToRootsPresenter>(true);
      Injector.Treat<IObjectPathToRootsFilterPresenterModel>().As<ObjectPathToRootsFilterPresenter>(true);
      Injector.Treat<IObjectPathsToRootsAnalyzerPresenter>().As<ObjectPathsToRootsAnalyzerPresenter>(true);
      // The reverse graph supplies reference details and the direct graph supplies references to
      // this presenter.
      Injector.Treat<IObjectRetentionKeyPathesPresenter>().As<ObjectRetentionKeyPathesPresenter>(true).UsingParameters(
        For.Parameter<IGraphReferenceDetails>().UseToken(GraphKind.Reverse),
        For.Parameter<IGraphReferences>().UseToken(GraphKind.Direct));
      Injector.Treat<IObjectAllocationCallstackPresenter>().As<ObjectAllocationCallstackPresenter>(true);

      // BuildViewModeMap is the factory, and AsSingleton keeps one instance for myLifetime instead
      // of building a new map per request.
      Injector.Treat<IViewModeMap>().As(() => BuildViewModeMap()).AsSingleton(myLifetime);      
    }

    /// <summary>
    /// Returns a root map with five top-level entries: four plain views in display order, then a
    /// paths-to-roots entry that nests the Simple and Merged sub-modes. The root gets a fresh Guid,
    /// so each call yields a map with a different identifier.
    /// </summary>
    public static IViewModeMap BuildViewModeMap()
    {
      var viewModes = new List<IViewModeEntry>();

      viewModes.Add(new ViewModeEntry(Presentation.Interface.Properties.Resources.ObjectView_Outgoings, ObjectViewMode.Outgoings));
      viewModes.Add(new ViewModeEntry(Presentation.Interface.Properties.Resources.ObjectView_PrincipalRetention, ObjectViewMode.PrincipalRetention));
      viewModes.Add(new ViewModeEntry(Presentation.Interface.Properties.Resources.ObjectView_Incomings, ObjectViewMode.Incomings));

      viewModes.Add(new ViewModeEntry(Presentation.Interface.Properties.Resources.ObjectView_Allocations, ObjectViewMode.AllocationCallstack));

      var pathsToRootsViewMode = new List<IViewModeEntry>() 
      {
        new ViewModeEntry(Presentation.Interface.Properties.Resources.ObjectPaths_List_Header, PathToRootsMode.Simple),
        new ViewModeEntry(Presentation.Interface.Properties.Resources.ObjectPaths_Merged_Header, PathToRootsMode.Merged)
      };

      var pathsToRootsEntry = new ViewModeMap(Presentation.Interface.Properties.Resources.ObjectView_PathFromRootsView, ObjectViewMode.PathToRoots, pathsToRootsViewMode);

      viewModes.Add(pathsToRootsEntry);

      return new ViewModeMap("Object", Guid.NewGuid(), viewModes);
    }

    public IObjectPresenter CreateObjectPresenter([CanBeNull] IEnumerable<IPresenterState> presentersState, 
      [NotNull] ITypeName typeName, [NotNull] IIndexable<ArrayDimensionInfo> objectArrayInfo, 
      [NotNull] IProperty<ObjectMark> objectMark, [NotNull] Lifetime lifetime)
    {
      if (typeName == null) throw new ArgumentNullException("typeName");
      if (objectArrayInfo == null) throw new ArgumentNullException("objectArrayInfo");
      if (objectMark == null) throw new ArgumentNullException("objectMark");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      // A null presentersState becomes an empty sequence, so the presenter always receives a
      // sequence; the other arguments go to Create unchanged after the null checks.
      return this.Create<IObjectPresenter>(presentersState ?? Empty.Enumerable<IPresenterState>(), typeName, objectArrayInfo, objectMark, lifetime);
    }
  }
}
