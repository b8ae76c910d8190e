using System.Runtime.Serialization;
using JetBrains.CommandLine.Interop.ServiceMessages;
using JetBrains.CommandLine.Interop.ServiceMessages.Impl;

namespace JetBrains.dotMemory.ConsoleRunner.ServiceMessages
{
	/// <summary>
	/// Message from JetBrains.dotMemory.Console.exe to JetBrains.dotMemory.Host.exe
	/// Confirms that the workspace is to be saved on exit.
	/// </summary>
	[ServiceMessage("confirm-save")]
	[DataContract(Namespace = "JetBrains.dotMemory", Name = "ConfirmSaveServiceMessage")]
	public sealed class ConfirmSaveServiceMessage : AbstractServiceMessage { }
}
