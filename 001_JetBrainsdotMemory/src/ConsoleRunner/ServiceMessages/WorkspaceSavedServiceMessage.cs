/*
 * Outgoing "workspace-saved" service message. It carries the saved workspace path under the
 * required member "path".
 */
using System;
using System.Runtime.Serialization;
using JetBrains.Annotations;
using JetBrains.CommandLine.Interop.ServiceMessages;


namespace JetBrains.dotMemory.ConsoleRunner.ServiceMessages
{
  [ServiceMessage("workspace-saved")]
  [DataContract(Name = "WorkspaceSavedServiceMessage", Namespace = "JetBrains.dotMemory")]
  public sealed class WorkspaceSavedServiceMessage : AbstractServiceMessage
  {
    [UsedImplicitly] private WorkspaceSavedServiceMessage()
    {
    }

    public WorkspaceSavedServiceMessage([NotNull] string path)
    {
      // A null path is rejected at construction, so every message built through this constructor
      // has a path.
      Path = path ?? throw new ArgumentNullException(nameof(path));
    }

    [DataMember(Name = "path", IsRequired = true)]
    public string Path { get; private set; }
  }
}
