/*
 * Calls ProfilingLauncher directly, in-process, instead of through the built program. Launch
 * builds a ProfileConfiguration for the local host with the temporary workspace as the core's temp
 * path; its callback stores the IProfilerCore in myCore and hands back a Client that collects
 * saved snapshots. Tests pump JetDispatcher until the awaited state appears, each wait bounded by
 * ourWait. Dispose kills every recorded pid, ends the lifetime and then deletes the workspace
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using JetBrains.Application.Threading;
using JetBrains.Common.Util;
using JetBrains.dotMemory.Dal.Profiling;
using JetBrains.dotMemory.Profiling.v2;
using JetBrains.dotMemory.Profiling.v2.Impl;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.Profiler;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Launcher;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.HostParameters;
using JetBrains.Profiler.Windows.Impl;
using JetBrains.Profiler.Windows.Info;
using JetBrains.Profiler.Windows.Options;
using JetBrains.Threading;
using JetBrains.Util;
using Xunit;

namespace JetBrains.dotMemory.Tests.Profiling
{
  /// <summary>
  /// Launches through the project's ProfilingLauncher on the profiler stand-in, with the real Profilee.
  /// </summary>
  public sealed class ProfilingLauncherTests : IDisposable
  {
    /// <summary>
    /// The same folder the end-to-end tests read from assembly metadata.
    /// </summary>
    private static readonly string ourProfileeFolder = EndToEnd.EndToEndTest.Folder("ProfileeFolder");
    private static readonly TimeSpan ourWait = TimeSpan.FromSeconds(20);

    private readonly TransientLifetime myLifetime = new TransientLifetime("Test");
    private readonly FileSystemPath myWorkspace = FileSystemDefinition.CreateTemporaryDirectory();
    private readonly List<int> myProfilees = new List<int>();
    private readonly Client myClient = new Client();
    /// <summary>
    /// Null until the launch callback runs; tests wait on it to know that the core has connected.
    /// </summary>
    private IProfilerCore myCore;

    public void Dispose()
    {
      // GetProcessById throws ArgumentException when no process has the pid, which here means the
      // Profilee already exited.
      foreach (var pid in myProfilees)
        try
        {
          Process.GetProcessById(pid).Kill();
        }
        catch (ArgumentException)
        {
          // It has exited.
        }
      myLifetime.Dispose();
      myWorkspace.DeleteDirectory();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void StartedProfileeIsProfiledUntilItExits(bool asDotnetApp)
    {
      var dll = Path.Combine(ourProfileeFolder, "Profilee.dll");
      // The apphost has an .exe name only on Windows.
      var executable = Path.Combine(ourProfileeFolder, OperatingSystem.IsWindows() ? "Profilee.exe" : "Profilee");
      // The same program is started two ways, through dotnet with its dll or as a standalone
      // executable; the argument "4" keeps it alive four seconds.
      var launch = Launch(asDotnetApp
        ? new NetCoreArgument { Application = dll, Arguments = "4" }
        : new StandaloneArgument { Executable = executable, Arguments = "4" });

      // Runs the dispatcher while the condition holds, at most ourWait, so the assert that follows
      // catches a timeout.
      JetDispatcher.Run(() => myCore == null, ourWait);
      Assert.NotNull(myCore);
      // Recorded at once, so Dispose kills the Profilee even if a later assert fails.
      myProfilees.Add(myCore.ProcessId);
      // The dump request results in the Client's OnSnapshotSaved being called, which the next wait
      // watches for.
      Assert.True(myCore.TryEnqueueDump());
      JetDispatcher.Run(() => myClient.Snapshots.Count == 0, ourWait);
      Assert.True(myClient.Snapshots.Single().IndexFile.ExistsFile);
      // StreamingFile is relative to the workspace folder.
      Assert.True((myWorkspace / myCore.StreamingFile).ExistsFile);

      // The launch finishes when the Profilee exits by itself, and must report success.
      JetDispatcher.Run(() => !launch.IsFinished, ourWait);
      Assert.True(launch.IsFinished && launch.IsSucceeded);
    }

    [Fact]
    public void DetachedProfileeRunsOn()
    {
      var profilee = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(ourProfileeFolder, "Profilee.dll"))
      {
        RedirectStandardInput = true,
        RedirectStandardOutput = true
      });
      myProfilees.Add(profilee.Id);
      // Reading the first output line waits until the Profilee is up before the attach.
      profilee.StandardOutput.ReadLine();

      var launch = Launch(new AttachArgument { ProcessId = profilee.Id });
      JetDispatcher.Run(() => myCore == null, ourWait);
      Assert.NotNull(myCore);
      // Closing the core ends the launch without ending the process.
      myCore.Close();
      JetDispatcher.Run(() => !launch.IsFinished, ourWait);

      Assert.True(launch.IsFinished);
      Assert.False(profilee.HasExited);
    }

    [Fact]
    public void PidOfNoProcessFails()
    {
      // A pid with no process makes Launch throw LauncherException straight away.
      Assert.Throws<LauncherException>(() => Launch(new AttachArgument { ProcessId = int.MaxValue }));
    }

    private IProfilingLaunch Launch(ArgumentBase argument)
    {
      var launcher = new ProfilingLauncher(new StandardConsole(), new WindowsHostManager(myLifetime, new Invocator(myLifetime)), new CoreLogs());
      var configuration = new ProfileConfiguration
      {
        HostParameters = new LocalHostParameters(),
        HostOptions = new HostOptions(),
        CoreOptions = new CoreOptions { CoreTempPath = myWorkspace.FullPath },
        Info = new MemoryInfo(),
        Argument = argument
      };
      // The callback runs once a core connects; the client it returns receives that core's
      // snapshot and close events.
      return launcher.Launch(myLifetime, CancellationToken.None, configuration, myWorkspace, (core, _) =>
        {
          myCore = core;
          return myClient;
        });
    }

    private sealed class Client : IProfilingClient
    {
      public readonly List<RawSnapshotDescriptor> Snapshots = new List<RawSnapshotDescriptor>();

      public int ProcessId => 0;

      public void OnSnapshotSaved(RawSnapshotDescriptor snapshotDescriptor)
      {
        // Adds to the list are serialised by locking on it.
        lock (Snapshots)
          Snapshots.Add(snapshotDescriptor);
      }

      public void OnClose()
      {
      }
    }

    private sealed class CoreLogs : ICoreLogsHandler
    {
      public void HandleLog(int processId, string line)
      {
        // Core log lines go to test output, prefixed with the pid they came from.
        Console.WriteLine("[PID:{0}] {1}", processId, line);
      }
    }
  }
}
