/*
 * Runs the recover command in one of two modes. One deletes every recovery file the recovery
 * service lists. The other rebuilds a workspace from the recovery file named in the options and
 * prints the workspace's URI.
 */
using System;
using JetBrains.Annotations;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.dotMemory.Model.Interface.Workspace;

namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  [UsedImplicitly(ImplicitUseKindFlags.InstantiatedNoFixedConstructorSignature)]
  public sealed class RecoverCommand : IConsoleCommand
  {
    private readonly IConsole myConsole;
    private readonly ISupportWorkspaceRecovery myWorkspaceRecovery;
    private readonly RecoverOptions myOptions;

    public RecoverCommand([NotNull] IConsole console, [NotNull] ISupportWorkspaceRecovery workspaceRecovery, [NotNull] RecoverOptions options)
    {
      myConsole = console ?? throw new ArgumentNullException(nameof(console));
      myWorkspaceRecovery = workspaceRecovery ?? throw new ArgumentNullException(nameof(workspaceRecovery));
      myOptions = options ?? throw new ArgumentNullException(nameof(options));
    }

    public void Run()
    {
      // Any mode other than DeleteRecoverFiles must carry the RecoveryFile that RecoverWorkspace
      // reads.
      if (myOptions.RecoverModeSpec == RecoverOptions.RecoverMode.DeleteRecoverFiles)
      {
        DeleteRecoverables();
        return;
      }

      RecoverWorkspace();
    }

    private void RecoverWorkspace()
    {
      var recoveryFile = myOptions.RecoverModeSpec.RecoveryFile;
      myConsole.Info("Trying to recover '{0}'...", recoveryFile.NameWithoutExtension);

      // Failures from Recover propagate out of Run, so the success lines below are printed only
      // after recovery returns.
      var workspaceFile = myWorkspaceRecovery.Recover(recoveryFile);

      myConsole.Info("WORKSPACE RECOVERED");

      myConsole.Info("{0}", workspaceFile.ToUri());
    }

    private void DeleteRecoverables()
    {
      var hadErrors = false;
      // Deletion is best-effort: a failing file is reported and the loop moves on. Only the final
      // summary shows whether every file was removed.
      foreach (var recoveryFile in myWorkspaceRecovery.GetRecoverables(validateWorkspaces: false))
      {
        myConsole.Info("Deleting " + recoveryFile.Name + " ...");
        try
        {
          myWorkspaceRecovery.Delete(recoveryFile);
        }
        catch (Exception e)
        {
          hadErrors = true;
          myConsole.Error(e);
        }
      }

      myConsole.Info(hadErrors ? "SOME WORKSPACE RECOVERY FILES WERE NOT DELETED" : "ALL WORKSPACE RECOVERY FILES WERE DELETED");
    }
  }
}
