/*
 * Console-to-host message that turns on allocation collection. It is serialized under the service
 * message name "collect-allocations-on" and the contract name
 * "CollectAllocationsOnServiceMessage".
 */
using System.Runtime.Serialization;
using JetBrains.CommandLine.Interop.ServiceMessages;
using JetBrains.CommandLine.Interop.ServiceMessages.Impl;

namespace JetBrains.dotMemory.ConsoleRunner.ServiceMessages
{
	/// <summary>
	/// Message from JetBrains.dotMemory.Console.exe to JetBrains.dotMemory.Host.exe
	/// Turns on allocations profiling for profiled process.
	/// </summary>
    [ServiceMessage("collect-allocations-on")]
	[DataContract(Namespace = "JetBrains.dotMemory", Name = "CollectAllocationsOnServiceMessage")]
	public sealed class EnableAllocationsServiceMessage : AbstractServiceMessage
	{
		/// <summary>
		/// Leaves ProcessId null, so no process id is given.
		/// </summary>
		public EnableAllocationsServiceMessage() { }

		public EnableAllocationsServiceMessage(int processId)
		{
			ProcessId = processId;
		}

		[DataMember(Name = "pid")]
		public int? ProcessId { get; private set; }
	}
}
