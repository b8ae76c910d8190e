/*
 * Base class for commands that launch the profiler and react when profiled processes connect.
 * RunProfiler stores the configuration, starts the launcher with OnConnected as the callback and
 * arms a delayed check for missing connections. Each connection is registered with the workspace
 * builder, counted and then handed to the subclass's OnConnect together with the stored
 * configuration.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.dotMemory.Profiling.v2;
using JetBrains.dotMemory.Resources;
using JetBrains.Lifetimes;
using JetBrains.dotMemory.Model.Interface.Workspace;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Launcher;
using JetBrains.Profiler.Util.IO;
using JetBrains.Profiler.Windows.Options;
using JetBrains.Util;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  public abstract class ProfilingCommand : IConsoleCommand
  {
    protected readonly Lifetime Lifetime;
    protected readonly IProfilingLauncher Launcher;
    protected readonly IWorkspaceBuilder WorkspaceBuilder;

    /// <summary>
    /// Assigned before Launch, so that OnConnected, which reads it, sees the configuration of the
    /// current launch.
    /// </summary>
    private ProfileConfiguration myConfiguration;
    /// <summary>
    /// Incremented with Interlocked in OnConnected and read by the delayed missed-connect check.
    /// </summary>
    private int myConnectionsCount;

    public abstract void Run();

    protected ProfilingCommand(Lifetime lifetime, [NotNull] IProfilingLauncher launcher, [NotNull] IWorkspaceBuilder workspaceBuilder)
    {
      Launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
      WorkspaceBuilder = workspaceBuilder ?? throw new ArgumentNullException(nameof(workspaceBuilder));
      Lifetime = lifetime;
    }

    [NotNull]
    protected IProfilingLaunch RunProfiler(CancellationToken cancellationToken, [NotNull] ProfileConfiguration configuration)
    {
      IProfilingLaunch launch;
      try
      {
        myConfiguration = configuration;
        launch = Launcher.Launch(Lifetime, cancellationToken, configuration, WorkspaceBuilder.WorkspaceRootFolder, OnConnected);
      }
      catch (LauncherException e)
      {
        throw ReFormatException(e);
      }

      // Fire-and-forget: ten seconds after launch, if nothing has connected, OnMissedConnect runs
      // on a continuation thread. This happens regardless of the cancellation token.
      Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(_ =>
      {
        if (myConnectionsCount == 0)
          OnMissedConnect();
      });

      OnReady();
      return launch;
    }

    private static LauncherException ReFormatException(LauncherException exception)
    {
      // Walks the whole inner-exception chain. The first COMException with the matching error code
      // is reported with the concurrent-GC resource message. Any other failure keeps its text with
      // blank lines collapsed, so "a\n\nb" becomes "a b".
      for (var innerException = exception.InnerException; innerException != null; innerException = innerException.InnerException)
      {
        if (innerException is COMException comException && comException.ErrorCode == unchecked((int)0x80131376))
        {
          return new LauncherException(
            "---\n" + TextResources.ProfilingError_CannotAttachToConcurentGC,
            comException);
        }
      }

      return new LauncherException("---\n" +
        exception.Message.Replace("\n\n", " "), exception);
    }

    protected virtual void OnMissedConnect()
    {
    }

    protected virtual void OnReady()
    {
    }


    private IProfilingClient OnConnected(IProfilerCore core, IProfilingLaunch launch)
    {
      WorkspaceBuilder.AddProfilingSession(core.ProfilingSessionId,
        core.ProcessId,
        core.Executable,
        core.CommandLine,
        core.StreamingFile);

      Interlocked.Increment(ref myConnectionsCount);

      return OnConnect(core, launch, myConfiguration);
    }

    protected abstract IProfilingClient OnConnect(IProfilerCore core, IProfilingLaunch launch, ProfileConfiguration configuration);

    protected static FileSystemPath GetTempSnapshotsFolder(ProfileConfiguration configuration, CoreIdentity coreIdentity)
    {
      // CoreOptions of another type, or an empty CoreTempPath, falls back to TempUtil.TempPath.
      // Each core then gets its own subfolder named after its GUID.
      var coreOptions = (configuration.CoreOptions as CoreOptions);
      var coreTempPath = coreOptions?.CoreTempPath;
      var tempPath = coreTempPath.IsNullOrEmpty()
        ? TempUtil.TempPath
        : FileSystemPath.Parse(coreTempPath);

      return tempPath / coreIdentity.CoreGuid.ToString();
    }
  }
}
