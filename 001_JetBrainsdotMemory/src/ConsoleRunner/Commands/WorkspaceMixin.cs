/*
 * Adds workspace handling around a console command. PreRun points the workspace builder at an
 * output file or directory, checks for recoverable workspaces and sets the saving mode. PostRun
 * saves the workspace, prints the result and optionally shows it in Explorer or opens the file.
 * When a messaging service is supplied, the saved or not-saved outcome is also sent as a service
 * message. When the builder supports recovery, leftover workspaces are either reported as warnings
 * or stop the run with a suggested recover command.
 */
using System;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using JetBrains.dotMemory.ConsoleRunner.Commands.Internals;
using JetBrains.dotMemory.ConsoleRunner.ServiceMessages;
using JetBrains.dotMemory.ConsoleRunner.TextualConfiguration;
using JetBrains.dotMemory.Core;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Model.Interface.Workspace;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  public sealed class WorkspaceMixin : IConsoleCommandMixin
  {
    public const string WorkspaceNotSaved = "WORKSPACE NOT SAVED";
    
    [NotNull] private readonly IConsole myConsole;
    [NotNull] private readonly IWorkspaceBuilder myWorkspaceBuilder;
    [NotNull] private readonly IOptionFormatter myOptionFormatter;
    [NotNull] private readonly IExampleFormatter myExampleFormatter;
    [NotNull] private readonly WorkspaceOptions myOptions;
    /// <summary>
    /// Optional; every send below is skipped with ?. when it is null.
    /// </summary>
    [CanBeNull] private readonly IMessagingService myMessagingService;

    public WorkspaceMixin([NotNull] IConsole console, [NotNull] IWorkspaceBuilder workspaceBuilder,
      [NotNull] IOptionFormatter optionFormatter, [NotNull] IExampleFormatter exampleFormatter,
      [NotNull] WorkspaceOptions options, [CanBeNull] IMessagingService messagingService)
    {
      myConsole = console ?? throw new ArgumentNullException(nameof(console));
      myWorkspaceBuilder = workspaceBuilder ?? throw new ArgumentNullException(nameof(workspaceBuilder));
      myOptionFormatter = optionFormatter ?? throw new ArgumentNullException(nameof(optionFormatter));
      myExampleFormatter = exampleFormatter ?? throw new ArgumentNullException(nameof(exampleFormatter));
      myOptions = options ?? throw new ArgumentNullException(nameof(options));
      myMessagingService = messagingService;
    }

    public void PreRun()
    {
      try
      {
        // Only file and directory targets are handled. Any other spec throws
        // NotSupportedException, which is not caught below because only InvalidOperationException
        // is wrapped.
        switch (myOptions.SaveToSpec)
        {
          case WorkspaceOptions.SaveToFileSpec saveToFileSpec:
            ConfigureWorkspaceBuilder(saveToFileSpec);
            break;

          case WorkspaceOptions.SaveToDirSpec saveToDirSpec:
            ConfigureWorkspaceBuilder(saveToDirSpec);
            break;

          default:
            {
              throw new NotSupportedException();
            }
        }

        // Maps the option enum onto the builder's enum. The builder's Silent mode has no option
        // counterpart, so it is never chosen here.
        myWorkspaceBuilder.SavingMode = myOptions.SavingModeSpec switch
        {
          WorkspaceOptions.SavingMode.Always => SavingMode.Always,
          WorkspaceOptions.SavingMode.HasSnapshot => SavingMode.HasSnapshot,
          WorkspaceOptions.SavingMode.Postponed => SavingMode.Postponed,
          _ => throw new ArgumentOutOfRangeException(),
        };
      }
      catch (InvalidOperationException e)
      {
        // An InvalidOperationException raised while configuring is rethrown as a ConsoleException.
        throw ConsoleException.Wrap(e);
      }
    }

    public void PostRun()
    {
      // Errors collected by the aggregator are printed to the console by message only.
      var aggregator = new ExceptionAggregator(e => myConsole.Error(e.Message));
      // The path returned by SaveWorkspace, which is null when nothing was saved, is passed to
      // OpenExplorer and OpenDotMemory, and both skip a null path.
      aggregator.TryAndReturn(SaveWorkspace).ThrowIfAny()
        .TryWithLastResult<FileSystemPath>(OpenExplorer)
        .TryWithLastResult<FileSystemPath>(OpenDotMemory);
    }

    private void ConfigureWorkspaceBuilder(WorkspaceOptions.SaveToDirSpec saveToSpec)
    {
      // For a directory target, every recoverable is listed, including already loaded ones, and
      // only as a warning; the run continues.
      PathUtils.EnsureFolderWritable(saveToSpec.Directory);
      myWorkspaceBuilder.SetOutputDirectory(saveToSpec.Directory);
      CheckAllRecoverables();
    }

    private void CheckAllRecoverables()
    {
      // Builders without recovery support skip the check entirely.
      if (!(myWorkspaceBuilder is ISupportWorkspaceRecovery supportWorkspaceRecovery))
        return;

      var recoverables = supportWorkspaceRecovery.GetRecoverables(excludeAlreadyLoaded: false);
      if (recoverables.IsEmpty())
        return;

      myConsole.Warn(
        "There are workspaces available for recovery. You can try recovering them with:");

      // One ready-to-run recover command is printed for each recoverable workspace.
      foreach (var recoverable in recoverables)
      {
        var options = new RecoverOptions(new RecoverOptions.RecoverMode(recoverable));
        var args = myExampleFormatter.Format(options,
          ExampleFormatFlags.Reductive | ExampleFormatFlags.NoSplitStringValues);

        myConsole.Warn("  {0}", args);
      }

      myConsole.Warn("If you don't need these workspaces, delete their recovery files with:");
      myConsole.Warn("  {0}",
        myExampleFormatter.Format(new RecoverOptions(RecoverOptions.RecoverMode.DeleteRecoverFiles),
          ExampleFormatFlags.Reductive | ExampleFormatFlags.NoSplitStringValues));
      myConsole.Warn("");
    }

    private void ConfigureWorkspaceBuilder(WorkspaceOptions.SaveToFileSpec saveToSpec)
    {
      // The output file is set before the writability check. With overwrite requested, the
      // recovery check is skipped because the existing file will be replaced.
      myWorkspaceBuilder.SetOutputFile(saveToSpec.File, saveToSpec.IsOverwrite);
      PathUtils.EnsureFileWritable(saveToSpec.File);
      if (saveToSpec.IsOverwrite)
        return;

      if (!(myWorkspaceBuilder is ISupportWorkspaceRecovery supportWorkspaceRecovery))
        return;

      // If any recoverable that is not already loaded exists, the run stops with an exit-code
      // exception. The message suggests recovering the first one or passing the overwrite option.
      // Otherwise the general warning is shown.
      var recoverables = supportWorkspaceRecovery.GetRecoverables(excludeAlreadyLoaded: true);
      if (recoverables.IsEmpty())
      {
        CheckAllRecoverables();
        return;
      }

      throw DotMemoryExitCode.RecoverableWorkspaceException(new StringBuilder()
        .AppendLine("The recoverable workspace with the same name found. You can recover it using command:")
        .Append("  ").AppendLine(
          myExampleFormatter.Format(new RecoverOptions(new RecoverOptions.RecoverMode(recoverables[0])),
            ExampleFormatFlags.Reductive | ExampleFormatFlags.NoSplitStringValues))
        .AppendFormat("or use {0} to overwrite it.",
          myOptionFormatter.FormatName<WorkspaceOptions.SaveToFileSpec, bool>(x =>
            x.IsOverwrite))
        .ToString(), null);
    }

    [CanBeNull]
    private FileSystemPath SaveWorkspace()
    {
      // When no save is needed, a reason is derived from the saving mode. For example, HasSnapshot
      // with no snapshots prints "WORKSPACE NOT SAVED: --saving-mode=has-snapshot but no snapshots
      // were collected" and sends "has-snapshot". Always and Silent both report "always".
      if (!myWorkspaceBuilder.IsSaveNeeded)
      {
        var reason = myWorkspaceBuilder.SavingMode switch
        {
          SavingMode.Always or SavingMode.Silent => "always",
          SavingMode.HasSnapshot => "has-snapshot",
          SavingMode.Postponed => "postponed",
          _ => throw new ArgumentOutOfRangeException(nameof(myWorkspaceBuilder.SavingMode))
        };

        var textReason = $"{WorkspaceNotSaved}: --saving-mode={reason}";
        var reasonMessage = myWorkspaceBuilder.SavingMode switch
        {
          SavingMode.HasSnapshot => textReason + " but no snapshots were collected",
          SavingMode.Postponed => textReason + " but no '##dotMemory[\"confirm-save\"]' messages were received",
          SavingMode.Always or SavingMode.Silent => WorkspaceNotSaved + ": no profiling sessions started",
          _ => throw new ArgumentOutOfRangeException()
        };

        myConsole.Info(reasonMessage);
        myMessagingService?.Send(new WorkspaceNotSavedServiceMessage(reason));
        return null;
      }

      myConsole.Info("Saving workspace...");
      FileSystemPath result;
      try
      {
        result = myWorkspaceBuilder.Build();
      }
      catch (Exception e)
      {
        // A build failure is rethrown unchanged unless the builder supports recovery and a
        // recoverable exists. In that case it is wrapped with a recover command, and the original
        // is kept as the inner exception.
        if (!(myWorkspaceBuilder is ISupportWorkspaceRecovery supportWorkspaceRecovery))
          throw;

        var recoverables = supportWorkspaceRecovery.GetRecoverables(excludeAlreadyLoaded: true);
        if (recoverables.IsEmpty())
          throw;

        throw DotMemoryExitCode.RecoverableWorkspaceException(new StringBuilder()
          .AppendLine(e.Message)
          .AppendLine("After resolving the issue you can try to recover workspace using command:").Append("  ")
          .Append(myExampleFormatter.Format(new RecoverOptions(new RecoverOptions.RecoverMode(recoverables[0])),
            ExampleFormatFlags.Reductive | ExampleFormatFlags.NoSplitStringValues))
          .ToString(), e);
      }

      myConsole.Info("WORKSPACE SAVED");
      // The saved path is printed as a URI.
      myConsole.Info(result.ToUri().ToString());
      myMessagingService?.Send(new WorkspaceSavedServiceMessage(result.FullPath));
      return result;
    }

    private void OpenExplorer(FileSystemPath workspacePath)
    {
      if (workspacePath != null && myOptions.IsOpenExplorer)
      {
        WindowsExplorer.SelectItem(workspacePath);
      }
    }

    private void OpenDotMemory(FileSystemPath workspacePath)
    {
      if (workspacePath != null && myOptions.IsOpenDotMemory)
      {
        System.Diagnostics.Process.Start(workspacePath.FullPath);
      }
    }
  }
}
