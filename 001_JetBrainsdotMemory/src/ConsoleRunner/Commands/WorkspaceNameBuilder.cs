/*
 * Chooses the base name for a workspace. The output file's name without extension is used when
 * saving to a file. Otherwise the name comes from the command's options: a fixed word for IIS and
 * any-process commands, the application, library or service name for start commands, the recovery
 * file name for recover, or a name built from the matched process for get-snapshot and attach.
 */
using System;
using JetBrains.Annotations;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.Profiler.Host;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  [UsedImplicitly(ImplicitUseKindFlags.InstantiatedNoFixedConstructorSignature)]
  public class WorkspaceNameBuilder
  {
    private readonly ProcessSupport myProcessSupport;
    private readonly ICommandOptions myOptions;
    [CanBeNull] private readonly WorkspaceOptions myWorkspaceOptions;

    public WorkspaceNameBuilder([NotNull] ProcessSupport processSupport, [NotNull] ICommandOptions commandOptions,
      [CanBeNull] WorkspaceOptions workspaceOptions = null)
    {
      myProcessSupport = processSupport ?? throw new ArgumentNullException(nameof(processSupport));
      myOptions = commandOptions ?? throw new ArgumentNullException(nameof(commandOptions));
      myWorkspaceOptions = workspaceOptions;
    }

    public string CreateName()
    {
      // An explicit output file overrides every command-based name.
      if (myWorkspaceOptions?.SaveToSpec is WorkspaceOptions.SaveToFileSpec fileSpec)
        return fileSpec.File.NameWithoutExtension;

      // Each supported command type maps to one name; an unlisted options type throws
      // ArgumentOutOfRangeException.
      return myOptions switch
      {
        GetSnapshotOptions getSnapshotOptions => CreateNameByRunningProcess(getSnapshotOptions.ProcessOptions),
        AttachOptions attachOptions => CreateNameByRunningProcess(attachOptions.ProcessOptions),
        AnyNetProcessOptions _ => "any-net-process",
        StartIisExpressOptions _ => "IISExpress",
        StartIisOptions _ => "W3SVC",
        StartNetCoreOptions startNetCoreOptions => startNetCoreOptions.Application.Name,
        StartStandaloneOptions startStandaloneOptions => startStandaloneOptions.Application.Name,
        StartWcfServiceOptions startWcfServiceOptions => startWcfServiceOptions.Library.NameWithoutExtension,
        StartWinRtOptions startWinRtOptions => startWinRtOptions.Application,
        StartWindowsServiceOptions startWindowsServiceOptions => startWindowsServiceOptions.ServiceName,
        RecoverOptions recoverOptions => recoverOptions.RecoverModeSpec.RecoveryFile.IsEmpty ? "WorkspaceShouldNotBeCreated" : recoverOptions.RecoverModeSpec.RecoveryFile.NameWithoutExtension,
        _ => throw new ArgumentOutOfRangeException(nameof(myOptions))
      };
    }

    private string CreateNameByRunningProcess(ProcessOptions processOptions)
    {
      var processes = myProcessSupport.GetProcesses(processOptions);
      // When exactly one process matches, the name is "[pid]-exe", for example "[1234]-app.exe".
      // When several match, only the first one's executable name is used. GetProcesses throws when
      // none match.
      return processes.Count != 1
        ? processes[0].ExecutableName
        : $"[{processes[0].ProcessId}]-{processes[0].ExecutableName}";
    }
  }
}
