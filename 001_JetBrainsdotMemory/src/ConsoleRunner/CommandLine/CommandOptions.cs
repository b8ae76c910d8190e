using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Windows.Options;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper.Attributes;

namespace JetBrains.dotMemory.Profiling.CommandLine
{
  /// <summary>
  /// The options of one console command; the command scope is built from them.
  /// </summary>
  public interface ICommandOptions
  {
  }

  /// <summary>
  /// The options every profiling command has.
  /// </summary>
  public abstract class CommandOptions : ICommandOptions
  {
    [FileOption("temp-dir", HelpText = "Folder for the profiler's temporary files (the system's temp folder by default)")]
    public readonly FileSystemPath TempDir;

    /// <summary>
    /// Puts these options into the launch configuration.
    /// </summary>
    public virtual void ApplyTo(ProfileConfiguration configuration)
    {
      if (!TempDir.IsNullOrEmpty())
        ((CoreOptions) configuration.CoreOptions).CoreTempPath = TempDir.FullPath;
    }
  }

  /// <summary>
  /// The command saves what it collects in a workspace.
  /// </summary>
  public interface ISupportWorkspaceOptions
  {
    FileSystemPath GetTempDir();

    WorkspaceOptions GetWorkspaceOptions();
  }

  /// <summary>
  /// The command recovers or deletes workspaces of interrupted runs.
  /// </summary>
  public interface ISupportRecoveryOptions
  {
  }

  /// <summary>
  /// The command is driven by service messages and reports through them.
  /// </summary>
  public interface ISupportServiceMessagingOptions
  {
    ServiceMessagingOptions GetMessagingOptions();
  }
}
