/*
 * Registers a settings file for interface TI under one injector token as three chained singletons
 * tied to a single lifetime. The first is a file-backed storage. The second is a context-bound
 * live store over that storage. The third is TI, implemented by TC, which receives that store.
 * Each later registration resolves the earlier one through the same token, so registrations under
 * different tokens stay apart.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.Common.Util;
using JetBrains.DataFlow;
using JetBrains.JetInjector;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.dotMemory.DependencyInjection
{
  public static class SettingsRegistrar
  {
    public static void RegisterSettingsFile<TI, TC>(
      [NotNull] this IRegistry registry,
      [CanBeNull] object token,
      [NotNull] IProperty<FileSystemPath> settingsFilePath,
      [NotNull] string settingRegistrationId,
      [NotNull] Lifetime lifetime, params object[] parameters)
      where TI : ISettings where TC : LiveSettings
    {
      if (registry == null) throw new ArgumentNullException("registry");
      if (settingsFilePath == null) throw new ArgumentNullException("settingsFilePath");
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      registry.Treat<ISettingsStorage>()
        .WithToken(token)
        .As(new Func<IThreading, IFileSystemTracker, IFileSettingsStorageBehavior, InternKeyPathComponent, ISettingsStorage>((threading, fileSystemTracker, fileSettingsStorageBehavior, internKeyPathComponent) =>
        {
          // Saving empty content deletes the file instead of writing an empty one, and only the
          // XML store's Storage object is handed to the container.
          var persistentFileStore = new XmlFileSettingsStorage(lifetime, settingRegistrationId, settingsFilePath, SettingsStoreSerializationToXmlDiskFile.SavingEmptyContent.DeleteFile, threading, fileSystemTracker, fileSettingsStorageBehavior, internKeyPathComponent);

          return persistentFileStore.Storage;
        })).AsSingleton(lifetime);


      registry.Treat<IContextBoundSettingsStoreLive>()
        .WithToken(token)
        .As(new Func<ISettingsStorage, BL.Settings.DotMemorySettings, IContextBoundSettingsStoreLive>((settingsStorage, dotMemorySettings) =>
        {
          // A new object acts as a unique identity for this file. The store is available only in
          // data contexts whose settings-file id is that exact object, and the data rule added
          // below sets that id.
          var settingsContextId = new object();
          var isAvailable = new IsAvailable(ctx => ctx.GetData(BL.Settings.DmSettingsContext.SettingsFileId) == settingsContextId);
          return dotMemorySettings.CreateBoundStore(BL.Settings.DmSettingsContextPriority.ProfilingSession, settingsStorage, isAvailable, 
            DataRules.AddRule(settingRegistrationId, BL.Settings.DmSettingsContext.SettingsFileId, settingsContextId), Lifetimes.Define(lifetime).Lifetime);
        }))
        .UsingParameters(For.Parameter<ISettingsStorage>().UseToken(token))
        .AsSingleton(lifetime);

      registry.Treat<TI>()
        .WithToken(token)
        .As<TC>(true)
        .UsingParameters(parameters.Concat(For.Parameter<IContextBoundSettingsStoreLive>().UseToken(token), settingsFilePath).ToArray())
        .AsSingleton(lifetime);
    }
  }
}
