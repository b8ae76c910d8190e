/*
 * Defines the get-snapshot command line. It holds the target-process selection, the workspace and
 * service-messaging sub-options, and a flag for saving the raw snapshot. The interface getters
 * expose these fields to shared code, and ApplyTo copies the settings onto a profile
 * configuration. Examples builds the help text's usage samples from real option objects.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.Profiler.Configuration;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;
using JetBrains.Util.CommandLineMapper.Attributes;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  [CommandDefinition(
    CommandName,
    HelpText = "Instantly get memory snapshot of running .NET application")]
  public sealed class GetSnapshotOptions : CommandOptions, ISupportWorkspaceOptions, ISupportSaveRaw, ISupportServiceMessagingOptions
  {
    public const string CommandName = "get-snapshot";

    [SubOptions]
    public readonly ProcessOptions ProcessOptions;

    [SubOptions]
    public readonly WorkspaceOptions WorkspaceOptions;

    [SubOptions]
    public readonly ServiceMessagingOptions ServiceMessagingOptions;

    [BoolOption(
      "raw",
      HelpText = "Save raw snapshot")]
    public readonly bool IsSaveRaw;


    /// <summary>
    /// The command-line mapper creates the options through this constructor, then fills the
    /// readonly fields.
    /// </summary>
    public GetSnapshotOptions() { }

    /// <summary>
    /// Used by the usage examples. WorkspaceOptions stays null when omitted, and
    /// ServiceMessagingOptions and IsSaveRaw keep their defaults.
    /// </summary>
    public GetSnapshotOptions([NotNull] ProcessOptions processOptions, [CanBeNull] WorkspaceOptions workspaceOptions = null)
    {
      ProcessOptions = processOptions;
      WorkspaceOptions = workspaceOptions;
    }

    /// <summary>
    /// TempDir is inherited from the CommandOptions base.
    /// </summary>
    public FileSystemPath GetTempDir() => TempDir;

    public WorkspaceOptions GetWorkspaceOptions() => WorkspaceOptions;

    public bool IsSaveAsRaw() => IsSaveRaw;

    public ServiceMessagingOptions GetMessagingOptions() => ServiceMessagingOptions;

    /// <summary>
    /// Base settings are applied first and the process options second, so process-specific values
    /// are written last.
    /// </summary>
    public override void ApplyTo(ProfileConfiguration configuration)
    {
      base.ApplyTo(configuration);
      ProcessOptions.ApplyTo(configuration);
    }

    [UsageExamples]
    public static IEnumerable < UsageExample > Examples()
    {
      // The sample executable name depends on the platform: MyApp.exe on Windows and my-app
      // elsewhere.
      string appName = PlatformUtil.IsRunningUnderWindows ? "MyApp.exe" : "my-app";

      // The PID used here, 2025, also appears literally in the description text.
      yield return new UsageExample(
                                    new GetSnapshotOptions(
                                                           ProcessOptions.ByPid(2025)),
                                    $"Get snapshot of the process with PID 2025:");

      // The two ByName flags are swapped between this example and the next; what each pair selects
      // is stated in the matching description text.
      yield return new UsageExample(
                                    new GetSnapshotOptions(
                                                           ProcessOptions.ByName(appName, false, true)),
                                    $"Get snapshots of all processes with the {appName} name:");

      // The trailing WindowsOptionFilterAttribute ties this example to Windows, unlike the two
      // above.
      yield return new UsageExample(
                                    new GetSnapshotOptions(
                                                           ProcessOptions.ByName(appName, true, false)),
                                    $"Get snapshot of the process with the {appName} name. " +
                                    $"If there are several processes, pick the one that consumes max memory:",
                                    new WindowsOptionFilterAttribute());
    }
  }
}
