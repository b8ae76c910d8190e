using System.Runtime.Serialization;
using JetBrains.CommandLine.Interop.ServiceMessages;
using JetBrains.CommandLine.Interop.ServiceMessages.Impl;

namespace JetBrains.dotMemory.ConsoleRunner.ServiceMessages
{
	/// <summary>
	/// Message from JetBrains.dotMemory.Console.exe to JetBrains.dotMemory.Host.exe
	/// Forces garbage collector to run on profiled process.
	/// </summary>
	[ServiceMessage("force-gc")]
	[DataContract(Namespace = "JetBrains.dotMemory", Name = "ForceGcServiceMessage")]
	public sealed class ForceGcServiceMessage : AbstractServiceMessage
	{
		public ForceGcServiceMessage() { }

		/// <summary>
		/// A null ProcessId means no "pid" value is sent with the request.
		/// </summary>
		public ForceGcServiceMessage(int processId)
		{
			ProcessId = processId;
		}

		[DataMember(Name = "pid")]
		public int? ProcessId { get; private set; }
	}
}
