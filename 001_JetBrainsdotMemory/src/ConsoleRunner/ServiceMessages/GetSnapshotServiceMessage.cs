using System.Runtime.Serialization;
using JetBrains.CommandLine.Interop.ServiceMessages;
using JetBrains.CommandLine.Interop.ServiceMessages.Impl;

namespace JetBrains.dotMemory.ConsoleRunner.ServiceMessages
{
	/// <summary>
	/// Message from JetBrains.dotMemory.Console.exe to JetBrains.dotMemory.Host.exe
	/// Triggers assembling snapshot on further GC and sends it back to dotmemory.console.
	/// </summary>
	[ServiceMessage("get-snapshot")]
	[DataContract(Namespace = "JetBrains.dotMemory", Name = "GetSnapshotServiceMessage")]
	public sealed class GetSnapshotServiceMessage : AbstractServiceMessage
	{
		public GetSnapshotServiceMessage() { }

		public GetSnapshotServiceMessage(int processId)
		{
			ProcessId = processId;
		}

		[DataMember(Name = "pid")]
		public int? ProcessId { get; private set; }

		/// <summary>
		/// Optional snapshot name, settable after construction; null when not set.
		/// </summary>
		[DataMember(Name = "name")]
		public string Name { get; set; }
	}
}
