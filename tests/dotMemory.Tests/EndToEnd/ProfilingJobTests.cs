/*
 * Runs the built program through each profiling command (get-snapshot, start-net-core, start,
 * attach, profile-new-processes) against Profilee processes, then checks both the printed output
 * and the .dmw workspace left in the test's work folder. A test either starts the Profilee itself
 * with StartProfilee or lets the program start it and takes the pid from the "Profiler connected.
 * PID:" line through TrackProfilee, so the base class kills it at the end. Workspace content is
 * checked by finding the session whose processId equals that pid and counting its snapshots. The
 * attach tests talk the ##dotMemory message protocol over stdin and wait for each reply before
 * sending the next message.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace JetBrains.dotMemory.Tests.EndToEnd
{
  /// <summary>
  /// Each profiling job run by the built program against the Profilee.
  /// </summary>
  public sealed class ProfilingJobTests : EndToEndTest
  {
    [Fact]
    public void GetSnapshotOfPidSavesWorkspace()
    {
      // StartProfilee returns only once the Profilee has printed its pid, so the process is
      // running before get-snapshot looks for it.
      var pid = StartProfilee();

      var output = Run("get-snapshot", pid.ToString()).ExitsWith(0);

      // Single also checks that the fresh work folder holds exactly one .dmw.
      var dmw = Workspaces().Single();
      Assert.Contains("WORKSPACE SAVED", output);
      Assert.Contains(Path.GetFileName(dmw), output);
      // SessionOf uses Single on processId, so this fails when the workspace has no session for
      // the pid or has more than one.
      Assert.Single(Snapshots(SessionOf(dmw, pid)));
    }

    [Fact]
    public void GetSnapshotOfNameNeedsAllForSeveralProcesses()
    {
      // Two live processes share the name Profilee, so the name alone is ambiguous.
      int[] pids = { StartProfilee(), StartProfilee() };

      // Without --all, a name that matches several processes ends the program with exit code 1.
      Assert.Contains("There are several running processes with the name 'Profilee'", Run("get-snapshot", "Profilee").ExitsWith(1));

      // The relative file name resolves in the work folder, because ProgramRun uses that folder as
      // the working directory.
      Assert.Contains("WORKSPACE SAVED", Run("get-snapshot", "Profilee", "--all", "--save-to-file=all.dmw").ExitsWith(0));
      foreach (var pid in pids)
        Assert.Single(Snapshots(SessionOf(Path.Combine(WorkFolder, "all.dmw"), pid)));
    }

    [Fact]
    public void GetSnapshotOfNoNetProcessFails()
    {
      // int.MaxValue and the pid of sleep, a running process that is not .NET, must both give the
      // same attach error and exit code 1.
      var sleep = Start("sleep", "60");

      foreach (var pid in new[] { int.MaxValue, sleep.Id })
        Assert.Contains($"Unable to attach to the process with PID {pid}", Run("get-snapshot", pid.ToString()).ExitsWith(1));
    }

    [Fact]
    public void GetSnapshotRawKeepsRawSnapshot()
    {
      var pid = StartProfilee();

      Run("get-snapshot", pid.ToString(), "--raw").ExitsWith(0);

      using var zip = ZipFile.OpenRead(Workspaces().Single());
      // The entry is found by its "snapshot." name prefix and must be unique in the zip.
      var snapshot = zip.Entries.Single(x => x.Name.StartsWith("snapshot."));
      Assert.Equal(".dmrs", Path.GetExtension(snapshot.Name));
      using var reader = new StreamReader(snapshot.Open());
      // The trailing newline keeps the match exact: pid 12 must not pass on a file that holds
      // "pid=123".
      Assert.Contains($"pid={pid}\n", reader.ReadToEnd());
    }

    [Fact]
    public void StartNetCoreTakesTriggerSnapshotsUpToLimit()
    {
      // The Profilee lives 10 seconds with a snapshot triggered every second, but at most 2
      // snapshots may be taken.
      var run = Run("start-net-core", Path.ChangeExtension(Profilee, ".dll"), "10", "--trigger-timer=0:0:1", "--trigger-max-snapshots=2");
      // The program started this Profilee, so its pid comes only from this line; tracking it lets
      // Dispose kill it if it is still running.
      var pid = TrackProfilee(run.WaitFor("Profiler connected. PID:"));

      var output = run.ExitsWith(0);

      Assert.Contains("Trigger snapshots limit is exceeded", output);
      // About ten one-second triggers would fire over the run, so exactly two snapshots shows that
      // the limit stopped the rest.
      Assert.Equal(2, Snapshots(SessionOf(Workspaces().Single(), pid)).Length);
    }

    [Fact]
    public void StartProfilesChildProcessesThatFitMasks()
    {
      var script = Path.Combine(WorkFolder, "two.sh");
      // The script starts one Profilee in the background and one in the foreground, then waits for
      // both, so the shell has two .NET children.
      File.WriteAllText(script, $"#!/bin/sh\n{Profilee} 5 &\n{Profilee} 5\nwait\n");

      // The mask Profilee* matches both children, so no session starts and no workspace is
      // written.
      var excluded = Run("start", "/bin/sh", script, "--profile-children", "--trigger-on-activation", "--exclude-mask=Profilee*").ExitsWith(0);
      Run("start", "/bin/sh", script, "--profile-children", "--trigger-on-activation").ExitsWith(0);

      Assert.Contains("WORKSPACE NOT SAVED: no profiling sessions started", excluded);
      // Single holds only because the excluded run above saved nothing.
      var sessions = Sessions(Workspaces().Single());
      Assert.Equal(2, sessions.Length);
      Assert.All(sessions, x => Assert.Single(Snapshots(x)));
    }

    [Fact]
    public void StartStopsProfilingOnTimeout()
    {
      // The Profilee would live 60 seconds, but profiling stops after the 3-second timeout.
      var run = Run("start", Profilee, "60", "--timeout=0:0:3");
      TrackProfilee(run.WaitFor("Profiler connected. PID:"));

      var output = run.ExitsWith(0);

      Assert.Contains("Profiling time 00:00:03 expired. Stopping profiling...", output);
      Assert.Contains("WORKSPACE SAVED", output);
    }

    [Fact]
    public void AttachAnswersServiceMessages()
    {
      var pid = StartProfilee();
      var run = Run("attach", pid.ToString(), "--service-output");
      // With --service-output the connection is announced as a strict-JSON message; the doubled
      // braces are literal braces in the interpolated string.
      run.WaitFor($"##dotMemory[\"connected\", {{\"pid\":{pid},\"name\":\"Profilee\"}}]");

      // Requests use the loose syntax of unquoted keys and single quotes. Each Ask waits for its
      // reply before the next request goes out, so a reply cannot be matched to the wrong request.
      run.Ask($"##dotMemory[\"get-snapshot\", {{pid:{pid}, name:'first'}}]", $"##dotMemory[\"snapshot-saved\", {{\"pid\":{pid},\"ordinal\":1}}]");
      run.Ask($"##dotMemory[\"force-gc\", {{pid:{pid}}}]", "GC Forced");
      run.Ask($"##dotMemory[\"collect-allocations-on\", {{pid:{pid}}}]", "Collect Allocations Turned ON");
      run.Ask($"##dotMemory[\"collect-allocations-off\", {{pid:{pid}}}]", "Collect Allocations Turned OFF");
      // The reply is matched only up to the id, since the rest of the line varies.
      run.Ask($"##dotMemory[\"add-mark\", {{id:7, mark:'hello', pid:{pid}}}]", "##dotMemory[\"marked\", {\"id\":7,");
      run.Ask("##dotMemory[\"disconnect\"]", "##dotMemory[\"workspace-saved\", {\"path\":");

      run.ExitsWith(0);
      Assert.Equal("first", Snapshots(SessionOf(Workspaces().Single(), pid)).Single().GetProperty("name").GetString());
      // GetProcessById would throw if the Profilee were gone; after disconnect it must still be
      // running.
      Assert.False(Process.GetProcessById(pid).HasExited);
    }

    [Fact]
    public void AttachSavesSnapshotAskedRightBeforeDisconnect()
    {
      var pid = StartProfilee();
      var run = Run("attach", pid.ToString());
      run.WaitFor("Profiler connected. PID:");

      // Both messages go out in one write, so disconnect arrives right behind get-snapshot, and
      // the snapshot must still be saved.
      run.Send($"##dotMemory[\"get-snapshot\", {{pid:{pid}}}]\n##dotMemory[\"disconnect\"]");

      Assert.Contains("WORKSPACE SAVED", run.ExitsWith(0));
      Assert.Single(Snapshots(SessionOf(Workspaces().Single(), pid)));
    }

    [Theory]
    [InlineData("has-snapshot", false, "--saving-mode=has-snapshot but no snapshots were collected")]
    [InlineData("postponed", false, "--saving-mode=postponed but no '##dotMemory[\"confirm-save\"]' messages were received")]
    [InlineData("postponed", true, null)]
    public void SavingModeDecidesWhetherWorkspaceIsSaved(string mode, bool confirm, string reason)
    {
      // The three cases: has-snapshot with no snapshot, postponed with no confirm-save, and
      // postponed with confirm-save, where only the last saves.
      var pid = StartProfilee();
      var run = Run("attach", pid.ToString(), "--service-output", "--saving-mode=" + mode);
      run.WaitFor("##dotMemory[\"connected\"");

      if (confirm)
        run.Ask("##dotMemory[\"confirm-save\"]", "Workspace will be saved on exit.");
      run.Send("##dotMemory[\"disconnect\"]");

      var output = run.ExitsWith(0);
      if (reason == null)
        Assert.Contains("##dotMemory[\"workspace-saved\"", output);
      else
      {
        Assert.Contains("WORKSPACE NOT SAVED: " + reason, output);
        Assert.Contains($"##dotMemory[\"workspace-not-saved\", {{\"saving-mode\":\"{mode}\"}}]", output);
      }
      // Exit code 0 holds in every case; a .dmw exists only when the workspace was saved.
      Assert.Equal(reason == null ? 1 : 0, Workspaces().Length);
    }

    [Fact]
    public void ProfileNewProcessesProfilesProfileeStartedLater()
    {
      var run = Run("profile-new-processes", "--service-output");
      // Both ready lines are awaited before the Profilee starts, so the program is already
      // watching when the process appears.
      run.WaitFor("Ready. Every .NET process started from now on will be profiled.");
      run.WaitFor("##dotMemory[\"ready\"]");

      var pid = StartProfilee();
      run.WaitFor($"##dotMemory[\"connected\", {{\"pid\":{pid},");
      run.Ask($"##dotMemory[\"get-snapshot\", {{pid:{pid}}}]", $"##dotMemory[\"snapshot-saved\", {{\"pid\":{pid},");
      run.Ask("##dotMemory[\"disconnect\"]", "##dotMemory[\"workspace-saved\"");

      run.ExitsWith(0);
      Assert.Single(Snapshots(SessionOf(Workspaces().Single(), pid)));
      // Disconnect leaves the Profilee running.
      Assert.False(Process.GetProcessById(pid).HasExited);
    }
  }
}
