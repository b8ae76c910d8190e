/*
 * Start command for profiling the W3SVC (IIS) service. It adds optional browser launching to the
 * base configuration and replaces the "running" message so it says how to open the web
 * application.
 */
using System;
using System.Text;
using JetBrains.Annotations;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Model.Interface.Workspace;
using JetBrains.dotMemory.Profiling;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.dotMemory.Profiling.v2;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.HostParameters;
using JetBrains.Profiler.Windows.Info;
using JetBrains.Profiler.Windows.Options;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  public sealed class StartIisCommand : StartCommandBase<StartIisOptions>
  {
    [NotNull] private readonly BrowserSupport myBrowserSupport;

    public StartIisCommand(Lifetime lifetime, [NotNull] IConsole console, [NotNull] IProfilingLauncher launcher,
      [NotNull] IWorkspaceBuilder workspaceBuilder, [NotNull] ControlSupport controlSupport,
      [NotNull] BrowserSupport browserSupport, [NotNull] StartIisOptions options)
      : base(lifetime, console, launcher, workspaceBuilder, controlSupport, options)
    {
      myBrowserSupport = browserSupport ?? throw new ArgumentNullException(nameof(browserSupport));
    }

    protected override string FormatTitle()
    {
      // The title is a fixed text because nothing about the service comes from the options.
      return "> W3SVC start";
    }

    protected override ProfileConfiguration GetConfiguration()
    {
      var configuration = base.GetConfiguration();

      // A null argument means no browser was requested. The IIS argument then keeps its own
      // browser settings.
      var runBrowserArgument = myBrowserSupport.GetRunBrowserArgument(Options.BrowserOptions);
      if (runBrowserArgument != null)
      {
        var argument = (IISArgument)configuration.Argument;
        argument.RunBrowser = true;
        argument.RunBrowserArgument = runBrowserArgument;
      }

      return configuration;
    }

    /// <summary>
    /// Replaces the base message completely rather than appending to it, so the blank line and the
    /// first sentence are written again here.
    /// </summary>
    protected override void OnReady()
    {
      var builder = new StringBuilder().Append("The profiler is running.");

      var browserDisplayName = myBrowserSupport.GetBrowserDisplayName(Options.BrowserOptions);
      if (browserDisplayName != null)
      {
        // The display name comes from the same browser options that GetConfiguration used, so the
        // message agrees with whether a browser is actually started.
        builder.AppendFormat(" Your web application will be opened in '{0}' browser automatically.", browserDisplayName);
      }
      else
      {
        builder.Append(" Open your web application in any browser.");
      }

      Console.Info("");
      Console.Info(builder.ToString());
    }
  }
}
