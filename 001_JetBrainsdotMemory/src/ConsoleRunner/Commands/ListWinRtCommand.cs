/*
 * Prints the installed WinRT applications that can be profiled, sorted by unique name, for the
 * Windows-only list-winrt command. A usage hint follows the list and is printed even when the list
 * is empty.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper.Attributes;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  [WindowsOptionFilter]
  [CommandDefinition(CommandName,
    HelpText = "Show the list of available WinRT applications")]
  public sealed class ListWinRtOptions : ICommandOptions
  {
    public const string CommandName = "list-winrt";
  }

  public sealed class ListWinRtCommand : IConsoleCommand
  {
    private readonly IConsole myConsole;
    private readonly WinRtSupport myWinRtSupport;
    private readonly ListWinRtOptions myOptions;

    public ListWinRtCommand(
      [NotNull] IConsole console, [NotNull] WinRtSupport winRtSupport, [NotNull] ListWinRtOptions options)
    {
      myConsole = console ?? throw new ArgumentNullException(nameof(console));
      myWinRtSupport = winRtSupport ?? throw new ArgumentNullException(nameof(winRtSupport));
      myOptions = options ?? throw new ArgumentNullException(nameof(options));
    }

    public void Run()
    {
      myConsole.Info("The list of installed WinRT apps available for profiling:");

      // Only the values of the returned collection are listed, ordered by UniqueName.
      var applications = myWinRtSupport
        .GetAvailableApplications()
        .Values
        .OrderBy(x => x.UniqueName);

      foreach (var application in applications)
      {
        // The display name is shown only when it is non-empty and differs from the unique name
        // under a case-sensitive invariant comparison. For example, display name Foo with unique
        // name Bar prints [Foo] "Bar", while equal names print just "Bar".
        if (!application.DisplayName.IsNullOrEmpty() &&
            !string.Equals(application.DisplayName, application.UniqueName, StringComparison.InvariantCulture))
        {
          myConsole.Info("[{0}] \"{1}\"", application.DisplayName, application.UniqueName);
        }
        else
        {
          myConsole.Info("\"{0}\"", application.UniqueName);
        }
      }
      myConsole.Info("");
      myConsole.Info("To profile a WinRT app, specify its name in quotes as an argument of the start-winrt command.");
      myConsole.Info("For example: dotMemory start-winrt \"Microsoft Store\"");
    }
  }
}
