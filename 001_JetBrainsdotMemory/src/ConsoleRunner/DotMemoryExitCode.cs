/*
 * Factory methods that build ConsoleException values for the console commands, each with exit code
 * CLI.ExitCode.Failure. They differ only in message and cause. DumpError prints a ConsoleException
 * by its message alone, so the message text built here is all the user sees on the console.
 */
using System;
using System.Diagnostics;
using JetBrains.Annotations;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.HabitatDetector;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;

namespace JetBrains.dotMemory.ConsoleRunner
{
	public static class DotMemoryExitCode
	{
		public static ConsoleException SnapshotProcessingFailedException(Exception cause)
		{
			return new ConsoleException(CLI.ExitCode.Failure, cause);
		}

		public static ConsoleException NoSuchProcessException(string processIdentity)
		{
			// ".NET" remains the wording for any platform the switch does not handle; that case
			// also trips a debug assertion.
			var platform = ".NET";
			
			switch (PlatformUtil.RuntimePlatform)
			{
				case JetPlatform.Windows:
					// Each case names the runtimes accepted on that platform. For example, on
					// Linux the message ends "...it is a .NET Core 3.0+/.NET 5+ process."
					platform = ".NET Framework 4.0+/.NET Core 3.0+/.NET 5+";
					break;
				case JetPlatform.MacOsX:
					platform = ".NET 5.0+";
					break;
				case JetPlatform.Linux:
					platform = ".NET Core 3.0+/.NET 5+";
					break;
				default:
					Debug.Assert(false, "Unhandled switch case");
					break;
			}

			return new ConsoleException(CLI.ExitCode.Failure, $"Unable to attach to the process {processIdentity}: Make sure it exists and it is a {platform} process.");
		}

		public static ConsoleException NoSuchWinRtAppException(string displayName)
		{
			return new ConsoleException(CLI.ExitCode.Failure, $"Unable to find `{displayName}`: application with such name is not installed in the system");
		}

		public static ConsoleException NonWritablePathException([NotNull] FileSystemPath path)
		{
			// Reports the full path so the user can see exactly which location could not be
			// written.
			return new ConsoleException(CLI.ExitCode.Failure, $"Non-writeable path: {path.FullPath}");
		}

		public static ConsoleException AmbiguousChoiceException([NotNull] string message)
		{
			return new ConsoleException(CLI.ExitCode.Failure, message);
		}

		public static ConsoleException NoSuchBrowserException([NotNull] string message)
		{
			return new ConsoleException(CLI.ExitCode.Failure, message);
		}

		public static ConsoleException NotSupportedException([NotNull] string message)
		{
            return new ConsoleException(CLI.ExitCode.Failure, message);
		}

		/// <summary>
		/// The cause is optional, so the exception can carry just the message.
		/// </summary>
		public static ConsoleException RecoverableWorkspaceException([NotNull] string message, [CanBeNull] Exception cause = null)
		{
			return new ConsoleException(CLI.ExitCode.Failure, message, cause);
		}

		public static ConsoleException NoIisExpressException()
		{
			return new ConsoleException(CLI.ExitCode.Failure, "IIS Express not installed");
		}

		public static ConsoleException InvalidArgumentsException([NotNull] string message)
		{
			return new ConsoleException(CLI.ExitCode.Failure, message);
		}
	}
}
