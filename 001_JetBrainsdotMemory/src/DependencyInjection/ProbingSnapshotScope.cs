/*
 * Builds the dependency-injection scope for one probed snapshot on top of the shared scope's
 * injector. The constructor creates a data storage location for the snapshot and registers
 * temporary storages against it. It then binds itself, the given workspace DAL and the given
 * profiling session model as fixed instances, and finally registers the model services, the
 * object-set generators and the view-model and presenter mappings. The public methods resolve
 * presenters through that injector or build child scope factories for object sets, single objects
 * and comparisons. They hand each child the same injector and the same storage location, so
 * everything created from one snapshot scope shares that location.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.DataFlow;
using JetBrains.dotMemory.Dal;
using JetBrains.dotMemory.DependencyInjection.Presenters;
using JetBrains.dotMemory.NumericValueTrackingService;
using JetBrains.dotMemory.Model.Interface;
using JetBrains.dotMemory.Model.Interface.Queries;
using JetBrains.dotMemory.Model.ObjectSets;
using JetBrains.dotMemory.Model.Queries;
using JetBrains.dotMemory.Presentation;
using JetBrains.dotMemory.Presentation.Filters;
using JetBrains.dotMemory.Presentation.Inspections.DependencyProperty;
using JetBrains.dotMemory.Presentation.Inspections.EventHandlers;
using JetBrains.dotMemory.Presentation.Inspections;
using JetBrains.dotMemory.Presentation.Inspections.LeakInspection;
using JetBrains.dotMemory.Presentation.Inspections.SparseArrays;
using JetBrains.dotMemory.Presentation.Inspections.Strings;
using JetBrains.dotMemory.Presentation.Inspections.WpfBinding;
using JetBrains.dotMemory.Presentation.Inspections.WpfCollectionBinding;
using JetBrains.dotMemory.Presentation.Inspections.XNameWpf;
using JetBrains.dotMemory.Presentation.Interface;
using JetBrains.dotMemory.Presentation.Interface.Filters;
using JetBrains.dotMemory.Presentation.Interface.Inspections.DependencyProperty;
using JetBrains.dotMemory.Presentation.Interface.Inspections.EventHandlers;
using JetBrains.dotMemory.Presentation.Interface.Inspections;
using JetBrains.dotMemory.Presentation.Interface.Inspections.LeakInspection;
using JetBrains.dotMemory.Presentation.Interface.Inspections.SparseArrays;
using JetBrains.dotMemory.Presentation.Interface.Inspections.Strings;
using JetBrains.dotMemory.Presentation.Interface.Inspections.WpfBinding;
using JetBrains.dotMemory.Presentation.Interface.Inspections.WpfCollectionBinding;
using JetBrains.dotMemory.Presentation.Interface.Inspections.XNameWpf;
using JetBrains.dotMemory.Presentation.Interface.MarkedObjects;
using JetBrains.dotMemory.Presentation.Interface.Queries;
using JetBrains.dotMemory.Presentation.Interface.Snapshots;
using JetBrains.dotMemory.Presentation.Interface.Snapshots.Heaps;
using JetBrains.dotMemory.Presentation.Interface.Traffic;
using JetBrains.dotMemory.Presentation.Interface.ViewSwitching;
using JetBrains.dotMemory.Presentation.MarkedObjects;
using JetBrains.dotMemory.Presentation.ObjectSet.RootPaths;
using JetBrains.dotMemory.Presentation.Queries;
using JetBrains.dotMemory.Presentation.Snapshot;
using JetBrains.dotMemory.Presentation.Snapshots;
using JetBrains.dotMemory.Presentation.Snapshots.Heaps;
using JetBrains.dotMemory.Presentation.Traffic;
using JetBrains.dotMemory.Presentation.ViewModeSwitching;
using JetBrains.JetInjector;

namespace JetBrains.dotMemory.DependencyInjection
{
    /// <summary>
    /// Acts both as the snapshot scope and as the factory for its child scopes; every registration
    /// goes into the injector taken from the shared scope.
    /// </summary>
    public class ProbingSnapshotScope : StandardFactory<ISnapshotScopeFactory>, ISnapshotScopeFactory, ISnapshotScope, IFactory
    {
        /// <summary>
        /// Runtime part of the full lifetime; it bounds the singletons registered in RegisterModel
        /// and the temporary storage registration.
        /// </summary>
        private readonly Lifetime myLifetime;
        private readonly Guid mySnapshotGuid;
        /// <summary>
        /// Created once in the constructor and passed unchanged to every object-set and object
        /// scope factory made here.
        /// </summary>
        private readonly DataStorageLocation myDataStorageLocation;

        public ProbingSnapshotScope([NotNull] SnapshotSharedScope sharedScope, [NotNull] IDataStorageLocationRoot dataStorageLocationRoot, [NotNull] IWorkspaceDal overridenWorkspaceDal, [NotNull] IProfilingSessionModel overridenProfilingSessionModel, [NotNull] FullLifetime fullLifetime)
            : base(sharedScope.Injector)
        {
            if (sharedScope == null) throw new ArgumentNullException("sharedScope");
            if (overridenWorkspaceDal == null) throw new ArgumentNullException("overridenWorkspaceDal");
            if (dataStorageLocationRoot == null) throw new ArgumentNullException("dataStorageLocationRoot");
            if (overridenProfilingSessionModel == null) throw new ArgumentNullException("overridenProfilingSessionModel");
            if (fullLifetime == null) throw new ArgumentNullException("fullLifetime");

            // The two lifetimes are used separately: registrations and singletons end with
            // RuntimeLifetime, while the storage location is tied to PersistenceLifetime.
            myLifetime = fullLifetime.RuntimeLifetime;
            mySnapshotGuid = sharedScope.SnapshotGuid;
            // The directory name comes from the shared scope, and the location is created under
            // the given root.
            myDataStorageLocation = dataStorageLocationRoot.CreateLocation(sharedScope.GetLocationDirectoryName(), fullLifetime.PersistenceLifetime);
            // Must come after the location is created, because the temporary storages are
            // registered against myDataStorageLocation and tied to the runtime lifetime.
            DataStoragesRegistrar.RegisterProbingScopeTemp(Injector, myDataStorageLocation, myLifetime);

            // Components resolved through this injector that ask for ISnapshotScope receive this
            // object, and with it its SnapshotGuid and factory methods.
            Injector.Treat<ISnapshotScope>().AsInstance(this);
            // The DAL and session model passed in are bound as fixed instances, so every component
            // resolved here gets these exact objects.
            Injector.Treat<IWorkspaceDal>().AsInstance(overridenWorkspaceDal);
            Injector.Treat<IProfilingSessionModel>().AsInstance(overridenProfilingSessionModel);

            // Both registration passes run inside the constructor, so all bindings exist before
            // any public Create method resolves through the injector.
            RegisterModel();
            RegisterViewModel();
        }

        public Guid SnapshotGuid
        {
            get { return mySnapshotGuid; }
        }

        /// <summary>
        /// Each call resolves a new INumericTrackingSession and gives it to the new factory, so two
        /// object-set scopes made from one snapshot do not share a session.
        /// </summary>
        public IObjectSetScopeFactory CreateObjectSetScopeFactory([NotNull] ObjectSetInfo objectSetInfo, [NotNull] FullLifetime fullLifetime)
        {
            if (objectSetInfo == null) throw new ArgumentNullException("objectSetInfo");
            if (fullLifetime == null) throw new ArgumentNullException("fullLifetime");

            var numericTrackingSession = this.Create<INumericTrackingSession>();
            return new ObjectSetScopeFactory(
                Injector,
                objectSetInfo,
                numericTrackingSession,
                myDataStorageLocation,
                fullLifetime);
        }

        /// <summary>
        /// Gets the same injector and storage location as object-set scopes but no numeric tracking
        /// session.
        /// </summary>
        public IObjectScopeFactory CreateObjectScopeFactory([NotNull] ObjectInfo objectInfo, [NotNull] FullLifetime fullLifetime)
        {
            return new ObjectScopeFactory(Injector, objectInfo, myDataStorageLocation, fullLifetime);
        }

        /// <summary>
        /// Like the object-set variant, each call gets its own numeric tracking session; the two
        /// scopes are passed to ComparisonScopeFactory in the order given, bound to the caller's
        /// lifetime.
        /// </summary>
        public IFactory CreateComparisionScopeFactory(Lifetime lifetime, ISnapshotScope snapshotScope1, ISnapshotScope snapshotScope2)
        {
            INumericTrackingSession numericTrackingSession = this.Create<INumericTrackingSession>();
            return new ComparisonScopeFactory(Injector, numericTrackingSession, snapshotScope1, snapshotScope2, lifetime);
        }

        /// <summary>
        /// Resolves ITrafficPresenter, which RegisterViewModel maps to SnapshotTrafficPresenter
        /// with the traffic warning text as a parameter; the three arguments are passed to that
        /// resolution.
        /// </summary>
        public Presentation.Interface.IPresenter CreateTrafficPresenter(GCNumber collectTrafficFrom, Guid settingsId, [NotNull] Lifetime lifetime)
        {
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            
            return this.Create<ITrafficPresenter>(collectTrafficFrom, settingsId, lifetime);
        }

        /// <summary>
        /// Resolves to SnapshotMarkedObjectsPresenter, which is given the type-name filter
        /// presenter registered under MarkedObjectsKey.
        /// </summary>
        public Presentation.Interface.IPresenter CreateMarkedObjectsPresenter(Lifetime lifetime)
        {
            return this.Create<ISnapshotMarkedObjectsPresenter>(lifetime);
        }

        /// <summary>
        /// The query services and the two property types are singletons bound to myLifetime, so one
        /// instance is shared within this scope until the runtime lifetime ends. The generators
        /// below are registered without AsSingleton.
        /// </summary>
        private void RegisterModel()
        {
            Injector.Treat<IQueryService>().As<QueryService>().AsSingleton(myLifetime);
            Injector.Treat<IQuerySyntaxSugar>().As<QuerySyntaxSugar>().AsSingleton(myLifetime);

            Injector.Register<TypeIdProperty>().AsSingleton(myLifetime);
            Injector.Register<NamespaceProperty>().AsSingleton(myLifetime);

            Injector.Register<ObjectSetGeneratorSequence>();
            Injector.Register<ObjectSetRootPathsPresenter.ObjectSetGenerator>();

            Injector.Register<IsOfTypeObjectSetGenerator>();
            Injector.Register<HeapGenerationObjectSetGenerator>();
            Injector.Register<HeapObjectSetGenerator>();
            Injector.Register<NotDominatedObjectSetGenerator>();
            Injector.Register<DominatedByObjectSetGenerator>();
            Injector.Register<DominatorsObjectSetGenerator>();
            Injector.Register<TwoWayClusterGenerator>();
            Injector.Register<RetainedObjectSetGenerator>();
            Injector.Register<AllocatedFromGCObjectSetGenerator>();
            Injector.Register<AllocatedInFunctionObjectSetGenerator>();
            Injector.Register<AllocatedInFunctionTreeObjectSetGenerator>();
            Injector.Register<AllocatedOnStackTraceObjectSetGenerator>();
            Injector.Register<EventHandlersInspectionObjectSetGenerator>();
            Injector.Register<WpfBindingInspectionObjectSetGenerator>();
            Injector.Register<StringInspectionObjectSetGenerator>();
            Injector.Register<WpfCollectionBindingInspectionObjectSetGenerator>();
            Injector.Register<XNameWpfInspectionObjectSetGenerator>();
            Injector.Register<DependencyPropertyInspectionObjectSetGenerator>();
            Injector.Register<NamespaceObjectSetGenerator>();
            Injector.Register<GCRangeGenerator>();
            Injector.Register<FilterObjectSetGenerator>();
            // Open generic registrations let the injector supply these filters closed over
            // whatever type arguments a consumer asks for.
            Injector.Register(typeof(ObjectEquatablePropertyFilter<,>));
            Injector.Register(typeof(ObjectComparablePropertyFilter<,>));
            Injector.Register<SurvivedObjectSetGenerator>();
            Injector.Register<DeadObjectSetGenerator>();
            Injector.Register<NewObjectSetGenerator>();
        }

        /// <summary>
        /// Registers the thumbnails, the presenters and the view models. Several of these bindings
        /// are scoped with InContext or keyed by token, so the same interface can resolve
        /// differently depending on who asks.
        /// </summary>
        private void RegisterViewModel()
        {
            Injector.Register<UniversalSetThumbnail>();
            Injector.Register<SnapshotThumbnail>();
            Injector.Register<AllObjectsThumbnail>();
            Injector.Register<ObjectSetThumbnail>();
            Injector.Register<SnapshotMarkedObjectsThumbnail>();
            Injector.Register<SparseArrayInspectionThumbnail>();
            Injector.Register<StringInspectionThumbnail>();
            Injector.Register<XNameWpfInspectionThumbnail>();
            Injector.Register<WpfBindingInspectionThumbnail>();
            Injector.Register<TrafficThumbnail>();
            Injector.Register<ObjectThumbnail>();
            // Only inside ObjectThumbnail, ITypeName is computed from the object's number. A type
            // collection is created under a transient lifetime and disposed at the end of the
            // using block, and the entry at that index gives the type id. For example, object
            // number 42 reads entry 42 and looks up its name. The result is a one-time value, not
            // a tracked one.
            Injector.InContext<ObjectThumbnail>().Treat<ITypeName>().As<ObjectInfo, ITypeService>((objectInfo, typeService) =>
            {
                using (var lt = new TransientLifetime())
                {
                    var objectTypeCollection = this.Create<IObjectTypeCollection>(lt);
                    var typeId = objectTypeCollection[(int) objectInfo.ObjectNumber];
                    return typeService.GetTypeName(typeId);
                }
            });

            // Also only for ObjectThumbnail, the array dimension info is read from
            // IObjectArrayInfo for the object's number.
            Injector.InContext<ObjectThumbnail>().Treat<IIndexable<ArrayDimensionInfo>>().As<ObjectInfo, IObjectArrayInfo>((objectInfo, objectArrayInfo) =>
            {
                return objectArrayInfo.GetArrayInfo(objectInfo.ObjectNumber);
            });

            // The mark property starts with the current mark for this object and snapshot. It is
            // re-read on every marker state change, and the subscription uses the same lifetime as
            // the property, so both stop together.
            Injector.InContext<ObjectThumbnail>().Treat<IProperty<ObjectMark>>().As<ObjectInfo, IObjectMarkerService, IObjectMarkerStateNotifier, Lifetime>((objectInfo, objectMarkerService, objectMarkerStateTracker, lt) =>
            {
                var property = new Property<ObjectMark>(lt, "_", objectMarkerService.GetMark(objectInfo.ObjectNumber, objectInfo.SnapshotId), true);
                objectMarkerStateTracker.MarkerStateChange.Advise(lt, () =>
                {
                    property.Value = objectMarkerService.GetMark(objectInfo.ObjectNumber, objectInfo.SnapshotId);
                });

                return property;
            });

            Injector.Treat<ISnapshotVM>().As<SnapshotVM>();
            Injector.Treat<IStringValueFilterPresenter>().As<StringValueFilterPresenter>();
            // The three keys select differently configured TypeNameFilterPresenter instances.
            // TrafficTypes and MarkedObjects show BaseName, while TrafficFunctions, registered as
            // ITypeNameFilterPresenterModel, shows ShortName. All three show the Namespace of
            // generic arguments.
            Injector.Treat<ITypeNameFilterPresenter>().WithToken(TrafficTypesKey).As<TypeNameFilterPresenter>().UsingParameters(
                For.Parameter("DisplayParts").UseValue(TypeNamePart.BaseName),
                For.Parameter("GenericArgumentDisplayParts").UseValue(TypeNamePart.Namespace));
            Injector.Treat<ITypeNameFilterPresenterModel>().WithToken(TrafficFunctionsKey).As<TypeNameFilterPresenter>().UsingParameters(
                For.Parameter("DisplayParts").UseValue(TypeNamePart.ShortName),
                For.Parameter("GenericArgumentDisplayParts").UseValue(TypeNamePart.Namespace));
            // Takes the TrafficFunctions-keyed model registered just above, so function signatures
            // use the ShortName configuration and additionally show parameters.
            Injector.Treat<IFunctionSignatureFilterPresenter>().WithToken(TrafficFunctionsKey).As<FunctionSignatureFilterPresenter>().UsingParameters(
                For.Parameter<ITypeNameFilterPresenterModel>().UseToken(TrafficFunctionsKey),
                FunctionSignaturePart.ShowParameters);
            Injector.Treat<ITypeNameFilterPresenter>().WithToken(MarkedObjectsKey).As<TypeNameFilterPresenter>().UsingParameters(
                For.Parameter("DisplayParts").UseValue(TypeNamePart.BaseName),
                For.Parameter("GenericArgumentDisplayParts").UseValue(TypeNamePart.Namespace));

            // The remaining mappings have no token, context or parameters, and none of them calls
            // AsSingleton.
            Injector.Treat<IHeapListPresenter>().As<HeapListPresenter>();
            Injector.Treat<IQueriesPresenter>().As<QueriesPresenter>();
            Injector.Treat<ISunburstDiagramPresenter>().As<SunburstDiagramPresenter>();

            Injector.Treat<ISparseArraysInspectionPresenter>().As<SparseArraysInspectionPresenter>();
            Injector.Treat<IStringInspectionPresenter>().As<StringInspectionPresenter>();
            Injector.Treat<IXNameWpfInspectionPresenter>().As<XNameWpfInspectionPresenter>();
            Injector.Treat<IWpfBindingInspectionPresenter>().As<WpfBindingInspectionPresenter>();
            Injector.Treat<IInspectionsPresenter>().As<InspectionsPresenter>();
            Injector.Treat<ILeakInspectionPreviewResultsPresenter>().As<LeakInspectionPreviewResultsPresenter>();
            Injector.Treat<IEventHandlersInspectionPreviewPresenter>().As<EventHandlersInspectionPreviewPresenter>();
            Injector.Treat<ILeakInspectionPreviewHeaderPresenter>().As<LeakInspectionPreviewHeaderPresenter>();
            Injector.Treat<ISparseArrayInspectionPreviewPresenter>().As<SparseArrayInspectionPreviewPresenter>();
            Injector.Treat<ISparseArrayInspectionPreviewResultsPresenter>().As<SparseArrayInspectionPreviewResultsPresenter>();
            Injector.Treat<ISparseArraysInspectionPreviewHeaderPresenter>().As<SparseArraysInspectionPreviewHeaderPresenter>();
            Injector.Treat<IStringInspectionPreviewPresenter>().As<StringInspectionPreviewPresenter>();
            Injector.Treat<IStringInspectionPreviewResultsPresenter>().As<StringInspectionPreviewResultPresenter>();
            Injector.Treat<IStringInspectionPreviewHeaderPresenter>().As<StringInspectionPreviewHeaderPresenter>();
            Injector.Treat<IWpfBindingInspectionPreviewPresenter>().As<WpfBindingInspectionPreviewPresenter>();
            Injector.Treat<IXNameWpfInspectionPreviewPresenter>().As<XNameWpfInspectionPreviewPresenter>();
            Injector.Treat<IXNameWpfInspectionPreviewResultsPresenter>().As<XNameWpfInspectionPreviewResultsPresenter>();
            Injector.Treat<IXNameWpfInspectionPreviewHeaderPresenter>().As<XNameWpfInspectionPreviewHeaderPresenter>();
            Injector.Treat<IWpfBindingInspectionPreviewResultsPresenter>().As<WpfBindingInspectionPreviewResultsPresenter>();
            Injector.Treat<IWpfBindingInspectionPreviewHeaderPresenter>().As<WpfBindingInspectionPreviewHeaderPresenter>();
            Injector.Treat<IWpfCollectionBindingInspectionPreviewPresenter>().As<WpfCollectionBindingInspectionPreviewPresenter>();
            Injector.Treat<IDependencyPropertyInspectionPreviewPresenter>().As<DependencyPropertyInspectionPreviewPresenter>();

            // The IViewModeMap binding applies only when resolving for ITrafficPresenter, so other
            // consumers of IViewModeMap do not receive the traffic map.
            Injector.Treat<ITrafficPresenter>().As<SnapshotTrafficPresenter>().UsingParameters(Presentation.Properties.Resources.SnapshotTrafficWarning);
            Injector.InContext<ITrafficPresenter>().Treat<IViewModeMap>().As(BuildTrafficViewModeMap);
            Injector.Treat<ITrafficByClassPresenter>().As<TrafficByClassPresenter>();
            // Each traffic part presenter is given the filter presenter registered under its own
            // key. If a key is renamed, the registration and the consumer stay in step because
            // both use the same constant.
            Injector.Treat<ITrafficFunctionsPartPresenter>().As<TrafficFunctionsPartPresenter>().UsingParameters(For.Parameter<IFunctionSignatureFilterPresenter>().UseToken(TrafficFunctionsKey));
            Injector.Treat<ITrafficTypesPartPresenter>().As<TrafficTypesPartPresenter>().UsingParameters(For.Parameter<ITypeNameFilterPresenter>().UseToken(TrafficTypesKey));
            Injector.Treat<ISnapshotMarkedObjectsPresenter>().As<SnapshotMarkedObjectsPresenter>().UsingParameters(For.Parameter<ITypeNameFilterPresenter>().UseToken(MarkedObjectsKey));
            Injector.Treat<ITrafficByFunctionPresenter>().As<TrafficByFunctionPresenter>();

            Injector.Treat<ITopTypesVM>().As<TopTypesVM>();
            Injector.Treat<ITopRetainersVM>().As<TopRetainersVM>();
            Injector.Treat<ISnapshotFragmentationVM>().As<SnapshotFragmentationVM>();
            Injector.Treat<IAllObjectsFragmentationPresenter>().As<AllObjectsFragmentationPresenter>();
        }

        /// <summary>
        /// These strings only pair a token-keyed registration with the consumers that request that
        /// token; their values matter only in that they differ from each other.
        /// </summary>
        private const string TrafficTypesKey = "TrafficTypes";
        private const string TrafficFunctionsKey = "TrafficFunctions";
        private const string MarkedObjectsKey = "MarkedObjects";

        /// <summary>
        /// The map holds two entries, by class and by function, in that order. Each run of this
        /// method creates a new Guid, so every map it builds has a distinct id.
        /// </summary>
        private static IViewModeMap BuildTrafficViewModeMap()
        {
            var viewModeEntries = new List<IViewModeEntry>
                {
                    new ViewModeEntry(Presentation.Interface.Properties.Resources.Traffic_ByClass, TrafficViewMode.TrafficPerClass),
                    new ViewModeEntry(Presentation.Interface.Properties.Resources.Traffic_ByFunction, TrafficViewMode.TrafficPerFunction)
                };
            return new ViewModeMap("Traffic", Guid.NewGuid(), viewModeEntries);
        }
    }
}
