/*
 * Runs the memory-profiling command-line tool. The nested entry point can first hook assembly
 * resolution to extra probing folders, then calls MainImpl. MainImpl sets up logging from a
 * lenient parse of only the logging options, maps the full command line, builds the selected
 * command and its mixins, and runs them. Every failure is turned into an exit code by the catch
 * blocks. Printing help ends the run early through ConsoleExitException, which maps to exit code
 * 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Application.Updates;
using JetBrains.Application.Updates.Metadata;
using JetBrains.Common.Util;
using JetBrains.Common.Util.Logging;
using JetBrains.CommandLine.Interop.Logging;
using JetBrains.dotMemory.ConsoleRunner.Assembler;
using JetBrains.dotMemory.ConsoleRunner.Commands;
using JetBrains.dotMemory.Core;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Logging;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.Lifetimes;
using JetBrains.Profiler;
using JetBrains.Profiler.Host;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;
using JetBrains.Util.CommandLineMapper.Attributes;
using JetBrains.Util.CommandLineMapper.Attributes.Advanced.Naming;
using JetBrains.Util.CommandLineMapper.Context;
using JetBrains.Util.CommandLineMapper.Impl;
using JetBrains.Util.CommandLineMapper.OptionFormatters.Help.Options;
using JetBrains.Util.Concurrency;
using JetBrains.Util.Logging;
using JetBrains.Util.Processes;
using JetBrains.Util.TeamCity;
using JetBrains.Util.Text;

namespace JetBrains.dotMemory.ConsoleRunner
{
	public sealed class DotMemoryConsoleRunner
	{
		/// <summary>
		/// Taken from this assembly's own name.
		/// </summary>
		public static readonly string AssemblyName = typeof (DotMemoryConsoleRunner).Assembly.GetName().Name;
		/// <summary>
		/// On Windows the executable name is the assembly name plus ".exe"; elsewhere it is always
		/// "dotmemory".
		/// </summary>
		public static readonly string ExecutableName = PlatformUtil.IsRunningUnderWindows ? AssemblyName + ".exe" : "dotmemory";

		static readonly IConsole ourConsole = new StandardConsole();
		static readonly ILogger ourLogger = Logger.GetLogger(typeof(DotMemoryConsoleRunner));

		static DotMemoryConsoleRunner()
		{
			// Sets Cancel to true on each cancel key press, so the key press does not end the
			// process through this event's default handling.
			ourConsole.CancelKeyPress += (_, args) => args.Cancel = true;
		}

		[STAThread]
		private static int MainImpl([NotNull, ItemNotNull] string[] args)
		{
			int rerunCltExitCode;
			// When the helper reruns the tool for Windows on Arm64, its exit code is returned and
			// nothing else here runs.
			if (CommandLineToolsRunnerHelpers.RerunCltUnderWindowsArm64(Assembly.GetExecutingAssembly().GetPath(), args, out rerunCltExitCode))
				return rerunCltExitCode;

			// On .NET Core the code-page encodings cannot be used until this provider is
			// registered.
			if (PlatformUtil.IsRunningOnCore)
				Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

			JetThreadApartment.STAThread();

			// Everything bound to this lifetime, such as the logging set up next and the console
			// scope, ends when it is disposed on return.
			using (var lt = new TransientLifetime("MainImpl"))
			{
				// Prepare logging with the most default settings.
				// Instance is configured later after command line parsing, which is expensive operation.
				InitializeLogging(lt);

				// Declared outside the try so the CommandMissingException handler can print help;
				// it is still null if mapper creation failed.
				ICommandLineMapper<DotMemoryConsoleRunnerOptions> commandLineMapper = null;
				try
				{
					{
						// Fast-pass: CLI parsing and validating
						var parser = CLI.Parser.Universal(Environment.CommandLine, null);
						commandLineMapper = CreateCommandLineMapper(parser);

						// If help was requested, this throws ConsoleExitException after printing
						// it, so nothing below runs.
						var options = MapCommandLine(parser, commandLineMapper);

						// Stage two: set up dependencies accordingly
						ourConsole.Info("Performs memory profiling of .NET applications");
						ourConsole.Info("");

						var commandOptions = options.CommandOptions;
						var commandName = CLI.GetCommandName(commandOptions);

						var consoleScope = new ConsoleScope(lt, ourConsole)
								.Register(commandLineMapper.HelpGenerator.OptionFormatter)
								.Register(commandLineMapper.HelpGenerator.ExampleFormatter)
							;
						// The update check is skipped with --no-check-for-updates; otherwise the
						// product details depend on whether the tool runs under TeamCity.
						if (!options.NoCheckForUpdates)
							UpdatesManager.CheckForConsoleUpdates(TeamCityDetector.IsUnderTeamCity() ? ProductDetails.DotMemoryConsoleUnderTeamCity : ProductDetails.DotMemoryConsole);

						// Pre-run mixins
						var commandScope = consoleScope.CreateCommandScope(commandOptions);
						// The command type is chosen by the tag of the selected command's name;
						// the mixins are created from the same command scope.
						var command = commandScope.UsingTag(commandName).Create<IConsoleCommand>();
						var mixins = commandScope.Create<IConsoleCommandMixin[]>();

						// PreRun is not wrapped in the aggregator, so a failing pre-run mixin
						// skips the command and the post-run mixins and goes straight to the catch
						// blocks.
						foreach (var mixin in mixins)
							mixin.PreRun();

						// Run command
						var exceptionAggregator = new ExceptionAggregator(exception => ourConsole.Error(exception.Message));
						// Try reports the message through the callback and keeps the exception, so
						// the post-run mixins below still run after a failing command.
						exceptionAggregator.Try(command.Run);

						// Post-run mixins
						foreach (var mixin in mixins)
							exceptionAggregator.Try(mixin.PostRun);

						// Anything collected above is rethrown here and turned into an exit code
						// by the handlers below.
						exceptionAggregator.ThrowIfAny();
					}
				}
				catch (ConsoleExitException)
				{
					// Used to interrupt execution by "--help" and "--help <option>"
					return 0;
				}
				catch (AggregateException aggregateException)
				{
					return DumpError(aggregateException);
				}
				catch (CommandMissingException commandMissingException)
				{
					// A missing command prints the error and then the full help text, but only if
					// the mapper was built.
					var exitCode = DumpError(commandMissingException);
					if (commandLineMapper != null)
						ourConsole.Info(commandLineMapper.HelpGenerator.GenerateHelp());

					return exitCode;
				}
				catch (Exception exception)
				{
					return DumpError(exception);
				}

				return 0;
			}
		}

		private sealed class ConsoleExitException : Exception { } // Used to interrupt execution with successful code.

		/// <summary>
		/// Parses only LoggingOptions from the raw command line, keeping undefined keys as they are
		/// and ignoring excess arguments, so the other options do not block it. If the parse throws
		/// or yields nothing, default LoggingOptions are used, and the full parse later reports the
		/// real error.
		/// </summary>
		private static void InitializeLogging(Lifetime lifetime)
		{
			LoggingOptions optionsStub = null;
			try
			{
				var parser = CLI.Parser.Universal(Environment.CommandLine, config => config.TreatUndefinedKeyAsIs());
				optionsStub = CLI.Mapper
					.Custom<LoggingOptions>(parser, config => config.IgnoreExcessiveArguments())
					.Map(parser);
			}
			catch (Exception)
			{
				// Ignore everything: we can't handle it here, but it will be re-thrown by the real options parser
			}

			if (optionsStub == null)
				optionsStub = new LoggingOptions();

			LoggingInitializer.Initialize(lifetime, optionsStub.LogFile, optionsStub.LogLevel, true, LoggingCategories.VerboseCategories, null);
		}

		[NotNull]
		private static ICommandLineMapper<DotMemoryConsoleRunnerOptions> CreateCommandLineMapper([NotNull] IOptionMarkers optionMarkers)
		{
			return CLI.Mapper.Custom<DotMemoryConsoleRunnerOptions>(optionMarkers, config =>
			{
				config
					.BuildHelp(lineWidth: 32)
					;
			});
		}

		[NotNull]
		private static DotMemoryConsoleRunnerOptions MapCommandLine(
			[NotNull] ICommandLineParser parser,
			[NotNull] ICommandLineMapper<DotMemoryConsoleRunnerOptions> mapper)
		{
			// The help callback prints the help text and throws ConsoleExitException, which
			// MainImpl catches and returns 0.
			return mapper.Map(parser, help =>
			{
				ourConsole.Info(help);
				throw new ConsoleExitException();
			});
		}

		/// <summary>
		/// A single inner exception is printed and logged as that exception alone; two or more are
		/// listed one per line, numbered from 1 in a field three wide, for example "  [  2] message".
		/// </summary>
		private static int DumpError(AggregateException aggregateException)
		{
			// Special case: single cause (print as CommandLineException or a general exception)
			if (aggregateException.InnerExceptions.Count == 1)
				return DumpError(aggregateException.InnerExceptions[0]);

			ourConsole.Error("");
			ourConsole.Error("== Errors Summary ==");
			for (var i = 0; i < aggregateException.InnerExceptions.Count; i++)
			{
				var e = aggregateException.InnerExceptions[i];
				ourConsole.Error($"  [{i + 1,3}] {e.Message}");
				// The console gets only each message, while the logger records each exception
				// object in full.
				ourLogger.Error(e);
			}

			return CLI.ExitCode.Failure;
		}

		private static int DumpError(Exception exception)
		{
			// ConsoleException and CommandLineException are shown by their message alone; any
			// other exception object is passed to the console whole. Both kinds are logged and
			// return Failure.
			if (exception is ConsoleException || exception is CommandLineException)
				ourConsole.Error(exception.Message);
			else
				ourConsole.Error(exception);

			ourLogger.Error(exception);

			return CLI.ExitCode.Failure;
		}

		private static class DotMemoryConsoleRunnerEntryPoint
		{
			// Expected that this method will be inlined
			[STAThread]
			public static int Main([NotNull, ItemNotNull] string[] args)
			{
				// The resolver is hooked only when the environment variable named at least one
				// non-empty path.
				if (RiderBackendProfilerAssemblyResolver.ShouldSetupAssemblyResolver())
				{
					// Backend profiler runner case,
					// it has its own copies of these assemblies and must prefer them.
					AppDomain.CurrentDomain.AssemblyResolve += RiderBackendProfilerAssemblyResolver.Resolve;
				}

				return MainImpl(args);
			}


			private static class RiderBackendProfilerAssemblyResolver
			{
				private const string AdditionalProbingPathsEnvironmentVariableName = "RIDER_BACKEND_PROFILER_ADDITIONAL_PROBING_PATHS";

				private static readonly List<string> ourAdditionalProbingPaths;

				/// <summary>
				/// Splits the variable on ';' and drops empty entries, so "a;;b;" yields the paths
				/// "a" and "b".
				/// </summary>
				static RiderBackendProfilerAssemblyResolver()
				{
					ourAdditionalProbingPaths = new List<string>();
					var probingPathsEnvVar = Environment.GetEnvironmentVariable(AdditionalProbingPathsEnvironmentVariableName);
					if (probingPathsEnvVar != null)
					{
						var paths = probingPathsEnvVar.Split(new[] {';'});
						foreach (var path in paths)
						{
							if (string.IsNullOrEmpty(path))
								continue;

							ourAdditionalProbingPaths.Add(path);
						}
					}
				}

				public static bool ShouldSetupAssemblyResolver()
				{
					return ourAdditionalProbingPaths.Count > 0;
				}

				/// <summary>
				/// Uses only the simple name of the requested assembly and ignores its version and
				/// culture. It tries "&lt;name&gt;.dll" under each probing path in list order and
				/// loads the first file that exists. Returning null leaves resolution to the
				/// runtime's usual failure.
				/// </summary>
				public static Assembly Resolve(object sender, ResolveEventArgs eventArgs)
				{
					var assemblyName = new AssemblyName(eventArgs.Name).Name;
					foreach (var path in ourAdditionalProbingPaths)
					{
						var targetPath = Path.Combine(path, assemblyName + ".dll");
						if (File.Exists(targetPath))
							return Assembly.LoadFrom(targetPath);
					}

					return null;
				}
			}
		}
	}
}
