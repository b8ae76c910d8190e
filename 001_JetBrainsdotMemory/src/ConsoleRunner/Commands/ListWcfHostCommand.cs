/*
 * Lists the WCF host executables found on the local machine for the Windows-only list-wcf-host
 * command. Run creates a local host for the span of a temporary lifetime. It prints each host's
 * runtime and Visual Studio versions together with its quoted executable path. If any hosts were
 * found, it then explains which option of the WCF service start command takes that path.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.Profiler;
using JetBrains.Profiler.Configuration.HostParameters;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Windows.HostParameters;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;
using JetBrains.Util.CommandLineMapper.Attributes;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  [WindowsOptionFilter]
  [CommandDefinition(CommandName,
    HelpText = "Show the list of available WCF hosts")]
  public sealed class ListWcfHostOptions : ICommandOptions
  {
    public const string CommandName = "list-wcf-host";
  }

  public sealed class ListWcfHostCommand : IConsoleCommand
  {
    private readonly IConsole myConsole;
    private readonly IHostManager myHostManager;
    private readonly IOptionFormatter myOptionFormatter;
    private readonly ListWcfHostOptions myOptions;

    public ListWcfHostCommand(
      [NotNull] IConsole console,
      [NotNull] IHostManager hostManager,
      [NotNull] IOptionFormatter optionFormatter,
      [NotNull] ListWcfHostOptions options)
    {
      myConsole = console ?? throw new ArgumentNullException(nameof(console));
      myHostManager = hostManager ?? throw new ArgumentNullException(nameof(hostManager));
      myOptions = options ?? throw new ArgumentNullException(nameof(options));
      myOptionFormatter = optionFormatter ?? throw new ArgumentNullException(nameof(optionFormatter));
    }

    public void Run()
    {
      myConsole.Info("Available WCF hosts:");
      myConsole.Info("");

      using (var lifetime = new TransientLifetime("Run"))
      {
        // The host lives only as long as the transient lifetime and is released when the using
        // block ends.
        var host = HostUtil.CreateHost(
          new LocalHostParameters(), lifetime, myHostManager);

        // Collected into an array once, so the listing and the empty check see the same hosts.
        var wcfHosts = host.GetWcfHosts().ToArray();

        foreach (var wcfHost in wcfHosts)
        {
          // Printed as net<runtime version> vs<VS version> followed by the quoted executable path.
          myConsole.Info(
            "net{0} vs{1} {2}",
            wcfHost.RuntimeVersion,
            wcfHost.VsVersion,
            CommandLineUtil.Quote(wcfHost.Executable));
        }

        // With no hosts found, only the not-found line is printed and the usage hint is skipped.
        if (wcfHosts.IsEmpty())
        {
          myConsole.Info("(WCF hosts not found)");
        }
        else
        {
          myConsole.Info("");
          // The formatter builds the option name from the Host member of StartWcfServiceOptions,
          // so the hint matches however that option is spelled on the command line.
          myConsole.Info(
            "Use executable path as value for {0} option of '{1}' command.",
            myOptionFormatter.FormatName<StartWcfServiceOptions, FileSystemPath>(x => x.Host),
            StartWcfServiceOptions.CommandName);
        }
      }
    }
  }
}
