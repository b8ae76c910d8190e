/*
 * Exercises RecoverableWorkspaceBuilder, which keeps temporary data under tmp in a fresh directory
 * and writes zipped JSON output. Committing a snapshot writes a .recovery marker beside the output
 * file that holds the workspace root path. Build packs the workspace and deletes the marker.
 * Ending the builder's lifetime without building leaves the root folder and the marker for Recover
 * and GetRecoverables to find. Other tests cover output-setting rules and saving modes, and
 * Dispose ends the shared lifetime before deleting the directory.
 */
using System;
using System.IO;
using System.IO.Compression;
using JetBrains.dotMemory.Dal.Interface;
using JetBrains.dotMemory.Dal.Workspace;
using JetBrains.dotMemory.Model.Interface.Workspace;
using JetBrains.dotMemory.Shellless.Workspace.Impl;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Xunit;

namespace dotMemory.Tests.Workspace
{
  public sealed class WorkspaceBuilderTests : IDisposable
  {
    private readonly FileSystemPath myDir = FileSystemDefinition.CreateTemporaryDirectory();
    private readonly LifetimeDefinition myLifetime = new LifetimeDefinition();

    public void Dispose()
    {
      myLifetime.Terminate();
      myDir.DeleteDirectory();
    }

    /// <summary>
    /// Uses the fixture lifetime by default; tests that must end a builder early pass their own.
    /// </summary>
    private RecoverableWorkspaceBuilder NewBuilder(Lifetime lifetime = null) =>
      new RecoverableWorkspaceBuilder(lifetime ?? myLifetime.Lifetime, myDir / "tmp", null,
        new TimestampedWorkspaceFileNameGenerator(), new ZippedJsonWorkspaceProcessor(true));

    /// <summary>
    /// Adds a session for process 42 and one snapshot whose content is "data", then commits it; the
    /// commit is what writes the marker.
    /// </summary>
    private static (ProfilingSessionId, SnapshotId) AddCommittedSnapshot(IWorkspaceBuilder builder)
    {
      var session = ProfilingSessionId.NewId();
      builder.AddProfilingSession(session, 42, "app", "app --run", null);
      var snapshot = new SnapshotId(Guid.NewGuid());
      builder.AddSnapshot(session, snapshot, 0).WriteAllText("data", System.Text.Encoding.UTF8);
      builder.CommitSnapshot(snapshot);
      return (session, snapshot);
    }

    [Fact]
    public void BuildPacksSessionAndSnapshotAndRemovesMarker()
    {
      var builder = NewBuilder();
      builder.SetOutputFile(myDir / "run.dmw", false);
      var (session, snapshot) = AddCommittedSnapshot(builder);
      // The marker already exists after the commit and must be gone after Build.
      Assert.True((myDir / "run.recovery").ExistsFile);

      var file = builder.Build();

      Assert.False((myDir / "run.recovery").ExistsFile);
      using var zip = ZipFile.OpenRead(file.FullPath);
      // The archive must hold the snapshot file and a workspace.json index that lists the one
      // session with its command line and snapshot id.
      Assert.Contains(zip.Entries, x => x.FullName.EndsWith("/0/snapshot.dms"));
      using var json = zip.GetEntry("workspace.json").Open();
      var index = (JsonWorkspaceIndex) new JsonWorkspaceIndexSerializer().DeserializeIndex(json);
      var jsonSession = Assert.Single(index.Sessions);
      Assert.Equal(session, jsonSession.Id);
      Assert.Equal("app --run", jsonSession.CommandLine);
      Assert.Equal(snapshot, Assert.Single(jsonSession.Snapshots).Id);
    }

    [Fact]
    public void UnbuiltWorkspaceKeepsMarkerAndRecovers()
    {
      var run = new LifetimeDefinition();
      var builder = NewBuilder(run.Lifetime);
      builder.SetOutputFile(myDir / "run.dmw", false);
      AddCommittedSnapshot(builder);
      // Ending the lifetime without Build must leave the workspace root folder in place.
      run.Terminate();
      Assert.True(builder.WorkspaceRootFolder.ExistsDirectory);

      // A second builder rebuilds run.dmw from the marker alone and removes the marker.
      var file = NewBuilder().Recover(myDir / "run.recovery");

      Assert.Equal(myDir / "run.dmw", file);
      Assert.True(file.ExistsFile);
      Assert.False((myDir / "run.recovery").ExistsFile);
    }

    [Fact]
    public void CommitRewritesMarkerLeftByEarlierRun()
    {
      (myDir / "run.recovery").WriteAllText((myDir / "old").FullPath, System.Text.Encoding.UTF8);
      // The marker written beforehand names old; the commit must replace its text with this
      // builder's root path.
      var builder = NewBuilder();
      builder.SetOutputFile(myDir / "run.dmw", true);
      AddCommittedSnapshot(builder);

      Assert.Equal(builder.WorkspaceRootFolder.FullPath, (myDir / "run.recovery").ReadAllText(System.Text.Encoding.UTF8));
    }

    [Fact]
    public void BuildOfEmptyWorkspaceFails()
    {
      var builder = NewBuilder();
      builder.SetOutputDirectory(myDir);
      // No session was added, so Build throws.
      Assert.Throws<InvalidOperationException>(() => builder.Build());
    }

    [Fact]
    public void SecondOutputSettingFails()
    {
      var builder = NewBuilder();
      builder.SetOutputDirectory(myDir);
      // The output can be set only once, even through the other setter.
      Assert.Throws<InvalidOperationException>(() => builder.SetOutputFile(myDir / "run.dmw", true));
    }

    [Fact]
    public void ExistingOutputFileWithoutOverwriteFails()
    {
      (myDir / "run.dmw").WriteAllText("", System.Text.Encoding.UTF8);
      // With overwrite false, an existing file makes SetOutputFile throw at once.
      Assert.Throws<InvalidOperationException>(() => NewBuilder().SetOutputFile(myDir / "run.dmw", false));
    }

    [Fact]
    public void SavingModesDecideWhetherToSave()
    {
      var builder = NewBuilder();
      builder.SetOutputDirectory(myDir);
      var session = builder.AddProfilingSession(1, "app", null);
      var snapshot = new SnapshotId(Guid.NewGuid());
      builder.AddSnapshot(session, snapshot, 0);
      // In the default mode an uncommitted snapshot is enough to need a save; HasSnapshot needs a
      // committed one; with that snapshot committed, Postponed needs no save and Silent does.
      Assert.True(builder.IsSaveNeeded);
      builder.SavingMode = SavingMode.HasSnapshot;
      Assert.False(builder.IsSaveNeeded);
      builder.CommitSnapshot(snapshot);
      Assert.True(builder.IsSaveNeeded);
      builder.SavingMode = SavingMode.Postponed;
      Assert.False(builder.IsSaveNeeded);
      builder.SavingMode = SavingMode.Silent;
      Assert.True(builder.IsSaveNeeded);
    }

    [Fact]
    public void GetRecoverablesValidatesAndExcludesSaved()
    {
      var run = new LifetimeDefinition();
      var builder = NewBuilder(run.Lifetime);
      builder.SetOutputFile(myDir / "run.dmw", false);
      AddCommittedSnapshot(builder);
      run.Terminate();
      (myDir / "broken.recovery").WriteAllText((myDir / "gone").FullPath, System.Text.Encoding.UTF8);
      var recovery = NewBuilder();
      recovery.SetOutputDirectory(myDir);

      // Validation drops broken.recovery and leaves run.recovery; without validation both markers
      // are listed.
      Assert.Equal(myDir / "run.recovery", Assert.Single(recovery.GetRecoverables(excludeAlreadyLoaded: true)));
      Assert.Equal(2, recovery.GetRecoverables(validateWorkspaces: false).Count);
      (myDir / "run.dmw").WriteAllText("", System.Text.Encoding.UTF8);
      // Once run.dmw exists, excludeAlreadyLoaded drops run.recovery, while the call with default
      // arguments still lists it.
      Assert.Empty(recovery.GetRecoverables(excludeAlreadyLoaded: true));
      Assert.Single(recovery.GetRecoverables());
    }
  }
}
