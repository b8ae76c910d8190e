/*
 * Writes a list of found processes to the injected console, one line per process after a count
 * header.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.Profiler.Host;

namespace JetBrains.dotMemory.ConsoleRunner
{
	[UsedImplicitly(ImplicitUseKindFlags.InstantiatedNoFixedConstructorSignature)]
	public class UserInterface
	{
		[NotNull] private readonly IConsole myConsole;

		public UserInterface([NotNull] IConsole console)
		{
			// Rejects a null console at construction, so the methods never have to check it.
			myConsole = console ?? throw new ArgumentNullException(nameof(console));
		}

		public void WriteProcessesInfo([NotNull] IReadOnlyCollection<ProcessInfo> processes)
		{
			// For example, two processes print "Found 2 process(es):", then lines like "  [1234]
			// app.exe", then a blank line.
			myConsole.Info("Found {0} process(es):", processes.Count);
			foreach (var p in processes)
				myConsole.Info($"  [{p.ProcessId}] {p.ExecutableName}");
			myConsole.Info(string.Empty);
		}
	}
}
