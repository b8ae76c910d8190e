/*
 * Start command for profiling a Windows service by name. The only thing it changes from the shared
 * base flow is the title, which shows an equivalent "net start" command line followed by a waiting
 * notice.
 */
using System.Text;
using JetBrains.Annotations;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Model.Interface.Workspace;
using JetBrains.dotMemory.Profiling;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.dotMemory.Profiling.v2;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  public class StartWindowsServiceCommand : StartCommandBase<StartWindowsServiceOptions>
  {
    public StartWindowsServiceCommand(Lifetime lifetime, [NotNull] IConsole console, [NotNull] IProfilingLauncher launcher,
      [NotNull] IWorkspaceBuilder workspaceBuilder, [NotNull] ControlSupport controlSupport,
      [NotNull] StartWindowsServiceOptions options)
      : base(lifetime, console, launcher, workspaceBuilder, controlSupport, options)
    {
    }

    protected override string FormatTitle()
    {
      // The service name is quoted when needed, and null arguments print as nothing.
      return new StringBuilder().Append("> net start ").Append(Options.ServiceName.QuoteIfNeeded())
        .Append(' ').Append(Options.Arguments ?? string.Empty)
        .AppendLine().AppendLine("Waiting for service running...")
        .ToString();
    }
  }
}
