/*
 * Builds the dependency-injection scope for one snapshot. The constructor opens the snapshot's
 * index file and walks the sections it enumerates. For each section it checks the version, adds to
 * a size total and registers a reader or data provider under a token; it then registers the model
 * services and the snapshot view model on top of those readers. Section handling has to run first,
 * because it fills shared state that later registrations read: the traffic flag, the call-tree
 * counters and the per-GC section groups. Much of the data comes in three layers: a provider that
 * reads a section, a memory cache around it held as a scope-lifetime singleton, and readers or
 * services resolved on demand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Common.CallTreeStorage;
using JetBrains.Common.Util;
using JetBrains.DataFlow;
using JetBrains.JetInjector;
using JetBrains.dotMemory.BL;
using JetBrains.dotMemory.Dal;
using JetBrains.dotMemory.Dal.Allocations;
using JetBrains.dotMemory.Dal.Section;
using JetBrains.dotMemory.Model;
using JetBrains.dotMemory.Model.Dominators;
using JetBrains.dotMemory.Model.FunctionSignatureModel;
using JetBrains.dotMemory.Model.Impl;
using JetBrains.dotMemory.Model.Impl.Services;
using JetBrains.dotMemory.Model.Inspections;
using JetBrains.dotMemory.Model.Inspections.DependencyProperty;
using JetBrains.dotMemory.Model.Inspections.EventHandlers;
using JetBrains.dotMemory.Model.Inspections.SparseArrays;
using JetBrains.dotMemory.Model.Inspections.Strings;
using JetBrains.dotMemory.Model.Inspections.WpfBinding;
using JetBrains.dotMemory.Model.Inspections.WpfCollectionBinding;
using JetBrains.dotMemory.Model.Inspections.XNameWpf;
using JetBrains.dotMemory.Model.Interface;
using JetBrains.dotMemory.Model.Interface.Allocations;
using JetBrains.dotMemory.Model.Interface.FunctionSignatureModel;
using JetBrains.dotMemory.Model.Interface.Inspections;
using JetBrains.dotMemory.Model.Interface.Inspections.EventHandlers;
using JetBrains.dotMemory.Model.Interface.Inspections.SparseArrays;
using JetBrains.dotMemory.Model.Interface.Inspections.Strings;
using JetBrains.dotMemory.Model.Interface.Inspections.WpfCollectionBinding;
using JetBrains.dotMemory.Model.Interface.Metadata;
using JetBrains.dotMemory.Model.Interface.ObjectGraph;
using JetBrains.dotMemory.Model.Interface.Objects;
using JetBrains.dotMemory.Model.Interface.Queries;
using JetBrains.dotMemory.Model.Interface.Snapshot;
using JetBrains.dotMemory.Model.Interface.Traffic;
using JetBrains.dotMemory.Model.Metadata;
using JetBrains.dotMemory.Model.ObjectDataAccess;
using JetBrains.dotMemory.Model.Objects;
using JetBrains.dotMemory.Model.Queries;
using JetBrains.dotMemory.Model.Services.Allocations;
using JetBrains.dotMemory.Model.Traffic;
using JetBrains.dotMemory.Model.TypeNameModel;
using JetBrains.dotMemory.NumericValueTrackingService;
using JetBrains.dotMemory.PersistenceModel;
using JetBrains.dotMemory.Presentation;
using JetBrains.dotMemory.Presentation.ByClass;
using JetBrains.dotMemory.Presentation.Common;
using JetBrains.dotMemory.Presentation.Inspections;
using JetBrains.dotMemory.Presentation.Interface;
using JetBrains.dotMemory.Presentation.Interface.Allocations;
using JetBrains.dotMemory.Presentation.Interface.Inspections;
using JetBrains.dotMemory.Presentation.Interface.Objects.PathToRoot;
using JetBrains.dotMemory.Presentation.ObjectSet.Allocations;
using JetBrains.dotMemory.Presentation.ObjectSet.ByClass;
using JetBrains.dotMemory.Presentation.Objects.PathToRoot;
using JetBrains.dotMemory.Presentation.Snapshots;
using JetBrains.Profiler.Snapshot;
using JetBrains.Profiler.Snapshot.Converters;
using JetBrains.Profiler.Snapshot.Interface.Converters;
using JetBrains.Profiler.Snapshot.Interface.Section.Environment;
using JetBrains.Profiler.Snapshot.Interface.Section.Metadata;
using JetBrains.Profiler.Snapshot.Section.Metadata;
using JetBrains.Profiler.Snapshot.Storage;

// ReSharper disable AssignNullToNotNullAttribute
namespace JetBrains.dotMemory.DependencyInjection
{
  /// <summary>
  /// Holds one snapshot's registrations. The base factory supplies the Injector that the
  /// constructor and the Register methods fill, and the instance registers itself in that injector
  /// as ISnapshotScope.
  /// </summary>
  public class SnapshotSharedScope : StandardFactory, ISnapshotScope
  {
    /// <summary>
    /// Token for the plain implementation of a service that also has a wrapper. The wrapper is
    /// registered without a token and receives the tokened instance through UsingParameters. For
    /// example, resolving ITypeService with no token yields CachingTypeService built around
    /// TypeService.
    /// </summary>
    private const string RealServiceKey = "realService";
    /// <summary>
    /// Supplies the index file path, and the order number used both for the storage directory name
    /// and for the default snapshot name.
    /// </summary>
    [NotNull] private readonly ISnapshotDal mySnapshotDal;
    /// <summary>
    /// Set to true by HandleSection when a Traffic section appears, and read by RegisterModel when
    /// it passes parameters to Snapshot. The value is only meaningful there because the constructor
    /// calls RegisterDal before RegisterModel.
    /// </summary>
    private bool myIsTrafficCollected;
    /// <summary>
    /// Next token for a CallsTrees section. Once enumeration ends it equals the number of such
    /// sections: two sections get tokens 0 and 1, and the count 2 is handed to CallTreeProvider.
    /// </summary>
    private int myCallTreeCount;
    /// <summary>
    /// Next token for a FuidToCallpointIndex section. It counts up from 0 in the order the sections
    /// are enumerated.
    /// </summary>
    private int myFuidToCallPointIndexCount;
    /// <summary>
    /// Next token for a Callpoints section. It counts up from 0 in the same way as the other
    /// section counters.
    /// </summary>
    private int myFuidToCallPointCount;
    /// <summary>
    /// Running total of bytes per section type, summed across every section of that type. A type
    /// with no key here starts at 0 in HandleSection.
    /// </summary>
    [NotNull] private readonly Dictionary<SectionType, uint> mySectionSizes = new Dictionary<SectionType, uint>
    {
      { SectionType.AddressIndex, 0 },
      { SectionType.CallsTrees, 0 },
      { SectionType.Traffic, 0 },
      { SectionType.GC0, 0 },
      { SectionType.AllocationsSwitches, 0 },
      { SectionType.ObjectLinksDetails, 0 },
      { SectionType.ObjectLinksIndex, 0 },
      { SectionType.ObjectLinks, 0 },
      { SectionType.ObjectTreeIndex, 0 },
      { SectionType.ObjectRetainedSizeIndex, 0 },
      { SectionType.RootTreeIndex, 0 },
      { SectionType.ObjectTree, 0 },
      { SectionType.RootTree, 0 },
      { SectionType.TypeInfo, 0 },
      { SectionType.Roots, 0 },
      { SectionType.RootTypes, 0 },
      { SectionType.FinalizedObjects, 0 },
      { SectionType.TypesKeysIndex, 0 },
      { SectionType.Callpoints, 0 },
      { SectionType.FuidToCallpointIndex, 0 },
      { SectionType.FunctionUniqueIdMetadata, 0 },
      { SectionType.GC0Start, 0 },
      { SectionType.GC0End, 0 },
      { SectionType.RevAddressIndex, 0 },
      { SectionType.Metadata, 0 },
      { SectionType.Heap, 0 },
      { SectionType.ArrayInfoIndex, 0 },
      { SectionType.ArrayInfo, 0 },
      { SectionType.HeapArray, 0 },
      { SectionType.HeapTypes, 0 },
      { SectionType.GCNumberIndex, 0 },
      { SectionType.HeapsIndex, 0 },
      { SectionType.AccessibilityMask, 0 },
      { SectionType.ShortestPairsIndex, 0 },
      { SectionType.ObjectLinksReverseDetails, 0 },
      { SectionType.ObjectLinksReverseIndex, 0 },
      { SectionType.ObjectLinksReverse, 0 },
      { SectionType.TypesIndex, 0 },
      { SectionType.MethodInfoIndex, 0 },
      { SectionType.MethodInfo, 0 },
      { SectionType.ShortestPairHash, 0 },
      { SectionType.ShortestPairs, 0 },
      { SectionType.ShortestRootPathHash, 0 },
      { SectionType.ShortestRootPathTree, 0 },
      { SectionType.ObjectRootReferences, 0 },
      { SectionType.ReverseToDirectReferenceMap, 0 },
      { SectionType.StaticReferencesSequentialIndex, 0 },
      { SectionType.StaticRootsIndex, 0 },
      { SectionType.StaticRootsReferences, 0 },
    };
    /// <summary>
    /// Expected version per section type. HandleSection reads this with the indexer, so a section
    /// type missing from the table throws KeyNotFoundException before any version check. GC0,
    /// RevAddressIndex and HeapsIndex expect version 1; every other listed type expects 0.
    /// </summary>
    [NotNull] private static readonly Dictionary<SectionType, short> SectionVersions = new Dictionary<SectionType, short>
    {
      { SectionType.AddressIndex, 0 },
      { SectionType.CallsTrees, 0 },
      { SectionType.Traffic, 0 },
      { SectionType.GC0, 1 },
      { SectionType.AllocationsSwitches, 0 },
      { SectionType.ObjectLinksDetails, 0 },
      { SectionType.ObjectLinksIndex, 0 },
      { SectionType.ObjectLinks, 0 },
      { SectionType.ObjectTreeIndex, 0 },
      { SectionType.ObjectRetainedSizeIndex, 0 },
      { SectionType.RootTreeIndex, 0 },
      { SectionType.ObjectTree, 0 },
      { SectionType.RootTree, 0 },
      { SectionType.TypeInfo, 0 },
      { SectionType.Roots, 0 },
      { SectionType.RootTypes, 0 },
      { SectionType.FinalizedObjects, 0 },
      { SectionType.TypesKeysIndex, 0 },
      { SectionType.Callpoints, 0 },
      { SectionType.FuidToCallpointIndex, 0 },
      { SectionType.FunctionUniqueIdMetadata, 0 },
      { SectionType.GC0Start, 0 },
      { SectionType.GC0End, 0 },
      { SectionType.RevAddressIndex, 1 },
      { SectionType.Metadata, 0 },
      { SectionType.Heap, 0 },
      { SectionType.ArrayInfoIndex, 0 },
      { SectionType.ArrayInfo, 0 },
      { SectionType.HeapArray, 0 },
      { SectionType.HeapTypes, 0 },
      { SectionType.GCNumberIndex, 0 },
      { SectionType.HeapsIndex, 1 },
      { SectionType.AccessibilityMask, 0 },
      { SectionType.ShortestPairsIndex, 0 },
      { SectionType.ObjectLinksReverseDetails, 0 },
      { SectionType.ObjectLinksReverseIndex, 0 },
      { SectionType.ObjectLinksReverse, 0 },
      { SectionType.TypesIndex, 0 },
      { SectionType.MethodInfoIndex, 0 },
      { SectionType.MethodInfo, 0 },
      { SectionType.ShortestPairHash, 0 },
      { SectionType.ShortestPairs, 0 },
      { SectionType.ShortestRootPathHash, 0 },
      { SectionType.ShortestRootPathTree, 0 },
      { SectionType.ObjectRootReferences, 0 },
      { SectionType.ReverseToDirectReferenceMap, 0 },
      { SectionType.StaticReferencesSequentialIndex, 0 },
      { SectionType.StaticRootsIndex, 0 },
      { SectionType.StaticRootsReferences, 0 },
    };
    /// <summary>
    /// Per-GC section groups, indexed by the section's SectionSequentialNumber. Indices that no
    /// section has claimed can hold null. RegisterDal copies the list into a SectionGroupCollection
    /// after enumeration, so every group must be created before that point.
    /// </summary>
    [NotNull] private readonly List<SectionsGroup> mySectionGroups = new List<SectionsGroup>();
    /// <summary>
    /// Opens section readers over the index file for a given lifetime. GetReader and the Metadata
    /// case both read through it.
    /// </summary>
    [NotNull] private readonly ISnapshotData mySnapshotData;
    [NotNull] private readonly Lifetime myLifetime;
    /// <summary>
    /// Copied from the environment section when the scope is built, so SnapshotGuid does not reopen
    /// the file.
    /// </summary>
    [NotNull] private readonly Guid mySnapshotGuid;

    /// <summary>
    /// The order of steps matters. mySnapshotDal must be set before GetLocationDirectoryName runs.
    /// RegisterDal must come before RegisterModel, because Snapshot takes the traffic flag that
    /// section handling sets. The view model is registered last, on top of the model.
    /// </summary>
    public SnapshotSharedScope([NotNull] Injector parentInjector, [NotNull] INumericTrackingSession parentSession, [NotNull] ISnapshotDal snapshotDal, [NotNull] IDataStorageLocationRoot dataStorageLocationRoot, [NotNull] Lifetime lifetime)
      : base(parentInjector)
    {
      // Each of these four arguments is checked up front, so a null one fails before anything is
      // registered.
      if (parentInjector == null)
        throw new ArgumentNullException("parentInjector");
      if (snapshotDal == null)
        throw new ArgumentNullException("snapshotDal");
      if (dataStorageLocationRoot == null)
        throw new ArgumentNullException("dataStorageLocationRoot");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      // Built from the index path alone. Each reader it opens later is tied to the lifetime passed
      // with that request.
      mySnapshotData = new SnapshotDataAccessor(snapshotDal.IndexFilePath, lifetime);
      mySnapshotDal = snapshotDal;
      myLifetime = lifetime;
      // The directory name depends on mySnapshotDal, which is assigned on the line above. For
      // example, order number 3 gives "S#03", and PersistenceLifetime.Eternal is requested for
      // that location.
      var storageLocation = dataStorageLocationRoot.CreateLocation(GetLocationDirectoryName(), PersistenceLifetime.Eternal);
      // The shared data storages are registered against the per-snapshot location and live as long
      // as this scope.
      DataStoragesRegistrar.RegisterSharedDataStorages(Injector, storageLocation, myLifetime);
      // Registers this object itself, so components resolved in this injector can reach the scope
      // and its SnapshotGuid.
      Injector.Treat<ISnapshotScope>().AsInstance(this);
      // Reads the environment section and later enumerates sections for RegisterDal. Both the GUID
      // below and the model parameters come from this one instance.
      var environmentSection = new MultiFileSnapshotProsector(snapshotDal.IndexFilePath);
      mySnapshotGuid = environmentSection.EnvironmentSection.SnapshotIdentity.SnapshotGuid;
      // Registers section readers. This also sets myIsTrafficCollected, the counters and
      // mySectionGroups, which later registrations depend on.
      RegisterDal(Injector, environmentSection);
      // The snapshot's sequence index is cast to int both for the index parameter and inside
      // SnapshotId. SnapshotId combines the snapshot GUID, the sequence GUID and that index.
      RegisterModel(
        Injector,
        parentSession,
        snapshotDal.IndexFilePath.FullPath,
        (int)environmentSection.EnvironmentSection.SnapshotIdentity.SequenceIndex,
        environmentSection.EnvironmentSection.DateTime,
        environmentSection.GCNumber,
        new SnapshotId(environmentSection.EnvironmentSection.SnapshotIdentity.SnapshotGuid, environmentSection.EnvironmentSection.SnapshotIdentity.SequenceGuid, (int)environmentSection.EnvironmentSection.SnapshotIdentity.SequenceIndex));
      // The order number is zero-based, so one is added before it is formatted into the resource
      // template; order 0 gives 1. The property is named "_".
      var defaultSnapshotName = new Property<string>("_", string.Format(Dal.Properties.Resources.SnapshotDefaultName_Template, snapshotDal.SnapshotOrderNumber + 1u));
      // Registers the presentation layer last, after the model it resolves from.
      RegisterVM(Injector, defaultSnapshotName);
    }

    /// <summary>
    /// PresentableSnapshot is a singleton for the scope lifetime and receives the default name
    /// property as an explicit parameter.
    /// </summary>
    private void RegisterVM([NotNull] Injector injector, Property<string> defaultSnapshotName)
    {
      injector.Treat<IPresentableSnapshot>().As<PresentableSnapshot>(true).UsingParameters(defaultSnapshotName).AsSingleton(myLifetime);
    }

    /// <summary>
    /// Two phases. First, a callback runs per enumerated section and registers that section's
    /// readers. Then come the registrations that need the finished enumeration: the call-tree
    /// count, the section groups and the fallback for a missing static-references section.
    /// </summary>
    private void RegisterDal([NotNull] Injector injector, [NotNull] MultiFileSnapshotProsector prosector)
    {
      // Set inside the callback below, because a snapshot may lack this section, and consumers of
      // its token still need something to resolve.
      bool hasStaticSection = false;
      prosector.EnumerateSections(sectionDescriptor =>
      {
        HandleSection(sectionDescriptor, injector);
        if (sectionDescriptor.SectionType == SectionType.StaticReferencesSequentialIndex)
          hasStaticSection = true;
      });
      // Fallback when the section is absent: a reader over an empty MemoryStream, so consumers see
      // zero bytes instead of a failed resolution. Only the BinaryReader token is covered here;
      // the Func<Lifetime, BinaryReader> token that HandleSection also registers is not.
      if (!hasStaticSection)
        injector.Treat<BinaryReader>().WithToken(SectionType.StaticReferencesSequentialIndex).As<Lifetime>(lifetime => new BinaryReader(new MemoryStream()));

      // The untokened ICallTree registration. The CallsTrees case resolves through it with an
      // extra Func<ICompactTreeReader> and a lifetime as arguments.
      injector.Treat<ICallTree>().As<Dal.CallTree>(true);
      injector.Treat<IEnvironmentSection>().AsInstance(prosector.EnvironmentSection);
      injector.Treat<ICompactTreeReader>().As<CompactTreeReader>(true);
      injector.Treat<IFuidToMetadataIdConverter>().As<FuidToMetadataIdConverter>(true);
      // The reader gets the Func<Lifetime, BinaryReader> that HandleSection registered under the
      // FunctionUniqueIdMetadata token, so it can open readers on demand.
      injector.Treat<IFunctionUniqueIdMetadataCollection>().As<FunctionUniqueIdMetadataReader>(true).UsingParameters(For.Parameter<Func<Lifetime, BinaryReader>>().UseToken(SectionType.FunctionUniqueIdMetadata));
      
      // myCallTreeCount is passed by value here, after enumeration has finished, so the provider
      // receives the final number of CallsTrees sections (for example 2 for tokens 0 and 1).
      injector.Treat<ICallTreeProvider>().As<JetBrains.dotMemory.Model.Services.Allocations.CallTreeProvider>(true)
        .UsingParameters(myCallTreeCount)
        .AsSingleton(myLifetime);
      
      // ConvertAll copies the list at this moment, with the identity lambda viewing each
      // SectionsGroup as an ISectionAccessor; null slots stay null in the copy. Groups added to
      // mySectionGroups later would not appear in the collection.
      injector.Treat<JetBrains.dotMemory.Dal.ISectionGroupCollection>().AsInstance(new SectionGroupCollection(new IndexableWrapper<ISectionAccessor>(mySectionGroups.ConvertAll<ISectionAccessor>(e => e))));
      // Retained sizes use the same provider-plus-reader pattern; the cached reference for them is
      // registered in RegisterModel.
      injector.Treat<IDataProvider<IObjectRetainedSizeCollection>>().As<ObjectRetainedSizeCollectionDataProvider>(true);
      injector.Treat<IObjectRetainedSizeCollection>().As<ObjectRetainedSizeCollectionReader>(true);
      injector.Treat<IStaticReferencesCollection>().As<StaticReferencesReader>(true);
      // The switches provider reads through the Func registered under the AllocationsSwitches
      // token by the generic section case.
      injector.Treat<IDataProvider<IAllocationSwitches>>().As<AllocationSwitchesProvider>(true).UsingParameters(For.Parameter<Func<Lifetime, BinaryReader>>().UseToken(SectionType.AllocationsSwitches));
    }

    /// <summary>
    /// Returns the group for one GC-dependent index, creating it if needed, so the several section
    /// kinds that share a sequential number add their factories to one group. Section types that go
    /// through here: FinalizedObjects, GC0, Traffic, GC0Start and GC0End.
    /// </summary>
    private SectionsGroup RegisterGCDependentSection(int gcNumber)
    {
      // The indexer below needs the list to reach index gcNumber. When it is too short,
      // AddAndResize grows it. When it is long enough but the slot was skipped by an earlier
      // resize and holds null, a new group is created in place.
      if (mySectionGroups.Count <= gcNumber)
        mySectionGroups.AddAndResize(gcNumber, new SectionsGroup());
      else if (mySectionGroups[gcNumber] == null)
        mySectionGroups[gcNumber] = new SectionsGroup();
      return mySectionGroups[gcNumber];
    }

    /// <summary>
    /// Validates the section's version, adds its size to mySectionSizes, then registers readers
    /// according to its type. A type with no case here, such as TypesKeysIndex, is only
    /// version-checked and counted.
    /// </summary>
    private void HandleSection(MultiFileSnapshotSectionDescriptor sectionDescriptor, [NotNull] Injector injector)
    {
      SectionType sectionType = sectionDescriptor.SectionType;
      // A version mismatch throws, which aborts the whole scope constructor. A type absent from
      // SectionVersions throws KeyNotFoundException from the indexer instead.
      ThrowIfVersionIsNot(SectionVersions[sectionType], sectionDescriptor);
      mySectionSizes.TryGetValue(sectionType, out var sectionSize);
      // Sizes accumulate per type. For example, two Heap sections of 100 and 250 bytes leave 350
      // under SectionType.Heap.
      mySectionSizes[sectionType] = sectionSize + (uint)sectionDescriptor.Size;

      switch (sectionType)
      {
        case SectionType.FinalizedObjects:
          // This lifetime is disposed as soon as the block exits, so the header is read inside it.
          // Readers created later by the registered factory get their own lifetime, lifetime1.
          using (var lifetime = new TransientLifetime())
          {
            var reader = GetReader(sectionDescriptor, lifetime);
            // The header is read eagerly, once, while the temporary reader is open. The factory
            // closure captures it, so each later FinalizedObjectsReader reuses it without
            // rereading.
            var header = new HeaderWithPtrAndCountBuilder(reader).BuildHeader();
            // The factory is stored in the group for this sequential number. It opens its reader
            // through the extractor, not through the reader disposed above.
            RegisterGCDependentSection(sectionDescriptor.SectionSequentialNumber)
              .Add<IFinalizedObjectsCollection>(lifetime1 => new FinalizedObjectsReader(header, GetReaderExtractor(sectionDescriptor), lifetime1));
          }

          break;
        // The provider receives an extractor rather than an open reader, so each lifetime it is
        // used with gets a reader of its own.
        case SectionType.GC0:
          RegisterGCDependentSection(sectionDescriptor.SectionSequentialNumber)
            .Add<IDataProvider<IGC0Allocations>>(lifetime => new GC0AllocationsProvider(GetReaderExtractor(sectionDescriptor)));
          break;
        // Besides registering statistics, this marks the snapshot as having traffic data, which
        // Snapshot receives later in RegisterModel.
        case SectionType.Traffic:
          myIsTrafficCollected = true;
          RegisterGCDependentSection(sectionDescriptor.SectionSequentialNumber)
            .Add<IDataProvider<IAllocationsStatistics>>(lifetime => new AllocationsStatisticsDataProvider(GetReaderExtractor(sectionDescriptor)));
          break;
        // The start and end readers are built on a reader opened for the lifetime passed to the
        // group's factory.
        case SectionType.GC0Start:
          RegisterGCDependentSection(sectionDescriptor.SectionSequentialNumber)
            .Add<IGarbageCollectionStartSection>(lifetime => new GarbageCollectionStartReader(GetReader(sectionDescriptor, lifetime)));
          break;
        case SectionType.GC0End:
          RegisterGCDependentSection(sectionDescriptor.SectionSequentialNumber)
            .Add<IGarbageCollectionEndSection>(lifetime => new GarbageCollectionEndReader(GetReader(sectionDescriptor, lifetime)));
          break;
        // Registers four entries under the current call-tree token: a direct ICallTree factory, a
        // reader provider, a cached reader reference and a lazy tree reference. Consumers pick a
        // tree by token, from 0 up to the final count minus one.
        case SectionType.CallsTrees:
          {
            // Each call opens a new reader for the given lifetime and wraps it in a compact tree
            // reader that locates nodes through it.
            Func<Lifetime, ICompactTreeReader> readerExtractor = lifetime =>
            {
              BinaryReader reader = GetReaderExtractor(sectionDescriptor)(lifetime);
              // Maps an address to a node key by seeking to that byte offset and reading four
              // bytes. For example, address 16 returns the uint stored at bytes 16 to 19, which
              // matches CompactTreeKeySize.FourBytes below.
              Func<int, uint> address2nodeConverter = address =>
              {
                reader.Seek(address, SeekOrigin.Begin);
                return reader.ReadUInt32();
              };

              return new CompactTreeReader(address2nodeConverter, CompactTreeKeySize.FourBytes);
            };

            // Builds an uncached tree: each resolution constructs a new CompactTreeReader over a
            // fresh reader, using the untokened ICallTree registration from RegisterDal.
            Func<Lifetime, ICallTree> extractor = lt => injector.Resolve<ICallTree>(new Func<ICompactTreeReader>(() => readerExtractor(lt)), lt);

            injector.Treat<ICallTree>().WithToken(myCallTreeCount).As(extractor);
            // The provider gets the same extractor plus the section size in bytes, cast to int.
            injector.Treat<ICompactTreeReaderProvider>().WithToken(myCallTreeCount).As<CompactTreeReaderProvider>(true)
              .UsingParameters(GetReaderExtractor(sectionDescriptor), (int)sectionDescriptor.Size);
            // Caches whatever the provider's GetData produces for
            // RegistrationConstants.MemoryCacheTimeout.
            Func<ICompactTreeReaderProvider, IEntityReference<ICompactTreeReader>> compactTreeReaderCacheExtractor = prov => new MemoryCache<ICompactTreeReader>(prov.GetData, RegistrationConstants.MemoryCacheTimeout);

            // A singleton per token for the scope lifetime, so every consumer of tree N shares one
            // cache.
            injector.Treat<IEntityReference<ICompactTreeReader>>().WithToken(myCallTreeCount).As(compactTreeReaderCacheExtractor)
              .UsingParameters(For.Parameter<ICompactTreeReaderProvider>().UseToken(myCallTreeCount))
              .AsSingleton(myLifetime);
            // Unlike the extractor above, this reference takes its compact reader from the shared
            // cache, and only then resolves an ICallTree around it, when GetEntity is called.
            var treeReferenceExtractor = new Func<IEntityReference<ICompactTreeReader>, IEntityReference<ICallTree>>(
              readerReference => new EntityReference<ICallTree>((executionController, lt) =>
              {
                ICompactTreeReader compactTreeReader = readerReference.GetEntity(executionController, lt);
                return injector.Resolve<ICallTree>(new Func<ICompactTreeReader>(() => compactTreeReader), lt);
              }));

            injector.Treat<IEntityReference<ICallTree>>().WithToken(myCallTreeCount).As(treeReferenceExtractor)
              .UsingParameters(For.Parameter<IEntityReference<ICompactTreeReader>>().UseToken(myCallTreeCount));
          }
          // Incremented after the registrations, so everything above used the pre-increment value
          // as its token.
          myCallTreeCount++;
          break;
        // Same pattern as the call trees: a provider per token, then a singleton memory cache over
        // it that is bound to the provider with the same token.
        case SectionType.FuidToCallpointIndex:
          injector.Treat<IDataProvider<IIndexable<FuidToCallPointIndex>>>().WithToken(myFuidToCallPointIndexCount).As<FuidToCallPointIndexDataProvider>(true).UsingParameters(GetReaderExtractor(sectionDescriptor));
          Func<IDataProvider<IIndexable<FuidToCallPointIndex>>, IEntityReference<IIndexable<FuidToCallPointIndex>>> dataAccessExtractor = provider => new MemoryCache<IIndexable<FuidToCallPointIndex>>(provider.GetData, RegistrationConstants.MemoryCacheTimeout);

          injector.Treat<IEntityReference<IIndexable<FuidToCallPointIndex>>>().WithToken(myFuidToCallPointIndexCount).As(dataAccessExtractor)
            .UsingParameters(For.Parameter<IDataProvider<IIndexable<FuidToCallPointIndex>>>().UseToken(myFuidToCallPointIndexCount))
            .AsSingleton(myLifetime);

          // Tokens for these indexes count 0, 1, 2, ... in enumeration order, separately from the
          // other counters.
          myFuidToCallPointIndexCount++;
          break;
        case SectionType.Callpoints:
          // Registered as a factory, not a singleton; each resolution creates an extractor over
          // this section.
          injector.Treat<IFuidCallPointsExtractor>().WithToken(myFuidToCallPointCount).As(() => new FuidCallPointsExtractor(GetReaderExtractor(sectionDescriptor)));
          myFuidToCallPointCount++;
          break;
        // These section types only need raw access. Each is registered twice under its own
        // SectionType token: once as a BinaryReader opened per resolving lifetime, and once as the
        // Func that opens such readers, for consumers that open them later.
        case SectionType.FunctionUniqueIdMetadata:
        case SectionType.AllocationsSwitches:
        case SectionType.TypeInfo:
        case SectionType.Heap:
        case SectionType.HeapsIndex:
        case SectionType.ObjectLinksIndex:
        case SectionType.ObjectLinksDetails:
        case SectionType.HeapArray:
        case SectionType.HeapTypes:
        case SectionType.Roots:
        case SectionType.RootTypes:
        case SectionType.StaticReferencesSequentialIndex:
        case SectionType.StaticRootsIndex:
        case SectionType.StaticRootsReferences:
        case SectionType.TypesIndex:
        case SectionType.MethodInfoIndex:
        case SectionType.MethodInfo:
        case SectionType.AddressIndex:
        case SectionType.ObjectLinksReverseIndex:
        case SectionType.ObjectLinks:
        case SectionType.ObjectLinksReverse:
        case SectionType.ObjectLinksReverseDetails:
        case SectionType.ReverseToDirectReferenceMap:
        case SectionType.AccessibilityMask:
        case SectionType.GCNumberIndex:
        case SectionType.ArrayInfoIndex:
        case SectionType.ArrayInfo:
        case SectionType.ObjectRootReferences:
        case SectionType.RevAddressIndex:
        case SectionType.ObjectTree:
        case SectionType.RootTreeIndex:
        case SectionType.RootTree:
        case SectionType.ObjectTreeIndex:
        case SectionType.ObjectRetainedSizeIndex:
        case SectionType.ShortestRootPathTree:
        case SectionType.ShortestRootPathHash:
        case SectionType.ShortestPairs:
        case SectionType.ShortestPairsIndex:
        case SectionType.ShortestPairHash:
          injector.Treat<BinaryReader>().WithToken(sectionDescriptor.SectionType).As<Lifetime>(lifetime => GetReader(sectionDescriptor, lifetime));
          // The lambda captures this section's descriptor, so each token opens its own section
          // even though all cases share the code.
          Func<Lifetime, BinaryReader> reader1 = lifetime => GetReader(sectionDescriptor, lifetime);
          injector.Treat<Func<Lifetime, BinaryReader>>().WithToken(sectionDescriptor.SectionType).AsInstance(reader1);
          break;
        // The metadata section is parsed now, during registration, and the resulting object is
        // shared by the two factories below.
        case SectionType.Metadata:
          {
            // The storage section is handed a callback that opens the reader on the scope lifetime
            // myLifetime, not on a lifetime of the consumer's.
            var sectionStorageSection = new SnapshotStorageSection((ushort)sectionDescriptor.SectionType, sectionDescriptor.Version, sectionDescriptor.Size, () => mySnapshotData.GetReader(sectionDescriptor, myLifetime));
            var metadataSection = CommonSectionIO.ReadSection<MetadataSection>(sectionStorageSection);
            // An assembly provider is created per resolution, on the lifetime the resolution
            // supplies.
            injector.Treat<IMetadataSectionAssemblyProvider>().As<Lifetime>(lifetime => metadataSection.GetMetadataAssemblyProvider(lifetime, true));
            // Each resolution builds a new ModuleInformationProvider from the assembly data of the
            // already parsed section.
            injector.Treat<IModuleInformationProvider>().As(() => new ModuleInformationProvider(metadataSection.GetAssembliesData()));
          }
          break;
      }
    }

    /// <summary>
    /// Every reader opened for a section descriptor goes through the data accessor here, bound to
    /// the given lifetime.
    /// </summary>
    private BinaryReader GetReader(MultiFileSnapshotSectionDescriptor sectionDescriptor, Lifetime lifetime)
    {
      return mySnapshotData.GetReader(sectionDescriptor, lifetime);
    }

    /// <summary>
    /// Defers opening. The returned function captures the descriptor and opens a new reader each
    /// time it is called with a lifetime.
    /// </summary>
    private Func<Lifetime, BinaryReader> GetReaderExtractor(MultiFileSnapshotSectionDescriptor sectionDescriptor)
    {
      return lt => GetReader(sectionDescriptor, lt);
    }

    /// <summary>
    /// Compares the descriptor's version with the expected one. For example, a GC0 section with
    /// version 0 against the expected 1 throws ArgumentException with the message "Section type:
    /// GC0, Version: 0".
    /// </summary>
    private void ThrowIfVersionIsNot(short expected, MultiFileSnapshotSectionDescriptor sectionDescriptor)
    {
      if (sectionDescriptor.Version != expected)
        throw new ArgumentException(string.Format("Section type: {0}, Version: {1}", sectionDescriptor.SectionType, sectionDescriptor.Version));
    }

    /// <summary>
    /// Registers model services on top of the section readers. Many of them resolve the tokened
    /// readers and Func registrations from HandleSection, so this must run after RegisterDal. The
    /// GraphKind tokens tie each graph reader to its index, references and details sections.
    /// </summary>
    private void RegisterModel([NotNull] Injector injector, [NotNull] INumericTrackingSession parentSession, string snapshotIndexFile, int snapshotIndex, DateTime snapshotTakenTime, GCNumber snapshotGCNumber, SnapshotId snapshotId)
    {
      // Snapshot receives myIsTrafficCollected as its value at this point, which is why section
      // enumeration must already be done.
      injector.Treat<ISnapshot>().As<JetBrains.dotMemory.Model.Impl.Snapshot>(true).UsingParameters(snapshotIndexFile, snapshotGCNumber, snapshotIndex, snapshotTakenTime, myIsTrafficCollected, myLifetime)
        .AsSingleton(myLifetime);
      // These object set implementations are registered as concrete types, with no interface
      // mapping.
      injector.Register<Model.Impl.Snapshot.ObjectSetImpl>();
      injector.Register<Model.Impl.Snapshot.RootsObjectSetImpl>();
      injector.Treat<ISnapshotStatisticsCalculator>().As<SnapshotStatisticsCalculator>(true).AsSingleton(myLifetime);
      // The id built in the constructor is shared as one instance.
      injector.Treat<ISnapshotId>().AsInstance(snapshotId);

      injector.Treat<IAllObjectsSetReference>().As<AllObjectsSetReference>(true).AsSingleton(myLifetime);
      // The session is derived from the parent session, keyed by the string form of the snapshot
      // id.
      injector.Treat<INumericTrackingSession>().AsInstance(parentSession.LinkSessionToSnapshot(snapshotId.Id.ToString()));
      injector.Treat<INumericValueTrackingService>().As<JetBrains.dotMemory.NumericValueTrackingService.NumericValueTracker>(true);

      injector.Treat<IAllocatedFromGCObjectSetGenerator>().As<AllocatedFromGCObjectSetGenerator>(true);
      injector.Treat<IAllocatedInFunctionObjectSetGenerator>().As<AllocatedInFunctionObjectSetGenerator>(true);
      injector.Treat<IAllocatedOnStackTraceObjectSetGenerator>().As<AllocatedOnStackTraceObjectSetGenerator>(true);
      
      injector.Treat<ITypeNameCache>().As<TypeNameCache>(true).AsSingleton(myLifetime);
      injector.Treat<IFunctionSignatureCache>().As<FunctionSignatureCache>(true).AsSingleton(myLifetime);

      // Dominator-tree parents are read from the ObjectTree section. The provider takes the Func
      // registered under that token, and the reader below takes the BinaryReader under the same
      // token.
      injector.InContext<IDataProvider<IDominatorTreeParentCollection>>(null).Treat<IDataProvider<IDominatorTreeParentCollection>>().As<ObjectNumberTreeDataProvider>(true)
        .UsingParameters(For.Parameter<Func<Lifetime, BinaryReader>>().UseToken(SectionType.ObjectTree));
      // A cache over the provider, with the standard timeout, kept as a singleton for the scope
      // lifetime.
      injector.Treat<IEntityReference<IDominatorTreeParentCollection>>().As<DataMemoryCache<IDominatorTreeParentCollection>>(true).UsingParameters(RegistrationConstants.MemoryCacheTimeout)
        .AsSingleton(myLifetime);
      injector.InContext<IDominatorTreeParentCollection>(null).Treat<IDominatorTreeParentCollection>().As<ObjectNumberTreeReader>(true).UsingParameters(For.Parameter<BinaryReader>().UseToken(SectionType.ObjectTree));

      // The shortest root paths follow the same provider, cache and reader layout, over the
      // ShortestRootPathTree section.
      injector.Treat<IDataProvider<IShortestRootPathTree>>().As<ReferenceIdTreeDataProvider>(true).UsingParameters(For.Parameter<Func<Lifetime, BinaryReader>>().UseToken(SectionType.ShortestRootPathTree));
      injector.Treat<IEntityReference<IShortestRootPathTree>>().As<DataMemoryCache<IShortestRootPathTree>>(true).UsingParameters(RegistrationConstants.MemoryCacheTimeout)
        .AsSingleton(myLifetime);
      injector.Treat<IShortestRootPathTree>().As<ReferenceIdTreeReader>(true).UsingParameters(For.Parameter<BinaryReader>().UseToken(SectionType.ShortestRootPathTree));
      injector.Treat<IEntityReference<IObjectRetainedSizeCollection>>().As<DataMemoryCache<IObjectRetainedSizeCollection>>(true).UsingParameters(RegistrationConstants.MemoryCacheTimeout)
        .AsSingleton(myLifetime);
      // The dominator tree service is a scope-lifetime singleton.
      injector.Treat<IDominatorTree>().As<DominatorTreeService>(true).AsSingleton(myLifetime);

      // The plain type service is reachable only through the RealServiceKey token.
      injector.Treat<ITypeService>()
        .WithToken(RealServiceKey)
        .As<TypeService>(true);

      // The untokened ITypeService is the caching wrapper. It takes the tokened TypeService and is
      // a singleton, so its cache is shared across the scope.
      injector.Treat<ITypeService>()
        .As<CachingTypeService>(true)
        .UsingParameters(For.Parameter<ITypeService>().UseToken(RealServiceKey))
        .AsSingleton(myLifetime);

      // A lazy reference. GetEntity resolves the untokened ITypeService, that is the caching
      // wrapper, on the lifetime passed in.
      injector.Treat<IEntityReference<ITypeService>>().As(() =>
        new EntityReference<ITypeService>((_, lifetime) => injector.Resolve<ITypeService>(lifetime)));

      injector.Treat<ITypeResolvingService>().As<TypeResolvingService>(true);

      injector.Treat<IEntityReference<ITypeResolvingService>>().As(() =>
        new EntityReference<ITypeResolvingService>((_, lifetime) => injector.Resolve<ITypeResolvingService>(lifetime)));

      // Same decorator layout as the type service, except that the wrapper below is not registered
      // with AsSingleton.
      injector.Treat<IFunctionService>()
        .WithToken(RealServiceKey)
        .As<FunctionService>(true);

      injector.Treat<IFunctionService>()
        .As<CachingFunctionService>(true)
        .UsingParameters(For.Parameter<IFunctionService>().UseToken(RealServiceKey));
      injector.Treat<IMetadataService>().As<MetadataService>(true);
      injector.Treat<IEntityKindService>().As<EntityKindService>(true);
      // Both references resolve their service only when GetEntity is called, using that call's
      // lifetime.
      injector.Treat<IEntityReference<IMetadataService>>().As(() =>
        new EntityReference<IMetadataService>((_, lifetime) => injector.Resolve<IMetadataService>(lifetime)));
      injector.Treat<IEntityReference<IEntityKindService>>().As(() =>
        new EntityReference<IEntityKindService>((_, lifetime) => injector.Resolve<IEntityKindService>(lifetime)));

      // The builder reference combines three cached references: dominator parents, object types
      // and object sizes.
      injector.Treat<IEntityReference<ICompactDominatorTreeBuilder>>().As
        <IEntityReference<IDominatorTreeParentCollection>, IEntityReference<IObjectTypeCollection>, IEntityReference<IObjectSizeCollection>>
        ((dominatorTreeData, typeCollection, sizeCollection) => new EntityReference<ICompactDominatorTreeBuilder>(
            (executionController, lifetime) =>
              {
                // Progress is split into three units, one per collection loaded below, in the
                // order parents, types, sizes.
                using (executionController.StartProgress(3))
                {
                  return new CompactDominatorTreeBuilder(dominatorTreeData.GetEntity(executionController.CreateSubOperation(1), lifetime),
                    typeCollection.GetEntity(executionController.CreateSubOperation(1), lifetime),
                    sizeCollection.GetEntity(executionController.CreateSubOperation(1), lifetime));
                }
              }));

      // Each graph interface is registered once per GraphKind token, and each token is bound to
      // its own section. Direct uses ObjectLinksIndex, ObjectLinks and ObjectLinksDetails; Reverse
      // uses the ObjectLinksReverse sections.
      injector.Treat<IGraphIndex>().WithToken(GraphKind.Direct).As<GraphIndexReader>(true)
        .UsingParameters(For.Parameter<BinaryReader>().UseToken(SectionType.ObjectLinksIndex));
      injector.Treat<IGraphIndex>().WithToken(GraphKind.Reverse).As<GraphIndexReader>(true)
        .UsingParameters(For.Parameter<BinaryReader>().UseToken(SectionType.ObjectLinksReverseIndex));
      injector.Treat<IGraphReferences>().WithToken(GraphKind.Direct).As<GraphReferencesReader>(true)
        .UsingParameters(For.Parameter<BinaryReader>().UseToken(SectionType.ObjectLinks));
      injector.Treat<IGraphReferences>().WithToken(GraphKind.Reverse).As<GraphReferencesReader>(true)
        .UsingParameters(For.Parameter<BinaryReader>().UseToken(SectionType.ObjectLinksReverse));
      // The untokened direct and reverse interfaces reuse GraphReferencesReader, bound to the same
      // sections as the tokened IGraphReferences registrations.
      injector.Treat<IDirectGraphReferences>().As<GraphReferencesReader>(true).UsingParameters(For.Parameter<BinaryReader>().UseToken(SectionType.ObjectLinks));
      injector.Treat<IReverseGraphReferences>().As<GraphReferencesReader>(true).UsingParameters(For.Parameter<BinaryReader>().UseToken(SectionType.ObjectLinksReverse));
      injector.Treat<IGraphReferenceDetails>().WithToken(GraphKind.Direct).As<GraphDetailsReader>(true)
        .UsingParameters(For.Parameter<BinaryReader>().UseToken(SectionType.ObjectLinksDetails));
      injector.Treat<IGraphReferenceDetails>().WithToken(GraphKind.Reverse).As<GraphDetailsReader>(true)
        .UsingParameters(For.Parameter<BinaryReader>().UseToken(SectionType.ObjectLinksReverseDetails));
      // The three type arguments select the CreateDirectGraph overload that takes an index,
      // references and details, each injected with the Direct token.
      injector.Treat<IDirectDetailedGraph>().As<IGraphIndex, IGraphReferences, IGraphReferenceDetails>(CreateDirectGraph)
        .UsingParameters(For.Parameter(GraphKind.Direct).UseToken(GraphKind.Direct));
      injector.Treat<IReverseDetailedGraph>().As<IGraphIndex, IGraphReferences, IGraphReferenceDetails>(CreateReverseGraph)
        .UsingParameters(For.Parameter(GraphKind.Reverse).UseToken(GraphKind.Reverse));

      // Heaps use the same provider and singleton-cache layout as the other collections.
      injector.Treat<IDataProvider<IHeapsCollection>>().As<HeapsDataProvider>(true);

      injector.Treat<IEntityReference<IHeapsCollection>>().As<DataMemoryCache<IHeapsCollection>>(true).UsingParameters(RegistrationConstants.MemoryCacheTimeout)
        .AsSingleton(myLifetime);

      injector.Treat<IDataProvider<IObjectAddressCollection>>().As<ObjectAddressDataProvider>(true);
      injector.Treat<IEntityReference<IObjectAddressCollection>>().As<DataMemoryCache<IObjectAddressCollection>>(true).UsingParameters(RegistrationConstants.MemoryCacheTimeout)
        .AsSingleton(myLifetime);

      // GraphData providers take their readers by parameter name. The dominator tree kind uses the
      // RootTreeIndex and RootTree sections, not the object-links sections.
      injector.Treat<IDataProvider<GraphData>>().WithToken(GraphKind.Direct).As<GraphDataProvider>(true)
        .UsingParameters(For.Parameter("IndexReader").UseToken(SectionType.ObjectLinksIndex),
          For.Parameter("ReferencesReader").UseToken(SectionType.ObjectLinks));
      injector.Treat<IDataProvider<GraphData>>().WithToken(GraphKind.Reverse).As<GraphDataProvider>(true)
        .UsingParameters(For.Parameter("IndexReader").UseToken(SectionType.ObjectLinksReverseIndex),
          For.Parameter("ReferencesReader").UseToken(SectionType.ObjectLinksReverse));
      injector.Treat<IDataProvider<GraphData>>().WithToken(GraphKind.DominatorTree).As<GraphDataProvider>(true)
        .UsingParameters(For.Parameter("IndexReader").UseToken(SectionType.RootTreeIndex),
          For.Parameter("ReferencesReader").UseToken(SectionType.RootTree));

      // Caches per graph kind are built by the static factories below and kept as scope
      // singletons.
      injector.Treat<IEntityReference<GraphData>>().WithToken(GraphKind.Direct).As<IDataProvider<GraphData>>(CreateDirectGraphDataMemoryCache)
        .UsingParameters(For.Parameter(GraphKind.Direct).UseToken(GraphKind.Direct)).AsSingleton(myLifetime);
      injector.Treat<IEntityReference<GraphData>>().WithToken(GraphKind.Reverse).As<IDataProvider<GraphData>>(CreateReverseGraphDataMemoryCache)
        .UsingParameters(For.Parameter(GraphKind.Reverse).UseToken(GraphKind.Reverse)).AsSingleton(myLifetime);
      injector.Treat<IEntityReference<GraphData>>().WithToken(GraphKind.DominatorTree).As<IDataProvider<GraphData>>(CreateDominatorTreeTopdownGraphDataMemoryCache)
        .UsingParameters(For.Parameter(GraphKind.DominatorTree).UseToken(GraphKind.DominatorTree)).AsSingleton(myLifetime);

      // Details providers take the Func registered under the matching details section token.
      injector.Treat<IDataProvider<IIndexable<GraphReferenceDetails>>>().WithToken(GraphKind.Direct).As<GraphDetailsDataProvider>(true)
        .UsingParameters(For.Parameter<Func<Lifetime, BinaryReader>>().UseToken(SectionType.ObjectLinksDetails));
      injector.Treat<IDataProvider<IIndexable<GraphReferenceDetails>>>().WithToken(GraphKind.Reverse).As<GraphDetailsDataProvider>(true)
        .UsingParameters(For.Parameter<Func<Lifetime, BinaryReader>>().UseToken(SectionType.ObjectLinksReverseDetails));

      // Graph references wrap the cached GraphData of the same kind; this overload of
      // CreateDirectGraph takes an IEntityReference<GraphData>.
      injector.Treat<IEntityReference<IDirectGraph>>().As<IEntityReference<GraphData>>(CreateDirectGraph)
        .UsingParameters(For.Parameter(GraphKind.Direct).UseToken(GraphKind.Direct)).AsSingleton(myLifetime);
      injector.Treat<IEntityReference<IReverseGraph>>().As<IEntityReference<GraphData>>(CreateReverseGraph)
        .UsingParameters(For.Parameter(GraphKind.Reverse).UseToken(GraphKind.Reverse)).AsSingleton(myLifetime);
      injector.Treat<IEntityReference<IDominatorTreeTopdownGraph>>().As<IEntityReference<GraphData>>(CreateDominatorTreeTopdownGraph)
        .UsingParameters(For.Parameter(GraphKind.DominatorTree).UseToken(GraphKind.DominatorTree)).AsSingleton(myLifetime);

      // Enter and exit times each get a provider and a singleton cache created inline, with the
      // same timeout as the other caches.
      injector.Treat<IDataProvider<IEnterTimeCollection>>().As<GraphEnterTimeDataProvider>(true);
      injector.Treat<IEntityReference<IEnterTimeCollection>>().As<IDataProvider<IEnterTimeCollection>>(dataProvider => new MemoryCache<IEnterTimeCollection>(dataProvider.GetData, RegistrationConstants.MemoryCacheTimeout))
        .AsSingleton(myLifetime);
      injector.Treat<IDataProvider<IExitTimeCollection>>().As<GraphExitTimeDataProvider>(true);
      injector.Treat<IEntityReference<IExitTimeCollection>>().As<IDataProvider<IExitTimeCollection>>(dataProvider => new MemoryCache<IExitTimeCollection>(dataProvider.GetData, RegistrationConstants.MemoryCacheTimeout))
        .AsSingleton(myLifetime);

      // Details caches and the typed details references follow the same layering as the graphs
      // above.
      injector.Treat<IEntityReference<IIndexable<GraphReferenceDetails>>>().WithToken(GraphKind.Direct).As<IDataProvider<IIndexable<GraphReferenceDetails>>>(CreateDirectGraphDetailsMemoryCache)
        .UsingParameters(For.Parameter(GraphKind.Direct).UseToken(GraphKind.Direct)).AsSingleton(myLifetime);
      injector.Treat<IEntityReference<IIndexable<GraphReferenceDetails>>>().WithToken(GraphKind.Reverse).As<IDataProvider<IIndexable<GraphReferenceDetails>>>(CreateReverseGraphDetailsMemoryCache)
        .UsingParameters(For.Parameter(GraphKind.Reverse).UseToken(GraphKind.Reverse)).AsSingleton(myLifetime);
      injector.Treat<IEntityReference<IDirectGraphDetails>>().As<IEntityReference<IIndexable<GraphReferenceDetails>>>(CreateDirectGraphDetails)
        .UsingParameters(For.Parameter(GraphKind.Direct).UseToken(GraphKind.Direct)).AsSingleton(myLifetime);
      injector.Treat<IEntityReference<IReverseGraphDetails>>().As<IEntityReference<IIndexable<GraphReferenceDetails>>>(CreateReverseGraphDetails)
        .UsingParameters(For.Parameter(GraphKind.Reverse).UseToken(GraphKind.Reverse)).AsSingleton(myLifetime);

      // Each object collection below has a provider, a singleton MemoryCache over its GetData, and
      // a reader resolved directly.
      injector.Treat<IDataProvider<IObjectSizeCollection>>().As<ObjectSizeDataProvider>(true);
      injector.Treat<IDataProvider<IObjectTypeCollection>>().As<ObjectClassDataProvider>(true);
      injector.Treat<IEntityReference<IObjectSizeCollection>>().As<IDataProvider<IObjectSizeCollection>>(dataProvider => new MemoryCache<IObjectSizeCollection>(dataProvider.GetData, RegistrationConstants.MemoryCacheTimeout))
        .AsSingleton(myLifetime);
      injector.Treat<IEntityReference<IObjectTypeCollection>>().As<IDataProvider<IObjectTypeCollection>>(dataProvider => new MemoryCache<IObjectTypeCollection>(dataProvider.GetData, RegistrationConstants.MemoryCacheTimeout))
        .AsSingleton(myLifetime);
      // The two array providers are themselves singletons, unlike most of the other providers
      // here.
      injector.Treat<IDataProvider<IObjectArrayInfoIndex>>().As<ObjectArrayDimensionIndexDataProvider>(true)
        .AsSingleton(myLifetime);
      injector.Treat<IDataProvider<IObjectArrayDimensions>>().As<ObjectArrayDimensionsDataProvider>(true)
        .AsSingleton(myLifetime);
      // The global object number reader is a singleton, while its collection data goes through a
      // provider and a cache.
      injector.Treat<IGlobalObjectNumberReader>().As<GlobalObjectNumberReader>(true).AsSingleton(myLifetime);
      injector.Treat<IDataProvider<ObjectGlobalNumberCollection>>().As<ObjectGlobalNumberDataProvider>(true);
      injector.Treat<IEntityReference<ObjectGlobalNumberCollection>>().As<IDataProvider<ObjectGlobalNumberCollection>>(dataProvider => new MemoryCache<ObjectGlobalNumberCollection>(dataProvider.GetData, RegistrationConstants.MemoryCacheTimeout))
        .AsSingleton(myLifetime);
      injector.Treat<IObjectAllocationGCNumberCollection>().As<ObjectAllocationGCNumberReader>(true);
      injector.Treat<IDataProvider<IObjectAllocationGCNumberCollection>>().As<ObjectAllocationGCNumberDataProvider>(true);
      injector.Treat<IEntityReference<IObjectAllocationGCNumberCollection>>().As<IDataProvider<IObjectAllocationGCNumberCollection>>(dataProvider => new MemoryCache<IObjectAllocationGCNumberCollection>(dataProvider.GetData, RegistrationConstants.MemoryCacheTimeout))
        .AsSingleton(myLifetime);
      injector.Treat<IObjectAllocationPtrCollection>().As<ObjectAllocationPtrReader>(true);
      injector.Treat<IDataProvider<IObjectAllocationPtrCollection>>().As<ObjectAllocationPtrDataProvider>(true);
      injector.Treat<IEntityReference<IObjectAllocationPtrCollection>>().As<IDataProvider<IObjectAllocationPtrCollection>>(dataProvider => new MemoryCache<IObjectAllocationPtrCollection>(dataProvider.GetData, RegistrationConstants.MemoryCacheTimeout))
        .AsSingleton(myLifetime);
      injector.Treat<IEntityReference<IObjectArrayInfoIndex>>().As<IDataProvider<IObjectArrayInfoIndex>>(dataProvider => new MemoryCache<IObjectArrayInfoIndex>(dataProvider.GetData, RegistrationConstants.MemoryCacheTimeout))
        .AsSingleton(myLifetime);
      injector.Treat<IEntityReference<IObjectArrayDimensions>>().As<IDataProvider<IObjectArrayDimensions>>(dataProvider => new MemoryCache<IObjectArrayDimensions>(dataProvider.GetData, RegistrationConstants.MemoryCacheTimeout))
        .AsSingleton(myLifetime);
      // Readers resolved directly, with no caching layer in front of them.
      injector.Treat<IObjectTypeCollection>().As<ObjectTypeReader>(true);
      injector.Treat<IObjectAddressCollection>().As<ObjectAddressReader>(true);
      injector.Treat<IObjectSizeCollection>().As<ObjectSizeReader>(true);
      injector.Treat<IObjectArrayInfoIndex>().As<ObjectArrayInfoIndexReader>(true);
      injector.Treat<IObjectArrayDimensions>().As<ObjectArrayDimensionsReader>(true);
      injector.Treat<IObjectArrayInfo>().As<ObjectArrayInfo>(true);
      injector.Treat<IAccessibilityMask>().As<AccessibilityMaskReader>(true);
      injector.Treat<IDataProvider<IAccessibilityMask>>().As<AccessibilityMaskDataProvider>(true);
      injector.Treat<IEntityReference<IAccessibilityMask>>().As<IDataProvider<IAccessibilityMask>>(dataProvider => new MemoryCache<IAccessibilityMask>(dataProvider.GetData, RegistrationConstants.MemoryCacheTimeout)).AsSingleton(myLifetime);

      // The linker and the callstack service are scope singletons; the grouper is not.
      injector.Treat<IObjectToCallTreeNodeLinker>().As<ObjectToCallTreeNodeLinker>(true).AsSingleton(myLifetime);
      injector.Treat<IObjectsByCallTreeGrouper>().As<ObjectsByCallTreeGrouper>(true);
      injector.Treat<IAllocationCallstackService>().As<AllocationCallstackService>(true).AsSingleton(myLifetime);

      // The type section, field values and field names resolve directly. The references below
      // defer that resolution to GetEntity.
      injector.Treat<ITypeSection>().As<TypeSectionReader>(true);
      injector.Treat<IFieldValuesProvider>().As<FieldValuesProvider>(true);
      injector.Treat<IEntityReference<IFieldValuesProvider>>().As(() =>
        new EntityReference<IFieldValuesProvider>((_AppDomain, lifetime) => injector.Resolve<IFieldValuesProvider>(lifetime)));
      injector.Treat<IFieldNamesCollection>().As<FieldNamesReader>(true);
      injector.Treat<IEntityReference<ITypeSection>>().As(() =>
        new EntityReference<ITypeSection>((_, lifetime) => injector.Resolve<ITypeSection>(lifetime)));

      injector.Treat<IMinRetainedSizesCalculator>().As<MinRetainedSizesCalculator>(true);

      // RootCollectionDataProvider serves both interfaces, but each interface gets its own
      // singleton cache below.
      injector.Treat<IDataProvider<ICountable<GraphRoot>>>().As<RootCollectionDataProvider>(true);
      injector.Treat<IDataProvider<IRootCollection>>().As<RootCollectionDataProvider>(true);
      injector.Treat<IEntityReference<ICountable<GraphRoot>>>().As<IDataProvider<ICountable<GraphRoot>>>(prov => new MemoryCache<ICountable<GraphRoot>>(prov.GetData, RegistrationConstants.MemoryCacheTimeout))
        .AsSingleton(myLifetime);
      injector.Treat<IEntityReference<IRootCollection>>().As<IDataProvider<IRootCollection>>(dataProvider => new MemoryCache<IRootCollection>(dataProvider.GetData, RegistrationConstants.MemoryCacheTimeout))
        .AsSingleton(myLifetime);

      // The root section reader is exposed directly and through a lazy reference that resolves on
      // GetEntity.
      injector.Treat<IRootSection>().As<RootsReader>(true);

      injector.Treat<IEntityReference<IRootSection>>().As(() =>
        new EntityReference<IRootSection>((_, lifetime) => injector.Resolve<IRootSection>(lifetime)));

      injector.Treat<ITypeTrafficAggregator>().As<TypeTrafficAggregator>(true);
      injector.Treat<IFunctionTrafficAggregator>().As<FunctionTrafficAggregator>(true);

      injector.Treat<IAllocationInfoAggregator>().As<AllocationInfoAggregator>(true);

      injector.Treat<IBacktraceNodeExpander>().As<BacktraceNodeExpander>(true);
      injector.Treat<ICallTreeForestLong>().As<CallTreeForestLong>(true);
      injector.Treat<ICallTreeForestShort>().As<CallTreeForestShort>(true);

      // The data accessor reference resolves a new IDataAccessor on the lifetime given to
      // GetEntity.
      injector.Treat<IDataAccessor>().As<DataAccessorImpl>(true);
      injector.Treat<IEntityReference<IDataAccessor>>().As(() => new EntityReference<IDataAccessor>((buildSession, lt) => injector.Resolve<IDataAccessor>(lt)));

      // One dispatcher type serves both filter interfaces.
      injector.Treat<IRootPathsFilterProvider>().As<PathToRootsFilterDispatcher>(true);
      injector.Treat<IRootPathsFilterConsumer>().As<PathToRootsFilterDispatcher>(true);

      injector.Treat<IObjectGraphService>().As<ObjectsGraphService>(true);
      injector.Treat<IObjectByTypeAggregator>().As<ObjectByTypeAggregator>(true);
      injector.Treat<IPathToRootsExplorer>().As<PathToRootsExplorer>(true);
      // Both hash collections use HashDataProvider and HashReader, told apart only by the section
      // token each one is given.
      injector.InContext<IDataProvider<IShortestPairHashCollection>>(null).Treat<IDataProvider<IShortestPairHashCollection>>().As<HashDataProvider>(true).UsingParameters(For.Parameter<Func<Lifetime, BinaryReader>>().UseToken(SectionType.ShortestPairHash));
      injector.Treat<IEntityReference<IShortestPairHashCollection>>().As<DataMemoryCache<IShortestPairHashCollection>>(true).UsingParameters(For.Parameter<TimeSpan>().UseValue(RegistrationConstants.MemoryCacheTimeout)).AsSingleton(myLifetime);
      injector.InContext<IDataProvider<IShortestRootPathHashCollection>>(null).Treat<IDataProvider<IShortestRootPathHashCollection>>().As<HashDataProvider>(true).UsingParameters(For.Parameter<Func<Lifetime, BinaryReader>>().UseToken(SectionType.ShortestRootPathHash));
      injector.Treat<IEntityReference<IShortestRootPathHashCollection>>().As<DataMemoryCache<IShortestRootPathHashCollection>>(true).UsingParameters(For.Parameter<TimeSpan>().UseValue(RegistrationConstants.MemoryCacheTimeout)).AsSingleton(myLifetime);
      injector.Treat<ITwoWayPathBuilder>().As<TwoWayPathBuilder>(true);
      // Hash readers take the BinaryReader registered under their section token.
      injector.InContext<IShortestRootPathHashCollection>(null).Treat<IShortestRootPathHashCollection>().As<HashReader>(true).UsingParameters(For.Parameter<BinaryReader>().UseToken(SectionType.ShortestRootPathHash));
      injector.InContext<IShortestPairHashCollection>(null).Treat<IShortestPairHashCollection>().As<HashReader>(true).UsingParameters(For.Parameter<BinaryReader>().UseToken(SectionType.ShortestPairHash));
      injector.Treat<IShortestPairsCollection>().As<ShortestPairsReader>(true);
      
      // Root references are read from the ObjectRootReferences section, directly and through a
      // provider with a cache.
      injector.Treat<IObjectRootReferencesCollection>().As<ObjectRootReferencesReader>(true).UsingParameters(For.Parameter<BinaryReader>().UseToken(SectionType.ObjectRootReferences));

      injector.Treat<IDataProvider<IObjectRootReferencesCollection>>().As<ObjectRootReferencesDataProvider>(true);
      injector.Treat<IEntityReference<IObjectRootReferencesCollection>>().As<IDataProvider<IObjectRootReferencesCollection>>(prov => new MemoryCache<IObjectRootReferencesCollection>(prov.GetData, RegistrationConstants.MemoryCacheTimeout)).AsSingleton(myLifetime);
      injector.Treat<IPathFinder>().As<PathFinder>(true);
      injector.Treat<IIndependentPathsFinder>().As<IndependentPathsFinder>(true);
      injector.Treat<IDataProvider<IReverseToDirectReferenceMap>>().As<ReverseToDirectReferenceMapDataProvider>(true);
      injector.Treat<IEntityReference<IReverseToDirectReferenceMap>>().As<IDataProvider<IReverseToDirectReferenceMap>>(dataProvider => new MemoryCache<IReverseToDirectReferenceMap>(dataProvider.GetData, RegistrationConstants.MemoryCacheTimeout))
        .AsSingleton(myLifetime);
      // This reader takes the Func for its section rather than an open reader.
      injector.Treat<IReverseToDirectReferenceMap>()
        .As<ReverseToDirectReferenceMapReader>(true)
        .UsingParameters(For.Parameter<Func<Lifetime, BinaryReader>>().UseToken(SectionType.ReverseToDirectReferenceMap));

      injector.Treat<IGCToObjectsCollectionService>().As<GCToObjectsCollectionService>(true);
      injector.Treat<IObjectHandlerService>().As<Model.Inspections.EventHandlers.ObjectHandlerService>(true);
      injector.Treat<IReachableObjectsService>().As<ReachableObjectsService>(true);

      // The inspections use the RealServiceKey decorator layout, with disk-cache wrappers. Only
      // the event handlers wrapper is registered as a scope singleton.
      injector.Treat<IEventHandlersInspection>().WithToken(RealServiceKey).As<Model.Inspections.EventHandlers.EventHandlersInspection>(true);
      injector.Treat<IEventHandlersInspection>().As<EventHandlersInspectionDiskCache>(true).UsingParameters(For.Parameter<IEventHandlersInspection>().UseToken(RealServiceKey)).AsSingleton(myLifetime);
      injector.Treat<ISparseArraysInspection>().WithToken(RealServiceKey).As<SparseArraysInspection>(true);
      // The remaining wrappers are registered without AsSingleton.
      injector.Treat<ISparseArraysInspection>().As<SparseArraysInspectionDiskCache>(true).UsingParameters(For.Parameter<ISparseArraysInspection>().UseToken(RealServiceKey));
      injector.Treat<IStringInspection>().WithToken(RealServiceKey).As<StringInspection>(true);
      injector.Treat<IStringInspection>().As<StringInspectionDiscCache>(true).UsingParameters(For.Parameter<IStringInspection>().UseToken(RealServiceKey));
      injector.Treat<IWpfBindingInspection>().WithToken(RealServiceKey).As<WpfBindingInspection>(true);
      injector.Treat<IWpfBindingInspection>().As<WpfBindingInspectionDiskCache>(true).UsingParameters(For.Parameter<IWpfBindingInspection>().UseToken(RealServiceKey));
      injector.Treat<IWpfCollectionBindingInspection>().WithToken(RealServiceKey).As<WpfCollectionBindingInspection>(true);
      injector.Treat<IWpfCollectionBindingInspection>().As<WpfCollectionBindingInspectionDiskCache>(true).UsingParameters(For.Parameter<IWpfCollectionBindingInspection>().UseToken(RealServiceKey));
      injector.Treat<IXNameWpfInspection>().WithToken(RealServiceKey).As<XNameWpfInspection>(true);
      injector.Treat<IXNameWpfInspection>().As<XNameWpfInspectionDiskCache>(true).UsingParameters(For.Parameter<IXNameWpfInspection>().UseToken(RealServiceKey));
      injector.Treat<ISnapshotTopTypesService>().As<SnapshotTopTypesService>(true);
      injector.Treat<IMergedDominatorTreeBuilder>().As<MergedDominatorTreeBuilder>(true);

      // The open generic mapping serves any closed ISunburstDiagramGenerator<T> with the matching
      // SunburstDiagramGenerator<T>.
      injector.TreatOpenGeneric(typeof(ISunburstDiagramGenerator<>)).As(typeof(SunburstDiagramGenerator<>));

      // The dependency property inspection uses the same tokened-plus-disk-cache pair.
      injector.Treat<IDependencyPropertyInspection>().WithToken(RealServiceKey).As<DependencyPropertyInspection>(true);
      injector.Treat<IDependencyPropertyInspection>().As<DependencyPropertyInspectionDiskCache>(true).UsingParameters(For.Parameter<IDependencyPropertyInspection>().UseToken(RealServiceKey));

      injector.Treat<IHeapsService>().As<HeapsService>(true);

      injector.Treat<IInspectionThreatLevelCalculator>().As<InspectionThreatLevelCalculator>(true);

      injector.Treat<ISnapshotSubPresentersFactory>().As<SnapshotSubPresentersFactory>(true);
      injector.Treat<IRootsService>().As<RootService>(true);

      // The field name service receives the reverse-graph reference details.
      injector.Treat<IFieldNameService>().As<FieldNameService>(true).UsingParameters(For.Parameter<IGraphReferenceDetails>().UseToken(GraphKind.Reverse));
      injector.Treat<IFieldGraphNavigator>().As<FieldGraphNavigator>(true);
      // Resolves through the Injector property, the same injector the constructor passed in. The
      // execution controller from GetEntity is passed through as well.
      injector.Treat<IEntityReference<IFieldGraphNavigator>>().As(() =>
        new EntityReference<IFieldGraphNavigator>((ec, lifetime) => Injector.Resolve<IFieldGraphNavigator>(ec, lifetime)));
    }

    /// <summary>
    /// Used as a factory delegate for the Direct token. The parameter attribute selects the Direct
    /// provider, and the result caches that provider's GetData for the standard timeout.
    /// </summary>
    [NotNull]
    private static IEntityReference<GraphData> CreateDirectGraphDataMemoryCache([NotNull] [Inject(GraphKind.Direct)] IDataProvider<GraphData> dataProvider)
    {
      if (dataProvider == null)
        throw new ArgumentNullException("dataProvider");

      return new MemoryCache<GraphData>(dataProvider.GetData, RegistrationConstants.MemoryCacheTimeout);
    }

    /// <summary>
    /// Same as the direct cache, but fed by the Reverse-token provider.
    /// </summary>
    [NotNull]
    private static IEntityReference<GraphData> CreateReverseGraphDataMemoryCache([Inject(GraphKind.Reverse)] [NotNull] IDataProvider<GraphData> dataProvider)
    {
      if (dataProvider == null)
        throw new ArgumentNullException("dataProvider");

      return new MemoryCache<GraphData>(dataProvider.GetData, RegistrationConstants.MemoryCacheTimeout);
    }

    /// <summary>
    /// Same as the direct cache, fed by the provider over the RootTreeIndex and RootTree sections.
    /// </summary>
    [NotNull]
    private static IEntityReference<GraphData> CreateDominatorTreeTopdownGraphDataMemoryCache([Inject(GraphKind.DominatorTree)] [NotNull] IDataProvider<GraphData> dataProvider)
    {
      if (dataProvider == null)
        throw new ArgumentNullException("dataProvider");
      return new MemoryCache<GraphData>(dataProvider.GetData, RegistrationConstants.MemoryCacheTimeout);
    }

    /// <summary>
    /// Each GetEntity call builds a new Graph over the GraphData taken from the cached reference.
    /// </summary>
    [NotNull]
    private static IEntityReference<IDirectGraph> CreateDirectGraph([Inject(GraphKind.Direct)] IEntityReference<GraphData> graphDataReference)
    {
      return new EntityReference<IDirectGraph>((executionController, lifetime) => new Graph(graphDataReference.GetEntity(executionController, lifetime)));
    }

    /// <summary>
    /// Same wrapping as the direct graph, for the Reverse token.
    /// </summary>
    [NotNull]
    private static IEntityReference<IReverseGraph> CreateReverseGraph([Inject(GraphKind.Reverse)] IEntityReference<GraphData> graphDataReference)
    {
      return new EntityReference<IReverseGraph>((executionController, lifetime) => new Graph(graphDataReference.GetEntity(executionController, lifetime)));
    }

    /// <summary>
    /// Each call wraps the dominator-tree GraphData in a new Graph.
    /// </summary>
    [NotNull]
    private static IEntityReference<IDominatorTreeTopdownGraph> CreateDominatorTreeTopdownGraph([Inject(GraphKind.DominatorTree)] [NotNull] IEntityReference<GraphData> graphReference)
    {
      return new EntityReference<IDominatorTreeTopdownGraph>((executionController, lifetime) => new Graph(graphReference.GetEntity(executionController, lifetime)));
    }

    /// <summary>
    /// Caches the Direct details provider's output for the standard timeout.
    /// </summary>
    [NotNull]
    private static IEntityReference<IIndexable<GraphReferenceDetails>> CreateDirectGraphDetailsMemoryCache([Inject(GraphKind.Direct)] [NotNull] IDataProvider<IIndexable<GraphReferenceDetails>> dataProvider)
    {
      if (dataProvider == null)
        throw new ArgumentNullException("dataProvider");

      return new MemoryCache<IIndexable<GraphReferenceDetails>>(dataProvider.GetData, RegistrationConstants.MemoryCacheTimeout);
    }

    /// <summary>
    /// Caches the Reverse details provider's output in the same way.
    /// </summary>
    [NotNull]
    private static IEntityReference<IIndexable<GraphReferenceDetails>> CreateReverseGraphDetailsMemoryCache([Inject(GraphKind.Reverse)] [NotNull] IDataProvider<IIndexable<GraphReferenceDetails>> dataProvider)
    {
      if (dataProvider == null)
        throw new ArgumentNullException("dataProvider");

      return new MemoryCache<IIndexable<GraphReferenceDetails>>(dataProvider.GetData, RegistrationConstants.MemoryCacheTimeout);
    }

    /// <summary>
    /// Each GetEntity call wraps the cached direct details in a new GraphDetails.
    /// </summary>
    [NotNull]
    private static IEntityReference<IDirectGraphDetails> CreateDirectGraphDetails([Inject(GraphKind.Direct)] [NotNull] IEntityReference<IIndexable<GraphReferenceDetails>> graphDetailsReference)
    {
      if (graphDetailsReference == null)
        throw new ArgumentNullException("graphDetailsReference");
      return new EntityReference<IDirectGraphDetails>((ec, lifetime) => new GraphDetails(graphDetailsReference.GetEntity(ec, lifetime)));
    }

    /// <summary>
    /// Same as the direct details, using the Reverse-token cache.
    /// </summary>
    [NotNull]
    private static IEntityReference<IReverseGraphDetails> CreateReverseGraphDetails([Inject(GraphKind.Reverse)] [NotNull] IEntityReference<IIndexable<GraphReferenceDetails>> graphDetailsReference)
    {
      if (graphDetailsReference == null)
        throw new ArgumentNullException("graphDetailsReference");
      return new EntityReference<IReverseGraphDetails>((ec, lifetime) => new GraphDetails(graphDetailsReference.GetEntity(ec, lifetime)));
    }

    /// <summary>
    /// An overload of the reference-based CreateDirectGraph. It builds an uncached GraphReader from
    /// the three Direct-token readers each time it is resolved.
    /// </summary>
    [NotNull]
    private static IDirectDetailedGraph CreateDirectGraph([Inject(GraphKind.Direct)] IGraphIndex index, [Inject(GraphKind.Direct)] IGraphReferences graphReferences,
      [Inject(GraphKind.Direct)] IGraphReferenceDetails graphReferenceDetails)
    {
      return new GraphReader(index, graphReferences, graphReferenceDetails);
    }

    /// <summary>
    /// The reverse counterpart, built from the three Reverse-token readers.
    /// </summary>
    [NotNull]
    private static IReverseDetailedGraph CreateReverseGraph([Inject(GraphKind.Reverse)] IGraphIndex index, [Inject(GraphKind.Reverse)]IGraphReferences graphReferences,
      [Inject(GraphKind.Reverse)]IGraphReferenceDetails graphReferenceDetails)
    {
      return new GraphReader(index, graphReferences, graphReferenceDetails);
    }

    /// <summary>
    /// Returns the GUID read from the environment section at construction.
    /// </summary>
    public Guid SnapshotGuid
    {
      get { return mySnapshotGuid; }
    }

    /// <summary>
    /// Formats the order number to at least two digits: 3 gives "S#03", 12 gives "S#12" and 123
    /// gives "S#123".
    /// </summary>
    public string GetLocationDirectoryName()
    {
      return "S#" + mySnapshotDal.SnapshotOrderNumber.ToString("00");
    }
  }
}
