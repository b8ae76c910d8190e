/*
 * Start command for profiling a WinRT application chosen by its key among the installed
 * applications. GetConfiguration resolves that key into the package details the launch argument
 * needs. The command also warns when the profiled process never connects.
 */
using System;
using JetBrains.Annotations;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Model.Interface.Workspace;
using JetBrains.dotMemory.Profiling;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.dotMemory.Profiling.v2;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.Info;
using JetBrains.Profiler.Windows.Options;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  public sealed class StartWinRtCommand : StartCommandBase<StartWinRtOptions>
  {
    /// <summary>
    /// Supplies the map of installed applications, keyed by the value the user passes as the
    /// application option.
    /// </summary>
    private readonly WinRtSupport myWinRtSupport;

    public StartWinRtCommand(Lifetime lifetime, [NotNull] IConsole console, [NotNull] IProfilingLauncher launcher,
      [NotNull] IWorkspaceBuilder workspaceBuilder, [NotNull] ControlSupport controlSupport,
      [NotNull] WinRtSupport winRtSupport, [NotNull] StartWinRtOptions options)
      : base(lifetime, console, launcher, workspaceBuilder, controlSupport, options)
    {
      myWinRtSupport = winRtSupport ?? throw new ArgumentNullException(nameof(winRtSupport));
    }

    protected override ProfileConfiguration GetConfiguration()
    {
      var configuration = base.GetConfiguration();

      var availableApplications = myWinRtSupport.GetAvailableApplications();
      // The lookup needs an exact key match. An unknown application throws here, before the base
      // Run prints the title.
      if (!availableApplications.TryGetValue(Options.Application, out var appData))
        throw DotMemoryExitCode.NoSuchWinRtAppException(Options.Application);

      // Display name, package full name and app user model id are all copied from the matching
      // installed-app entry.
      var argument = (MetroArgument) configuration.Argument;
      argument.DisplayName = appData.DisplayName;
      argument.PackageFullName = appData.PackageId;
      argument.AppUserModelId = appData.AppUserModelId;

      return configuration;
    }

    protected override string FormatTitle()
    {
      return "> " + Options.Application;
    }

    /// <summary>
    /// Overrides the hook for a launch whose process never connected, replacing it with a warning
    /// about a likely build setting.
    /// </summary>
    protected override void OnMissedConnect()
    {
      Console.Warn(
        "There is no connection from profiled process accepted in given time. " +
        "The most probably, your WinRT application has built with 'Compile with .NET Native tool chain' option.");
    }
  }
}
