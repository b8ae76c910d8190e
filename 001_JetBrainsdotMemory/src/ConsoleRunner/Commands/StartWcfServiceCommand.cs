/*
 * Start command for profiling a WCF service library hosted in a WCF host process. It fixes the
 * argument order, resolves the host executable and stores it in the configuration and the title.
 * It then tells the user to run a client, or shows the client command when one was given.
 */
using System;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Model.Interface.Workspace;
using JetBrains.dotMemory.Profiling;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.dotMemory.Profiling.v2;
using JetBrains.Lifetimes;
using JetBrains.Profiler;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Configuration.HostParameters;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.HostParameters;
using JetBrains.Profiler.Windows.Info;
using JetBrains.Profiler.Windows.Options;
using JetBrains.Util;
using JetBrains.Util.Logging;
using RuntimeVersion = JetBrains.Util.Version2;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  public sealed class StartWcfServiceCommand : StartCommandBase<StartWcfServiceOptions>
  {
    [NotNull] private readonly IHostManager myHostManager;

    /// <summary>
    /// Cache of the resolved host path, filled on first use so the lookup happens once.
    /// </summary>
    private string myWcfHostExecutable;

    public StartWcfServiceCommand(Lifetime lifetime, [NotNull] IConsole console, [NotNull] IProfilingLauncher launcher,
      [NotNull] IWorkspaceBuilder workspaceBuilder, [NotNull] ControlSupport controlSupport,
      [NotNull] StartWcfServiceOptions options, [NotNull] IHostManager hostManager)
      : base(lifetime, console, launcher, workspaceBuilder, controlSupport, options)
    {
      myHostManager = hostManager ?? throw new ArgumentNullException(nameof(hostManager));
    }

    public override void Run()
    {
      // Must run before base.Run, because GetConfiguration, Options.ApplyTo and FormatTitle all
      // read the reordered options.
      Options.AutoFixArgumentsOrder();

      base.Run();
    }

    protected override string FormatTitle()
    {
      return new StringBuilder().Append("> ").Append(GetWcfHostExecutable().QuoteIfNeeded())
        .Append(' ').Append(Options.Library.FullPath.QuoteIfNeeded())
        .ToString();
    }

    protected override void OnReady()
    {
      var builder = new StringBuilder().Append("The profiler is running.");
      // Without a configured client, the user is asked to start one by hand. Otherwise the client
      // command line is printed, with its arguments when present.
      if (Options.Client == null)
      {
        builder.Append(" Now, run the client of your WCF-service.");
      }
      else
      {
        builder.AppendLine().Append("> ").Append(Options.Client.QuoteIfNeeded());
        if (Options.ClientArguments != null)
        {
          builder.Append(' ').Append(Options.ClientArguments);
        }
      }

      Console.Info("");
      Console.Info(builder.ToString());
    }

    protected override ProfileConfiguration GetConfiguration()
    {
      var configuration = base.GetConfiguration();

      var argument = (WcfHostArgument) configuration.Argument;
      // The resolved host is stored in the WcfHost field of the launch argument.
      argument.WcfHost = GetWcfHostExecutable();

      return configuration;
    }

    [NotNull]
    private string GetWcfHostExecutable()
    {
      if (myWcfHostExecutable != null)
        return myWcfHostExecutable;

      // An explicit host path from the options takes priority over detection.
      if (!FileSystemPathEx.IsNullOrEmpty(Options.Host))
      {
        myWcfHostExecutable = Options.Host.FullPath;
        return myWcfHostExecutable;
      }

      using (var lifetime = new TransientLifetime("GetWcfHostExecutable"))
      {
        var host = HostUtil.CreateHost(new LocalHostParameters(), lifetime, myHostManager);
        // Picks the host with the highest RuntimeVersion, breaking ties by the highest VsVersion.
        // If none is found, the lookup throws, which ends the command.
        var wcfHost = host.GetWcfHosts()
          .OrderByDescending(x => x.RuntimeVersion)
          .ThenByDescending(x => x.VsVersion)
          .FirstOrDefault();
        if (wcfHost == null)
          throw DotMemoryExitCode.NoIisExpressException();

        myWcfHostExecutable = wcfHost.Executable;
      }

      return myWcfHostExecutable;
    }
  }
}
