/*
 * Registers, in a JetInjector container, the settings files and binary data storages that hold
 * shared and probing-scope state and cache data. Each storage interface is bound to a singleton
 * BinaryDataStorage for the given lifetime. Within that storage's context, its IPhysicalStorage
 * resolves to a FilePhysicalStorage rooted at the state or cache directory. A common helper
 * registers each settings file: it builds an XML file storage, mounts it into a context-bound
 * settings store, and exposes the live settings class under a token. State settings use the null
 * token, and the cache index uses "CacheIndex" so the cache storage can ask for its own ISettings.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Logging;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.dotMemory.BL.Settings;
using JetBrains.dotMemory.Dal;
using JetBrains.dotMemory.PersistenceModel;
using JetBrains.DataFlow;
using JetBrains.JetInjector;
using JetBrains.Common.Util;
using JetBrains.Threading;
using JetBrains.Util;
using static JetBrains.Application.DataContext.DataRules;

namespace JetBrains.dotMemory.DependencyInjection
{
  public static class DataStoragesRegistrar
  {
    public static void RegisterSharedDataStorages([NotNull] Injector injector, [NotNull] DataStorageLocation dataStorageLocation, [NotNull] Lifetime lifetime)
    {
      // State settings are registered untokened and cache settings under "CacheIndex", so each
      // BinaryDataStorage can be handed its own ISettings.
      RegisterStateStorages<ISharedStateSettings, ISharedStateDataStorage>(injector, dataStorageLocation, lifetime);
      RegisterCacheBinaryStorage<ISharedCacheDataStorage>(injector, dataStorageLocation, lifetime);
    }

    public static void RegisterProbingScopeDataStorages([NotNull] Injector injector, [NotNull] DataStorageLocation dataStorageLocation, [NotNull] Lifetime lifetime)
    {
      // Registers only the probing-scope state settings file (state.index in the state directory),
      // without any binary data storage.
      var stateFile = new Property<FileSystemPath>("StateFile", dataStorageLocation.StateDirectoryPath.Combine("state.index"));
      RegisterSettingsFile<IProbingScopeStateSettings, StateSettings>(injector, null, stateFile, "StateFile", lifetime);
    }

    [Obsolete]
    public static void RegisterProbingScopeTemp([NotNull] Injector injector, [NotNull] DataStorageLocation dataStorageLocation, [NotNull] Lifetime lifetime)
    {
      // Same wiring as the shared registration, but keyed by the probing-scope interfaces.
      RegisterStateStorages<IProbingScopeStateSettings, IProbingScopeStateDataStorage>(injector, dataStorageLocation, lifetime);
      RegisterCacheBinaryStorage<IProbingScopeCacheDataStorage>(injector, dataStorageLocation, lifetime);
    }

    private static void RegisterStateStorages<TStateSettings, TStateDataStorage>([NotNull] Injector injector, [NotNull] DataStorageLocation dataStorageLocation, [NotNull] Lifetime lifetime)
      where TStateSettings : ISettings where TStateDataStorage : IDataStorage
    {
      // The property carries the settings file path to the XML storage and to the live settings
      // class built by RegisterSettingsFile.
      var stateFile = new Property<FileSystemPath>("StateFile", dataStorageLocation.StateDirectoryPath.Combine("state.index"));
      RegisterSettingsFile<TStateSettings, StateSettings>(injector, null, stateFile, "StateFile", lifetime);
      injector.Treat<TStateDataStorage>().As<BinaryDataStorage>(true);
      injector.Treat<TStateDataStorage>().AsSingleton(lifetime);
      // InContext limits this binding to resolutions made for TStateDataStorage, so the cache
      // storage can get its own FilePhysicalStorage on the cache directory.
      injector.InContext<TStateDataStorage>().Treat<IPhysicalStorage>().As<FilePhysicalStorage>(true).UsingParameters(dataStorageLocation.StateDirectoryPath);
    }
    
    private static void RegisterCacheBinaryStorage<TCacheDataStorage>([NotNull] Injector injector, [NotNull] DataStorageLocation dataStorageLocation, [NotNull] Lifetime lifetime)
      where TCacheDataStorage : IDataStorage
    {
      var cacheIndex = new Property<FileSystemPath>("CacheIndex", dataStorageLocation.CacheDirectoryPath.Combine("cache.index"));
      // Passing IStateSettings as TI makes RegisterSettingsFile skip the TI binding, so the only
      // cache-index registration of ISettings is the one under the "CacheIndex" token.
      RegisterSettingsFile<IStateSettings, SettingsFileLive>(injector, "CacheIndex", cacheIndex, "CacheIndex", lifetime);
      // Resolving ISettings through the "CacheIndex" token makes the cache BinaryDataStorage read
      // cache.index rather than the untokened state settings.
      injector.Treat<TCacheDataStorage>().As<BinaryDataStorage>(true)
        .UsingParameters(JetInjector.For.Parameter<ISettings>().UseToken("CacheIndex"));
      injector.Treat<TCacheDataStorage>().AsSingleton(lifetime);
      injector.InContext<TCacheDataStorage>().Treat<IPhysicalStorage>().As<FilePhysicalStorage>(true).UsingParameters(dataStorageLocation.CacheDirectoryPath);
    }

    /// <summary>
    /// Builds three token-keyed singletons in a chain: the XML file storage, a context-bound store
    /// mounted on it, and TC constructed from the file path and that store. It then maps ISettings
    /// to TC, and maps TI to TC unless TI is IStateSettings.
    /// </summary>
    private static void RegisterSettingsFile<TI, TC>([NotNull] Injector registry, [CanBeNull] object token, [NotNull] IProperty<FileSystemPath> settingsFilePath, [NotNull] string settingRegistrationId, [NotNull] Lifetime parentLifetime)
      where TI : ISettings where TC : LiveSettings
    {
      // The token is not checked because a null token is the untokened registration used for state
      // files.
      if (registry == null)
        throw new ArgumentNullException("registry");
      if (settingsFilePath == null)
        throw new ArgumentNullException("settingsFilePath");
      if (parentLifetime == null)
        throw new ArgumentNullException("parentLifetime");
      
      // Every storage and singleton registered below lives on this sub-lifetime, so all of them
      // end together when it ends or when the parent ends.
      Lifetime lifetime = parentLifetime.CreateSubLifetime(settingRegistrationId);
      registry.Treat<ISettingsStorage>().WithToken(token).As<IThreading, IFileSystemTracker, ProductConfigurations, InternKeyPathComponent>((uiThreading, fileSystemTracker, productConfigurations, internKeyPathComponent) =>
      {
        // The same invocator instance goes to both the behavior and the XML storage.
        var behaviorInvocator = new Invocator(lifetime);
        var behavior = new FileSettingsStorageBehavior(lifetime, new ListEvents<IFileSettingsStorageBehaviorProvider>("_"),
          new SettingsLogging(lifetime, JetBrains.Util.Logging.Logger.Interface, uiThreading, productConfigurations), behaviorInvocator);
        return new XmlFileSettingsStorage(
          lifetime,
          settingRegistrationId,
          settingsFilePath,
          SettingsStoreSerializationToXmlDiskFile.SavingEmptyContent.UseSavedContent,
          behaviorInvocator,
          fileSystemTracker,
          behavior,
          internKeyPathComponent).Storage;
      }).AsSingleton(lifetime);
      registry.Treat<IContextBoundSettingsStoreLive>().WithToken(token).As<ISettingsStorage, ISettingsStore>(delegate(ISettingsStorage settingsStorage, ISettingsStore settingsStore)
      {
        // A fresh object per store serves as its identity; the mount point reports available only
        // for a context whose SettingsFileId data equals this object.
        object settingsContextId = new object();
        var storageMountPoint = new SettingsStorageMountPoint(settingsStorage, SettingsStorageMountPoint.MountPath.Default, MountPointFlags.CanSave,
          DmSettingsContextPriority.ProfilingSession, new IsAvailable(ctx => ctx.GetData(DmSettingsContext.SettingsFileId) == settingsContextId), null);
        // The store is bound to a list holding just this one mount point.
        return settingsStore.BindToMountPoints(lifetime,
          new ListEvents<ISettingsStorageMountPoint>(lifetime, "_") { storageMountPoint },
          new Property<ISettingsStorageMountPoint>("_"),
          default(BindToContextFlags)
        );
      }).UsingParameters(JetInjector.For.Parameter<ISettingsStorage>().UseToken(token)).AsSingleton(lifetime);
      // TC is constructed with the path property and the context-bound store registered under the
      // same token.
      registry.Treat<TC>().WithToken(token).UsingParameters(
          settingsFilePath,
          JetInjector.For.Parameter<IContextBoundSettingsStoreLive>().UseToken(token))
        .AsSingleton(lifetime);
      registry.Treat<ISettings>().WithToken(token).As<TC>(true);
      // Skipping IStateSettings avoids binding that interface here; the cache registration depends
      // on this.
      if(typeof(TI) != typeof(IStateSettings)) {
        registry.Treat<TI>().WithToken(token).As<TC>(true);
      }
    }
    
     /// <summary>
     /// Same chain as RegisterSettingsFile, except that the file storage behavior comes from the
     /// container. The store is created by DotMemorySettings.CreateBoundStore with a data rule that
     /// sets SettingsFileId to the identity object.
     /// </summary>
     private static void RegisterSettingsFileOld<TI, TC>([NotNull] Injector registry, [CanBeNull] object token, [NotNull] IProperty<FileSystemPath> settingsFilePath, [NotNull] string settingRegistrationId, [NotNull] Lifetime parentLifetime)
      where TI : ISettings where TC : LiveSettings
    {
      if (registry == null)
        throw new ArgumentNullException("registry");
      if (settingsFilePath == null)
        throw new ArgumentNullException("settingsFilePath");
      if (parentLifetime == null)
        throw new ArgumentNullException("parentLifetime");
      
      Lifetime lifetime = parentLifetime.CreateSubLifetime(settingRegistrationId);
      registry.Treat<ISettingsStorage>().WithToken(token).As<IThreading, IFileSystemTracker, IFileSettingsStorageBehavior, InternKeyPathComponent>((threading, fileSystemTracker, fileSettingsStorageBehavior, internKeyPathComponent) =>
      {
        return new XmlFileSettingsStorage(
          lifetime,
          settingRegistrationId,
          settingsFilePath,
          SettingsStoreSerializationToXmlDiskFile.SavingEmptyContent.UseSavedContent,
          threading,
          fileSystemTracker,
          fileSettingsStorageBehavior,
          internKeyPathComponent).Storage;
      }).AsSingleton(lifetime);
      registry.Treat<IContextBoundSettingsStoreLive>().WithToken(token).As<ISettingsStorage, DotMemorySettings>(delegate(ISettingsStorage settingsStorage, DotMemorySettings dotMemorySettings)
      {
        object settingsContextId = new object();
        // Availability is tied to the identity object, which the AddRule call below places into
        // the context under SettingsFileId.
        IsAvailable isAvailable = new IsAvailable(ctx => ctx.GetData(DmSettingsContext.SettingsFileId) == settingsContextId);
        return dotMemorySettings.CreateBoundStore(DmSettingsContextPriority.ProfilingSession, settingsStorage, isAvailable,
          AddRule(settingRegistrationId, DmSettingsContext.SettingsFileId, settingsContextId)
          , Lifetimes.Define(lifetime, null, null, null).Lifetime);
      }).UsingParameters(JetInjector.For.Parameter<ISettingsStorage>().UseToken(token)).AsSingleton(lifetime);
      registry.Treat<TC>().WithToken(token).UsingParameters(
          settingsFilePath,
          JetInjector.For.Parameter<IContextBoundSettingsStoreLive>().UseToken(token))
        .AsSingleton(lifetime);

      registry.Treat<ISettings>().WithToken(token).As<TC>(true);
      if(typeof(TI) != typeof(IStateSettings)) {
        registry.Treat<TI>().WithToken(token).As<TC>(true);
      }
    }
  }
}
