/*
 * Start command for profiling a standalone executable. Run first refuses to mix the obsolete
 * child-mask option with the newer child-profiling and filter options. It then validates both
 * option sets before handing over to the shared base flow.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Common.Util;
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
  public sealed class StartStandaloneCommand : StartCommandBase<StartStandaloneOptions>
  {
    [NotNull]
    private readonly IOptionFormatter myOptionFormatter;

    public StartStandaloneCommand(Lifetime lifetime, [NotNull] IConsole console, [NotNull] IProfilingLauncher launcher,
      [NotNull] IWorkspaceBuilder workspaceBuilder, [NotNull] ControlSupport controlSupport,
      [NotNull] StartStandaloneOptions options, [NotNull] IOptionFormatter optionFormatter)
      : base(lifetime, console, launcher, workspaceBuilder, controlSupport, options)
    {
      myOptionFormatter = optionFormatter ?? throw new ArgumentNullException(nameof(optionFormatter));
    }

    public override void Run()
    {
      // A conflict exists only when the obsolete mask has entries and the newer options are in
      // use. Either one alone passes this check.
      if (!Options.DeprecatedProfileChild.Mask.IsNullOrEmpty() && Options.ProfileChild.IsSince192Style)
      {
        throw DotMemoryExitCode.InvalidArgumentsException(
          $"Unable to run profiling: The obsolete '{myOptionFormatter.FormatName<DeprecatedProfileChildOptions, IReadOnlyList<string>>(x => x.Mask)}' " +
          $"argument cannot be combined with '{myOptionFormatter.FormatName<ProfileChildOptions, bool>(x => x.IsProfileChildren)}', " +
          $"'{myOptionFormatter.FormatName<FilterOptions, IReadOnlyList<string>>(x => x.IncludeMask)}', " +
          $"or '{myOptionFormatter.FormatName<FilterOptions, IReadOnlyList<string>>(x => x.ExcludeMask)}'");
      }

      // Both option sets are validated separately even when only one of them is set. Each
      // validation happens before any launch.
      ProfileChildOptionsEx.Validate(Options.DeprecatedProfileChild, Console, myOptionFormatter);
      ProfileChildOptionsEx.Validate(Options.ProfileChild, Console, myOptionFormatter);

      base.Run();
    }

    protected override string FormatTitle()
    {
      // The title is the application path, quoted when needed, followed by its arguments and a
      // line break.
      return new StringBuilder()
        .Append(Options.Application.QuoteIfNeeded()).Append(' ')
        .Append(Options.Arguments ?? string.Empty)
        .AppendLine()
        .ToString();
    }
  }
}
