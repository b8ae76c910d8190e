/*
 * Checks the help text the console runner's mapper produces: which commands the list shows, one
 * command's usage, options and examples, the exit-code epilog, the key made for a nested option,
 * and that a recover example maps back to the same options. GetHelp maps a command line with a
 * callback that stores the help text, and asserts that Map returns null when help is shown.
 */
using System.IO;
using System.Linq;
using JetBrains.dotMemory.ConsoleRunner;
using JetBrains.dotMemory.ConsoleRunner.Commands;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;
using Xunit;

namespace JetBrains.dotMemory.Tests.CommandLine
{
  public sealed class HelpTests
  {
    private static string GetHelp(string arguments)
    {
      string help = null;
      var parser = CLI.Parser.Universal("dotmemory " + arguments, null);
      Assert.Null(CommandLineMappingTests.CreateMapper(parser).Map(parser, x => help = x));
      return help;
    }

    [Fact]
    public void CommandListShowsOnlyCommandsOfferedHere()
    {
      // Lines are trimmed after splitting on \n, which removes indentation and any \r left by
      // Windows line endings.
      var lines = GetHelp("--help").Split('\n').Select(x => x.Trim()).ToArray();

      // The trailing space keeps a command from matching a longer one that starts with it, as
      // start does start-net-core.
      foreach (var command in new[] { "get-snapshot", "attach", "start", "start-net-core", "profile-new-processes", "recover" })
        Assert.Contains(lines, x => x.StartsWith(command + " "));
      foreach (var command in new[] { "start-iis", "start-iis-express", "start-windows-service", "start-wcf-service", "start-winrt", "list-iis-express", "list-wcf-host", "list-winrt", "pack-dbg-libs" })
        Assert.DoesNotContain(lines, x => x.StartsWith(command));
    }

    [Fact]
    public void HelpCommandShowsCommandOptionsAndExamples()
    {
      var help = GetHelp("help get-snapshot");

      Assert.Contains("Usage: dotmemory get-snapshot <pid>|<name> [options]", help);
      Assert.Contains("--all", help);
      Assert.Contains("--save-to-file=<path>", help);
      Assert.Contains("dotmemory get-snapshot 2025", help);
      Assert.Contains("dotmemory get-snapshot my-app --all", help);
    }

    [Fact]
    public void EpilogListsExitCodes()
    {
      // Line endings are made \n first, so the check holds on any platform.
      Assert.EndsWith("Exit Codes\n     0 = Success\n     1 = Failure\n", GetHelp("help").ReplaceLineEndings("\n"));
    }

    [Fact]
    public void FormatNameGivesKeyOfNestedOption()
    {
      var parser = CLI.Parser.Universal("dotmemory", null);

      var name = CommandLineMappingTests.CreateMapper(parser).HelpGenerator.OptionFormatter.FormatName<AttachOptions, int>(x => x.ControlOptions.Triggers.MaxSnapshots);

      Assert.Equal("--trigger-max-snapshots", name);
    }

    [Fact]
    public void RecoverExampleMapsBackToSameMode()
    {
      var parser = CLI.Parser.Universal("dotmemory", null);
      var file = FileSystemPath.Parse(Path.Combine(Path.GetTempPath(), "my work", "a.dmw.recovery"));
      // The recovery file's folder name holds a space, so the example must quote the path for it
      // to parse back as one value.
      var example = CommandLineMappingTests.CreateMapper(parser).HelpGenerator.ExampleFormatter
        .Format(new RecoverOptions(new RecoverOptions.RecoverMode(file)), ExampleFormatFlags.Reductive | ExampleFormatFlags.NoSplitStringValues);

      var exampleParser = CLI.Parser.Universal(example, null);
      var options = (RecoverOptions) CommandLineMappingTests.CreateMapper(exampleParser).Map(exampleParser).CommandOptions;

      Assert.Equal(file, options.RecoverModeSpec.RecoveryFile);
    }
  }
}
