/*
 * Describes the "recover" console command: its options hold one required positional value that is
 * either a recovery file path or the keyword that deletes all stored recovery files. The nested
 * RecoverMode class carries that choice. The private Attribute class tells the command-line mapper
 * to build a RecoverMode from the raw argument text through RecoverMode.Parse.
 */
using System;
using JetBrains.Annotations;
using JetBrains.CommandLine;
using JetBrains.CommandLine.Usage;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;
using JetBrains.Util.CommandLineMapper.Attributes;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  [CommandDefinition(CommandName, HelpText = "Recover workspace after failure (e.g., in case of incorrectly-interrupted profiling session)")]
  public sealed class RecoverOptions : ICommandOptions, ISupportRecoveryOptions
  {
    public sealed class RecoverMode
    {
      /// <summary>
      /// Shared marker instance for the delete-all choice. ToString recognises it by reference, so
      /// only this exact object prints as the keyword.
      /// </summary>
      [NotNull]
      public static readonly RecoverMode DeleteRecoverFiles = new RecoverMode(FileSystemPath.Empty);
      [NotNull]
      public readonly FileSystemPath RecoveryFile;

      public RecoverMode([NotNull] FileSystemPath fileSystemPath)
      {
        RecoveryFile = fileSystemPath ?? throw new ArgumentNullException(nameof(fileSystemPath));
      }

      [NotNull]
      public static RecoverMode Parse([NotNull] string value)
      {
        if (value == DeleteRecoveryFilesArg)
          return DeleteRecoverFiles;
        return new RecoverMode(FileSystemPath.TryParse(value));
      }

      public override string ToString()
      {
        // This is reference equality, because RecoverMode does not overload ==. A separately built
        // RecoverMode with an empty path still prints as a quoted path.
        return (this == DeleteRecoverFiles)
          ? DeleteRecoveryFilesArg
          : '"' + RecoveryFile.FullPath + '"';
      }
    }

    private sealed class Attribute : AbstractOptionAttribute, ISupportRawValueFormat
    {
      public Attribute(int nonKeyedIndex, [NotNull] string symbolicValue)
        : base(nonKeyedIndex, symbolicValue) { }

      public override Type ValueType => typeof(RecoverMode);

      /// <summary>
      /// The requested type is ignored. Every raw value is parsed as a RecoverMode, matching
      /// ValueType.
      /// </summary>
      protected override object ConvertValue(string value, Type type)
      {
        return RecoverMode.Parse(value);
      }
    }

#pragma warning disable 649
    private const string DeleteRecoveryFilesArg = "delete-recovery-files";

    public const string CommandName = "recover";

    /// <summary>
    /// Positional argument at index 1. The help text shows both accepted forms.
    /// </summary>
    [Attribute(1, "<file-path>|" + DeleteRecoveryFilesArg, IsRequired = true, HelpText = "Path to recovery file | Delete all stored recovery files")]
    public readonly RecoverMode RecoverModeSpec = null;

    /// <summary>
    /// Leaves RecoverModeSpec null.
    /// </summary>
    public RecoverOptions() { }

    public RecoverOptions([NotNull] RecoverMode mode)
    {
      RecoverModeSpec = mode ?? throw new ArgumentNullException(nameof(mode));
    }
  }
}
