using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using JetBrains.Common.Util;
using JetBrains.dotMemory.ConsoleRunner;
using JetBrains.dotMemory.ConsoleRunner.Assembler;
using JetBrains.dotMemory.ConsoleRunner.Commands;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;
using Xunit;

namespace JetBrains.dotMemory.Tests.EndToEnd
{
  /// <summary>
  /// The commands the parser offers only on Windows, built through the command scope as the program
  /// builds a command, on the profiler stand-in's host.
  /// </summary>
  public sealed class WindowsOnlyCommandTests
  {
    [Fact]
    public void ListsFindNothing()
    {
      Assert.Contains("(IIS Express not found)", Run(new ListIisExpressOptions()));
      Assert.Contains("(WCF hosts not found)", Run(new ListWcfHostOptions()));
      Assert.Contains("available for profiling:\n\nTo profile a WinRT app", Run(new ListWinRtOptions()));
    }

    [Fact]
    public void StartIisFailsOnThisHost()
    {
      var parser = CLI.Parser.Universal("dotmemory", null);
      var options = CLI.Mapper.Custom<StartIisOptions>(parser, null).Map(parser);

      var exception = Assert.ThrowsAny<Exception>(() => Run(options));

      Assert.Contains("This host cannot start IISArgument", exception.Message);
    }

    [Fact]
    public void PackDbgLibsZipsLibrariesOfInstalledRuntimes()
    {
      var folder = Directory.CreateTempSubdirectory("dotmemory-libs-").FullName;
      try
      {
        var zipFile = Path.Combine(folder, "libs.zip");
        Run(new PackDbgLibsOptions(FileSystemPath.Parse(zipFile)));

        var shared = Path.GetFullPath(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "../.."));
        var expected = new[] { "libmscordaccore.so", "libmscordbi.so" }
          .SelectMany(x => Directory.GetFiles(shared, x, SearchOption.AllDirectories))
          .Select(x => Path.GetRelativePath(shared, x)).Order();
        using var zip = ZipFile.OpenRead(zipFile);
        Assert.NotEmpty(expected);
        Assert.Equal(expected, zip.Entries.Where(x => x.Name != "").Select(x => x.FullName).Order());
      }
      finally
      {
        Directory.Delete(folder, true);
      }
    }

    /// <summary>
    /// Runs the command the options name, as the program's entry point builds it; returns what it printed.
    /// </summary>
    private static string Run(ICommandOptions options)
    {
      var console = new RecordingConsole();
      var help = CLI.Mapper.Custom<DotMemoryConsoleRunnerOptions>(CLI.Parser.Universal("dotmemory", null), null).HelpGenerator;
      using (var lifetime = new TransientLifetime("Test"))
        new ConsoleScope(lifetime, console).Register(help.OptionFormatter).Register(help.ExampleFormatter)
          .CreateCommandScope(options).UsingTag(CLI.GetCommandName(options)).Create<IConsoleCommand>().Run();
      return console.Text.ToString();
    }

    private sealed class RecordingConsole : IConsole
    {
      public readonly StringBuilder Text = new StringBuilder();

      public void Info(string message) => Text.Append(message).Append('\n');

      public void Warn(string message) => Info(message);

      public void Error(string message) => Info(message);

      public void Progress(string message) => Info(message);

      public TextReader OpenStandardInput() => TextReader.Null;

      public TextWriter OpenStandardOutput() => new StringWriter(Text);

      public event ConsoleCancelEventHandler CancelKeyPress
      {
        add { }
        remove { }
      }
    }
  }
}
