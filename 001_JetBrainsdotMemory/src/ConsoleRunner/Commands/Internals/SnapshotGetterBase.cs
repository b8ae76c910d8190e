/*
 * Receives profiler callbacks for one process and reports them on the console and as service
 * messages. Each saved raw snapshot is scheduled onto a sequential conversion queue whose lifetime
 * derives from the profiling launch. Derived getters customise the flow through virtual hooks and
 * a constructor flag that suppresses the connected message. Raw snapshot files that share an index
 * file's name can be zipped together with the log, or deleted.
 */
using System;
using System.IO;
using Ionic.Zip;
using JetBrains.Annotations;
using JetBrains.Common.Util.Tasks;
using JetBrains.Common.Util.Tasks.Impl;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Core.Formatters;
using JetBrains.dotMemory.Model.Interface.Conversion.Profiler;
using JetBrains.dotMemory.Model.Interface.Workspace;
using JetBrains.dotMemory.Dal.Profiling;
using JetBrains.dotMemory.Profiling.v2;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.dotMemory.ConsoleRunner.ServiceMessages;

namespace JetBrains.dotMemory.ConsoleRunner.Commands.Internals
{
  public abstract partial class SnapshotGetterBase : IProfilingClient
  {
    /// <summary>
    /// Protected so that derived getters can write output and close the profiler.
    /// </summary>
    protected readonly IConsole Console;
    protected readonly IProfilerCore ProfilerCore;
    private readonly IWorkspaceBuilder myWorkspaceBuilder;
    private readonly IMessagingService myMessagingService;
    /// <summary>
    /// Sequential scheduler, so saved snapshots are converted one after another rather than in
    /// parallel.
    /// </summary>
    private readonly ISequentialTaskScheduler myConversionQueue;
    private readonly ISnapshotConverter myConverter;
    private readonly IProfilingLaunch myLaunch;

    protected SnapshotGetterBase(
      [NotNull] IConsole console,
      [NotNull] IWorkspaceBuilder workspaceBuilder,
      [NotNull] IMessagingService messagingService,
      [NotNull] ISnapshotConverter converter,
      [NotNull] IProfilerCore profilerCore,
      [NotNull] IProfilingLaunch profilingLaunch,
      bool sendConnectedServiceMessage = true)
    {
      Console = console ?? throw new ArgumentNullException(nameof(console));
      ProfilerCore = profilerCore ?? throw new ArgumentNullException(nameof(profilerCore));
      myWorkspaceBuilder = workspaceBuilder ?? throw new ArgumentNullException(nameof(workspaceBuilder));
      myMessagingService = messagingService ?? throw new ArgumentNullException(nameof(messagingService));
      myConverter = converter ?? throw new ArgumentNullException(nameof(converter));
      myLaunch = profilingLaunch ?? throw new ArgumentNullException(nameof(profilingLaunch));

      // The queue's lifetime is nested in the launch lifetime, so it ends together with the
      // launch.
      var lifetime = new AsyncLifetime(profilingLaunch.Lifetime, "ConversionQueue");
      myConversionQueue = ThreadPoolTaskScheduler.Instance.ToSequential(lifetime);

      // Both getters shown keep the default true.
      if (sendConnectedServiceMessage)
        myMessagingService.Send(new ConnectedServiceMessage(ProcessId, ProcessName));
    }

    public int ProcessId => ProfilerCore.ProcessId;

    /// <summary>
    /// Only the file name of the executable path is kept, e.g. a path ending in app.exe gives
    /// app.exe.
    /// </summary>
    public string ProcessName => FileSystemPath.Parse(ProfilerCore.Executable, FileSystemPathInternStrategy.INTERN).Name;

    public void OnSnapshotSaving(ulong objectsWritten)
    {
      Console.Progress("  [PID:{0}] Saving snapshot... ~{1} objects", ProfilerCore.ProcessId, ItemsCountFormatter.Format(objectsWritten));
    }

    public void OnSnapshotSaved(RawSnapshotDescriptor rawSnapshotDescriptor)
    {
      // Order numbers are zero-based; adding one shows the first snapshot as #1 both on the
      // console and in the service message.
      var snapshotOrderNumber = rawSnapshotDescriptor.SnapshotOrderNumber + 1;
      var pid = ProfilerCore.ProcessId;
      // Arguments are passed number first, but the format prints the pid first.
      Console.Info("  [PID:{1}] SNAPSHOT #{0} SAVED.", snapshotOrderNumber, pid);
      myMessagingService.Send(new SnapshotSavedServiceMessage(pid, snapshotOrderNumber));

      // Conversion is queued rather than run here, so this callback returns at once.
      myConversionQueue.Schedule(ctrl => ConvertSnapshot(rawSnapshotDescriptor, ctrl));
    }

    public void OnClose()
    {
      ProfilerCore.Close();
    }

    protected virtual void BeforeConvert(RawSnapshotDescriptor raw)
    {
    }

    protected virtual void AfterConvertSucceeded(RawSnapshotDescriptor raw)
    {
    }

    protected virtual void AfterConvertFailed(Exception exception)
    {
    }
    
    /// <summary>
    /// Null means no name is supplied for the next snapshot.
    /// </summary>
    [CanBeNull]
    protected virtual string NextSnapshotName() =>
      null;

    private void SaveRawSnapshot(FileSystemPath indexFile)
    {
      var archiveName = FileSystemDefinition.CreateTemporaryFile(null, ".zip", "DM.RawSnapshot");
      using (ZipFile zipFile = new ZipFile
      {
        CompressionLevel = Ionic.Zlib.CompressionLevel.BestSpeed,
        CompressionMethod = CompressionMethod.Deflate,
        UseZip64WhenSaving = Zip64Option.AsNecessary
      })
      {
        if (Logger.LogFileName != null)
        {
          zipFile.AddFile(Logger.LogFileName.FullPath, "");
        }

        // Takes every file in the index file's folder named after it plus a dot and suffix, e.g.
        // index snap gives snap.a and snap.b, all placed in the archive root.
        foreach (var file in indexFile.Directory.GetChildFiles(indexFile.Name + ".*"))
        {
          zipFile.AddFile(file.FullPath, "");
        }

        zipFile.Save(archiveName.FullPath);
      }

      Console.Info("Raw snapshot was saved to: {0}", archiveName);
      Console.Info("You might send it to JetBrains for diagnosing the problem.");
    }

    private static void DeleteRawSnapshot(FileSystemPath indexFile)
    {
      // Uses the same name pattern as SaveRawSnapshot; a failed delete is not caught here.
      foreach (var file in indexFile.Directory.GetChildFiles(indexFile.Name + ".*"))
      {
        file.DeleteFile();
      }
    }
  }
}
