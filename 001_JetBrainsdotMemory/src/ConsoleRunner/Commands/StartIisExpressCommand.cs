/*
 * Start command for profiling an IIS Express site, given either as a config file plus site name or
 * as an application folder. It resolves which IIS Express executable to run and stores that in the
 * configuration and the printed title. Browser launching and the "running" message follow the same
 * pattern as the IIS command.
 */
using System;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.Profiler;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Model.Interface.Workspace;
using JetBrains.dotMemory.Profiling;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.dotMemory.Profiling.v2;
using JetBrains.Lifetimes;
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
  public sealed class StartIisExpressCommand : StartCommandBase<StartIisExpressOptions>
  {
    [NotNull] private readonly IHostManager myHostManager;
    [NotNull] private readonly BrowserSupport myBrowserSupport;

    /// <summary>
    /// Cache of the resolved executable path. It is filled on first use, so the host lookup runs at
    /// most once per command.
    /// </summary>
    private string myIisExpressExecutable;

    public StartIisExpressCommand(Lifetime lifetime, [NotNull] IConsole console, [NotNull] IProfilingLauncher launcher,
      [NotNull] IWorkspaceBuilder workspaceBuilder, [NotNull] ControlSupport controlSupport, [NotNull] BrowserSupport browserSupport,
      [NotNull] IHostManager hostManager, [NotNull] StartIisExpressOptions options)
      : base(lifetime, console, launcher, workspaceBuilder, controlSupport, options)
    {
      myHostManager = hostManager ?? throw new ArgumentNullException(nameof(hostManager));
      myBrowserSupport = browserSupport ?? throw new ArgumentNullException(nameof(browserSupport));
    }

    protected override string FormatTitle()
    {
      var builder = new StringBuilder()
        .Append("> ").Append(GetIisExpressExecutable().QuoteIfNeeded())
        .Append(' ');

      switch (Options.WebAppSpec)
      {
        case StartIisExpressOptions.ConfigWebAppSpec config:
          builder.Append("/config:").Append(config.ConfigFile.QuoteIfNeeded())
            .Append(" /site:").Append(config.Site.QuoteIfNeeded());
          break;

        case StartIisExpressOptions.PathWebAppSpec path:
          builder.Append("/path:").Append(path.AppFolder.QuoteIfNeeded());
          break;

        // Any spec type other than the two known ones prints "?" instead of site details.
        default:
          builder.Append('?');
          break;
      }

      return builder.ToString();
    }

    protected override void OnReady()
    {
      var browserDisplayName = myBrowserSupport.GetBrowserDisplayName(Options.BrowserOptions);

      var builder = new StringBuilder().Append("The profiler is running.");
      if (browserDisplayName != null)
      {
        builder.AppendFormat(" Your web application will be opened in '{0}' browser automatically.", browserDisplayName);
      }
      else
      {
        builder.Append(" Open your web application in any browser.");
      }

      Console.Info("");
      Console.Info(builder.ToString());
    }

    protected override ProfileConfiguration GetConfiguration()
    {
      var configuration = base.GetConfiguration();

      // The IISExpress argument is set to the resolved executable. Browser settings are changed
      // only when a browser was requested.
      var argument = (IISExpressArgument) configuration.Argument;
      argument.IISExpress = GetIisExpressExecutable();
      var runBrowserArgument = myBrowserSupport.GetRunBrowserArgument(Options.BrowserOptions);
      if (runBrowserArgument != null)
      {
        argument.RunBrowser = true;
        argument.RunBrowserArgument = runBrowserArgument;
      }

      return configuration;
    }

    [NotNull]
    private string GetIisExpressExecutable()
    {
      if (myIisExpressExecutable != null)
        return myIisExpressExecutable;

      // An explicit server path from the options wins and skips detection entirely.
      if (!FileSystemPathEx.IsNullOrEmpty(Options.Server))
      {
        myIisExpressExecutable = Options.Server.FullPath;
        return myIisExpressExecutable;
      }

      // The transient lifetime bounds the local host created for detection. The host is released
      // when the using block ends, after only the executable path has been copied out.
      using (var lifetime = new TransientLifetime("GetIisExpressExecutable"))
      {
        var host = HostUtil.CreateHost(new LocalHostParameters(), lifetime, myHostManager);
        // Picks the install with the largest Architecture value, breaking ties by the highest
        // ToolVersion. For example, with two installs of equal architecture and tool versions 8.0
        // and 10.0, the 10.0 install is chosen.
        var iisExpress = host.GetIISExpresses()
          .OrderByDescending(x => x.Architecture)
          .ThenByDescending(x => x.ToolVersion)
          .FirstOrDefault();
        // With no install found, the command exits through a dedicated exit-code exception.
        if (iisExpress == null)
          throw DotMemoryExitCode.NoIisExpressException();

        myIisExpressExecutable = iisExpress.Executable;
      }

      return myIisExpressExecutable;
    }
  }
}
