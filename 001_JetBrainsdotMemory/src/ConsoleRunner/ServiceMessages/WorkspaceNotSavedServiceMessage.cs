/*
 * Outgoing "workspace-not-saved" service message. It carries the saving mode under the required
 * member "saving-mode".
 */
using System.Runtime.Serialization;
using JetBrains.Annotations;
using JetBrains.CommandLine.Interop.ServiceMessages;


namespace JetBrains.dotMemory.ConsoleRunner.ServiceMessages
{
  [ServiceMessage("workspace-not-saved")]
  [DataContract(Name = "WorkspaceNotSavedServiceMessage", Namespace = "JetBrains.dotMemory")]
  public sealed class WorkspaceNotSavedServiceMessage : AbstractServiceMessage
  {
    [UsedImplicitly] private WorkspaceNotSavedServiceMessage()
    {
    }

    public WorkspaceNotSavedServiceMessage(string savingMode)
    {
      // The value is stored as given. Unlike the path in WorkspaceSavedServiceMessage, null is not
      // rejected here.
      SavingMode = savingMode;
    }

    [DataMember(Name = "saving-mode", IsRequired = true)]
    public string SavingMode { get; private set; }
  }
}
