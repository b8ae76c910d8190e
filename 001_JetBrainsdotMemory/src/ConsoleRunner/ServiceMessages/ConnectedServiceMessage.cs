using System.Runtime.Serialization;
using JetBrains.Annotations;
using JetBrains.CommandLine.Interop.ServiceMessages;
using JetBrains.CommandLine.Interop.ServiceMessages.Impl;

namespace JetBrains.dotMemory.ConsoleRunner.ServiceMessages
{
    /// <summary>
    /// Message from JetBrains.dotMemory.Host.exe to JetBrains.dotMemory.Console.exe
    /// Notifies that profiling connection has been established. After this message, the process can be reported as profiled.
    /// </summary>
    [ServiceMessage("connected")]
	[DataContract(Namespace = "JetBrains.dotMemory", Name = "ConnectedServiceMessage")]
	public sealed class ConnectedServiceMessage : AbstractServiceMessage
	{
		/// <summary>
		/// Parameterless constructor needed for deserialization; both data members are required, so
		/// a message missing "pid" or "name" does not deserialize.
		/// </summary>
		[UsedImplicitly]
		private ConnectedServiceMessage() { }


		public ConnectedServiceMessage(int processId, [NotNull] string processName)
		{
			ProcessId = processId;
			ProcessName = processName;
		}

		/// <summary>
		/// Later messages, such as "disconnected", use this pid to refer to the process.
		/// </summary>
		[DataMember(Name = "pid", IsRequired = true)]
		public int ProcessId { get; private set; }

		[DataMember(Name = "name", IsRequired = true)]
		public string ProcessName { get; private set; }
	}
}
