// Stand-in for the profiler core (JetBrains.Profiler.Profile, .Identities, .Util.IO): watches one .NET process from outside, streams its memory figures and writes raw snapshots of them.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Util.IO;
using JetBrains.Util;

namespace JetBrains.Profiler.Identities
{
  public sealed class CoreIdentity : IEquatable<CoreIdentity>
  {
    public CoreIdentity(Guid coreGuid)
    {
      CoreGuid = coreGuid;
    }

    public Guid CoreGuid { get; }

    public bool Equals(CoreIdentity other) => other != null && other.CoreGuid == CoreGuid;

    public override bool Equals(object obj) => Equals(obj as CoreIdentity);

    public override int GetHashCode() => CoreGuid.GetHashCode();

    public override string ToString() => CoreGuid.ToString();
  }

  public sealed class SnapshotIdentity
  {
    public SnapshotIdentity([NotNull] CoreIdentity coreIdentity, Guid snapshotGuid, uint sequenceIndex)
    {
      CoreIdentity = coreIdentity ?? throw new ArgumentNullException(nameof(coreIdentity));
      SnapshotGuid = snapshotGuid;
      SequenceIndex = sequenceIndex;
    }

    [NotNull] public CoreIdentity CoreIdentity { get; }
    public Guid SnapshotGuid { get; }

    /// <summary>
    /// 0 for the first snapshot of a core, then 1, 2, ...
    /// </summary>
    public uint SequenceIndex { get; }
  }
}

namespace JetBrains.Profiler.Util.IO
{
  public static class TempUtil
  {
    /// <summary>
    /// The system temp folder.
    /// </summary>
    [NotNull] public static FileSystemPath TempPath => FileSystemPath.Parse(Path.GetTempPath());
  }
}

namespace JetBrains.Profiler.Profile
{
  public enum CoreHostProfileStates
  {
    Created,
    Initialized,
    ProfilingEnabled,
    ProfilingDisabled,
    ClosedNormally,
    ClosedAbnormally
  }

  public enum SwitchCoreHostProfileStates
  {
    /// <summary>The profiling options rule the switch out (nothing of the allocations is collected).</summary>
    NotSupportedPreEmptive,
    Disabled,
    Enabled
  }

  public enum CoreCloseWay
  {
    /// <summary>The core lets go; the process runs on.</summary>
    Detach,
    /// <summary>The process and what it started are ended.</summary>
    Terminate,
    /// <summary>The process alone is ended.</summary>
    Kill
  }

  public sealed class ProfileeProcessInfo
  {
    public ProfileeProcessInfo(int processId, [NotNull] string executable, [NotNull] RuntimeInfo runtime, [NotNull] string commandLine)
    {
      ProcessId = processId;
      Executable = executable;
      Runtime = runtime;
      CommandLine = commandLine;
    }

    public int ProcessId { get; }
    [NotNull] public string Executable { get; }
    [NotNull] public RuntimeInfo Runtime { get; }
    [NotNull] public string CommandLine { get; }
  }

  public interface ICoreHostProfile
  {
    [NotNull] CoreIdentity CoreIdentity { get; }
    [NotNull] ISignal<AlertEventArgs> Alert { get; }

    /// <summary>
    /// False when the core is closed or closing, or the process to end has ended.
    /// </summary>
    bool CanClose(CoreCloseWay way);

    /// <summary>
    /// Does what the way asks and returns true; the core closes (MemoryState ClosedNormally, its
    /// lifetime ends) on its own thread right after. False when it cannot close that way.
    /// </summary>
    bool Close(CoreCloseWay way);
  }

  public interface IMemoryCoreHostProfile : ICoreHostProfile
  {
    [NotNull] IProperty<CoreHostProfileStates> MemoryState { get; }
    [NotNull] IProperty<SwitchCoreHostProfileStates> AllocationsState { get; }

    /// <summary>
    /// Set once the core has connected (before AttachedToCore).
    /// </summary>
    ProfileeProcessInfo ProfileeProcessInfo { get; }

    /// <summary>
    /// Creates the streaming file and returns a read handle to it and its path; null when it was
    /// taken already or the core is closed.
    /// </summary>
    [CanBeNull] Tuple<FileStream, FileSystemPath> TakeStreaming();

    /// <summary>
    /// Writes a raw snapshot; SnapshotDone reports it afterwards from the core's own thread.
    /// </summary>
    void Dump();

    void ForceGc();
    void EnableAllocations();
    void DisableAllocations();
  }

  /// <summary>
  /// A core for one process. It watches the process every 250 ms from its own thread: it connects
  /// once a .NET runtime is loaded there (Initialized, AttachedToCore, ProfilingEnabled), then
  /// appends a record to the streaming file at each tick, and closes once the process exits or
  /// Close is asked.
  /// <para>Streaming record, 17 bytes, little-endian: byte kind (1 private bytes, 2 GC start, 3 GC
  /// end), long ticks (100 ns) since the core connected, long value (bytes; 0 for GC records).</para>
  /// <para>Raw snapshot: the index file <c>&lt;temp&gt;/&lt;core guid&gt;/&lt;n&gt;.dmrs</c>, UTF-8
  /// text of <c>key=value</c> lines: <c>pid</c>, <c>executable</c>, <c>time</c> (UTC, round-trip
  /// "o" format), <c>privateBytes</c>, <c>workingSet</c> (bytes, at the time of the dump).</para>
  /// </summary>
  internal sealed class MemoryCore : IMemoryCoreHostProfile
  {
    private const byte PrivateBytesRecord = 1;
    private const byte GcStartRecord = 2;
    private const byte GcEndRecord = 3;

    private readonly HostProfile myProfile;
    private readonly Process myProcess;
    private readonly int myProcessId;
    private readonly string myCommandLine;
    private readonly LifetimeDefinition myLifetime = new LifetimeDefinition("Core");
    private readonly Property<CoreHostProfileStates> myMemoryState = new Property<CoreHostProfileStates>(CoreHostProfileStates.Created);
    private readonly Property<SwitchCoreHostProfileStates> myAllocationsState;
    private readonly Signal<AlertEventArgs> myAlert = new Signal<AlertEventArgs>();
    private readonly Stopwatch myConnectedClock = new Stopwatch();
    private readonly object myMutex = new object();
    private readonly List<SnapshotDoneEventArgs> myDoneSnapshots = new List<SnapshotDoneEventArgs>();
    private FileStream myStreaming;
    private bool myIsStreamingTaken;
    private uint mySnapshotCount;
    private CoreCloseWay? myCloseRequest;

    public MemoryCore([NotNull] HostProfile profile, [NotNull] Process process, [NotNull] string commandLine,
      CoreCloseWay ownCloseWay, SwitchCoreHostProfileStates allocationsState)
    {
      myProfile = profile;
      myProcess = process;
      myProcessId = process.Id;
      myCommandLine = commandLine;
      OwnCloseWay = ownCloseWay;
      myAllocationsState = new Property<SwitchCoreHostProfileStates>(allocationsState);
    }

    public CoreIdentity CoreIdentity { get; } = new CoreIdentity(Guid.NewGuid());
    public ISignal<AlertEventArgs> Alert => myAlert;
    public IProperty<CoreHostProfileStates> MemoryState => myMemoryState;
    public IProperty<SwitchCoreHostProfileStates> AllocationsState => myAllocationsState;
    public ProfileeProcessInfo ProfileeProcessInfo { get; private set; }

    /// <summary>
    /// How CloseAll closes this core: a started process is terminated, others are detached.
    /// </summary>
    internal CoreCloseWay OwnCloseWay { get; }

    internal void Run()
    {
      myProfile.Threading.Repeat("Core of PID " + myProcessId, myLifetime.Lifetime, TimeSpan.FromMilliseconds(250), Tick);
    }

    private bool Tick()
    {
      ReportDoneSnapshots();
      CoreCloseWay? closeWay;
      lock (myMutex)
        closeWay = myCloseRequest;
      if (closeWay != null || myProcess.HasExited)
      {
        Finish(closeWay);
        return false;
      }

      try
      {
        if (myMemoryState.Value == CoreHostProfileStates.Created)
          TryConnect();
        else
          Append(PrivateBytesRecord, ReadMemory().PrivateBytes);
      }
      catch (Exception e) when (!myProcess.HasExited)
      {
        myAlert.Fire(new AlertEventArgs(AlertSeverity.Warning, e.Message));
      }

      return true;
    }

    private void TryConnect()
    {
      myProcess.Refresh();
      var runtimes = LocalHost.FindRuntimes(myProcess);
      if (runtimes.Length == 0)
        return;

      ProfileeProcessInfo = new ProfileeProcessInfo(myProcessId, myProcess.MainModule?.FileName ?? myProcess.ProcessName, runtimes[0], myCommandLine);
      myConnectedClock.Start();
      myMemoryState.Value = CoreHostProfileStates.Initialized;
      Log("Connected to " + runtimes[0].Type + " " + runtimes[0].Version);
      myProfile.Subscription.AttachedToCore.Fire(myLifetime.Lifetime, this);
      myMemoryState.Value = CoreHostProfileStates.ProfilingEnabled;
    }

    private void Finish(CoreCloseWay? closeWay)
    {
      try
      {
        lock (myMutex)
        {
          myStreaming?.Dispose();
          myStreaming = null;
        }

        myMemoryState.Value = CoreHostProfileStates.ClosedNormally;
        ReportDoneSnapshots();
        Log(closeWay == null ? "The process has exited." : "Closed: " + closeWay);
        myLifetime.Terminate();
      }
      finally
      {
        myProcess.Dispose();
        myProfile.OnCoreFinished(this);
      }
    }

    public bool CanClose(CoreCloseWay way)
    {
      lock (myMutex)
        return myCloseRequest == null && myMemoryState.Value != CoreHostProfileStates.ClosedNormally
               && (way == CoreCloseWay.Detach || !myProcess.HasExited);
    }

    public bool Close(CoreCloseWay way)
    {
      lock (myMutex)
      {
        if (!CanClose(way))
          return false;
        try
        {
          if (way != CoreCloseWay.Detach)
            myProcess.Kill(way == CoreCloseWay.Terminate);
        }
        catch (Win32Exception e)
        {
          Log("Cannot close (" + way + "): " + e.Message);
          return false;
        }

        myCloseRequest = way;
        return true;
      }
    }

    public Tuple<FileStream, FileSystemPath> TakeStreaming()
    {
      lock (myMutex)
      {
        if (myIsStreamingTaken || myCloseRequest != null || myMemoryState.Value == CoreHostProfileStates.ClosedNormally)
          return null;
        var folder = myProfile.Subscription.StreamingFolder.IsNullOrEmpty() ? TempUtil.TempPath : myProfile.Subscription.StreamingFolder;
        var path = folder / (CoreIdentity.CoreGuid + ".streaming");
        myStreaming = new FileStream(path.FullPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read | FileShare.Delete);
        myIsStreamingTaken = true;
        Log("Streaming to " + path);
        return Tuple.Create(new FileStream(path.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), path);
      }
    }

    public void Dump()
    {
      FileSystemPath file;
      uint index;
      var progress = myProfile.Progress;
      lock (myMutex)
      {
        EnsureEnabled();
        index = mySnapshotCount;
        progress.Start(1);
        progress.CurrentItemText = string.Format("Saving raw snapshot #{0} of PID {1}...", index, myProcessId);
        var memory = ReadMemory();
        var folder = myProfile.SnapshotsFolder / CoreIdentity.CoreGuid.ToString();
        folder.CreateDirectory();
        file = folder / (index + ".dmrs");
        file.WriteAllText(string.Format(CultureInfo.InvariantCulture,
          "pid={0}\nexecutable={1}\ntime={2:o}\nprivateBytes={3}\nworkingSet={4}\n",
          myProcessId, ProfileeProcessInfo.Executable, DateTime.UtcNow, memory.PrivateBytes, memory.WorkingSet), Encoding.UTF8);
        mySnapshotCount++;
        myDoneSnapshots.Add(new SnapshotDoneEventArgs(new SnapshotIdentity(CoreIdentity, Guid.NewGuid(), index), file));
        progress.Advance();
        progress.Stop();
      }

      Log("Raw snapshot #" + index + ": " + file);
    }

    /// <summary>
    /// Raises SnapshotDone, on the core's own thread, for each snapshot dumped since the last call;
    /// a handler's failure is raised as an error alert of the core.
    /// </summary>
    private void ReportDoneSnapshots()
    {
      SnapshotDoneEventArgs[] done;
      lock (myMutex)
      {
        done = myDoneSnapshots.ToArray();
        myDoneSnapshots.Clear();
      }

      foreach (var args in done)
        try
        {
          myProfile.Subscription.SnapshotDone.Fire(new ResponsibilityEventArgs<SnapshotDoneEventArgs>(args));
        }
        catch (Exception e)
        {
          myAlert.Fire(new AlertEventArgs(AlertSeverity.Error, e.Message));
        }
    }

    /// <summary>
    /// A collection in the profiled process cannot be forced from outside here; the request is
    /// recorded in the streaming as a GC start and end.
    /// </summary>
    public void ForceGc()
    {
      EnsureEnabled();
      Append(GcStartRecord, 0);
      Append(GcEndRecord, 0);
    }

    public void EnableAllocations()
    {
      SwitchAllocations(SwitchCoreHostProfileStates.Enabled);
    }

    public void DisableAllocations()
    {
      SwitchAllocations(SwitchCoreHostProfileStates.Disabled);
    }

    private void SwitchAllocations(SwitchCoreHostProfileStates state)
    {
      EnsureEnabled();
      if (myAllocationsState.Value == SwitchCoreHostProfileStates.NotSupportedPreEmptive)
        throw new InvalidOperationException("Collecting allocations is off in the profiling options.");
      myAllocationsState.Value = state;
    }

    private void EnsureEnabled()
    {
      if (myMemoryState.Value != CoreHostProfileStates.ProfilingEnabled)
        throw new InvalidOperationException("The core is " + myMemoryState.Value + ".");
    }

    private (long PrivateBytes, long WorkingSet) ReadMemory()
    {
      myProcess.Refresh();
      return (myProcess.PrivateMemorySize64, myProcess.WorkingSet64);
    }

    private void Append(byte kind, long value)
    {
      lock (myMutex)
      {
        if (myStreaming == null)
          return;
        Span<byte> record = stackalloc byte[17];
        record[0] = kind;
        BinaryPrimitives.WriteInt64LittleEndian(record.Slice(1), myConnectedClock.Elapsed.Ticks);
        BinaryPrimitives.WriteInt64LittleEndian(record.Slice(9), value);
        myStreaming.Write(record);
        myStreaming.Flush();
      }
    }

    private void Log(string line)
    {
      myProfile.Subscription.CoreLogsHandler?.HandleLog(myProcessId, line);
    }
  }
}
