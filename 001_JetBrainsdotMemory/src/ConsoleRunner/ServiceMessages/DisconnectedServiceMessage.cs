using System.Runtime.Serialization;
using JetBrains.Annotations;
using JetBrains.CommandLine.Interop.ServiceMessages;
using JetBrains.CommandLine.Interop.ServiceMessages.Impl;

namespace JetBrains.dotMemory.ConsoleRunner.ServiceMessages
{
    /// <summary>
    /// Message from JetBrains.dotMemory.Host.exe to JetBrains.dotMemory.Console.exe
    /// Notifies that profiling connection has been torn down either by profiled process itself or some error
    /// occurred during profiling process. In either case, process <see cref="ProcessId"/> could no longer have been reported as profiled.
    /// </summary>
    [ServiceMessage("disconnected")]
	[DataContract]
	public sealed class DisconnectedServiceMessage : AbstractServiceMessage
	{
		/// <summary>
		/// Needed for deserialization; "pid" is required, unlike in the request messages, where it
		/// is optional.
		/// </summary>
		[UsedImplicitly]
		private DisconnectedServiceMessage() {}

		public DisconnectedServiceMessage(int processId)
		{
			ProcessId = processId;
		}

		[DataMember(Name = "pid", IsRequired = true)]
		public int ProcessId { get; private set; }
	}
}
