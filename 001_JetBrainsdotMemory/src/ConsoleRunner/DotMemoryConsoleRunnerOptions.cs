/*
 * Declares the tool's command-line shape through attributes: logging sub-options, an update-check
 * switch and a group of command option types, of which one is picked. The app name shown in help
 * is "dotMemory" under the Windows filter and "dotmemory" under the Unix-like one. Static members
 * add an exit-code epilog and usage examples to the generated help.
 */
using System.Collections.Generic;
using JetBrains.CommandLine.Interop.Logging;
using JetBrains.dotMemory.ConsoleRunner.Commands;
using JetBrains.dotMemory.Core;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;
using JetBrains.Util.CommandLineMapper.Attributes;
using JetBrains.Util.TeamCity;
using JetBrains.Util.Text;

namespace JetBrains.dotMemory.ConsoleRunner
{
	[AppName("dotMemory", typeof(WindowsOptionFilterAttribute))]
	[AppName("dotmemory", typeof(NixOptionFilterAttribute))]
	[SupportsHelpKeys]
	[SupportsHelpCommand]
	internal sealed class DotMemoryConsoleRunnerOptions
	{
		[SubOptions]
		public readonly LoggingOptions LogOptions;

		/// <summary>
		/// Read by MainImpl to skip the update check; "no-updates" is an alias.
		/// </summary>
		[BoolOption("no-check-for-updates", Alias = "no-updates", HelpText = "Disable checking for updates" )]
		public readonly bool NoCheckForUpdates;

		/// <summary>
		/// Exactly one of these command option types is selected from the command line; the name of
		/// its command definition decides which IConsoleCommand gets created.
		/// </summary>
		[CommandGroup(typeof(GetSnapshotOptions),
			typeof(AttachOptions), typeof(StartStandaloneOptions), typeof(StartNetCoreOptions), typeof(StartIisOptions),
			typeof(StartIisExpressOptions), typeof(StartWindowsServiceOptions), typeof(StartWcfServiceOptions),
			typeof(StartWinRtOptions), typeof(AnyNetProcessOptions),
			// Other console commands
			typeof(ListIisExpressOptions), typeof(ListWcfHostOptions), typeof(ListWinRtOptions),
			typeof(RecoverOptions), typeof(PackDbgLibsOptions)
		)]
		public readonly ICommandOptions CommandOptions;

		[HelpEpilog]
		public static void HelpEpilog(FormattedTextBuilder help)
		{
			// Lists the exit codes right-aligned in a six-character decimal field, followed by
			// their meaning.
			help.Break()
				.NewLine().LocalizedText("Exit Codes")
				.NewLine().Text($"{CLI.ExitCode.Success,6:D}").LocalizedText(" = Success")
				.NewLine().Text($"{CLI.ExitCode.Failure,6:D}").LocalizedText(" = Failure")
			;
		}

		[UsageExamples]
		public static IEnumerable<UsageExample> Examples()
		{
			// The example app name follows the platform, matching how the executable is named
			// there.
			var appName = PlatformUtil.IsRunningUnderWindows ? "MyApp.exe" : "my-app";

			yield return new UsageExample(
				new GetSnapshotOptions(ProcessOptions.ByName(appName), null),
				$"Get snapshot of the already running {appName}:");

			// The timer trigger "0:0:30" takes a snapshot every 30 seconds, as the example's
			// description says.
			yield return new UsageExample(
				new StartStandaloneOptions(
					ControlWithAllocOptions.TriggerTimer("0:0:30"),
					appName, "", false, null, null
				),
				$"Start {appName} under profiling and take snapshots every 30s:");
		}
	}
}
