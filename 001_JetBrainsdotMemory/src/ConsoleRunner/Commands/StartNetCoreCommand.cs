/*
 * Start command for profiling an application run through "dotnet". It validates the child-process
 * profiling options before the shared base flow runs, and prints a "dotnet <application>
 * <arguments>" title.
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
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  public class StartNetCoreCommand : StartCommandBase<StartNetCoreOptions>
  {
    [NotNull] private readonly IOptionFormatter myOptionFormatter;

    public StartNetCoreCommand(Lifetime lifetime, [NotNull] IConsole console, [NotNull] IProfilingLauncher launcher,
      [NotNull] IWorkspaceBuilder workspaceBuilder, [NotNull] ControlSupport controlSupport,
      [NotNull] StartNetCoreOptions options, [NotNull] IOptionFormatter optionFormatter)
      : base(lifetime, console, launcher, workspaceBuilder, controlSupport, options)
    {
      myOptionFormatter = optionFormatter ?? throw new ArgumentNullException(nameof(optionFormatter));
    }

    public override void Run()
    {
      // Validation runs first, so bad child-process options stop the command before any
      // configuration is built or a process is launched.
      ProfileChildOptionsEx.Validate(Options.ProfileChild, Console, myOptionFormatter);

      base.Run();
    }

    protected override string FormatTitle()
    {
      return new StringBuilder()
        .Append("> dotnet ").Append(Options.Application.QuoteIfNeeded()).Append(' ')
        .Append(Options.Arguments ?? string.Empty)
        .AppendLine()
        .ToString();
    }
  }
}
