/*
 * Console-to-host message that turns off allocation collection. It is serialized under the service
 * message name "collect-allocations-off" and the contract name
 * "CollectAllocationsOffServiceMessage".
 */
using System.Runtime.Serialization;
using JetBrains.CommandLine.Interop.ServiceMessages;
using JetBrains.CommandLine.Interop.ServiceMessages.Impl;

namespace JetBrains.dotMemory.ConsoleRunner.ServiceMessages
{
	/// <summary>
	/// Message from JetBrains.dotMemory.Console.exe to JetBrains.dotMemory.Host.exe
	/// Turns off allocations profiling for profiled process.
	/// </summary>
    [ServiceMessage("collect-allocations-off")]
	[DataContract(Namespace = "JetBrains.dotMemory", Name = "CollectAllocationsOffServiceMessage")]
	public sealed class DisableAllocationsServiceMessage : AbstractServiceMessage
	{
		/// <summary>
		/// Leaves ProcessId null, so no process id is given.
		/// </summary>
		public DisableAllocationsServiceMessage() { }

		public DisableAllocationsServiceMessage(int processId)
		{
			ProcessId = processId;
		}

		[DataMember(Name = "pid")]
		public int? ProcessId { get; private set; }
	}
}
