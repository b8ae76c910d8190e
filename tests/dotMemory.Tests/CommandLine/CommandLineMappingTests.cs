/*
 * Checks that command lines, parsed by the universal parser and mapped by the console runner's
 * mapper, give the expected command options. The cases are a process given by pid or by name,
 * save-to-file with overwrite, each trigger kind with its values, both forms of recover, and
 * failures for an unknown key or a missing command. Map puts a program path first, as the parser
 * expects, and returns only the mapped command's options.
 */
using System;
using System.IO;
using System.Linq;
using JetBrains.dotMemory.ConsoleRunner;
using JetBrains.dotMemory.ConsoleRunner.Commands;
using JetBrains.dotMemory.Core.CommandLine;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;
using Xunit;

namespace JetBrains.dotMemory.Tests.CommandLine
{
  public sealed class CommandLineMappingTests
  {
    /// <summary>
    /// The help tests use this too, so both build the same mapper; help is laid out 32 characters
    /// wide.
    /// </summary>
    internal static ICommandLineMapper<DotMemoryConsoleRunnerOptions> CreateMapper(ICommandLineParser parser)
    {
      return CLI.Mapper.Custom<DotMemoryConsoleRunnerOptions>(parser, x => x.BuildHelp(lineWidth: 32));
    }

    private static ICommandOptions Map(string arguments)
    {
      var parser = CLI.Parser.Universal("/opt/dotmemory " + arguments, null);
      return CreateMapper(parser).Map(parser).CommandOptions;
    }

    [Fact]
    public void PidGivesPidSpec()
    {
      // A numeric process argument gives a pid spec; a name gives a name spec.
      var options = Assert.IsType<GetSnapshotOptions>(Map("get-snapshot 1234"));

      Assert.Equal(1234, Assert.IsType<PidProcessSpec>(options.ProcessOptions.ProcessSpec).ProcessId);
    }

    [Fact]
    public void NameWithAllGivesNameSpecWithAll()
    {
      var options = (GetSnapshotOptions) Map("get-snapshot my-app --all");

      var spec = Assert.IsType<NameProcessSpecWithAllFlag>(options.ProcessOptions.ProcessSpec);
      Assert.Equal("my-app", spec.ProcessName);
      Assert.True(spec.IsAll);
    }

    [Fact]
    public void SaveToFileWithOverwrite()
    {
      var file = Path.Combine(Path.GetTempPath(), "my workspace.dmw");

      // The path holds a space, so it is quoted to stay one value.
      var options = (GetSnapshotOptions) Map($"get-snapshot 1 --save-to-file \"{file}\" --overwrite");

      var spec = Assert.IsType<WorkspaceOptions.SaveToFileSpec>(options.WorkspaceOptions.SaveToSpec);
      Assert.Equal(file, spec.File.FullPath);
      Assert.True(spec.IsOverwrite);
    }

    [Fact]
    public void EachTriggerKindWithItsValues()
    {
      var options = (StartStandaloneOptions) Map("start my-app --trigger-on-activation --trigger-timer=0:0:30 --trigger-mem-inc=50% " +
                                                 "--trigger-mem-inc-baseline=200MB --trigger-mem-limit=1.5GB --trigger-max-snapshots=3 --trigger-delay=0:1:0");

      var triggers = Assert.IsType<ControlOptions.TriggerControlSpec>(options.ControlOptions.ControlSpec).Triggers;
      var specs = triggers.TriggerSpecs;
      Assert.IsType<TriggersOptions.OnActivationTriggerSpec>(specs[0]);
      // Durations are h:m:s: 0:0:30 is 30 seconds, and 0:1:0 below is one minute.
      Assert.Equal(TimeSpan.FromSeconds(30), Assert.IsType<TriggersOptions.TimerTriggerSpec>(specs[1]).Interval);
      var increase = Assert.IsType<TriggersOptions.MemoryIncreaseTriggerSpec>(specs[2]);
      Assert.Equal((50d, MemoryThreshold.MeasureUnits.Percent), (increase.Threshold.Value, increase.Threshold.Units));
      // Sizes use binary units: 200MB is 200 × 2^20 = 209,715,200 bytes, and 1.5GB is 3 × 2^29 =
      // 1,610,612,736 bytes.
      Assert.Equal(200L << 20, increase.Baseline.Bytes);
      Assert.Equal(3L << 29, Assert.IsType<TriggersOptions.MemoryLimitTriggerSpec>(specs[3]).Limit.Bytes);
      Assert.Equal((3, TimeSpan.FromMinutes(1)), (triggers.MaxSnapshots, triggers.Delay));
    }

    [Fact]
    public void RecoverTakesPathOrDeleteKeyword()
    {
      var file = Path.Combine(Path.GetTempPath(), "w.dmw.recovery");

      Assert.Equal(file, ((RecoverOptions) Map("recover " + file)).RecoverModeSpec.RecoveryFile.FullPath);
      // The keyword gives the shared DeleteRecoverFiles instance, checked by reference, instead of
      // a recovery file.
      Assert.Same(RecoverOptions.RecoverMode.DeleteRecoverFiles, ((RecoverOptions) Map("recover delete-recovery-files")).RecoverModeSpec);
    }

    [Fact]
    public void UnknownKeyFails()
    {
      var e = Assert.Throws<CommandLineException>(() => Map("get-snapshot 1234 --no-such-key"));

      Assert.Contains("--no-such-key", e.Message);
    }

    [Fact]
    public void NoCommandFails()
    {
      // xUnit's Assert.Throws wants this exact type, so an option with no command before it must
      // fail as CommandMissingException itself.
      Assert.Throws<CommandMissingException>(() => Map("--no-updates"));
    }
  }
}
