using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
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
  public sealed class WindowsOnlyCommandTests : EndToEndTest
  {
    [Fact]
    public void ListsFindNothing()
    {
      Assert.Contains("(IIS Express not found)", Run(new ListIisExpressOptions()));
      Assert.Contains("(WCF hosts not found)", Run(new ListWcfHostOptions()));
      Assert.Contains("available for profiling:\n\nTo profile a WinRT app", Run(new ListWinRtOptions()));
    }

    /// <summary>
    /// The system starts the server, service or app; each .NET process that starts meanwhile is profiled.
    /// </summary>
    [Fact]
    public async Task StartOfWindowsHostProfilesNetProcessesStartedMeanwhile()
    {
      var commands = new ICommandOptions[]
      {
        Map<StartIisOptions>(),
        Map<StartIisExpressOptions>("--server=/opt/iisexpress", "--app-folder=/srv/app"),
        Map<StartWindowsServiceOptions>("W3SVC"),
        Map<StartWcfServiceOptions>("Service.dll", "--host=/opt/wcfhost")
      };
      foreach (var options in commands)
      {
        var console = new RecordingConsole();
        var run = Task.Run(() => Run(options, console));
        WaitUntil(() => console.ToString().Contains("The profiler is running.") || run.IsCompleted);

        var pid = StartProfilee();

        await run.WaitAsync(Wait);
        var dmw = Path.Combine(WorkFolder, CLI.GetCommandName(options) + ".dmw");
        Assert.Single(Snapshots(SessionOf(dmw, pid)));
      }
    }

    [Fact]
    public void StartWinRtRefusesAppNotInstalled()
    {
      var exception = Assert.ThrowsAny<ConsoleException>(() => Run(Map<StartWinRtOptions>("Calculator"), new RecordingConsole()));

      Assert.Contains("Unable to find `Calculator`", exception.Message);
    }

    /// <summary>
    /// The options of a start command, as the mapper builds them from the arguments, with a snapshot on
    /// activation, a timeout and the workspace saved as &lt;command&gt;.dmw in the work folder.
    /// </summary>
    private T Map<T>(params string[] args) where T : class, ICommandOptions
    {
      var name = (string)typeof(T).GetField("CommandName").GetValue(null);
      var parser = CLI.Parser.Universal(string.Join(" ", new[] { "dotmemory", name }.Concat(args)
        .Append("--trigger-on-activation").Append("--timeout=0:0:5").Append($"--save-to-file={WorkFolder}/{name}.dmw")), null);
      // The command name stands where the program's parser has it, before the arguments; nothing takes it here.
      return CLI.Mapper.Custom<T>(parser, x => x.IgnoreExcessiveArguments()).Map(parser);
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
    /// Runs the command the options name, with its mixins, as the program's entry point builds it; returns what it printed.
    /// </summary>
    private static string Run(ICommandOptions options, RecordingConsole console = null)
    {
      console ??= new RecordingConsole();
      var help = CLI.Mapper.Custom<DotMemoryConsoleRunnerOptions>(CLI.Parser.Universal("dotmemory", null), null).HelpGenerator;
      using (var lifetime = new TransientLifetime("Test"))
      {
        var scope = new ConsoleScope(lifetime, console).Register(help.OptionFormatter).Register(help.ExampleFormatter)
          .CreateCommandScope(options);
        var command = scope.UsingTag(CLI.GetCommandName(options)).Create<IConsoleCommand>();
        var mixins = scope.Create<IConsoleCommandMixin[]>();
        foreach (var mixin in mixins)
          mixin.PreRun();
        command.Run();
        foreach (var mixin in mixins)
          mixin.PostRun();
      }
      return console.ToString();
    }

    private sealed class RecordingConsole : IConsole
    {
      private readonly StringBuilder myText = new StringBuilder();

      public void Info(string message)
      {
        lock (myText)
          myText.Append(message).Append('\n');
      }

      public void Warn(string message) => Info(message);

      public void Error(string message) => Info(message);

      public void Progress(string message) => Info(message);

      public TextReader OpenStandardInput() => TextReader.Null;

      public TextWriter OpenStandardOutput() => new StringWriter(myText);

      public override string ToString()
      {
        lock (myText)
          return myText.ToString();
      }

      public event ConsoleCancelEventHandler CancelKeyPress
      {
        add { }
        remove { }
      }
    }
  }
}
