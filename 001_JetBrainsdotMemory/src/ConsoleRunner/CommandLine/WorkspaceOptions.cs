/*
 * Holds the workspace options mapped from command-line attributes: a file or folder target, when
 * to save, and what to open afterwards. The file and folder targets are nested sub-option groups,
 * and SaveToSpec resolves them into one non-null target. A file beats a folder, and the startup
 * directory is the last resort. The overwrite switch belongs to the file target only.
 */
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;
using JetBrains.Util.CommandLineMapper.Attributes;

namespace JetBrains.dotMemory.Profiling.CommandLine
{
  /// <summary>
  /// Where and when the workspace is saved, and what is opened afterwards.
  /// </summary>
  public sealed class WorkspaceOptions
  {
    public enum SavingMode
    {
      Always,
      HasSnapshot,
      Postponed
    }

    public abstract class AbstractSaveToSpec
    {
    }

    public sealed class SaveToFileSpec : AbstractSaveToSpec
    {
      [FileOption("save-to-file", HelpText = "Save the workspace to this file")]
      public readonly FileSystemPath File;

      [BoolOption("overwrite", HelpText = "Overwrite the workspace file if it exists")]
      public readonly bool IsOverwrite;

      private SaveToFileSpec()
      {
      }
    }

    public sealed class SaveToDirSpec : AbstractSaveToSpec
    {
      [FileOption("save-to-dir", HelpText = "Save the workspace to this folder (the current one by default)")]
      public readonly FileSystemPath Directory;

      private SaveToDirSpec()
      {
      }

      public SaveToDirSpec([NotNull] FileSystemPath directory)
      {
        Directory = directory;
      }
    }

    [SubOptions] private readonly SaveToFileSpec mySaveToFile;

    [SubOptions] private readonly SaveToDirSpec mySaveToDir;

    /// <summary>
    /// Left unset, the field keeps the enum's zero value, which is Always.
    /// </summary>
    [Option("saving-mode", "always|has-snapshot|postponed", HelpText =
      "When to save the workspace: always (default), if it has snapshots,\n" +
      "or only after a ##dotMemory[\"confirm-save\"] message")]
    public readonly SavingMode SavingModeSpec;

    [BoolOption("open-explorer", HelpText = "Show the saved workspace in the file manager")]
    public readonly bool IsOpenExplorer;

    [BoolOption("open-dot-memory", HelpText = "Open the saved workspace")]
    public readonly bool IsOpenDotMemory;

    /// <summary>
    /// The file when one is given, else the folder given, else the current folder.
    /// </summary>
    [NotNull]
    public AbstractSaveToSpec SaveToSpec
    {
      get
      {
        // The null-conditional makes a missing file group and an empty path look the same, so
        // either falls through to the folder choice; a file given together with a folder wins.
        if (!(mySaveToFile?.File).IsNullOrEmpty())
          return mySaveToFile;
        // With no folder given, a new spec for the startup directory is built on every read rather
        // than stored, so repeated reads return distinct objects with the same path.
        return (mySaveToDir?.Directory).IsNullOrEmpty() ? new SaveToDirSpec(CLI.StartupDirectory) : mySaveToDir;
      }
    }
  }
}
