using System.Runtime.Serialization;
using JetBrains.CommandLine.Interop.ServiceMessages;
using JetBrains.CommandLine.Interop.ServiceMessages.Impl;

namespace JetBrains.dotMemory.ConsoleRunner.ServiceMessages
{
	/// <summary>
	/// Message from JetBrains.dotMemory.Host.exe to JetBrains.dotMemory.Console.exe
	/// Notifies that saving of prepared snapshot began.
	/// </summary>
	[ServiceMessage("confirm-save")]
	[DataContract(Namespace = "JetBrains.dotMemory", Name = "ConfirmSaveServiceMessage")]
	public sealed class ConfirmSaveServiceMessage : AbstractServiceMessage { }
}
