/*
 * Runs the program as a user would: top-level and per-command help, the error for a missing
 * command, and the two recover modes. The recovery tests share Interrupt, which kills a start run
 * after its first snapshot so that a .recovery marker and a half-written workspace stay in the
 * work folder.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace JetBrains.dotMemory.Tests.EndToEnd
{
  /// <summary>
  /// The program as a user starts it: help, a missing command, recovery of interrupted runs.
  /// </summary>
  public sealed class ProgramTests : EndToEndTest
  {
    [Fact]
    public void HelpListsCommandsAndOptionsOfCommand()
    {
      var help = Run("--help").ExitsWith(0);
      Assert.Contains("get-snapshot", help);
      Assert.Contains("profile-new-processes", help);

      var commandHelp = Run("help", "get-snapshot").ExitsWith(0);
      Assert.Contains("Usage: dotmemory get-snapshot <pid>|<name> [options]", commandHelp);
      Assert.Contains("--all", commandHelp);
      Assert.Contains("--raw", commandHelp);
    }

    [Fact]
    public void NoCommandPrintsErrorAndHelp()
    {
      var output = Run().ExitsWith(1);
      Assert.Contains("No command specified", output);
      Assert.Contains("Commands:", output);
    }

    [Fact]
    public void InterruptedWorkspaceIsRecovered()
    {
      var marker = Interrupt();

      // recover takes just the marker's file name, which resolves against the work folder as the
      // working directory.
      var output = Run("recover", Path.GetFileName(marker)).ExitsWith(0);

      Assert.Contains("WORKSPACE RECOVERED", output);
      Assert.False(File.Exists(marker));
      // The recovered workspace sits next to the marker with a .dmw extension and holds the one
      // snapshot taken before the kill.
      Assert.Single(Snapshots(Sessions(Path.ChangeExtension(marker, ".dmw")).Single()));
    }

    [Fact]
    public void RecoveryFilesAreDeleted()
    {
      var marker = Interrupt();
      // The marker's text is read as the path of the workspace folder that the delete must remove.
      var workspaceFolder = File.ReadAllText(marker);

      var output = Run("recover", "delete-recovery-files").ExitsWith(0);

      Assert.Contains("ALL WORKSPACE RECOVERY FILES WERE DELETED", output);
      Assert.False(File.Exists(marker));
      Assert.False(Directory.Exists(workspaceFolder));
    }

    /// <summary>
    /// Kills a profiling run once its first snapshot is committed; returns the recovery marker it leaves.
    /// </summary>
    private string Interrupt()
    {
      var run = Run("start", Profilee, "60", "--trigger-timer=0:0:1", "--trigger-max-snapshots=1");
      var pid = TrackProfilee(run.WaitFor("Profiler connected. PID:"));
      run.WaitFor("SNAPSHOT #1 SAVED");
      // The kill waits until a marker has content, so there is something to recover or delete.
      WaitUntil(() => Directory.GetFiles(WorkFolder, "*.recovery").Any(x => new FileInfo(x).Length > 0));
      // This kills only the program, as a crash would; the Profilee it started is killed on the
      // next line.
      run.Kill();
      Process.GetProcessById(pid).Kill();
      return Directory.GetFiles(WorkFolder, "*.recovery").Single();
    }
  }
}
