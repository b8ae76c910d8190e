/*
 * Service message "disconnect", which carries no data members.
 */
using JetBrains.CommandLine.Interop.ServiceMessages;
using JetBrains.CommandLine.Interop.ServiceMessages.Impl;

namespace JetBrains.dotMemory.ConsoleRunner.ServiceMessages
{
	[ServiceMessage("disconnect")]
	public sealed class DisconnectServiceMessage : AbstractServiceMessage { }
}
