/*
 * Lists the IIS Express installations found on the local machine for the Windows-only
 * list-iis-express command. ListIisExpressOptions only names the command. ListIisExpressCommand
 * creates a local host inside a temporary lifetime and prints each installation's version,
 * platform and quoted executable path. It finishes with a hint on passing that path to
 * start-iis-express.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.HabitatDetector;
using JetBrains.Profiler;
using JetBrains.Profiler.Configuration.HostParameters;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Windows.HostParameters;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper.Attributes;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  [WindowsOptionFilter]
  [CommandDefinition(CommandName,
    HelpText = "Show the list of available IIS Express installations")]
  public sealed class ListIisExpressOptions : ICommandOptions
  {
    public const string CommandName = "list-iis-express";
  }

  public sealed class ListIisExpressCommand : IConsoleCommand
  {
    private readonly IConsole myConsole;
    private readonly IHostManager myHostManager;
    private readonly ListIisExpressOptions myOptions;

    public ListIisExpressCommand(
      [NotNull] IConsole console,
      [NotNull] IHostManager hostManager,
      [NotNull] ListIisExpressOptions options)
    {
      myConsole = console ?? throw new ArgumentNullException(nameof(console));
      myHostManager = hostManager ?? throw new ArgumentNullException(nameof(hostManager));
      myOptions = options ?? throw new ArgumentNullException(nameof(options));
    }

    public void Run()
    {
      myConsole.Info("The list of available IIS Express installations:");
      myConsole.Info("");

      using (var lifetime = new TransientLifetime("Run"))
      {
        // The host is tied to the transient lifetime, so it is released when the using block ends.
        var host = HostUtil.CreateHost(
          new LocalHostParameters(), lifetime, myHostManager);

        // Materialized once, so the loop and the emptiness check work on the same results.
        var iisExpresses = host.GetIISExpresses().ToArray();

        foreach (var iisExpress in iisExpresses)
        {
          // Each line reads v<version> <platform id> "<executable path>"; Quote keeps a path that
          // contains spaces together as one argument.
          myConsole.Info("v{0} {1} {2}",
            iisExpress.ToolVersion,
            iisExpress.Architecture.ToPlatformIdName(),
            CommandLineUtil.Quote(iisExpress.Executable));
        }

        // The usage hint is printed only when at least one installation was found; otherwise a
        // single not-found line follows the header.
        if (iisExpresses.IsEmpty())
        {
          myConsole.Info("(IIS Express not found)");
        }
        else
        {
          myConsole.Info("");
          myConsole.Info(
            "To profile a web app, specify the IIS Express executable path as a value for --server " +
            "option of the start-iis-express command.");
          myConsole.Info(
            "For example: dotMemory start-iis-express " +
            "--server=\"C:\\Program Files\\IIS Express\\IISExpress.exe\" --config=<path-to-config> --site=<site-name>");
        }
      }
    }
  }
}
