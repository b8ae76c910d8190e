/*
 * Declares the pack-dbg-libs command for the command-line mapper. It supplies the command name,
 * the help text, the Windows option filter and one optional file option that holds the archive
 * path.
 */
using JetBrains.Annotations;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper.Attributes;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  [WindowsOptionFilter]
  [CommandDefinition(CommandName, HelpText = "Create a .zip file with debugger libraries (mscordacwks.dll, etc.). You may need it " +
                                                 "to open a process dump on another computer")]
  public sealed class PackDbgLibsOptions : ICommandOptions
  {
    public PackDbgLibsOptions()
    {
    }

    /// <summary>
    /// This constructor rejects a null path, but the parameterless one leaves ZipFile unset.
    /// PackDbgLibsCommand treats a null or empty path as a request to generate a name.
    /// </summary>
    public PackDbgLibsOptions([NotNull] FileSystemPath zipFile)
    {
      if (zipFile == null)
        throw new System.ArgumentNullException(nameof(zipFile));
      ZipFile = zipFile;
    }

    public const string CommandName = "pack-dbg-libs";

    [FileOption(1,
      "save-to-file", HelpText = "Path (including file name) for saving zip with debugger libraries.\n" +
                                 "If ommitted then default will be used: .\\debugger-libs-<random-suffix>.zip"
      )]
    public readonly FileSystemPath ZipFile;
  }
}
