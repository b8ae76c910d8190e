/*
 * Packs the debugger libraries into a zip archive and reports where it went. Run takes the
 * destination from PackDbgLibsOptions or, when none is given, generates one. It hands that path to
 * the injected collector and then prints the file's URI to the console.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.dotMemory.Model.Interface.Conversion.ClrDump;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  public sealed class PackDbgLibsCommand : IConsoleCommand
  {
    private readonly IConsole myConsole;
    private readonly PackDbgLibsOptions myOptions;
    private readonly IDebuggerLibsCollector myDebuggerLibsCollector;


    public PackDbgLibsCommand(
      [NotNull] IConsole console,
      [NotNull] PackDbgLibsOptions options,
      [NotNull] IDebuggerLibsCollector debuggerLibsCollector)
    {
      myConsole = console ?? throw new ArgumentNullException(nameof(console));
      myOptions = options ?? throw new ArgumentNullException(nameof(options));
      myDebuggerLibsCollector = debuggerLibsCollector ?? throw new ArgumentNullException(nameof(debuggerLibsCollector));
    }

    public void Run()
    {
      myConsole.Info("Packing debugger libraries...");
      var zipFile = myOptions.ZipFile;
      // A null or empty save-to-file value produces debugger-libs- plus a random suffix and .zip.
      // That name is made absolute against CLI.StartupDirectory, not the current working
      // directory.
      if (zipFile.IsNullOrEmpty())
      {
        zipFile = FileSystemPath.Parse(StringUtil.GenerateRandomName("debugger-libs-") + ".zip")
          .ToAbsolutePath(CLI.StartupDirectory);
      }
      myDebuggerLibsCollector.CollectAndPackDebuggerLibs(zipFile, NullExecutionController.Instance);
      
      // The URI printed is that of the path chosen above, whether the user gave it or it was
      // generated.
      myConsole.Info("{0}", zipFile.ToUri());
    }
  }
}
